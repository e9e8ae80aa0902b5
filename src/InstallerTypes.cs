/*
 * Defines the data and helper types a setup launcher passes between its stages: a manifest cache
 * that keeps the first loaded installer description, a bounded retry counter for downloads, a
 * timing and counter record that becomes a key/value snapshot, disk-space checks that turn low
 * space into a localized failure, and holders for installed-version and install-scope results.
 * InstallerSelection keeps the first non-null manifest, so later stages see the same one.
 * DownloadRetryPolicy only reads its counter in Next, so callers must call Started when a retry
 * actually begins. InstallerSpace builds InstallPhaseFailure exceptions, which carry a failure
 * code, a native code, a child result and whether another location may be chosen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PeldeNor {
  internal sealed class InstallerManifest {
    internal string Environment;
    internal string AppId;
    internal string Version;
    internal string BuildNumber;
    internal Uri Url;
    internal long Size;
    internal string Sha256;
    internal string Publisher;
    internal string MinimumWindowsVersion;
  }

  // One launch must not silently switch between environments after an early
  // manifest request succeeds. Later stages reuse the same captured selection.
  internal sealed class InstallerSelection {
    private InstallerManifest selected;
    /// <summary>
    /// Calls load only while nothing is cached, then returns the cached manifest on every later
    /// call. A null result throws and leaves the cache empty, so the next call runs load again, and
    /// an exception thrown by load propagates the same way.
    /// </summary>
    internal InstallerManifest Resolve(Func<InstallerManifest> load) {
      if (selected != null) return selected;
      InstallerManifest found = load();
      if (found == null) throw new InvalidDataException("Missing installation target.");
      selected = found;
      return selected;
    }
  }

  // A response byte proves the server received the GET; it says nothing about
  // whether a large file reached the bootstrapper.
  internal sealed class DownloadRetryPolicy {
    /// <summary>
    /// Counts the retries started since the download last made new progress. Next compares it
    /// against 2.
    /// </summary>
    private int retries;
    /// <summary>
    /// Holds the largest byte offset reported so far. Only an offset beyond it counts as progress.
    /// </summary>
    private long highWater;
    /// <summary>
    /// Resets the retry budget when the offset moves past the previous mark, so a transfer that
    /// keeps advancing gets fresh retries. For example, highWater 4000 and Begin(6000) set
    /// highWater to 6000 and retries to 0. An equal or smaller offset changes nothing.
    /// </summary>
    internal void Begin(long offset) {
      if (offset > highWater) {
        highWater = offset;
        retries = 0;
      }
    }
    /// <summary>
    /// Returns the number of the retry to attempt, or 0 to give up. Transient causes are the listed
    /// network codes plus HTTP 408, 429 and 5xx. Trace: with retries at 0 it returns 1, after
    /// Started it returns 2, and after another Started it returns 0.
    /// </summary>
    internal int Next(string code, int status, long saved = 0L) {
      // The default saved of 0 never exceeds highWater, which starts at 0, so calls without an
      // offset never reset the budget.
      Begin(saved);
      bool transient = code == "timeout" || code == "offline" || code == "dns" || code == "connect" || code == "interrupted" || code == "incomplete" || (code == "http" && (status == 408 || status == 429 || (status >= 500 && status <= 599)));
      return transient && retries < 2 ? retries + 1 : 0;
    }
    /// <summary>
    /// Must be called when a retry begins. Without it Next keeps returning 1.
    /// </summary>
    internal void Started() { retries++; }
  }

  internal sealed class DownloadMeasurement {
    /// <summary>
    /// Either a stopwatch supplied by the caller, which lets several measurements share one start
    /// time, or a new one started at construction. duration_ms reads its elapsed time.
    /// </summary>
    internal readonly Stopwatch Clock;
    internal readonly string Trigger;
    internal readonly DownloadRetryPolicy TransferRetry = new DownloadRetryPolicy();
    /// <summary>
    /// Names the step in progress. It is reported as failure_stage only when Snapshot receives an
    /// error.
    /// </summary>
    internal string Stage = "manifest";
    internal string Source = "unknown";
    internal int TargetBuild;
    internal int Requests;
    internal int AutomaticRetries;
    internal int HttpStatus;
    internal long Payload;
    internal long Transferred;
    internal long Resumed;
    internal long TransferMilliseconds;
    internal DownloadMeasurement(string trigger, Stopwatch clock = null) {
      Trigger = trigger;
      Clock = clock ?? Stopwatch.StartNew();
    }
    /// <summary>
    /// Builds a fresh dictionary on each call. The eight base keys are always present. Target
    /// build, payload size and HTTP status appear only when nonzero, and the failure fields appear
    /// only with an error.
    /// </summary>
    internal Dictionary<string,object> Snapshot(Exception error = null) {
      Dictionary<string,object> value = new Dictionary<string,object> { { "duration_ms", Clock.ElapsedMilliseconds }, { "start_trigger", Trigger }, { "transfer_ms", TransferMilliseconds }, { "request_count", Requests }, { "retry_count", AutomaticRetries }, { "download_source", Source }, { "transferred_bytes", Transferred }, { "resume_bytes", Resumed } };
      if (TargetBuild > 0) value["target_build"] = TargetBuild;
      if (Payload > 0) value["payload_bytes"] = Payload;
      if (HttpStatus != 0) value["http_status"] = HttpStatus;
      if (error != null) { value["failure_stage"] = Stage; value["failure_code"] = Program.FailureCode(error); }
      return value;
    }
  }

  // Source volume and staged Setup volume are equally real failures. A fresh
  // inspection on the same drive is not useful recovery, while another drive may
  // distinguish the host volume from Setup's temporary area.
  internal static class InstallerSpace {
    internal const int TempExit = 27001;
    internal const int TargetExit = 27002;
    [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNameW", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern bool GetVolumePathNameW(string path, StringBuilder volume, int length);
    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern bool GetDiskFreeSpaceExW(string path, out ulong free, IntPtr total, IntPtr totalFree);
    internal static InstallPhaseFailure ChildFailure(int exit, string temporary, string target, Dictionary<string,object> result) {
      // Exit codes 27101 to 27126 name a drive letter A to Z for the temporary area, so 27104
      // gives D:\ and then takes the temporary-failure return below. Any other exit except the two
      // constants returns null.
      if (exit >= 27101 && exit <= 27126) temporary = ((char)('A' + exit - 27101)) + ":\\";
      else if (exit == TargetExit) return Failure(false, target, exit, null, result);
      else if (exit != TempExit) return null;
      return Failure(true, temporary, exit, null, result);
    }
    /// <summary>
    /// Finds the volume holding path: first the mount point from GetVolumePathNameW in a
    /// 1024-character buffer, else the path root, else the path itself. The trailing backslash is
    /// removed, and a bare drive such as C: is shown through the volumeDriveName text. Only
    /// non-temporary failures with mayRelocate set allow choosing another location.
    /// </summary>
    internal static InstallPhaseFailure Failure(bool temporary, string path, int code, Exception inner = null, Dictionary<string,object> child = null, bool mayRelocate = true) {
      StringBuilder name = new StringBuilder(1024);
      string root = GetVolumePathNameW(path, name, name.Capacity) ? name.ToString() : Path.GetPathRoot(path);
      root = (root ?? path).TrimEnd('\\');
      if (root.Length == 2 && root[1] == ':') root = InstallerLocale.Text("volumeDriveName", root[0]);
      return new InstallPhaseFailure(InstallerLocale.Text("volumeSpaceLow", root), "disk_full", code, inner, child, !temporary && mayRelocate);
    }
    /// <summary>
    /// Throws only when remaining is positive and the free-space query succeeds and reports less
    /// than remaining. If the query fails, the check does not throw.
    /// </summary>
    internal static void CheckDownload(string directory, long remaining) {
      ulong free;
      if (remaining > 0 && GetDiskFreeSpaceExW(directory, out free, IntPtr.Zero, IntPtr.Zero) && free < (ulong)remaining) throw Failure(true, directory, 112);
    }
  }

  /// <summary>
  /// An IOException that adds a short failure code, an optional native code, a child result and
  /// whether another location may be chosen. That last flag defaults to false.
  /// </summary>
  internal sealed class InstallPhaseFailure : IOException {
    internal readonly string Code;
    internal readonly int? NativeCode;
    internal readonly Dictionary<string,object> ChildResult;
    internal readonly bool CanChooseLocation;
    internal InstallPhaseFailure(string message, string code, int? nativeCode = null, Exception inner = null, Dictionary<string,object> childResult = null, bool canChooseLocation = false) : base(message, inner) {
      Code = code;
      NativeCode = nativeCode;
      ChildResult = childResult;
      CanChooseLocation = canChooseLocation;
    }
  }

  /// <summary>
  /// Holds the result of probing an installed product. Only Match sets HasValidVersion.
  /// MatchUnreadable has Match status but no display version and zero numbers, so callers should
  /// test HasValidVersion rather than Status before using the numbers.
  /// </summary>
  internal sealed class InstalledProductVersion {
    internal readonly ProductBinaryProbeStatus Status;
    internal readonly string RawVersion;
    internal readonly string DisplayVersion;
    internal readonly int Major;
    internal readonly int Minor;
    internal readonly int Patch;
    internal readonly int BuildNumber;
    internal readonly bool HasValidVersion;
    internal readonly bool IsUnsafeTarget;

    private InstalledProductVersion(ProductBinaryProbeStatus status, string rawVersion, string displayVersion, int major, int minor, int patch, int buildNumber, bool hasValidVersion, bool isUnsafeTarget) {
      Status = status;
      RawVersion = rawVersion;
      DisplayVersion = displayVersion;
      Major = major;
      Minor = minor;
      Patch = patch;
      BuildNumber = buildNumber;
      HasValidVersion = hasValidVersion;
      IsUnsafeTarget = isUnsafeTarget;
    }

    internal static InstalledProductVersion Absent() { return new InstalledProductVersion(ProductBinaryProbeStatus.Absent, null, null, 0, 0, 0, 0, false, false); }
    internal static InstalledProductVersion Foreign() { return new InstalledProductVersion(ProductBinaryProbeStatus.Foreign, null, null, 0, 0, 0, 0, false, false); }
    internal static InstalledProductVersion Error() { return new InstalledProductVersion(ProductBinaryProbeStatus.Error, null, null, 0, 0, 0, 0, false, false); }
    /// <summary>
    /// Uses Error status, so IsUnsafeTarget is the only thing that tells it apart from Error().
    /// </summary>
    internal static InstalledProductVersion UnsafeTarget() { return new InstalledProductVersion(ProductBinaryProbeStatus.Error, null, null, 0, 0, 0, 0, false, true); }
    internal static InstalledProductVersion Match(int major, int minor, int patch, int buildNumber, string rawVersion) {
      // The display string leaves out the build number. For example, Match(2, 5, 1, 340, null)
      // gives display and raw version 2.5.1 with BuildNumber 340.
      string display = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", major, minor, patch);
      return new InstalledProductVersion(ProductBinaryProbeStatus.Match, rawVersion ?? display, display, major, minor, patch, buildNumber, true, false);
    }
    internal static InstalledProductVersion MatchUnreadable(string rawVersion) { return new InstalledProductVersion(ProductBinaryProbeStatus.Match, rawVersion, null, 0, 0, 0, 0, false, false); }
  }

  /// <summary>
  /// Holds an immutable installed-versus-candidate relation and its directory. No comparison is
  /// made here.
  /// </summary>
  internal sealed class PreFlightVersionDecision {
    internal readonly InstalledVersionRelation Relation;
    internal readonly string TargetDirectory;
    internal readonly string InstalledDisplayVersion;
    internal readonly int InstalledBuildNumber;
    internal readonly string CandidateDisplayVersion;
    internal readonly int CandidateBuildNumber;

    internal PreFlightVersionDecision(InstalledVersionRelation relation, string targetDirectory, string installedDisplayVersion, int installedBuildNumber, string candidateDisplayVersion, int candidateBuildNumber) {
      Relation = relation;
      TargetDirectory = targetDirectory;
      InstalledDisplayVersion = installedDisplayVersion;
      InstalledBuildNumber = installedBuildNumber;
      CandidateDisplayVersion = candidateDisplayVersion;
      CandidateBuildNumber = candidateBuildNumber;
    }
  }

  /// <summary>
  /// Holds four install-location strings, a flag for registry read errors, and delegates for the
  /// drive, directory, executable, uninstaller, version and write checks. The checks are supplied
  /// from outside as delegates.
  /// </summary>
  internal sealed class ManualScopeProbeEnvironment {
    internal string ProductName;
    internal string Hklm64InstallLocation;
    internal string Hklm32InstallLocation;
    internal string Hkcu64InstallLocation;
    internal string Hkcu32InstallLocation;
    internal bool RegistryReadError;
    internal Func<string, bool> IsSupportedLocalDrive;
    internal Func<string, PathProbeStatus> ProbeDirectory;
    internal Func<string, ProductBinaryProbeStatus> ProbeProductExecutable { get; set; }
    internal Func<string, ProductBinaryProbeStatus> ProbeProductUninstaller { get; set; }
    internal Func<string, InstalledProductVersion> ProbeInstalledVersion { get; set; }
    internal Func<string, int> ProbeExistingDirectoryWriteCode;
  }

  /// <summary>
  /// Holds the outcome of scope resolution. FailureCode, MessageKey and NativeCode stay null unless
  /// they are given.
  /// </summary>
  internal sealed class ManualScopeResolution {
    internal readonly bool Allowed;
    internal readonly ManualInstallScope Scope;
    internal readonly string Reason;
    internal readonly string FailureCode;
    internal readonly string MessageKey;
    internal readonly int? NativeCode;
    internal ManualScopeResolution(bool allowed, ManualInstallScope scope, string reason, string failureCode = null, string messageKey = null, int? nativeCode = null) {
      Allowed = allowed; Scope = scope; Reason = reason; FailureCode = failureCode; MessageKey = messageKey; NativeCode = nativeCode;
    }
    /// <summary>
    /// Maps AllUsers to /allusers and every other scope value to /currentuser.
    /// </summary>
    internal string ScopeArgument { get { return Scope == ManualInstallScope.AllUsers ? "/allusers" : "/currentuser"; } }
  }

  internal enum ManualInstallScope { CurrentUser, AllUsers }

  internal enum ProductBinaryProbeStatus { Absent, Match, Foreign, Error }

  internal enum PathProbeStatus { Exists, Missing, AccessDenied, Invalid }

  internal enum InstalledVersionRelation { NotInstalled, Older, Same, Newer, Foreign, Unreadable, UnsafeTarget }

  internal enum TargetWritabilityStatus { Writable, AccessDenied, Unverifiable }
}
