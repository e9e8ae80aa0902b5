/*
 * Holds the state for fetching an installer: the manifest record, a resolver that loads the
 * manifest once, a retry counter for transfers and a measurement record for telemetry.
 * DownloadMeasurement owns a DownloadRetryPolicy. Next only decides whether a retry happens, so
 * Started must be called when that retry begins. Snapshot turns the counters into a field
 * dictionary and adds failure fields when an error is passed.
 */
namespace PeldeNor{
using System;
using System.Collections.Generic;
using System.Diagnostics; using System.IO; using System.Text; using System.Windows.Forms;
internal sealed class InstallerManifest{
internal string Environment, AppId, Version, BuildNumber, Sha256, Publisher, MinimumWindowsVersion;
internal Uri Url; internal long Size;
}
internal sealed class InstallerSelection{
InstallerManifest selected;
/// <summary>
/// Calls load only while nothing is cached. A null result throws and leaves the cache empty, so a
/// later call tries load again.
/// </summary>
internal InstallerManifest Resolve(Func<InstallerManifest> load){
if(selected!=null)return selected;
var manifest=load(); if(manifest==null)throw new InvalidDataException("Missing installation target.");
selected=manifest;
return selected;
}
}
internal sealed class DownloadRetryPolicy{
int retries; long highWater;
/// <summary>
/// Only progress past the furthest offset seen so far resets the count, which allows two retries
/// per new high-water mark. Equal or lower offsets change nothing.
/// </summary>
internal void Begin(long offset){ if(offset<=highWater)return; highWater=offset; retries=0; }
/// <summary>
/// Returns the retry number to use, or 0 for no retry. With retries at 0 it gives 1, at 1 it gives
/// 2, and at 2 it gives 0. A code that is not transient, such as http with status 404, always gives
/// 0.
/// </summary>
internal int Next(string code,int status,long saved=0){ Begin(saved); bool transient=code=="timeout"||code=="offline"||code=="dns"||code=="connect"||code=="interrupted"||code=="incomplete"||(code=="http"&&(status==408||status==429||(status>=500&&status<600)));
return transient&&retries<2?retries+1:0; }
internal void Started(){ retries++; }
}
internal sealed class DownloadMeasurement{
internal readonly Stopwatch Clock; internal readonly string Trigger; internal int TargetBuild,Requests,AutomaticRetries,HttpStatus;
internal long Payload,Transferred,Resumed,TransferMilliseconds;
internal readonly DownloadRetryPolicy TransferRetry=new DownloadRetryPolicy();
internal string Stage="manifest",Source="unknown";
internal DownloadMeasurement(string trigger,Stopwatch clock=null){Trigger=trigger;Clock=clock??Stopwatch.StartNew();}
/// <summary>
/// The base fields always appear. Target build, payload and HTTP status appear only when set.
/// </summary>
internal Dictionary<string,object> Snapshot(Exception error=null){Dictionary<string,object> f=new Dictionary<string,object>{{"duration_ms",Clock.ElapsedMilliseconds},{"start_trigger",Trigger},{"transfer_ms",TransferMilliseconds},{"request_count",Requests},{"retry_count",AutomaticRetries},{"download_source",Source},{"transferred_bytes",Transferred},{"resume_bytes",Resumed}};if(TargetBuild>0)f["target_build"]=TargetBuild;if(Payload>0)f["payload_bytes"]=Payload;if(HttpStatus!=0)f["http_status"]=HttpStatus;if(error!=null){f["failure_stage"]=Stage;f["failure_code"]=Program.FailureCode(error);}return f;}
}
internal sealed class InstallPhaseFailure:IOException{
internal readonly string Code; internal readonly int? NativeCode;
internal InstallPhaseFailure(string message,string code,int? nativeCode=null,Exception inner=null):base(message,inner){Code=code;NativeCode=nativeCode;}
}
}
