/*
 * Keeps installer telemetry, an identity file and a one-time install-success receipt as JSON files
 * under one directory, and later posts them over HTTPS. EnsureIdentity creates or checks
 * identity.json under a machine-wide named mutex. QueueEvent, QueueInstallSuccess and
 * RecordInstalledTarget stamp that identity onto the records they write through WriteAtomic.
 * SubmitEventAsync and FlushEvents hand queued event files to SendQueuedEvent, which checks each
 * one with ValidQueuedEvent and swaps it for a .sent or .rejected marker. SendInstallSuccess
 * retries the receipt with backoff until install-success.done is written, and the constructor
 * prunes expired event files before anything else runs.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
namespace PeldeNor
{
/// <summary>
/// All lasting state lives on disk under the constructor's directory. The fields only coordinate
/// background sends inside this process.
/// </summary>
internal sealed class InstallationState
{
    /// <summary>
    /// Accepts only lowercase, hyphenated GUID text whose version digit is 4 and whose variant
    /// digit is 8, 9, a or b. This is the form Guid.NewGuid().ToString("D") gives and the form
    /// EventId builds. \A and \z anchor the whole string, so a trailing newline fails. It checks
    /// client ids, attempt ids, event ids and queued file names.
    /// </summary>
    private static readonly Regex Id = new Regex("\\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Returns 0 on success. WindowsVersion treats any other value as failure and falls back to
    /// Environment.OSVersion.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int RtlGetVersion(ref RtlOsVersionInfo version);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RtlOsVersionInfo
    {
        /// <summary>
        /// Size must hold the struct's marshalled size before the call, as WindowsVersion sets it.
        /// ServicePack is a fixed 128-character inline buffer, so the layout matches the native
        /// structure.
        /// </summary>
        internal uint Size, Major, Minor, Build, PlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string ServicePack;
    }
    private readonly string directory;
    /// <summary>
    /// The serializer's own length limit is lifted. Size limits for reads come from ReadObject's
    /// maximum argument instead.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
    /// <summary>
    /// At most four immediate sends run SendQueuedEvent at once. Further thread-pool items block in
    /// Wait until a slot frees.
    /// </summary>
    private readonly SemaphoreSlim immediateSlots = new SemaphoreSlim(4);
    /// <summary>
    /// 0 or 1, switched with Interlocked so only one FlushEvents runs at a time in this instance.
    /// </summary>
    private int flushing;
    /// <summary>
    /// Counts immediate sends that were submitted but have not finished. It is read and changed
    /// only under immediateLock, and WaitForImmediateEvents waits for it to reach zero.
    /// </summary>
    private int immediatePending;
    private readonly object immediateLock = new object();
    /// <summary>
    /// Creates the directory if needed. It throws IOException when the directory is a reparse
    /// point, so a junction or symlink cannot redirect the files written below it. It then deletes
    /// expired event files.
    /// </summary>
    internal InstallationState(string directory)
    {
        this.directory = directory;
        Directory.CreateDirectory(directory);
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("installation_directory_invalid");
        PruneEvents();
    }
    /// <summary>
    /// The only test for a cid value is that it is non-null and non-empty. Every attribution value
    /// in this class passes through here.
    /// </summary>
    internal static bool IsCid(string value) { return !(String.IsNullOrEmpty(value)); }
    /// <summary>
    /// Pulls the attribution token out of an installer file name, or returns null. Example with
    /// productName "Demo" and downloader true: "Demo Installer abc (2).exe" gives prefix "Demo
    /// Installer ". The lazy group stops before the optional " (2)" copy suffix, so the result is
    /// "abc". The prefix match is case-sensitive, while the extension matches in any case.
    /// </summary>
    internal static string ParseFilename(string fileName, string productName, bool downloader, string packageVersion = null)
    {
        if (String.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        // For the full installer, the plain setup name such as "Demo Setup 0.4.3.exe" or "Demo
        // Setup 0.4.3 (1).exe" carries no token. Without this check, prefix "Demo " would capture
        // "Setup 0.4.3" as a token. packageVersion defaults to 0.4.3.
        if (!(downloader)) { if (Regex.IsMatch(fileName, "\\A" + Regex.Escape(productName + " Setup " + (packageVersion ?? "0.4.3")) + "(?: \\([0-9]+\\))?\\.[eE][xX][eE]\\z")) return null; }
        string prefix = productName + (downloader ? " Installer " : " ");
        Match identity = Regex.Match(fileName, "\\A" + Regex.Escape(prefix) + "(.+?)(?: \\([0-9]+\\))?\\.[eE][xX][eE]\\z", RegexOptions.CultureInvariant);
        // Falls back to the older form, with spaces removed from the product name. "Demo App"
        // turns "DemoApp.cid-xyz.exe" into "xyz".
        if (!(identity.Success)) { string legacy = productName.Replace(" ", "") + ".cid-"; identity = Regex.Match(fileName, "\\A" + Regex.Escape(legacy) + "(.+?)(?: \\([0-9]+\\))?\\.[eE][xX][eE]\\z", RegexOptions.CultureInvariant); }
        if (!(identity.Success) || !(IsCid(identity.Groups[1].Value))) return null;
        return identity.Groups[1].Value;
    }
    /// <summary>
    /// Returns the identity record and stores an attribution cid at most once. The first read takes
    /// no lock and returns at once if a cid is already stored or no usable candidate is given.
    /// Otherwise it takes the mutex, reads the file again (capped at 4096 bytes), and creates the
    /// record if missing. It adds the candidate only when no cid exists yet, so a stored cid is
    /// never replaced. An invalid or oversized file surfaces as IOException.
    /// </summary>
    internal Dictionary<string, object> EnsureIdentity(string candidateCid)
    {
        string path = Path.Combine(directory, "identity.json"); var existing = ReadObject(path, Int32.MaxValue);
        if (existing != null) { ValidateIdentity(existing); if (existing.ContainsKey("attribution_cid") || !IsCid(candidateCid)) return existing; }
        // The mutex is released in finally, before the using block disposes it. Releasing it
        // requires the same thread that acquired it.
        using (var installationLock = AcquireLock(directory)) { try {
            path = Path.Combine(directory, "identity.json"); var identity = ReadObject(path, 4096); bool existingOwned = identity != null;
            if (identity == null) identity = new Dictionary<string, object> { { "schema_version", 1 }, { "analytics_client_id", Guid.NewGuid().ToString("D") } };
            else ValidateIdentity(identity);
            if (identity.ContainsKey("attribution_cid")) return identity;
            // Examples: an existing file without a cid and an empty candidate returns with no
            // write. A missing file with a null candidate writes a new identity that has no cid.
            if (IsCid(candidateCid)) identity["attribution_cid"] = candidateCid; else if (existingOwned) return identity;
            WriteAtomic(path, identity); return identity;
        } finally { installationLock.ReleaseMutex(); } }
    }
    /// <summary>
    /// Builds the file name key from the full path. It trims trailing separators, turns '/' into
    /// '\', and uppercases only ASCII a–z, so the result does not depend on culture. For example,
    /// "c:\data\" and "c:/DATA" both become "C:\DATA". The SHA-256 hex of that key sits under the
    /// Global\ namespace, so processes in every session share one mutex per directory.
    /// </summary>
    internal static string MutexName(string directory) { string path = Path.GetFullPath(directory).TrimEnd(new char[] { '\\', '/' }).Replace('/', '\\'); var builder = new System.Text.StringBuilder(path.Length); foreach (char character in path) builder.Append(character >= 'a' && character <= 'z' ? (char)(character - 32) : character); string key = builder.ToString(); using (var hash = SHA256.Create()) return @"Global\ObnoLinAttribution." + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Waits up to 500 ms and throws IOException "installation_identity_busy" on timeout.
    /// AbandonedMutexException means the previous owner exited while holding the mutex. This thread
    /// still gains ownership, so it carries on. On any other failure the handle is disposed before
    /// the exception is rethrown. On success the caller owns releasing and disposing it.
    /// </summary>
    private static Mutex AcquireLock(string directory) { var installationLock = new Mutex(false, MutexName(directory)); try { try { if (!(installationLock.WaitOne(500))) throw new IOException("installation_identity_busy"); } catch (AbandonedMutexException) { } return installationLock; } catch { installationLock.Dispose(); throw; } }
    /// <summary>
    /// Accepts exactly two or three keys. schema_version must be int 1 and analytics_client_id must
    /// match Id. attribution_cid is optional but must pass IsCid when present. Any other key makes
    /// the count check fail.
    /// </summary>
    private static void ValidateIdentity(Dictionary<string, object> identity)
    {
        object version;
        // && binds tighter than ||, so the last clause tests the cid value only when that key is
        // present.
        if (!identity.TryGetValue("schema_version", out version) || !(version is int) || (int)version != 1 || !identity.TryGetValue("analytics_client_id", out object clientId) || !(clientId is string) || !Id.IsMatch((string)clientId) || identity.Count != (identity.ContainsKey("attribution_cid") ? 3 : 2) || identity.TryGetValue("attribution_cid", out object cid) && (!(cid is string) || !IsCid((string)cid))) throw new IOException("installation_identity_invalid");
    }
    internal static bool IsAttempt(string value) { return value != null && Id.IsMatch(value); }
    /// <summary>
    /// An empty key gives a fresh random id, and a key already in Id form is used unchanged. Any
    /// other key is hashed with EventId, so the same key and client id always give the same attempt
    /// id.
    /// </summary>
    internal static string AttemptId(string key, string clientId) { if (String.IsNullOrEmpty(key)) return Guid.NewGuid().ToString("D"); if (!(Id.IsMatch(key))) return EventId("attempt", key, clientId); return key; }
    /// <summary>
    /// Builds a schema 4 event and writes it to events-v2/&lt;event_id&gt;.json without
    /// overwriting. It returns the path, or null when the event is skipped. Most event names get an
    /// id derived from name, attempt and client. A repeat of the same event in the same attempt
    /// therefore lands on the same file: it is neither written twice nor queued again after a
    /// marker exists. The three repeatable names get random ids instead.
    /// </summary>
    internal string QueueEvent(string name, string component, string state, string info, string attemptKey, string installerKind = "full", string retryOf = null, string installationKind = "unknown", Dictionary<string, object> diagnostics = null, bool launcherOwnsInstall = false)
    {
        // Passing null creates an identity if none exists but never adds a cid. Identity errors
        // propagate to the caller.
        var now = DateTime.UtcNow; var identity = EnsureIdentity(null);
        string attempt = AttemptId(attemptKey, (string)identity["analytics_client_id"]);
        // Example: "cue_install_verify_started" gives "verify", and any installer component
        // otherwise gives "install". These must match what ValidQueuedEvent expects, or the event
        // is later skipped and never sent.
        string actionName = name.StartsWith("cue_install_verify_", StringComparison.Ordinal) ? "verify" : component == "installer" ? "install" : name == "cue_downloader_open" ? "open" : "download";
        bool multiple = name == "cue_download_auto_retry_started" || name == "cue_install_ui" || name == "cue_install_phase_started";
        // The "launcher:" prefix only changes the id hash. It lets the launcher and the installer
        // record the same event name in one attempt without colliding, while event_name stays
        // unprefixed. now is UTC, so the literal Z in the format is accurate.
        var record = new Dictionary<string, object> { { "schema_version", 4 }, { "product_id", "obnolin" }, { "environment", "production" }, { "component", component }, { "client_id", identity["analytics_client_id"] }, { "event_id", multiple ? Guid.NewGuid().ToString("D") : EventId(launcherOwnsInstall ? "launcher:" + name : name, attempt, Convert.ToString(identity["analytics_client_id"])) }, { "occurred_at", now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) }, { "event_name", name }, { "os", "windows" }, { "arch", "x64" }, { "version", "0.4.3" }, { "build_number", 108 }, { "collection_enabled", true }, { "action", actionName }, { "page", component }, { "state", state }, { "language", InstallerLanguage.Current }, { "language_source", "system" } };
        // Values outside the accepted sets are folded to "full" or "unknown". retry_of is kept
        // only in Id form and when it differs from the attempt. These are the same rules
        // ValidQueuedEvent enforces.
        record["attempt_id"] = attempt; record["installer_kind"] = installerKind == "bootstrap" ? "bootstrap" : "full"; record["installation_kind"] = installationKind == "upgrade" || installationKind == "first_run" ? installationKind : "unknown"; if (!String.IsNullOrEmpty(retryOf) && Id.IsMatch(retryOf) && retryOf != attempt) record["retry_of"] = retryOf;
        if (identity.ContainsKey("attribution_cid")) record["attribution_cid"] = identity["attribution_cid"]; if (info != null) record["info"] = info;
        // Dictionary.Add throws if a diagnostic key repeats one already set, such as "state". A
        // supplied network_type or tunnel_signal survives ObserveNetwork, but os_version and
        // proxy_signal are overwritten on the next line.
        if (diagnostics != null) { foreach (var pair in diagnostics) record.Add(pair.Key, pair.Value); }
        ObserveNetwork(record); record["os_version"] = WindowsVersion().ToString(3); record["proxy_signal"] = ObserveProxy();
        // Refusing a reparse-point queue directory keeps event files from being written through a
        // link.
        string events = Path.Combine(directory, "events-v2"); Directory.CreateDirectory(events); if ((File.GetAttributes(events) & FileAttributes.ReparsePoint) != 0) return null;
        string eventPath = Path.Combine(events, (string)record["event_id"] + ".json");
        // A .sent or .rejected marker means this event id has already finished, so it is not
        // queued again.
        if (File.Exists(Path.ChangeExtension(eventPath, ".sent")) || File.Exists(Path.ChangeExtension(eventPath, ".rejected"))) return null;
        string[] current = Directory.GetFiles(events, "*.json");
        // Once 200 .json files exist, one file is evicted per call: the least recently written
        // file with an Id-form name that is not a reparse point. If no file qualifies, the new
        // event is dropped instead.
        if (current.Length >= 200) { var oldest = current.Select(file => new FileInfo(file)).Where(file => Id.IsMatch(Path.GetFileNameWithoutExtension(file.Name)) && file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == 0 && file.FullName != eventPath).OrderBy(file => file.LastWriteTimeUtc).FirstOrDefault(); if (oldest == null) return null; oldest.Delete(); }
        // Returns null when another writer created the same event file first.
        if (!(WriteAtomic(eventPath, record, false))) return null;
        return eventPath;
    }
    /// <summary>
    /// Reads the version through RtlGetVersion, which application-compatibility settings do not
    /// affect. The fallback clamps Build to 0 because an undefined Version component is -1 and the
    /// constructor rejects negatives. ToString(3) gives text like "10.0.19045", the form
    /// ValidDiagnosticValues accepts.
    /// </summary>
    internal static Version WindowsVersion()
    {
        var info = new RtlOsVersionInfo { Size = (uint)Marshal.SizeOf(typeof(RtlOsVersionInfo)) };
        if (RtlGetVersion(ref info) == 0) return new Version((int)info.Major, (int)info.Minor, (int)info.Build);
        var fallback = Environment.OSVersion.Version;
        return new Version(fallback.Major, fallback.Minor, Math.Max(0, fallback.Build));
    }
    /// <summary>
    /// Returns only "observed" or "unknown". It reports "observed" when HTTPS_PROXY is set,
    /// ProxyEnable is the DWORD 1, or an auto-config script is set. Any exception also yields
    /// "unknown".
    /// </summary>
    private static string ObserveProxy()
    {
        // WinHTTPのような機微値の読み取りは行わず、Windows設定の有無のみを記録する。
        try {
            if (!String.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("HTTPS_PROXY"))) return "observed";
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings")) { if (key != null && (Object.Equals(key.GetValue("ProxyEnable"), 1) || !(String.IsNullOrWhiteSpace(key.GetValue("AutoConfigURL") as string)))) return "observed"; }
        } catch {}
        return "unknown";
    }
    /// <summary>
    /// Counts only interfaces that are up. A media type is reported only when exactly one kind is
    /// seen, so ethernet plus wifi gives "unknown". "offline" overrides when no network is
    /// available. PPP or tunnel interfaces only set tunnel_signal. Existing keys are left alone.
    /// </summary>
    private static void ObserveNetwork(Dictionary<string, object> fields)
    {
        // インターフェース名やプロキシ値は取得しない。上限付きの分類のみを記録する。
        string media = "unknown", tunnel = "unknown";
        try {
            var media_kinds = new HashSet<string>();
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                switch (adapter.NetworkInterfaceType) {
                    case NetworkInterfaceType.Ethernet: case NetworkInterfaceType.FastEthernetT: case NetworkInterfaceType.FastEthernetFx: case NetworkInterfaceType.GigabitEthernet: media_kinds.Add("ethernet"); break;
                    case NetworkInterfaceType.Wireless80211: media_kinds.Add("wifi"); break;
                    case NetworkInterfaceType.Wwanpp: case NetworkInterfaceType.Wwanpp2: media_kinds.Add("cellular"); break;
                    case NetworkInterfaceType.Ppp: case NetworkInterfaceType.Tunnel: tunnel = "interface_up"; break;
                }
            }
            if (media_kinds.Count == 1) { foreach (string observed in media_kinds) media = observed; }
            if (!(NetworkInterface.GetIsNetworkAvailable())) media = "offline";
        } catch {}
        if (!fields.ContainsKey("network_type")) fields["network_type"] = media;
        if (!fields.ContainsKey("tunnel_signal")) fields["tunnel_signal"] = tunnel;
    }
    /// <summary>
    /// Writes install-success.json once per directory, and only when the identity holds a valid
    /// cid. It skips when a pending or done file exists. attempts 0 and next_attempt_at 0 make the
    /// receipt due at the next SendInstallSuccess. Every branch leaves a trace, including identity
    /// or write failures caught as "persist_failed". created_at is milliseconds since the Unix
    /// epoch.
    /// </summary>
    internal void QueueInstallSuccess(string attemptId)
    {
        try { var identity = EnsureIdentity(null); object cid; if (!(identity.TryGetValue("attribution_cid", out cid)) || !(cid is string) || !(IsCid((string)cid))) { TraceReceipt(attemptId, "skip", "skipped", "missing_cid"); return; } string path = Path.Combine(directory, "install-success.json"); string done = Path.Combine(directory, "install-success.done"); if (File.Exists(path) || File.Exists(done)) { TraceReceipt(attemptId, "skip", "skipped", "existing_receipt"); return; } bool queued = WriteAtomic(path, new Dictionary<string, object> { { "schema_version", 1 }, { "environment", "production" }, { "cid", cid }, { "receipt_id", attemptId }, { "created_at", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds }, { "attempts", 0 }, { "next_attempt_at", 0 } }, false); if (queued) TraceReceipt(attemptId, "queue", "success", "queued"); }
        catch { TraceReceipt(attemptId, "queue", "failed", "persist_failed"); }
    }
    /// <summary>
    /// Records which executable an attempt installed. It runs only for an Id-form attempt id, a
    /// build of at least 1, and an existing file that is not a reparse point. The file stores a
    /// SHA-256 of the ASCII-uppercased full path, built like MutexName, rather than the path
    /// itself. It overwrites any earlier record, and all failures are swallowed.
    /// </summary>
    internal void RecordInstalledTarget(string attemptId, string executable, int build)
    {
        try { var file = new FileInfo(executable); if (!(Id.IsMatch(attemptId)) || build < 1 || !(file.Exists) || (file.Attributes & FileAttributes.ReparsePoint) != 0) return; string hash; using (var digest = SHA256.Create()) { var path = new System.Text.StringBuilder(file.FullName.Length); foreach (char character in file.FullName) path.Append(character >= 'a' && character <= 'z' ? (char)(character - 32) : character); byte[] bytes = Encoding.UTF8.GetBytes(path.ToString()); hash = BitConverter.ToString(digest.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); } DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc); WriteAtomic(Path.Combine(directory, "installed-target.json"), new Dictionary<string, object> { { "schema_version", 1 }, { "environment", "production" }, { "client_id", EnsureIdentity(null)["analytics_client_id"] }, { "attempt_id", attemptId }, { "build_number", build }, { "target_hash", hash }, { "binary_birth_ms", (long)(file.CreationTimeUtc - epoch).TotalMilliseconds }, { "binary_modified_ms", (long)(file.LastWriteTimeUtc - epoch).TotalMilliseconds }, { "completed_at_ms", (long)(DateTime.UtcNow - epoch).TotalMilliseconds } }, true); } catch { }
    }
    /// <summary>
    /// Makes at most one delivery attempt per call. It runs only while attempts is 0–5, created_at
    /// is not in the future and is under 72 hours old (259200000 ms), and next_attempt_at has
    /// passed. The counter and next time are saved before the request, so a crash mid-request still
    /// uses up an attempt.
    /// </summary>
    internal void SendInstallSuccess()
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        const string environment = "production", credential = "YOUR_INSTALL_SUCCESS_TOKEN";
        if (environment != "staging" && environment != "production" || String.IsNullOrEmpty(credential)) return;
        string path = Path.Combine(directory, "install-success.json"), done = Path.Combine(directory, "install-success.done");
        // ReadObject throws for a reparse-point or oversized receipt file. That happens outside
        // the try below, so callers must expect IOException.
        if (File.Exists(done)) return; var record = ReadObject(path, 4096);
        if (record == null || Convert.ToString(record["environment"]) != environment || !(record["cid"] is string) || !(IsCid((string)record["cid"]))) return;
        long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds; long created = Convert.ToInt64(record["created_at"]); int attempts = Convert.ToInt32(record["attempts"]);
        if (attempts < 0 || attempts >= 6 || created > now || now - created > 259200000L || Convert.ToInt64(record["next_attempt_at"]) > now) return;
        // Waits after each attempt, indexed by the attempts count before it. Example: stored
        // attempts 2 becomes 3 and schedules now + 900000 ms. Indexes 4 and up reuse the last
        // entry, 21600000 ms.
        int[] delays = { 60000, 300000, 900000, 3600000, 21600000 };
        // Keeps one receipt id across all attempts so their traces share it, and creates and saves
        // one if the stored value is missing or malformed.
        string receiptId = record.ContainsKey("receipt_id") && record["receipt_id"] is string && Id.IsMatch((string)record["receipt_id"]) ? (string)record["receipt_id"] : Guid.NewGuid().ToString("D");
        record["receipt_id"] = receiptId;
        record["attempts"] = attempts + 1;
        record["next_attempt_at"] = now + delays[Math.Min(attempts, delays.Length - 1)];
        WriteAtomic(path, record, true);
        TraceReceipt(receiptId, "request", "started", "request", attempts + 1);
        var timer = Stopwatch.StartNew();
        string endpoint = environment == "staging" ? "https://staging.example/api/events/install-success" : "https://app.example/api/events/install-success"; var request = (HttpWebRequest)WebRequest.Create(endpoint);
        // Redirects are not followed, so a 3xx response comes back as an unaccepted status
        // instead.
        request.Method = "POST"; request.AllowAutoRedirect = false; request.ContentType = "application/json"; request.Headers["Authorization"] = "Bearer " + credential;
        request.Timeout = 5000; request.ReadWriteTimeout = 5000;
        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "cid", record["cid"] } })); request.ContentLength = payload.Length;
        int status = 0;
        // Caps the whole exchange at 5 s by aborting the request. The WebException that results is
        // classed as "timeout" through the elapsed-time check.
        Timer abort = new Timer(_ => { try { request.Abort(); } catch { } }, null, 5000, Timeout.Infinite);
        // Only 202 counts as success, so even 200 is traced as http_error and retried later.
        // Reading 4097 characters detects a body over 4096 without reading the rest. The receipt
        // needs accepted true and a non-empty event_id. duplicate and status are only recorded,
        // with "unknown" for anything else. Success writes the done file, which ends all later
        // calls.
        try { using (var stream = request.GetRequestStream()) stream.Write(payload, 0, payload.Length); using (var response = (HttpWebResponse)request.GetResponse()) { status = (int)response.StatusCode; if (response.StatusCode != HttpStatusCode.Accepted) { TraceReceipt(receiptId, "request", "failed", "http_error", attempts + 1, timer.ElapsedMilliseconds, (int)response.StatusCode); return; } using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) { var buffer = new char[4097]; int length = reader.ReadBlock(buffer, 0, buffer.Length); if (length > 4096) { TraceReceipt(receiptId, "request", "failed", "invalid_receipt", attempts + 1, timer.ElapsedMilliseconds, 202); return; } var receipt = json.Deserialize<Dictionary<string, object>>(new String(buffer, 0, length)); if (receipt == null || !(receipt.TryGetValue("accepted", out object accepted)) || !(accepted is bool) || !((bool)accepted) || !(receipt.TryGetValue("event_id", out object eventId)) || !(eventId is string) || String.IsNullOrEmpty((string)eventId)) { TraceReceipt(receiptId, "request", "failed", "invalid_receipt", attempts + 1, timer.ElapsedMilliseconds, 202); return; } string duplicate = receipt.TryGetValue("duplicate", out object raw) && raw is bool ? (bool)raw ? "yes" : "no" : "unknown"; string backend = receipt.TryGetValue("status", out object state) && state is string && Array.IndexOf(new[] { "pending", "working", "sending", "skipped", "dry_run", "sent", "rejected", "unknown" }, (string)state) >= 0 ? (string)state : "unknown"; TraceReceipt(receiptId, "request", "success", "accepted", attempts + 1, timer.ElapsedMilliseconds, 202, duplicate, backend); WriteAtomic(done, new Dictionary<string, object> { { "schema_version", 1 }, { "environment", environment }, { "status", "accepted" }, { "event_id", eventId } }, true); } } }
        catch (WebException error) { using (var response = error.Response as HttpWebResponse) { TraceReceipt(receiptId, "request", "failed", response == null ? error.Status == WebExceptionStatus.Timeout || timer.ElapsedMilliseconds >= 5000 ? "timeout" : "transport_error" : "http_error", attempts + 1, timer.ElapsedMilliseconds, response == null ? 0 : (int)response.StatusCode); if (response == null || Array.IndexOf(new[] { 400, 401, 403, 404, 413, 422 }, (int)response.StatusCode) < 0) return; WriteAtomic(done, new Dictionary<string, object> { { "schema_version", 1 }, { "environment", environment }, { "status", "http_" + (int)response.StatusCode } }, true); } }
        catch { TraceReceipt(receiptId, "request", "failed", timer.ElapsedMilliseconds >= 5000 ? "timeout" : "invalid_receipt", attempts + 1, timer.ElapsedMilliseconds, status); }
        finally { abort.Dispose(); }
    }
    /// <summary>
    /// Writes one trace record per call under a random id. Tracing stops once the directory holds
    /// 200 files of any kind. Duration is clamped to 0–86400000 ms, and every exception is
    /// swallowed so tracing never disturbs the caller.
    /// </summary>
    private void TraceReceipt(string attemptId, string action, string state, string info, int attempt = 0, long duration = 0, int http = 0, string duplicate = "unknown", string receiptState = "none")
    {
        try {
            string root = Path.Combine(directory, "install-success-traces"); Directory.CreateDirectory(root);
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0 || Directory.GetFiles(root).Length >= 200) return;
            string eventId = Guid.NewGuid().ToString("D");
            var record = new Dictionary<string, object> { { "event_name", "cue_install_receipt" }, { "event_id", eventId }, { "occurred_at_ms", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds }, { "attempt_id", attemptId }, { "action", action }, { "page", "app" }, { "state", state }, { "info", info }, { "source", "installer" }, { "attempt_number", attempt }, { "request_duration_ms", Math.Min(86400000L, Math.Max(0L, duration)) }, { "http_status", http }, { "duplicate", duplicate }, { "receipt_state", receiptState } };
            WriteAtomic(Path.Combine(root, eventId + ".json"), new Dictionary<string, object> { { "environment", "production" }, { "event", record } }, false);
        } catch { }
    }
    /// <summary>
    /// Hashes "name:key:client" with SHA-256 and keeps the first 16 bytes. Guid(byte[]) stores
    /// bytes 6–7 little-endian, so setting the high nibble of byte 7 to 4 makes the third group
    /// start with 4. Forcing bits 10 into byte 8 makes the fourth group start with 8, 9, a or b, so
    /// the text matches Id. An empty key gives a random id.
    /// </summary>
    private static string EventId(string name, string attemptKey, string client) { if (String.IsNullOrEmpty(attemptKey)) return Guid.NewGuid().ToString("D"); using (var hash = SHA256.Create()) { byte[] part = hash.ComputeHash(Encoding.UTF8.GetBytes(name + ":" + attemptKey + ":" + client)); byte[] raw = new byte[16]; Array.Copy(part, raw, raw.Length); raw[7] = (byte)((raw[7] & 15) | 64); raw[8] = (byte)((raw[8] & 63) | 128); return new Guid(raw).ToString("D"); } }
    /// <summary>
    /// Increments the pending count before queuing, so a waiter cannot miss the send. The work item
    /// decrements it in finally after taking a semaphore slot, and a refused QueueUserWorkItem
    /// decrements at once. Send failures are swallowed, and the file stays queued for a later
    /// flush.
    /// </summary>
    internal void SubmitEventAsync(string path) { if (path == null || String.IsNullOrEmpty("https://api.telemetry.example/v2/telemetry/events")) return; bool lockTaken = false; try { Monitor.Enter(immediateLock, ref lockTaken); immediatePending++; } finally { if (lockTaken) Monitor.Exit(immediateLock); } if (!(ThreadPool.QueueUserWorkItem(delegate { immediateSlots.Wait(); try { try { SendQueuedEvent(path); } catch { } } finally { immediateSlots.Release(); CompleteImmediate(); } }))) CompleteImmediate(); }
    /// <summary>
    /// PulseAll wakes WaitForImmediateEvents when the last pending send ends.
    /// </summary>
    private void CompleteImmediate() { bool lockTaken = false; try { Monitor.Enter(immediateLock, ref lockTaken); immediatePending--; if (immediatePending == 0) Monitor.PulseAll(immediateLock); } finally { if (lockTaken) Monitor.Exit(immediateLock); } }
    /// <summary>
    /// Waits at most 1500 ms in total, measured from entry, and recomputes the remainder after each
    /// wake. Monitor.Wait releases the lock while waiting, so CompleteImmediate can take it. It
    /// returns as soon as nothing is pending.
    /// </summary>
    internal void WaitForImmediateEvents() { bool lockTaken = false; try { Monitor.Enter(immediateLock, ref lockTaken); var watch = Stopwatch.StartNew(); while (immediatePending > 0) { int remaining = 1500 - (int)watch.ElapsedMilliseconds; if (remaining <= 0) return; Monitor.Wait(immediateLock, remaining); } } finally { if (lockTaken) Monitor.Exit(immediateLock); } }
    /// <summary>
    /// A background thread does not keep the process alive. This short flush sends at most 10
    /// files.
    /// </summary>
    internal void FlushEventsAsync() { new Thread(delegate() { try { FlushEvents(10); } catch { } }) { IsBackground = true }.Start(); }
    /// <summary>
    /// A call made while another flush runs returns immediately rather than waiting.
    /// </summary>
    internal void FlushEvents(int limit = 200) { if (Interlocked.CompareExchange(ref flushing, 1, 0) != 0) return; try { FlushEventsCore(limit); } finally { Interlocked.Exchange(ref flushing, 0); } }
    private void FlushEventsCore(int limit)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; if (String.IsNullOrEmpty("https://api.telemetry.example/v2/telemetry/events")) return;
        var timer = Stopwatch.StartNew();
        // Scans events-v2, then events. It stops at the file limit, at 15 s, or at the first false
        // from SendQueuedEvent, so one outage does not cost a timeout per file. Skipped files
        // count against the limit too.
        foreach (string name in new[] { "events-v2", "events" }) { string events = Path.Combine(directory, name); if (!Directory.Exists(events) || (File.GetAttributes(events) & FileAttributes.ReparsePoint) != 0) continue; foreach (string file in Directory.GetFiles(events, "*.json")) { if (limit-- <= 0 || timer.ElapsedMilliseconds >= 15000) return; if (!(SendQueuedEvent(file))) return; } }
    }
    /// <summary>
    /// Returns true when the caller should move to the next file: sent, rejected, skipped or
    /// deleted. It returns false on a transport or unexpected failure. Files are removed only on a
    /// marker, expiry or a final outcome, and skipped records stay on disk.
    /// </summary>
    private bool SendQueuedEvent(string path)
    {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        if (!(Id.IsMatch(Path.GetFileNameWithoutExtension(path)))) return true;
        try {
            // A marker beside a .json file means MarkFinished stopped between its two steps, so
            // the leftover file is removed.
            if (File.Exists(Path.ChangeExtension(path, ".sent")) || File.Exists(Path.ChangeExtension(path, ".rejected"))) { File.Delete(path); return true; }
            // A file that cannot be read or parsed is skipped like an invalid record.
            Dictionary<string, object> record; try { record = ReadObject(path, 4096); } catch { return true; } if (!(ValidQueuedEvent(record))) return true;
            // The record must sit in a file named for its own event id and belong to this
            // installation's client. Otherwise it is skipped without being sent.
            if (Convert.ToString(record["event_id"]) != Path.GetFileNameWithoutExtension(path) || Convert.ToString(record["client_id"]) != Convert.ToString(EnsureIdentity(null)["analytics_client_id"])) return true;
            DateTime occurred;
            if (record == null || !(record.ContainsKey("occurred_at")) || !(DateTime.TryParseExact(Convert.ToString(record["occurred_at"]), "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out occurred))) return true;
            // Events older than 72 hours are deleted unsent.
            if (DateTime.UtcNow - occurred > TimeSpan.FromHours(72)) { File.Delete(path); return true; }
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(record)); var request = (HttpWebRequest)WebRequest.Create("https://api.telemetry.example/v2/telemetry/events"); request.Method = "POST"; request.AllowAutoRedirect = false; request.ContentType = "application/json"; request.Timeout = 5000; request.ReadWriteTimeout = 5000; request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            // A .sent marker is written only when the reply says "durably_received", accepted is
            // true, and it echoes this event id. Any other 202 reply or a non-202 success keeps
            // the file for a later flush. Bodies over 2048 characters are treated the same way.
            using (var response = (HttpWebResponse)request.GetResponse()) { if (response.StatusCode != HttpStatusCode.Accepted) return true; using (var stream = response.GetResponseStream()) using (var reader = new StreamReader(stream, Encoding.UTF8)) { var buffer = new char[2049]; int length = reader.ReadBlock(buffer, 0, buffer.Length); if (length > 2048) return true; Dictionary<string, object> receipt; try { receipt = json.Deserialize<Dictionary<string, object>>(new String(buffer, 0, length)); } catch { return true; } if (receipt != null && receipt.TryGetValue("receipt", out object state) && Convert.ToString(state) == "durably_received" && receipt.TryGetValue("accepted", out object accepted) && accepted is bool && (bool)accepted && receipt.TryGetValue("event_id", out object eventId) && Convert.ToString(eventId) == Convert.ToString(record["event_id"])) MarkFinished(path, ".sent"); } }
        }
        catch (WebException error) { using (var response = error.Response as HttpWebResponse) { if (response != null && (response.StatusCode == HttpStatusCode.BadRequest || response.StatusCode == HttpStatusCode.Conflict || response.StatusCode == HttpStatusCode.RequestEntityTooLarge || response.StatusCode == (HttpStatusCode)422)) { try { MarkFinished(path, ".rejected", "http_" + (int)response.StatusCode); } catch { } return true; } } return false; }
        catch { return false; }
        return true;
    }
    /// <summary>
    /// The marker is written before the event file is deleted. A crash between the two leaves both,
    /// and SendQueuedEvent then deletes the leftover file. The marker's own occurred_at gives
    /// PruneEvents its age.
    /// </summary>
    private void MarkFinished(string path, string extension, string code = null)
    {
        var record = new Dictionary<string, object> { { "schema_version", 1 }, { "occurred_at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) } };
        if (code != null) record["code"] = code;
        WriteAtomic(Path.ChangeExtension(path, extension), record, true); File.Delete(path);
    }
    private void PruneEvents() { PruneEvents(Path.Combine(directory, "events")); PruneEvents(Path.Combine(directory, "events-v2")); }
    /// <summary>
    /// Deletes Id-named .json, .sent or .rejected files whose occurred_at is missing, unparseable
    /// or older than 72 hours. It then keeps only the 1000 most recently written markers. Pending
    /// .json files are not counted toward that limit. Unreadable files, such as those over 4096
    /// bytes, are left in place.
    /// </summary>
    private void PruneEvents(string events)
    {
        if (!Directory.Exists(events) || (File.GetAttributes(events) & FileAttributes.ReparsePoint) != 0) return;
        var retained = new List<string>();
        foreach (string file in Directory.GetFiles(events)) { string extension = Path.GetExtension(file); if (!Id.IsMatch(Path.GetFileNameWithoutExtension(file)) || extension != ".json" && extension != ".sent" && extension != ".rejected") continue; try { var record = ReadObject(file, 4096); DateTime occurred; if (record == null || !record.ContainsKey("occurred_at") || !DateTime.TryParseExact(Convert.ToString(record["occurred_at"]), "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out occurred) || DateTime.UtcNow - occurred > TimeSpan.FromHours(72)) { File.Delete(file); continue; } if (extension != ".json") retained.Add(file); } catch { } }
        retained.Sort(delegate(string left, string right) { return File.GetLastWriteTimeUtc(left).CompareTo(File.GetLastWriteTimeUtc(right)); });
        for (int index = 0; index < retained.Count - 1000; index++) { try { File.Delete(retained[index]); } catch { } }
    }
    /// <summary>
    /// Checks a record against the send whitelist. Schema 1 allows only the required keys plus
    /// attribution_cid and info, and never diagnostic events. Schema 4 allows extra keys by event
    /// type. The event name decides a download or install class and the component, page, action and
    /// state it must carry. Example: v4 "cue_download_paused" needs downloader, download and
    /// paused.
    /// </summary>
    private static bool ValidQueuedEvent(Dictionary<string, object> record)
    {
        if (record == null) return false; string[] required = { "schema_version", "product_id", "environment", "component", "client_id", "event_id", "occurred_at", "event_name", "os", "arch", "version", "build_number", "collection_enabled", "action", "page", "state" };
        foreach (string name in required) if (!record.ContainsKey(name)) return false; string event_name = Convert.ToString(record["event_name"]); bool diagnostic = event_name == "cue_download_diagnostic" || event_name == "cue_install_diagnostic"; string[] numeric = { "duration_ms", "start_trigger", "target_build", "failure_stage", "failure_code" }; string[] allowed = { "os_version", "network_type", "tunnel_signal", "proxy_signal" };
        bool event4 = Object.Equals(record["schema_version"], 4); bool autoRetry = event_name == "cue_download_auto_retry_started"; string[] autoFields = { "retry_stage", "retry_index", "failure_code", "http_status" }; bool install_ui = event_name == "cue_install_ui"; bool install_phase = event_name == "cue_install_phase_started"; bool installResult = Array.IndexOf(new[] { "cue_download_completed", "cue_download_failed", "cue_download_cancelled", "cue_install_completed", "cue_install_failed", "cue_install_cancelled" }, event_name) >= 0; string[] diagnosticFields = event_name == "cue_download_diagnostic" ? new[] { "transfer_ms", "payload_bytes", "transferred_bytes", "resume_bytes", "request_count", "retry_count", "download_source", "network_type", "tunnel_signal", "proxy_signal", "http_status" } : new[] { "verify_ms", "process_code" };
        // A key passes if its event type allows it or it is in the general list. Any other key
        // rejects the record. Inside the non-diagnostic branch each && pair groups before the ||.
        foreach (string key in record.Keys) { if (event4 && (diagnostic ? Array.IndexOf(numeric, key) >= 0 || Array.IndexOf(diagnosticFields, key) >= 0 || Array.IndexOf(allowed, key) >= 0 : autoRetry && Array.IndexOf(autoFields, key) >= 0 || install_ui && key == "ui_step" || install_phase && key == "install_stage" || Array.IndexOf(allowed, key) >= 0 || key == "duration_ms" && installResult || key == "start_trigger" && (event_name == "cue_download_started" || event_name == "cue_downloader_retry_clicked" || event_name == "cue_install_started"))) continue; if (Array.IndexOf(required, key) < 0 && key != "attribution_cid" && key != "info" && key != "attempt_id" && key != "retry_of" && key != "installer_kind" && key != "installation_kind" && key != "language" && key != "language_source") return false; }
        // Fixed values and types follow the record QueueEvent builds. Schema must be int 1 or 4,
        // collection must be true, both ids must be in Id form, version must look like x.y.z, and
        // build must be int 1 or more.
        if (!(record["schema_version"] is int) || ((int)record["schema_version"] != 1 && (int)record["schema_version"] != 4) || !(record["collection_enabled"] is bool) || !((bool)record["collection_enabled"]) || Convert.ToString(record["product_id"]) != "obnolin" || Convert.ToString(record["environment"]) != "production" || Convert.ToString(record["os"]) != "windows" || Convert.ToString(record["arch"]) != "x64" || !(record["client_id"] is string) || !Id.IsMatch((string)record["client_id"]) || !(record["event_id"] is string) || !Id.IsMatch((string)record["event_id"]) || !(record["version"] is string) || !Regex.IsMatch((string)record["version"], @"\A[0-9]+\.[0-9]+\.[0-9]+\z") || !(record["build_number"] is int) || (int)record["build_number"] < 1) return false;
        if (record.ContainsKey("attribution_cid") && (!(record["attribution_cid"] is string) || !IsCid((string)record["attribution_cid"]))) return false;
        if (event4) {
            // A v4 record needs attempt_id and installer_kind. retry_of, when present, must differ
            // from attempt_id.
            if (!record.ContainsKey("attempt_id") || !(record["attempt_id"] is string) || !Id.IsMatch((string)record["attempt_id"]) || !record.ContainsKey("installer_kind") || Array.IndexOf(new object[] { "full", "bootstrap" }, record["installer_kind"]) < 0 || record.ContainsKey("retry_of") && (!(record["retry_of"] is string) || !Id.IsMatch((string)record["retry_of"]) || Object.Equals(record["retry_of"], record["attempt_id"]))) return false;
            if (record.ContainsKey("installation_kind") && Array.IndexOf(new object[] { "first_run", "upgrade", "unknown" }, record["installation_kind"]) < 0) return false;
            // language and language_source must appear together or not at all.
            if (record.ContainsKey("language") != record.ContainsKey("language_source")) return false;
            if (record.ContainsKey("language") && (!(record["language"] is string) || !InstallerLanguage.IsSupported((string)record["language"]) || !Object.Equals(record["language_source"], "system"))) return false;
        } else if (record.ContainsKey("attempt_id") || record.ContainsKey("retry_of") || record.ContainsKey("installer_kind") || record.ContainsKey("installation_kind") || record.ContainsKey("language") || record.ContainsKey("language_source")) return false;
        if (diagnostic && !event4) return false;
        // Some names count as download events in both schemas. The rest qualify only for v4.
        bool download = event_name == "cue_download_diagnostic" || event_name == "cue_downloader_open" || event_name == "cue_download_completed" || event_name == "cue_download_failed" || event4 && Array.IndexOf(new[] { "cue_download_started", "cue_download_paused", "cue_download_resumed", "cue_download_cancelled", "cue_download_manifest_started", "cue_download_manifest_completed", "cue_download_manifest_failed", "cue_downloader_retry_clicked", "cue_download_auto_retry_started" }, event_name) >= 0;
        bool verify = event4 && (event_name == "cue_install_verify_started" || event_name == "cue_install_verify_completed" || event_name == "cue_install_verify_failed");
        bool install = event_name == "cue_install_diagnostic" || verify || event_name == "cue_install_started" || event_name == "cue_install_completed" || event_name == "cue_install_failed" || event4 && (event_name == "cue_install_cancelled" || install_ui || install_phase);
        if (!download && !install) return false;
        if (event_name == "cue_downloader_retry_clicked" && !record.ContainsKey("retry_of")) return false;
        if (!ValidDiagnosticValues(record, autoRetry)) return false;
        if (install_ui || install_phase) { if (!ValidInstallUiStage(record, install_ui)) return false; }
        string expected_component = install ? "installer" : "downloader"; string expected_action = verify ? "verify" : install ? "install" : event_name == "cue_downloader_open" ? "open" : "download";
        // State comes from the name's suffix. Example: "cue_install_verify_failed" gives "failed",
        // while "cue_downloader_open" gives "success". Diagnostic events may carry success, failed
        // or cancelled instead.
        string expected_state = event_name.EndsWith("_cancelled", StringComparison.Ordinal) ? "cancelled" : event_name.EndsWith("_paused", StringComparison.Ordinal) ? "paused" : event_name.EndsWith("_resumed", StringComparison.Ordinal) ? "resumed" : event_name.EndsWith("_failed", StringComparison.Ordinal) ? "failed" : event_name.EndsWith("_started", StringComparison.Ordinal) || event_name == "cue_downloader_retry_clicked" ? "started" : "success";
        if (Convert.ToString(record["component"]) != expected_component || Convert.ToString(record["page"]) != expected_component || Convert.ToString(record["action"]) != expected_action || (diagnostic ? Array.IndexOf(new[] { "success", "failed", "cancelled" }, record["state"]) < 0 : Convert.ToString(record["state"]) != expected_state)) return false;
        // Array.IndexOf on object[] compares with Equals, so string values match by content.
        if (record.ContainsKey("info")) return Array.IndexOf(new object[] { "first_run", "upgrade", "manual", "automatic", "network_error", "timeout", "cancelled", "integrity_failed", "install_failed", "unknown" }, record["info"]) >= 0;
        return true;
    }
    /// <summary>
    /// Relies on the caller having confirmed installer_kind exists. ValidQueuedEvent checks this
    /// first for v4 records, and otherwise the indexer would throw. Only full-installer events
    /// qualify. A phase event needs a listed install_stage, and a UI event needs a listed ui_step,
    /// with "retry_clicked" also needing retry_of.
    /// </summary>
    internal static bool ValidInstallUiStage(Dictionary<string, object> record, bool ui)
    {
        if (!(Object.Equals(record["installer_kind"], "full")) || !(record.TryGetValue(ui ? "ui_step" : "install_stage", out object value)) || !(value is string)) return false;
        if (!(ui)) return Array.IndexOf(new[] { "prepare", "launch", "execute", "check_target" }, (string)value) >= 0;
        return Array.IndexOf(new[] { "welcome_shown", "install_clicked", "retry_clicked", "options_clicked", "options_shown", "options_closed", "location_clicked", "location_selected", "location_cancelled", "location_edited", "launch_enabled", "launch_disabled", "shortcut_enabled", "shortcut_disabled", "associations_enabled", "associations_disabled", "failure_shown", "completion_shown", "open_clicked", "launch_succeeded", "launch_failed", "close_clicked", "window_closed" }, (string)value) >= 0 && (!(Object.Equals(value, "retry_clicked")) || record.ContainsKey("retry_of"));
    }
    /// <summary>
    /// Enumerated fields are checked only when present. Auto-retry events narrow the failure_code
    /// list. Counters may be int or long, matching what JavaScriptSerializer returns for larger
    /// numbers. An auto-retry event must also be a bootstrap record with retry_stage, failure_code
    /// and a retry_index of 1 or 2.
    /// </summary>
    internal static bool ValidDiagnosticValues(Dictionary<string, object> record, bool autoRetry)
    {
        var allowed = new Dictionary<string, string[]> { { "network_type", new[] { "wifi", "ethernet", "cellular", "offline", "unknown" } }, { "tunnel_signal", new[] { "interface_up", "unknown" } }, { "proxy_signal", new[] { "observed", "not_observed", "unknown" } }, { "start_trigger", new[] { "automatic", "manual" } }, { "retry_stage", new[] { "manifest", "transfer" } }, { "download_source", new[] { "network", "resume", "cache", "unknown" } }, { "failure_stage", new[] { "manifest", "prepare", "transfer", "verify", "mount", "copy", "replace", "launch", "execute", "check_target", "app_running" } }, { "failure_code", autoRetry ? new[] { "timeout", "offline", "dns", "connect", "interrupted", "incomplete", "http" } : new[] { "timeout", "offline", "dns", "connect", "tls", "http", "interrupted", "invalid_response", "incomplete", "integrity", "permission", "disk_full", "file_io", "launch_failed", "exit_nonzero", "uac_cancelled", "missing_target", "app_running", "invalid_destination", "nsis_failed", "unknown" } } };
        foreach (var pair in allowed) if (record.TryGetValue(pair.Key, out object value) && (!(value is string) || Array.IndexOf(pair.Value, (string)value) < 0)) return false;
        if (record.TryGetValue("os_version", out object os_version) && (!(os_version is string) || !(Regex.IsMatch((string)os_version, @"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z")))) return false;
        if (record.TryGetValue("http_status", out object http) && (!(http is int) || (int)http < 100 || (int)http > 599)) return false;
        foreach (string name in new[] { "duration_ms", "transfer_ms", "verify_ms", "payload_bytes", "transferred_bytes", "resume_bytes", "request_count", "retry_count", "target_build", "process_code" }) if (record.TryGetValue(name, out object number) && !(number is int) && !(number is long)) return false;
        if (!autoRetry) return true;
        return Object.Equals(record["installer_kind"], "bootstrap") && record.ContainsKey("retry_stage") && record.ContainsKey("failure_code") && record.TryGetValue("retry_index", out object index) && index is int && ((int)index == 1 || (int)index == 2);
    }
    /// <summary>
    /// Returns null when the file is missing. It throws IOException for a reparse point, an empty
    /// file, a file longer than maximum bytes, or JSON that is the null literal. Other
    /// deserialization errors propagate.
    /// </summary>
    private Dictionary<string, object> ReadObject(string path, int maximum)
    {
        if (!(File.Exists(path))) return null; var info = new FileInfo(path); if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length < 1 || info.Length > maximum) throw new IOException("installation_record_invalid"); var value = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8)); if (value == null) throw new IOException("installation_record_invalid"); return value;
    }
    /// <summary>
    /// Writes UTF-8 without a BOM plus a newline to a uniquely named temporary file beside the
    /// target. CreateNew means that file never clobbers another, and Flush(true) pushes it to disk
    /// before the rename. With overwrite false, a target that already exists makes the call return
    /// false, while other move errors are rethrown. finally removes the temporary file whatever
    /// happens.
    /// </summary>
    private bool WriteAtomic(string path, object value, bool overwrite = true)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(json.Serialize(value) + "\n");
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { file.Write(bytes, 0, bytes.Length); file.Flush(true); }
            // File.Move cannot replace an existing file, so an overwrite goes through File.Replace
            // with no backup.
            if (overwrite && File.Exists(path)) File.Replace(temporary, path, null);
            else try { File.Move(temporary, path); } catch (IOException) { if (overwrite || !(File.Exists(path))) throw; return false; }
            return true;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
}
