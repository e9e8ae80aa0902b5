/*
 * Runs a single-instance Windows Forms bootstrap that installs the product either from a signed
 * online manifest or from an offline payload named by a --payload= argument. Main hands
 * InstallerWindow a work delegate that resolves the target, compares it with any installed copy,
 * downloads or opens the installer, verifies it while holding it open, and starts it silently with
 * the scope chosen by ResolveInstallScope. The static telemetry fields form one attempt record
 * shared by all methods: BeginTelemetryAttempt opens or resumes it, and ReportInstallOutcome and
 * the failed events close it. The attempt id is handed to the child installer so its committed
 * result can be read back. DownloadCancellation is shared by every request and retry wait, so
 * PauseDownload aborts them and ResetDownload must replace it before more network work can run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace PeldeNor
{
    internal static class Program
    {
/// <summary>
/// The host a signed installer URL must name; ParseAndVerifyManifest also rewrites an accepted
/// URL's host to this exact spelling.
/// </summary>
private const string DownloadHost = "download.obnolin.example";
        internal const string ProductName = "ObnoLin";
        internal const string ApplicationExecutable = "ObnoLin.exe";
        internal const string PackageSemanticVersion = "0.5.0";
        internal const int BuildNumber = 135;
        internal const string TelemetryEndpoint = "https://telemetry.example/v2/telemetry/events";

/// <summary>
/// Attribution store assigned by Main; it stays null when its setup threw, and the telemetry
/// helpers then return without recording anything.
/// </summary>
private static InstallationState TelemetryStore;
/// <summary>
/// Id of the previous attempt, filled when a new attempt replaces one that had started; it is sent
/// with every event and passed to the child installer as /OBNOLINRETRY.
/// </summary>
private static string TelemetryRetry;
/// <summary>
/// Set by BeginTelemetryAttempt; ApplyOnlinePreFlightDecision clears it on a version hold, so the
/// next begin reuses the same attempt id instead of recording a retry.
/// </summary>
private static bool TelemetryStarted;
/// <summary>
/// Set by PauseDownload while an attempt is live; the next BeginTelemetryAttempt then treats the
/// call as a resume of the same attempt rather than a new one.
/// </summary>
private static bool TelemetryPaused;
/// <summary>
/// Once true, an outcome for the current attempt has been reported, so PauseDownload and
/// CancelTelemetryAttempt add nothing further for it.
/// </summary>
private static bool TelemetryTerminal;
/// <summary>
/// Set after the installer file finished downloading; from then on a cancel is reported as an
/// install outcome instead of a download cancel.
/// </summary>
private static bool TelemetryDownloaded;
/// <summary>
/// Records whether cue_download_started went out for this attempt, both to avoid a second one and
/// to suppress paused or cancelled events that would lack a matching start.
/// </summary>
private static bool TelemetryDownloadStartedEmitted;
/// <summary>
/// Clock and trigger of the current attempt, kept so CancelTelemetryAttempt can report an outcome
/// without the window's values.
/// </summary>
private static Stopwatch TelemetryAttemptClock;
private static string TelemetryAttemptTrigger;
/// <summary>
/// Measurement for the bootstrap kind only; BeginTelemetryAttempt sets it to null for the full
/// kind, which is why callers test it before use.
/// </summary>
private static DownloadMeasurement DownloadTiming;
        /// <summary>
        /// The only algorithm label ParseAndVerifyManifest accepts in the manifest's
        /// signatureAlgorithm field; VerifySignature implements the matching check.
        /// </summary>
        private const string SignatureAlgorithm = "RSA-3072-SHA256-PKCS1-v1_5";
        /// <summary>
        /// Upper bound on the manifest's size field, 4294967296 bytes, which is 4 GiB.
        /// </summary>
        private const long MaximumInstallerSize = 4294967296L;
        private const int MaximumManifestBytes = 65536;
        private const int MaxDirectoryProbeDepth = 256;
        /// <summary>
        /// Progress callback that Main sets only around DownloadWithResume and clears in a finally,
        /// so a later download never reports into a stale window.
        /// </summary>
        private static Action<long, long> DownloadProgress;
        /// <summary>
        /// Shared by every request and retry wait; a cancelled source stays cancelled, so
        /// ResetDownload swaps in a new one.
        /// </summary>
        private static CancellationTokenSource DownloadCancellation = new CancellationTokenSource();
        /// <summary>
        /// Current attempt id in D format; it is replaced when a started attempt is retried and
        /// passed to the child installer, whose committed result is later looked up by this id.
        /// </summary>
        private static string TelemetryAttempt = Guid.NewGuid().ToString("D");
        /// <summary>
        /// "bootstrap" for the online download path and "full" when a --payload= argument is
        /// present; Main sets it before any attempt begins.
        /// </summary>
        private static string TelemetryKind = "bootstrap";
        /// <summary>
        /// One of "upgrade", "first_run" or "unknown"; the installer's own result can update it
        /// after the child process exits.
        /// </summary>
        private static string InstallationKind = "unknown";
        /// <summary>
        /// Version-4 UUID text, case-insensitive; for example a value with 5 in the version
        /// position is rejected.
        /// </summary>
        private static readonly Regex InstallIdPattern = new Regex(@"\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Loose version check for the manifest: 1 to 80 characters from letters, digits and . _ +
        /// -.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(@"\A[A-Za-z0-9._+-]{1,80}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Strict SemVer with no leading zeros; "1.2.3-rc.1+b.7" matches with groups 1, 2, 3, while
        /// "01.2.3" and "1.2" do not.
        /// </summary>
        private static readonly Regex SemanticVersionPattern = new Regex(@"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-[0-9A-Za-z]+(?:\.[0-9A-Za-z]+)*)?(?:\+[0-9A-Za-z]+(?:\.[0-9A-Za-z]+)*)?\z", RegexOptions.CultureInvariant);
        private static readonly Regex WindowsFourPartVersionPattern = new Regex(@"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// A positive integer of 1 to 16 digits without a leading zero; Main still rejects values
        /// above Int32.MaxValue when it parses the number.
        /// </summary>
        private static readonly Regex BuildPattern = new Regex(@"\A[1-9][0-9]{0,15}\z", RegexOptions.CultureInvariant);
        private static readonly Regex BuildVersionPattern = new Regex(@"\A([1-9][0-9]{0,9})(?:\.0(?:\.0(?:\.0)?)?)?\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only lowercase hex is accepted, so ParseManifestFields lowercases the hash before
        /// testing it.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Sixteen namespace bytes that InstallerAppGuid places before the application id when
        /// hashing.
        /// </summary>
        private static readonly byte[] ElectronBuilderNamespaceBytes = new byte[] {
            0x50, 0xe0, 0x65, 0xbc, 0x31, 0x34, 0x11, 0xe6,
            0x9b, 0xab, 0x38, 0xc9, 0x86, 0x2b, 0xda, 0xf3
        };
        /// <summary>
        /// ParseManifestFields requires the signed payload to contain exactly as many entries as
        /// this array has, twelve.
        /// </summary>
        private static readonly string[] ManifestKeys = new string[] {
            "schemaVersion", "platform", "arch", "version", "buildNumber", "url",
            "size", "sha256", "publisher", "environment", "appId", "minimumWindowsVersion"
        };

internal static bool DownloadPaused
{
    // Reads the token state, so it stays true after a pause until ResetDownload installs a fresh
    // source.
    get { return DownloadCancellation.IsCancellationRequested; }
}

/// <summary>
/// The paused event goes out only for a live, unpaused attempt, and for the bootstrap kind only
/// after its start event; the token is cancelled in every case, which aborts in-flight requests
/// through their registered callbacks.
/// </summary>
internal static void PauseDownload()
{
    if (TelemetryStarted && !TelemetryTerminal && !TelemetryPaused)
    {
        TelemetryPaused = true;
        if (TelemetryKind != "bootstrap" || TelemetryDownloadStartedEmitted) { TryQueue(TelemetryStore, "cue_download_paused", "paused", null); }
    }
    DownloadCancellation.Cancel();
}

/// <summary>
/// Opens a new attempt or resumes a paused one. With deferDownloadStarted the begin log and
/// cue_download_started are held back for EmitDownloadStartedIfNeeded, which lets Main avoid a
/// start event when the version check ends the attempt before any download.
/// </summary>
private static void BeginTelemetryAttempt(
    string trigger,
    Stopwatch clickClock,
    bool deferDownloadStarted = false)
{
    // Resuming means the attempt had started, was paused and has no outcome yet; only then is the
    // attempt id kept.
    bool resuming = TelemetryStarted && TelemetryPaused && !TelemetryTerminal;
    if (TelemetryStarted && !resuming)
    {
        // The old id moves to TelemetryRetry so the new attempt's events and the child installer
        // can point back to it.
        TelemetryRetry = TelemetryAttempt;
        TelemetryAttempt = Guid.NewGuid().ToString("D");
        // A deferred start postpones the retry click as well; EmitDownloadStartedIfNeeded sends it
        // later.
        if (TelemetryKind == "bootstrap" && trigger == "manual" && !deferDownloadStarted)
        {
            TryQueue(TelemetryStore, "cue_downloader_retry_clicked", "started", null, null, trigger);
        }
    }
    // A new attempt gets a fresh measurement, while a resume keeps the old one so its byte counts
    // and timings continue.
    if (!resuming) { DownloadTiming = TelemetryKind == "bootstrap" ? new DownloadMeasurement(trigger, clickClock) : null; TelemetryDownloadStartedEmitted = false; }
    TelemetryAttemptClock = clickClock;
    TelemetryAttemptTrigger = trigger;
    TelemetryStarted = true;
    TelemetryPaused = false;
    TelemetryTerminal = false;
    TelemetryDownloaded = false;
    // Neither a resume nor a deferred start writes the begin step here; for the full kind it is
    // tagged with build 135, the fixed build the offline payload must carry.
    if (!resuming && !deferDownloadStarted)
        RecordInstallLog("begin", "started", clickClock, null, null, null, TelemetryKind == "full" ? BuildNumber : (int?)null);
    if (TelemetryKind == "bootstrap")
    {
        // A resume is always reported as resumed and also counts as the start event for the
        // attempt.
        if (resuming) { TelemetryDownloadStartedEmitted = true; TryQueue(TelemetryStore, "cue_download_resumed", "resumed", null); }
        else if (!deferDownloadStarted)
        {
            TelemetryDownloadStartedEmitted = true;
            TryQueue(TelemetryStore, "cue_download_started", "started", null, null, trigger);
        }
    }
}

// Emits a deferred download_started event once per attempt; guarded by
// TelemetryDownloadStartedEmitted.
private static void EmitDownloadStartedIfNeeded(string trigger, Stopwatch clickClock)
{
    // Only the bootstrap kind has a deferred start, and the flag makes a second call a no-op.
    if (TelemetryKind != "bootstrap" || TelemetryDownloadStartedEmitted) { return; }
    TelemetryDownloadStartedEmitted = true;
    // A set TelemetryRetry means an earlier attempt existed, so a manual trigger here is reported
    // as a retry click before the start.
    if (TelemetryRetry != null && trigger == "manual")
    {
        TryQueue(TelemetryStore, "cue_downloader_retry_clicked", "started", null, null, trigger);
    }
    RecordInstallLog("begin", "started", clickClock);
    TryQueue(TelemetryStore, "cue_download_started", "started", null, null, trigger);
}
        internal static void CancelTelemetryAttempt()
{
    // Nothing happens before the first attempt or after its outcome was reported.
    if (!TelemetryStarted || TelemetryTerminal) { return; }
    TelemetryTerminal = true;
    // Once the file is downloaded, or for the full kind, the cancel is an install outcome at the
    // prepare stage; the bootstrap case reads the target build that Main stored in the
    // measurement.
    if (TelemetryDownloaded || TelemetryKind == "full")
    {
        int target = TelemetryKind == "full" ? BuildNumber : DownloadTiming.TargetBuild;
        ReportInstallOutcome("cancelled", TelemetryAttemptClock, TelemetryAttemptTrigger, target, 0L, "prepare", null);
        return;
    }
    // Before download completes, a cancel is reported only if the start event went out, so the
    // event stream never has a cancel without a start.
    if (!TelemetryDownloadStartedEmitted || DownloadTiming == null) { return; }
    TryQueue(TelemetryStore, "cue_download_cancelled", "cancelled", "cancelled", DownloadTiming.Clock.ElapsedMilliseconds);
    QueueDiagnostic("cue_download_diagnostic", "cancelled", DownloadTiming.Snapshot(null));
    RecordInstallLog("download", "cancelled", DownloadTiming.Clock, "cancelled", null, null, null, true);
}

        /// <summary>
        /// Must run before network work resumes after PauseDownload, otherwise
        /// FetchManifestWithRetry and DownloadWithResume throw OperationCanceledException at once.
        /// </summary>
        internal static void ResetDownload()
        {
            DownloadCancellation.Dispose();
            DownloadCancellation = new CancellationTokenSource();
        }

        /// <summary>
        /// Full kind only. Only "upgrade" and "first_run" survive from the observed kind; anything
        /// else becomes "unknown".
        /// </summary>
        internal static void RecordOfflineInstallIntent(string trigger, Stopwatch clock, string observedInstallationKind = null)
        {
            if (TelemetryKind != "full") return;
            // Read before BeginTelemetryAttempt sets TelemetryStarted, so it separates the first
            // install click from a retry click.
            bool secondAttempt = TelemetryStarted;
            InstallationKind = observedInstallationKind == "upgrade" || observedInstallationKind == "first_run"
                ? observedInstallationKind : "unknown";
            BeginTelemetryAttempt(trigger, clock);
            TryQueue(TelemetryStore, "cue_install_started", "started", null, null, trigger);
            if (trigger == "manual") RecordOfflineUi(secondAttempt ? "retry_clicked" : "install_clicked");
        }

        /// <summary>
        /// Sent for the full kind, or for any kind when launchAttempt passes
        /// InstallationState.IsAttempt, in which case the id is attached as launch_attempt_id.
        /// </summary>
        internal static void RecordOfflineUi(string step, string launchAttempt = null)
        {
            bool linked = InstallationState.IsAttempt(launchAttempt);
            if (TelemetryKind != "full" && !linked) return;
            var fields = new Dictionary<string, object> { { "ui_step", step } };
            if (linked) fields["launch_attempt_id"] = launchAttempt;
            QueueDiagnostic("cue_install_ui", "success", fields);
        }

        internal static void RecordOfflinePhase(string phase)
        {
            if (TelemetryKind == "full") QueueDiagnostic("cue_install_phase_started", "started", new Dictionary<string,object>{{"install_stage",phase}});
        }

        /// <summary>
        /// Reports an installation directory the user picked that failed validation. The full kind
        /// records a failed prepare outcome with build 135 and shows the failure UI; the bootstrap
        /// kind records a failed download with code invalid_destination.
        /// </summary>
        internal static void RecordRejectedSelection(string trigger, Stopwatch clickClock, Exception error)
        {
            if (TelemetryKind == "full")
            {
                // An attempt is opened only when none is live, so a rejection during a running
                // attempt reports against that attempt.
                if (!TelemetryStarted || TelemetryTerminal) BeginTelemetryAttempt(trigger, clickClock);
                // The click clock is stopped so the reported duration ends at the rejection.
                clickClock.Stop();
                TryQueue(TelemetryStore, "cue_install_started", "started", null, null, trigger);
                ReportInstallOutcome("failed", clickClock, trigger, BuildNumber, 0L, "prepare",
                    new InstallPhaseFailure("Installation directory is invalid.", "invalid_destination", null, error));
                RecordOfflineUi("failure_shown");
                return;
            }
            // While paused the rejection is ignored, leaving the paused attempt untouched.
            if (TelemetryPaused && !TelemetryTerminal) { return; }
            InstallationKind = "unknown";
            // This begin is not deferred, so for the bootstrap kind it emits the start event that
            // the failed event below pairs with, and a prior attempt turns into a retry.
            BeginTelemetryAttempt(trigger, clickClock);
            // The stage is forced to prepare so the diagnostic shows the failure before any
            // manifest or transfer work.
            DownloadTiming.Stage = "prepare";
            DownloadTiming.Clock.Stop();
            TryQueue(TelemetryStore, "cue_download_failed", "failed", DownloadFailureInfo(error), DownloadTiming.Clock.ElapsedMilliseconds);
            QueueDiagnostic("cue_download_diagnostic", "failed", DownloadTiming.Snapshot(new InstallPhaseFailure(
                "Installation directory is invalid.", "invalid_destination", null, error)));
            RecordInstallLog("download", "failed", DownloadTiming.Clock, "invalid_destination", null, null, null, true);
        }

        [STAThread]
        static int Main()
        {
            Application.EnableVisualStyles();
            // OR-ing keeps whatever protocols are already enabled and adds TLS 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            bool ownsMutex = false;
            // The Local\ prefix scopes the mutex to the current session, so a second copy in the
            // same session exits with code 2.
            using (Mutex singleInstance = new Mutex(false, "Local\\ai.obnolin.BootstrapDownload"))
            {
                try
                {
                    // A zero timeout makes this a non-blocking test; an abandoned mutex is still
                    // acquired by the waiter, so it counts as owned.
                    try { ownsMutex = singleInstance.WaitOne(TimeSpan.Zero, false); }
                    catch (AbandonedMutexException) { ownsMutex = true; }
                    if (!ownsMutex) { ShowError("ObnoLin is already downloading."); return 2; }
                    // The campaign id comes from the executable name, or from a --payload= file
                    // name when one is given.
                    string cid = ResolveCidFromCommandLineArgs(Environment.GetCommandLineArgs(), null, null);
                    string attributionRoot = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        ProductName, "Attribution");
                    // Attribution is best-effort; a malformed local identity must
                    // never block installation.
                    InstallationState attribution = null;
                    // Any failure while building the store leaves attribution null or partly set
                    // up; installation continues either way.
                    try
                    {
                        attribution = new InstallationState(attributionRoot);
                        attribution.EnsureIdentity(cid);
                    }
                    catch { }
                    // The last --payload= argument wins, and its presence alone switches the run
                    // to the full kind.
                    string offlinePayload = null;
                    foreach (string argument in Environment.GetCommandLineArgs())
                    {
                        if (argument.StartsWith("--payload=", StringComparison.Ordinal))
                            offlinePayload = argument.Substring("--payload=".Length);
                    }
                    TelemetryStore = attribution;
                    TelemetryKind = offlinePayload == null ? "bootstrap" : "full";
                    InstallerSelection selection = new InstallerSelection();
                    int exitCode = 1223;
                    // The first delegate is the install work InstallerWindow invokes; every
                    // exception inside it is reported as a download or install failure and then
                    // rethrown to the window.
                    using (InstallerWindow ui = new InstallerWindow(delegate(InstallerWindow window)
                    {
                        // Registry install locations and probes are read afresh for each run of
                        // the work delegate.
                        ManualScopeProbeEnvironment initialScope = ReadInstallScopeEnvironment();
                        InstallationKind = ObserveInstallationKind(window.InstallDirectory, initialScope);
                        // Online only, the attempt opens before the manifest fetch so manifest
                        // events carry its id, while the start event waits for the version check.
                        if (offlinePayload == null) BeginTelemetryAttempt(window.StartTrigger, window.ClickClock, true);
                        // A local reference is kept because a later BeginTelemetryAttempt can
                        // replace the static field.
                        DownloadMeasurement downloadTiming = DownloadTiming;
                        // For the full kind the install duration counts from the click; online,
                        // the install clock starts only after the download.
                        Stopwatch installClock = offlinePayload == null ? null : window.ClickClock;
                        string installStage = "prepare";
                        long verifyMilliseconds = 0L;
                        // The full kind targets fixed build 135; online the build comes from the
                        // manifest.
                        int targetBuild = offlinePayload == null ? 0 : BuildNumber;
                        try
                        {
                            string readyInstallerPath = offlinePayload;
                            InstallerManifest manifest = null;
                            if (readyInstallerPath == null)
                            {
                                window.Status(InstallerLocale.Text("checkingLatestVersion"), InstallerLocale.Text("wait"), -1, false);
                                // The fetch runs as a delegate handed to selection.Resolve;
                                // manifest start, completion and failure events wrap it, and a
                                // failure is rethrown unchanged.
                                manifest = selection.Resolve(delegate
                                {
                                    TryQueue(attribution, "cue_download_manifest_started", "started", null);
                                    try
                                    {
                                        InstallerManifest resolved = LoadManifestWithRetry(new Uri("https://download.obnolin.example/obnolin/production/stable/win/latest.json"), downloadTiming);
                                        TryQueue(attribution, "cue_download_manifest_completed", "success", null);
                                        return resolved;
                                    }
                                    catch (Exception error)
                                    {
                                        TryQueue(attribution, "cue_download_manifest_failed", "failed", DownloadFailureInfo(error));
                                        throw;
                                    }
                                });
                                // Requests counted while still in the manifest stage are cleared
                                // so later diagnostics count transfer requests only.
                                if (downloadTiming.Stage == "manifest") downloadTiming.Requests = 0;
                                downloadTiming.Stage = "prepare";
                                downloadTiming.HttpStatus = 0;
                                downloadTiming.Payload = manifest.Size;
                                // BeginTelemetryAttempt nowhere checks this: BuildPattern allows
                                // 16 digits, but NumberStyles.None parsing rejects values above
                                // Int32.MaxValue, so "3000000000" fails here.
                                if (!int.TryParse(manifest.BuildNumber, NumberStyles.None, CultureInfo.InvariantCulture, out targetBuild) || targetBuild <= 0)
                                {
                                    throw new InvalidDataException("Manifest build number is invalid.");
                                }
                                if (downloadTiming != null) { downloadTiming.TargetBuild = targetBuild; }
                                window.SetResolvedTargetVersion(manifest.Version, targetBuild);
                                // A hold returns normally and ends the work; an unsafe target
                                // throws into the failure path below.
                                if (ApplyOnlinePreFlightDecision(
                                    EvaluateInstalledVersion(window.InstallDirectory, manifest.Version, targetBuild, initialScope),
                                    window, downloadTiming, targetBuild))
                                {
                                    return;
                                }
                                // Only now, after the version check passed, do the deferred start
                                // events go out.
                                EmitDownloadStartedIfNeeded(window.StartTrigger, window.ClickClock);
                                RecordInstallLog("download", "started", downloadTiming.Clock, null, null, null, targetBuild);
                                // A fixed folder under the user's temp path, so a partial or
                                // finished file from an earlier run can be reused.
                                string tempRoot = Path.Combine(Path.GetTempPath(), "ai.obnolin.Bootstrap");
                                try
                                {
                                    Directory.CreateDirectory(tempRoot);
                                }
                                catch (IOException error)
                                {
                                    // A full disk while creating the folder becomes an
                                    // InstallerSpace failure for the temp path; other IO errors
                                    // are rethrown as they are.
                                    if (FailureCode(error) == "disk_full")
                                    {
                                        throw InstallerSpace.Failure(true, Path.GetTempPath(), error.HResult & 0xffff, error, null, true);
                                    }
                                    throw;
                                }
                                // The name embeds the first 16 hex characters of the signed hash,
                                // so a file cached for another release has a different name and is
                                // never taken by the size-only cache check.
                                readyInstallerPath = Path.Combine(tempRoot, "ObnoLinInstaller." + manifest.Sha256.Substring(0, 16) + ".exe");
                                string status = "ObnoLin v" + manifest.Version;
                                // Percent is received*100/total in 64-bit math; 52428800 of
                                // 104857600 bytes gives 50, and total is the manifest size, which
                                // is always above zero.
                                DownloadProgress = delegate(long received, long total)
                                {
                                    window.Status(InstallerLocale.Text("downloading"), string.Format(CultureInfo.InvariantCulture, "v{0} · {1:F1} MB / {2:F1} MB", manifest.Version, received / 1048576.0, total / 1048576.0), (int)(received * 100L / total), true);
                                };
                                window.Status(InstallerLocale.Text("downloading"), status, -1, true);
                                downloadTiming.Stage = "transfer";
                                // The callback is cleared even when the download throws, so no
                                // later progress reaches this window.
                                try { DownloadWithResume(manifest, readyInstallerPath, downloadTiming); }
                                finally { DownloadProgress = null; }
                                downloadTiming.Clock.Stop();
                                // Marks the download done so a cancel from here on is reported as
                                // an install outcome.
                                TelemetryDownloaded = true;
                                TryQueue(attribution, "cue_download_completed", "success", null, downloadTiming.Clock.ElapsedMilliseconds);
                                QueueDiagnostic("cue_download_diagnostic", "success", downloadTiming.Snapshot(null));
                                RecordInstallLog("download", "success", downloadTiming.Clock, null, null, null, targetBuild);
                            }
                            else
                            {
                                // The offline payload is compared as version 0.5.0 build 135, the
                                // same identity VerifyOfflinePayload demands of the file.
                                if (ApplyOfflinePreFlightDecision(
                                    EvaluateInstalledVersion(window.InstallDirectory, PackageSemanticVersion, targetBuild, initialScope),
                                    window, InstallationKind, targetBuild))
                                {
                                    return;
                                }
                                // The install intent is recorded only after the version check, so
                                // a held offline run sends no install start.
                                RecordOfflineInstallIntent(
                                    window.StartTrigger, window.ClickClock, InstallationKind);
                            }
                            // Online runs time the install from here; the full kind already uses
                            // the click clock.
                            if (installClock == null) { installClock = Stopwatch.StartNew(); }
                            RunInstallStage(delegate
                            {
                                installStage = "verify";
                                RecordInstallLog(installStage, "started", installClock, null, null, null, targetBuild);
                                window.Status(InstallerLocale.Text("checking"), InstallerLocale.Text("wait"), -1, false);
                                // Measures verification separately so its duration can be reported
                                // even when a later stage fails.
                                Stopwatch verifyClock = Stopwatch.StartNew();
                                FileStream lockedInstaller = null;
                                try
                                {
                                    try
                                    {
                                        ObserveVerification(delegate
                                        {
                                            // Both verifiers return an open read handle that
                                            // blocks writers, which is what keeps the checked
                                            // bytes unchanged until launch.
                                            lockedInstaller = manifest != null
                                                ? VerifyDownloadedInstaller(manifest, readyInstallerPath)
                                                : VerifyOfflinePayload(readyInstallerPath);
                                        });
                                    }
                                    catch
                                    {
                                        // On a failed check the handle is released; only a
                                        // downloaded file is deleted, so the next try downloads
                                        // again, while an offline payload is left in place.
                                        if (lockedInstaller != null)
                                        {
                                            lockedInstaller.Dispose();
                                            lockedInstaller = null;
                                        }
                                        if (manifest != null)
                                        {
                                            try { File.Delete(readyInstallerPath); } catch { }
                                        }
                                        throw;
                                    }
                                    finally { verifyMilliseconds = verifyClock.ElapsedMilliseconds; }
                                    // The stage switches to prepare before scope checks and launch
                                    // so a failure there is reported at the right stage.
                                    installStage = "prepare";
                                    RecordInstallLog(installStage, "started", installClock, null, null, null, targetBuild);
                                    RecordOfflinePhase(installStage);
                                    window.Status(InstallerLocale.Text("installing"), InstallerLocale.Text("wait"), -1, false);
                                    // StartInstaller disposes the handle right after its launch
                                    // attempt; the phase callback keeps installStage and the logs
                                    // in step with launch, execute and check_target.
                                    StartInstaller(readyInstallerPath, lockedInstaller, window, manifest == null ? PackageSemanticVersion : manifest.Version, targetBuild, delegate(string stage) {
                                        installStage = stage;
                                        RecordOfflinePhase(stage);
                                        RecordInstallLog(stage, "started", installClock, null, null, null, targetBuild);
                                    });
                                    // After StartInstaller returns, the handle is already
                                    // released, so the reference is dropped to keep the finally
                                    // from disposing it again.
                                    lockedInstaller = null;
                                }
                                finally { if (lockedInstaller != null) { lockedInstaller.Dispose(); } }
                                // Success is reported first; the committed result written by the
                                // child under this attempt id is then checked.
                                installClock.Stop();
                                ReportInstallOutcome("success", installClock, window.StartTrigger, targetBuild, verifyMilliseconds, installStage);
                                if (attribution != null)
                                {
                                    // A committed failure is rethrown into the failure path, a
                                    // committed success is also queued as an install success, and
                                    // the installed executable is recorded against the attempt.
                                    var committed = attribution.ReadCommittedInstallResult(TelemetryAttempt, targetBuild);
                                    ThrowIfCommittedFailure(committed);
                                    if (committed != null && Object.Equals(committed["state"], "success"))
                                        attribution.QueueInstallSuccess(TelemetryAttempt);
                                    attribution.RecordInstalledTarget(TelemetryAttempt,
                                        Path.Combine(window.InstallDirectory, ApplicationExecutable), targetBuild);
                                }
                            }, window.StartTrigger);
                            // The attempt is finished, so a pause or cancel afterwards reports
                            // nothing.
                            TelemetryTerminal = true;
                        }
                        catch (Exception error)
                        {
                            // Once installClock exists the failure is an install outcome,
                            // cancellation or failure by code; before that it is a download
                            // failure unless paused or cancelled.
                            if (installClock != null)
                            {
                                installClock.Stop();
                                ReportInstallOutcome(IsInstallCancellation(error) ? "cancelled" : "failed", installClock, window.StartTrigger, targetBuild, verifyMilliseconds, installStage, error);
                            }
                            else if (!TelemetryPaused && downloadTiming != null && ShouldReportDownloadFailure(error, DownloadPaused))
                            {
                                // The start event is sent first if still deferred, so the failure
                                // has a matching start.
                                EmitDownloadStartedIfNeeded(window.StartTrigger, window.ClickClock);
                                downloadTiming.Clock.Stop();
                                TryQueue(attribution, "cue_download_failed", "failed", DownloadFailureInfo(error), downloadTiming.Clock.ElapsedMilliseconds);
                                QueueDiagnostic("cue_download_diagnostic", "failed", downloadTiming.Snapshot(error));
                                RecordInstallLog("download", "failed", downloadTiming.Clock, FailureCode(error), null, null, targetBuild, true);
                            }
                            throw;
                        }
                    }, 0f, true, null, delegate {
                        if (offlinePayload == null)
                        {
                            TryQueue(attribution, "cue_downloader_open", "success", null);
                        }
                        else
                        {
                            RecordOfflineUi("welcome_shown");
                        }
                        if (attribution != null) attribution.FlushEventsAsync();
                    }, ReadInstallScopeEnvironment(), IsDynamicOnlineBootstrap(offlinePayload)))
                    {
                        Application.Run(ui);
                        exitCode = ui.InstallExitCode;
                    }
                    // Lets queued events finish sending before the process exits with the window's
                    // code.
                    if (attribution != null) attribution.WaitForImmediateEvents();
                    return exitCode;
                }
                catch (Exception error)
                {
                    // Errors that escape the window are shown through SafeMessage and return exit
                    // code 1.
                    ShowError("ObnoLin could not be installed safely.\n\n" + SafeMessage(error));
                    return 1;
                }
                finally
                {
                    // Only the owner may release a mutex, so a copy that did not acquire it skips
                    // the release.
                    if (ownsMutex) singleInstance.ReleaseMutex();
                }
            }
        }

        // Parses the campaign id from the download executable name.
        internal static string ParseCidFromExecutableName(string fileName)
        {
            return InstallationState.ParseFilename(fileName, ProductName, true);
        }

        // Resolves the campaign id from the executable name in Args[0]; a
        // --payload argument overrides it.
        internal static string ResolveCidFromCommandLineArgs(
            string[] args, string productName = null, string packageVersion = null)
        {
            // Args[0] is used only for its file name. Without a product name or package version
            // the default parse is used; otherwise both are passed to ParseFilename. A --payload=
            // file name replaces that result with the third argument false instead of true, the
            // last such argument wins, and null entries are skipped.
            if (args == null || args.Length == 0) { return null; }
            string name = string.IsNullOrEmpty(productName) ? ProductName : productName;
            string cid = string.IsNullOrEmpty(productName) && packageVersion == null
                ? ParseCidFromExecutableName(Path.GetFileName(args[0]))
                : InstallationState.ParseFilename(Path.GetFileName(args[0]), name, true, packageVersion);
            foreach (string argument in args)
            {
                if (argument != null && argument.StartsWith("--payload=", StringComparison.Ordinal))
                    cid = InstallationState.ParseFilename(Path.GetFileName(argument.Substring("--payload=".Length)), name, false, packageVersion);
            }
            return cid;
        }

        /// <summary>
        /// The bootstrap is dynamic only when no offline payload was given.
        /// </summary>
        internal static bool IsDynamicOnlineBootstrap(string offlinePayload)
        {
            return offlinePayload == null;
        }

        /// <summary>
        /// Applies the pre-flight version decision on the online path.
        /// </summary>
        internal static bool ApplyOnlinePreFlightDecision(
            PreFlightVersionDecision decision,
            InstallerWindow ui,
            DownloadMeasurement downloadTiming,
            int targetBuild)
        {
            // Returns true when installation must stop for a version hold. An unsafe target throws
            // instead of holding. On a hold TelemetryStarted is cleared, so the next
            // BeginTelemetryAttempt keeps the same attempt id without recording a retry, and the
            // skipped prepare step records why it stopped.
            if (decision == null) return false;
            if (decision.Relation == InstalledVersionRelation.UnsafeTarget)
            {
                throw new InstallPhaseFailure(
                    InstallerLocale.Text("invalidPath"), "invalid_destination", 3);
            }
            if (!ShouldHoldForInstalledVersion(decision, ui)) return false;
            TelemetryStarted = false;
            TelemetryTerminal = true;
            if (downloadTiming != null) downloadTiming.Clock.Stop();
            RecordInstallLog("prepare", "skipped",
                downloadTiming != null ? downloadTiming.Clock : ui != null ? ui.ClickClock : null,
                decision.Relation == InstalledVersionRelation.Newer
                    ? "newer_version_installed" : "same_version_installed", null, null, targetBuild);
            if (ui != null) ui.SetVersionHold(decision);
            return true;
        }

        // Applies the pre-flight version decision on the offline path.
        internal static bool ApplyOfflinePreFlightDecision(
            PreFlightVersionDecision decision,
            InstallerWindow ui,
            string observedInstallationKind,
            int targetBuild)
        {
            // Unlike the online path, an unsafe target first records the install intent so the
            // failure belongs to a started attempt, and a hold leaves TelemetryStarted set.
            if (decision == null) return false;
            if (decision.Relation == InstalledVersionRelation.UnsafeTarget)
            {
                RecordOfflineInstallIntent(ui != null ? ui.StartTrigger : "automatic",
                    ui != null ? ui.ClickClock : Stopwatch.StartNew(), observedInstallationKind);
                throw new InstallPhaseFailure(
                    InstallerLocale.Text("invalidPath"), "invalid_destination", 3);
            }
            if (!ShouldHoldForInstalledVersion(decision, ui)) return false;
            TelemetryTerminal = true;
            RecordInstallLog("prepare", "skipped", ui != null ? ui.ClickClock : null,
                decision.Relation == InstalledVersionRelation.Newer
                    ? "newer_version_installed" : "same_version_installed", null, null, targetBuild);
            if (ui != null) ui.SetVersionHold(decision);
            return true;
        }

        // Strict SemVer: no leading zeros; prerelease/build identifiers are
        // dot-separated and alphanumeric.
        internal static bool TryParseSemanticVersion(string raw, out int major, out int minor, out int patch)
        {
            // Prerelease and build suffixes are matched but dropped, so "1.2.3-rc.1" and "1.2.3"
            // parse to the same triple; a digit run above Int32.MaxValue passes the pattern but
            // fails parsing.
            major = 0; minor = 0; patch = 0;
            if (string.IsNullOrEmpty(raw)) { return false; }
            Match match = SemanticVersionPattern.Match(raw);
            if (!match.Success) { return false; }
            return int.TryParse(match.Groups[1].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out major)
                && int.TryParse(match.Groups[2].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out minor)
                && int.TryParse(match.Groups[3].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out patch);
        }

        // Fallback chain: SemVer ProductVersion -> Windows four-part
        // ProductVersion -> nonzero PE product version fields. All-zero
        // product metadata is not a version.
        internal static bool TryParseInstalledProductVersion(
            string rawProductVersion, int productMajorPart, int productMinorPart,
            int productBuildPart, out int major, out int minor, out int patch)
        {
            major = 0; minor = 0; patch = 0;
            if (TryParseSemanticVersion(rawProductVersion, out major, out minor, out patch))
            { return true; }
            if (!string.IsNullOrEmpty(rawProductVersion))
            {
                Match match = WindowsFourPartVersionPattern.Match(rawProductVersion);
                if (match.Success
                    && int.TryParse(match.Groups[1].Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out major)
                    && int.TryParse(match.Groups[2].Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out minor)
                    && int.TryParse(match.Groups[3].Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out patch))
                { return true; }
            }
            bool allZero = productMajorPart == 0 && productMinorPart == 0
                && productBuildPart == 0;
            if (productMajorPart >= 0 && productMinorPart >= 0 && productBuildPart >= 0
                && !allZero)
            {
                major = productMajorPart;
                minor = productMinorPart;
                patch = productBuildPart;
                return true;
            }
            // The outputs are zeroed again because a failed TryParse chain above can leave partial
            // values.
            major = 0; minor = 0; patch = 0;
            return false;
        }

        // A positive integer, optionally followed by up to three ".0" parts.
        internal static bool TryParseBuildNumber(string raw, out int buildNumber)
        {
            // "135.0.0" gives 135; "0" fails the pattern; "9999999999" matches 10 digits but
            // overflows Int32 and returns false.
            buildNumber = 0;
            if (string.IsNullOrEmpty(raw)) { return false; }
            Match match = BuildVersionPattern.Match(raw);
            if (!match.Success) { return false; }
            return int.TryParse(match.Groups[1].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out buildNumber) && buildNumber > 0;
        }

        internal static bool TryParseInstalledBuildNumber(
            string rawFileVersion, int fileMajorPart, int fileMinorPart,
            int fileBuildPart, int filePrivatePart, out int buildNumber)
        {
            if (TryParseBuildNumber(rawFileVersion, out buildNumber)) { return true; }
            if (fileMajorPart > 0 && fileMinorPart == 0 && fileBuildPart == 0
                && filePrivatePart == 0)
            {
                buildNumber = fileMajorPart;
                return true;
            }
            buildNumber = 0;
            return false;
        }

        // A match REQUIRES a ObnoLin ProductName (exact ordinal), parseable
        // version and exact parseable build; otherwise foreign, or match-unreadable
        // when ProductName matches but values cannot be read.
        internal static InstalledProductVersion ParseInstalledFileVersionInfo(
            string expectedProductName, string actualProductName,
            string rawProductVersion, int productMajorPart, int productMinorPart,
            int productBuildPart, string rawFileVersion, int fileMajorPart,
            int fileMinorPart, int fileBuildPart, int filePrivatePart)
        {
            // A name that differs only in case is still treated as another product.
            if (!string.Equals(actualProductName, expectedProductName, StringComparison.Ordinal))
            { return InstalledProductVersion.Foreign(); }
            int major, minor, patch, build;
            if (!TryParseInstalledProductVersion(rawProductVersion, productMajorPart,
                    productMinorPart, productBuildPart, out major, out minor, out patch))
            { return InstalledProductVersion.MatchUnreadable(rawProductVersion); }
            if (!TryParseInstalledBuildNumber(rawFileVersion, fileMajorPart,
                fileMinorPart, fileBuildPart, filePrivatePart, out build))
            { return InstalledProductVersion.MatchUnreadable(rawProductVersion); }
            return InstalledProductVersion.Match(major, minor, patch, build, rawProductVersion);
        }

        // Candidate is typically from the manifest or offline payload metadata.
        internal static InstalledVersionRelation CompareVersions(
            string installedVersion, int installedBuild,
            string candidateVersion, int candidateBuild)
        {
            // Any unparsable version or non-positive build returns Unreadable before any part is
            // compared.
            if (!TryParseSemanticVersion(installedVersion, out int instMajor, out int instMinor, out int instPatch)
                || !TryParseSemanticVersion(candidateVersion, out int candMajor, out int candMinor, out int candPatch)
                || installedBuild <= 0 || candidateBuild <= 0)
            { return InstalledVersionRelation.Unreadable; }
            return CompareVersionTuples(instMajor, instMinor, instPatch, installedBuild,
                candMajor, candMinor, candPatch, candidateBuild);
        }

        // Compares major, minor, patch, then build; all equal is Same.
        private static InstalledVersionRelation CompareVersionTuples(
            int instMajor, int instMinor, int instPatch, int instBuild,
            int candMajor, int candMinor, int candPatch, int candBuild)
        {
            // The first differing part decides: installed 1.3.0 build 100 against candidate 1.2.9
            // build 200 is Newer, and 1.2.3 build 135 against 1.2.3 build 140 is Older.
            if (instMajor != candMajor)
            { return instMajor >= candMajor ? InstalledVersionRelation.Newer : InstalledVersionRelation.Older; }
            if (instMinor != candMinor)
            { return instMinor >= candMinor ? InstalledVersionRelation.Newer : InstalledVersionRelation.Older; }
            if (instPatch != candPatch)
            { return instPatch >= candPatch ? InstalledVersionRelation.Newer : InstalledVersionRelation.Older; }
            if (instBuild != candBuild)
            { return instBuild >= candBuild ? InstalledVersionRelation.Newer : InstalledVersionRelation.Older; }
            return InstalledVersionRelation.Same;
        }

        internal static InstalledProductVersion DefaultProbeInstalledVersion(
            string directory, string productName)
        {
            // An empty directory or product name counts as absent.
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(productName))
            { return InstalledProductVersion.Absent(); }
            try
            {
                string executable = Path.Combine(directory, productName + ".exe");
                FileAttributes attributes = File.GetAttributes(executable);
                // A directory or reparse point where the executable should be is reported as an
                // unsafe target, which EvaluateInstalledVersion turns into a refusal to install
                // there.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                    != 0)
                { return InstalledProductVersion.UnsafeTarget(); }
                // Missing files or folders are treated as absent; any other failure, such as
                // denied access, becomes Error and ends as Unreadable.
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(executable);
                return ParseInstalledFileVersionInfo(productName, info.ProductName,
                    info.ProductVersion, info.ProductMajorPart, info.ProductMinorPart,
                    info.ProductBuildPart, info.FileVersion, info.FileMajorPart,
                    info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            }
            catch (FileNotFoundException)
            { return InstalledProductVersion.Absent(); }
            catch (DirectoryNotFoundException)
            { return InstalledProductVersion.Absent(); }
            catch { return InstalledProductVersion.Error(); }
        }

        // Absent means a fresh installation; a path that needs privilege to
        // inspect is Unreadable.
        internal static PreFlightVersionDecision EvaluateInstalledVersion(
            string directory, string candidateVersion, int candidateBuild,
            ManualScopeProbeEnvironment scope = null)
        {
            // The candidate must parse as SemVer with a positive build, or the result is
            // Unreadable without touching the disk.
            string candidateKey;
            if (!TryParseSemanticVersion(candidateVersion, out int candMajor, out int candMinor, out int candPatch)
                || candidateBuild <= 0)
            {
                return new PreFlightVersionDecision(InstalledVersionRelation.Unreadable,
                    directory, null, 0, null, candidateBuild);
            }
            // The key keeps only major.minor.patch, so candidate "2.0.1-beta" is shown and
            // confirmed as "2.0.1".
            candidateKey = string.Format(CultureInfo.InvariantCulture,
                "{0}.{1}.{2}", candMajor, candMinor, candPatch);
            // No directory means nothing can be installed there yet, so it is a fresh
            // installation.
            if (string.IsNullOrEmpty(directory))
            {
                return new PreFlightVersionDecision(InstalledVersionRelation.NotInstalled,
                    directory, null, 0, candidateKey, candidateBuild);
            }
            // Each probe comes from the scope when provided and falls back to the real Windows
            // checks.
            string productName = scope != null && !string.IsNullOrEmpty(scope.ProductName)
                ? scope.ProductName : ProductName;
            Func<string, bool> isSupportedLocalDrive = scope != null && scope.IsSupportedLocalDrive != null
                ? scope.IsSupportedLocalDrive : InstallerWindowsTrust.IsSupportedLocalDrive;
            Func<string, PathProbeStatus> probeDirectory = scope != null && scope.ProbeDirectory != null
                ? scope.ProbeDirectory : InstallerWindowsTrust.ProbeDirectoryStatus;
            string _target;
            bool privileged;
            bool valid = InstallerWindowsTrust.ValidateSafeInstallPath(
                directory, productName, isSupportedLocalDrive, probeDirectory,
                out _target, out privileged);
            if (privileged)
            { return new PreFlightVersionDecision(InstalledVersionRelation.Unreadable,
                directory, null, 0, candidateKey, candidateBuild); }
            // An invalid path that needed no privilege is treated as not installed;
            // ResolveInstallScope refuses such a path before any launch.
            if (!valid)
            {
                return new PreFlightVersionDecision(InstalledVersionRelation.NotInstalled,
                    directory, null, 0, candidateKey, candidateBuild);
            }
            string normalizedDirectory = InstallerWindowsTrust.NormalizeLocalPath(directory);
            InstalledProductVersion probe;
            // An injected version probe wins; a null result from it becomes Error. Otherwise an
            // injected executable probe can settle absence, foreign binaries or errors before the
            // default version read.
            if (scope != null && scope.ProbeInstalledVersion != null)
            { probe = scope.ProbeInstalledVersion(normalizedDirectory)
                ?? InstalledProductVersion.Error(); }
            else if (scope != null && scope.ProbeProductExecutable != null)
            {
                ProductBinaryProbeStatus binaryStatus = scope.ProbeProductExecutable(normalizedDirectory);
                if (binaryStatus == ProductBinaryProbeStatus.Absent)
                    probe = InstalledProductVersion.Absent();
                else if (binaryStatus == ProductBinaryProbeStatus.Foreign)
                    probe = InstalledProductVersion.Foreign();
                else if (binaryStatus == ProductBinaryProbeStatus.Error)
                    probe = InstalledProductVersion.Error();
                else probe = DefaultProbeInstalledVersion(normalizedDirectory, productName);
            }
            else probe = DefaultProbeInstalledVersion(normalizedDirectory, productName);
            if (probe.IsUnsafeTarget)
            { return new PreFlightVersionDecision(InstalledVersionRelation.UnsafeTarget,
                normalizedDirectory, null, 0, candidateKey, candidateBuild); }
            if (probe.Status == ProductBinaryProbeStatus.Absent)
            { return new PreFlightVersionDecision(InstalledVersionRelation.NotInstalled,
                normalizedDirectory, null, 0, candidateKey, candidateBuild); }
            // A binary of another product is not an upgrade target.
            if (probe.Status == ProductBinaryProbeStatus.Foreign)
            { return new PreFlightVersionDecision(InstalledVersionRelation.Foreign,
                normalizedDirectory, null, 0, candidateKey, candidateBuild); }
            // Matching ProductName but unreadable version metadata.
            if (probe.Status != ProductBinaryProbeStatus.Match || !probe.HasValidVersion)
            { return new PreFlightVersionDecision(InstalledVersionRelation.Unreadable,
                normalizedDirectory, null, 0, candidateKey, candidateBuild); }
            // Only a readable, matching binary reaches the comparison, and the decision carries
            // its display version and build for the hold UI.
            InstalledVersionRelation relation = CompareVersionTuples(
                probe.Major, probe.Minor, probe.Patch, probe.BuildNumber,
                candMajor, candMinor, candPatch, candidateBuild);
            return new PreFlightVersionDecision(relation, normalizedDirectory,
                probe.DisplayVersion, probe.BuildNumber, candidateKey, candidateBuild);
        }

        // Newer always holds; same-version holds until the overwrite is
        // confirmed; everything else never holds.
        internal static bool ShouldHoldForInstalledVersion(
            PreFlightVersionDecision decision, InstallerWindow ui)
        {
            // The overwrite confirmation is keyed by directory, candidate version and build, so a
            // confirmation given for another target does not release the hold; without a window a
            // same-version result always holds.
            if (decision == null) { return false; }
            if (decision.Relation == InstalledVersionRelation.Newer) { return true; }
            return decision.Relation == InstalledVersionRelation.Same
                && (ui == null || !ui.IsOverwriteConfirmed(decision.TargetDirectory,
                    decision.CandidateDisplayVersion, decision.CandidateBuildNumber));
        }
        internal static void RunInstallStage(Action install, string trigger = null)
        {
            // Any exception marks the attempt terminal before rethrowing, so a later pause or
            // cancel does not report it again.
            TryQueue(TelemetryStore, "cue_install_started", "started", null, null, trigger);
            try { install(); }
            catch { TelemetryTerminal = true; throw; }
        }

        internal static bool IsInstallCancellation(Exception error)
        {
            // Only the two cancellation codes count; any other failure, including a launch
            // failure, is reported as failed.
            InstallPhaseFailure phase = error as InstallPhaseFailure;
            return phase != null && (phase.Code == "uac_cancelled" || phase.Code == "cancelled");
        }

        internal static ProductBinaryProbeStatus DefaultProbeInstalledFile(
            string directory, string fileName, string productName)
        {
            // Unlike the version probe, a directory or reparse point here is Error, not an unsafe
            // target.
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName))
            { return ProductBinaryProbeStatus.Absent; }
            try
            {
                string file = Path.Combine(directory, fileName);
                FileAttributes attributes = File.GetAttributes(file);
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                { return ProductBinaryProbeStatus.Error; }
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
                // The product name must match exactly, with ordinal comparison.
                return string.Equals(info.ProductName, productName, StringComparison.Ordinal)
                    ? ProductBinaryProbeStatus.Match : ProductBinaryProbeStatus.Foreign;
            }
            catch (FileNotFoundException) { return ProductBinaryProbeStatus.Absent; }
            catch (DirectoryNotFoundException) { return ProductBinaryProbeStatus.Absent; }
            catch { return ProductBinaryProbeStatus.Error; }
        }

        private static ProductBinaryProbeStatus DefaultProbeInstalledExecutable(
            string directory, string productName)
        {
            return DefaultProbeInstalledFile(directory, productName + ".exe", productName);
        }

        private static ProductBinaryProbeStatus DefaultProbeInstalledUninstaller(
            string directory, string productName)
        {
            return DefaultProbeInstalledFile(directory,
                "Uninstall " + productName + ".exe", productName);
        }

        private static ProductBinaryProbeStatus ProbeInstalledExecutable(
            string directory, string productName, ManualScopeProbeEnvironment scope)
        {
            // An empty directory is absent; an injected probe replaces the file check.
            if (string.IsNullOrEmpty(directory)) return ProductBinaryProbeStatus.Absent;
            if (scope != null && scope.ProbeProductExecutable != null)
                return scope.ProbeProductExecutable(directory);
            return DefaultProbeInstalledExecutable(directory, productName);
        }

        private static ProductBinaryProbeStatus ProbeInstalledUninstaller(
            string directory, string productName, ManualScopeProbeEnvironment scope)
        {
            // Same order as the executable probe, using the uninstaller probe from the scope when
            // set.
            if (string.IsNullOrEmpty(directory)) return ProductBinaryProbeStatus.Absent;
            if (scope != null && scope.ProbeProductUninstaller != null)
                return scope.ProbeProductUninstaller(directory);
            return DefaultProbeInstalledUninstaller(directory, productName);
        }

        // A matching executable, or a matching uninstaller where the
        // executable is absent, marks an existing installation.
        private static bool HasExistingProductInstallation(
            string directory, string productName, ManualScopeProbeEnvironment scope)
        {
            // Only an absent executable falls through to the uninstaller; a foreign or unreadable
            // executable answers false at once.
            ProductBinaryProbeStatus executable = ProbeInstalledExecutable(directory, productName, scope);
            if (executable == ProductBinaryProbeStatus.Match) return true;
            if (executable != ProductBinaryProbeStatus.Absent) return false;
            return ProbeInstalledUninstaller(directory, productName, scope) == ProductBinaryProbeStatus.Match;
        }

        // An existing installation is an upgrade; absence everywhere is
        // first_run; any read or probe failure leaves it unknown.
        internal static string ObserveInstallationKind(
            string directory, ManualScopeProbeEnvironment scope = null)
        {
            // The chosen directory is checked first, then the registry locations in HKCU 64, HKCU
            // 32, HKLM 64, HKLM 32 order; the first matching executable returns "upgrade". A
            // registry read error, a path needing privilege or a probe error turns a would-be
            // "first_run" into "unknown".
            string productName = scope != null && !string.IsNullOrEmpty(scope.ProductName)
                ? scope.ProductName : ProductName;
            bool uncertain = scope != null && scope.RegistryReadError;
            var isSupportedLocalDrive = scope != null && scope.IsSupportedLocalDrive != null
                ? scope.IsSupportedLocalDrive : (Func<string,bool>)InstallerWindowsTrust.IsSupportedLocalDrive;
            Func<string,PathProbeStatus> probeDirectory = scope != null && scope.ProbeDirectory != null
                ? scope.ProbeDirectory : InstallerWindowsTrust.ProbeDirectoryStatus;
            if (!string.IsNullOrEmpty(directory))
            {
                string target; bool privileged;
                bool valid = InstallerWindowsTrust.ValidateSafeInstallPath(
                    directory, productName, isSupportedLocalDrive, probeDirectory, out target, out privileged);
                // A path that needs elevation to inspect cannot prove absence, so it only raises
                // uncertainty.
                if (privileged) uncertain = true;
                else if (valid)
                {
                    ProductBinaryProbeStatus binary = ProbeInstalledExecutable(directory, productName, scope);
                    if (binary == ProductBinaryProbeStatus.Match) return "upgrade";
                    if (binary == ProductBinaryProbeStatus.Error) uncertain = true;
                }
            }
            if (scope != null)
            {
                foreach (string publicPath in new[] {
                    scope.Hkcu64InstallLocation, scope.Hkcu32InstallLocation,
                    scope.Hklm64InstallLocation, scope.Hklm32InstallLocation })
                {
                    // Empty registry values are skipped, and invalid paths that needed no
                    // privilege are ignored rather than counted as uncertain.
                    if (string.IsNullOrEmpty(publicPath)) continue;
                    string target; bool privileged;
                    bool valid = InstallerWindowsTrust.ValidateSafeInstallPath(
                        publicPath, productName, isSupportedLocalDrive, probeDirectory, out target, out privileged);
                    if (privileged) { uncertain = true; continue; }
                    if (!valid) continue;
                    ProductBinaryProbeStatus binary = ProbeInstalledExecutable(publicPath, productName, scope);
                    if (binary == ProductBinaryProbeStatus.Match) return "upgrade";
                    if (binary == ProductBinaryProbeStatus.Error) uncertain = true;
                }
            }
            return uncertain ? "unknown" : "first_run";
        }

        internal static void ObserveVerification(Action verify)
        {
            // Wraps verification in started, failed and completed events; the failure event
            // carries the coarse category from DownloadFailureInfo and the original exception is
            // rethrown.
            TryQueue(TelemetryStore, "cue_install_verify_started", "started", null);
            try { verify(); }
            catch (Exception error)
            {
                TryQueue(TelemetryStore, "cue_install_verify_failed", "failed", DownloadFailureInfo(error));
                throw;
            }
            TryQueue(TelemetryStore, "cue_install_verify_completed", "success", null);
        }

        internal static bool ShouldReportDownloadFailure(Exception error, bool paused)
        {
            // A pause or any OperationCanceledException is not a failure for reporting purposes.
            return !paused && !(error is OperationCanceledException);
        }

        internal static string DownloadFailureInfo(Exception error)
        {
            // Coarse category for event info: integrity for bad data or crypto errors, timeout or
            // network for web errors, unknown for the rest.
            if (error is InvalidDataException || error is CryptographicException) return "integrity_failed";
            if (error is WebException) return ((WebException)error).Status == WebExceptionStatus.Timeout ? "timeout" : "network_error";
            return "unknown";
        }

        internal static string FailureCode(Exception error)
        {
            // An InstallPhaseFailure keeps its own code even when it wraps another error. For
            // IOException only the low 16 bits of HResult matter: 0x80070070 gives 0x70, which is
            // 112, and maps to disk_full like 39; all other IO errors are file_io.
            var phase = error as InstallPhaseFailure;
            if (phase != null) return phase.Code;
            if (error is InvalidDataException || error is CryptographicException) return "integrity";
            if (error is UnauthorizedAccessException) return "permission";
            if (error is IOException)
            {
                switch (error.HResult & 0xffff) { case 39: case 112: return "disk_full"; default: return "file_io"; }
            }
            WebException web = error as WebException;
            if (web == null) return "unknown";
            // Web failures split by transport status, so a DNS failure, refused connection, TLS
            // failure, HTTP error and dropped stream each get their own code.
            switch (web.Status)
            {
                case WebExceptionStatus.Timeout: return "timeout";
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure: return "dns";
                case WebExceptionStatus.ConnectFailure: return "connect";
                case WebExceptionStatus.TrustFailure: case WebExceptionStatus.SecureChannelFailure: return "tls";
                case WebExceptionStatus.ProtocolError: return "http";
                case WebExceptionStatus.ReceiveFailure: case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.PipelineFailure: case WebExceptionStatus.RequestCanceled:
                case WebExceptionStatus.ConnectionClosed: case WebExceptionStatus.KeepAliveFailure:
                    return "interrupted";
                default: return "unknown";
            }
        }
        /// <summary>
        /// Commits the final state of the current attempt and marks it terminal, even without a
        /// store. processCode is 0 on success and the failure's native code otherwise; the child's
        /// result, when attached, can override the stage, native code and reason.
        /// </summary>
        internal static void ReportInstallOutcome(string state, Stopwatch clock, string trigger,
            int targetBuild, long verifyMs, string stage, Exception error = null)
        {
            TelemetryTerminal = true;
            if (TelemetryStore == null) return;
            InstallPhaseFailure phase = error as InstallPhaseFailure;
            var childResult = phase == null ? null : phase.ChildResult;
            int? processCode = state == "success" ? 0 : phase != null ? phase.NativeCode : null;
            // A cancel with no exception gets the code cancelled; otherwise the code comes from
            // FailureCode, or stays null on success.
            string code = state == "cancelled" && error == null ? "cancelled" : error == null ? null : FailureCode(error);
            int? nativeCode = null;
            // A launch failure without a child result means no process ran, so the Win32 code
            // moves from the process code to the native code.
            if (stage == "launch" && childResult == null && (code == "launch_failed" || code == "uac_cancelled"))
            {
                nativeCode = processCode; processCode = null;
            }
            if (childResult != null)
            {
                object label;
                // Only stage names known to InstallStep.Stages replace the local stage, and the
                // reason is passed through InstallStep.SafeReason, which can also adjust the
                // native code.
                if (childResult.TryGetValue("step", out label) && label is string &&
                    InstallStep.Stages.ContainsKey((string)label)) stage = (string)label;
                if (childResult.TryGetValue("native_code", out label) && label is int) nativeCode = (int)label;
                if (childResult.TryGetValue("reason", out label)) code = InstallStep.SafeReason(label as string, ref nativeCode);
            }
            // An extra step is logged only when the child already committed a different state for
            // this attempt, for example success committed while this side reports failed.
            var committed = TelemetryStore.ReadCommittedInstallResult(TelemetryAttempt, targetBuild);
            if (committed != null && !Object.Equals(committed["state"], state))
                RecordInstallLog(stage, state, clock, code, processCode, nativeCode, targetBuild);
            // A success is stored with the stage "complete"; other states keep the stage where
            // they stopped.
            TelemetryStore.CommitInstallOutcome(TelemetryAttempt, TelemetryRetry,
                TelemetryKind == "full" ? "full_ui" : "download_ui", TelemetryKind,
                InstallationKind, state == "success" ? "complete" : stage, state, code,
                clock == null ? 0L : clock.ElapsedMilliseconds, trigger, processCode,
                nativeCode, targetBuild, verifyMs, true);
        }

        private static void RecordInstallLog(string step, string state, Stopwatch clock,
            string reason = null, int? process = null, int? native = null,
            int? targetBuild = null, bool terminal = false)
        {
            // The source label is full_ui for the full kind and download_ui otherwise; without a
            // clock the duration is sent as null.
            if (TelemetryStore == null) return;
            TelemetryStore.RecordInstallStep(TelemetryAttempt, TelemetryRetry,
                TelemetryKind == "full" ? "full_ui" : "download_ui", TelemetryKind,
                InstallationKind, step, state, reason,
                clock == null ? (long?)null : clock.ElapsedMilliseconds,
                process, native, targetBuild, terminal);
        }

        /// <summary>
        /// Exceptions are swallowed so diagnostics can never interrupt installation.
        /// </summary>
        private static void QueueDiagnostic(string name, string state, Dictionary<string,object> fields)
        {
            try
            {
                if (TelemetryStore == null) return;
                // Names starting with cue_install_ go to the installer channel and all others to
                // the downloader channel.
                string channel = name.StartsWith("cue_install_", StringComparison.Ordinal) ? "installer" : "downloader";
                string eventId = TelemetryStore.QueueEvent(name, channel, state, null,
                    TelemetryAttempt, TelemetryKind, TelemetryRetry, InstallationKind, fields, false);
                TelemetryStore.SubmitEventAsync(eventId);
            }
            catch { }
        }

        /// <summary>
        /// Failed events mark the attempt terminal before the store check, so the attempt state
        /// stays the same with or without telemetry.
        /// </summary>
        private static void TryQueue(InstallationState store, string name, string state, string info, long? duration = null, string trigger = null)
        {
            if (name == "cue_install_failed" || name == "cue_download_failed")
            {
                TelemetryTerminal = true;
            }
            try
            {
                if (store == null) { return; }
                var timing = new Dictionary<string, object>();
                // Duration and trigger are added only when supplied; the last argument to
                // QueueEvent is true only for cue_install_started.
                if (duration != null) { timing["duration_ms"] = duration.Value; }
                if (trigger != null) { timing["start_trigger"] = trigger; }
                string channel = name.StartsWith("cue_install_", StringComparison.Ordinal) ? "installer" : "downloader";
                string eventId = store.QueueEvent(name, channel, state, info,
                    TelemetryAttempt, TelemetryKind, TelemetryRetry, InstallationKind, timing, name == "cue_install_started");
                store.SubmitEventAsync(eventId);
            }
            catch
            {
            }
        }
        // Exact equality; a non-stable release label also accepts
        // `<version>-<label>.<n>`.
        internal static bool MatchesPackageVersion(string actual, string productVersion)
        {
            if (string.Equals(actual, productVersion, StringComparison.Ordinal)) return true;
            string label = "stable";
            if (string.Equals(label, "stable", StringComparison.Ordinal)) return false;
            return Regex.IsMatch(actual ?? "",
                "^" + Regex.Escape(productVersion + "-" + label) + @"\.[1-9][0-9]*\z");
        }

        /// <summary>
        /// Whether the offline payload must carry a trusted signature.
        /// </summary>
        internal static bool RequiresOfflinePayloadSignature()
        {
            return true;
        }

        /// <summary>
        /// True when the payload path is the image of the parent process.
        /// </summary>
        internal static bool MatchesSelfHostParentPayload(string payloadPath, Func<string> getParentImagePath = null)
        {
            // Relative paths and paths starting with two backslashes are refused for both sides;
            // full paths are compared ignoring case, and any exception yields false.
            if (string.IsNullOrWhiteSpace(payloadPath)) { return false; }
            try
            {
                if (!Path.IsPathRooted(payloadPath) || payloadPath.StartsWith("\\\\", StringComparison.Ordinal))
                { return false; }
                string payload = Path.GetFullPath(payloadPath);
                var getParent = getParentImagePath ?? InstallerWindowsTrust.GetParentProcessImagePath;
                string parent = getParent();
                if (string.IsNullOrWhiteSpace(parent) || !Path.IsPathRooted(parent)
                    || parent.StartsWith("\\\\", StringComparison.Ordinal)) { return false; }
                string parentPath = Path.GetFullPath(parent);
                return string.Equals(payload, parentPath, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal static FileStream VerifyOfflinePayload(string path, Func<string> getParentImagePath = null)
        {
            // The payload must exist; it is opened with FileShare.Read so nobody can write it
            // while it is checked and launched.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new IOException(InstallerLocale.Text("invalidPackage"));
            FileStream handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (RequiresOfflinePayloadSignature())
                {
                    // Authenticode is checked on the open handle, then the signer's simple name
                    // must equal a fixed publisher string exactly.
                    if (!Authenticode.VerifyHandle(handle)) throw new InvalidDataException(InstallerLocale.Text("invalidPackage"));
                    using (X509Certificate2 certificate = new X509Certificate2(
                        X509Certificate.CreateFromSignedFile(path)))
                    {
                        if (!string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), "Synenex LLC", StringComparison.Ordinal))
                        { throw new InvalidDataException(InstallerLocale.Text("invalidPackage")); }
                    }
                }
                else if (!MatchesSelfHostParentPayload(path, getParentImagePath))
                {
                    throw new InvalidDataException(InstallerLocale.Text("invalidPackage"));
                }
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                // The file must report the product name, version 0.5.0 and FileVersion "135"; any
                // mismatch disposes the handle and throws.
                if (info.ProductName != ProductName || !MatchesPackageVersion(info.ProductVersion, PackageSemanticVersion) || info.FileVersion != BuildNumber.ToString())
                    throw new InvalidDataException(InstallerLocale.Text("invalidPackage"));
                return handle;
            }
            catch { handle.Dispose(); throw; }
        }

        private static InstallerManifest LoadManifestWithRetry(
            Uri manifestUri, DownloadMeasurement measurement)
        {
            // Wraps LoadManifest in the shared retry loop, with the same measurement counting
            // requests and status.
            return FetchManifestWithRetry(delegate { return LoadManifest(manifestUri, measurement); }, measurement);
        }

        // Retries the manifest request per the retry policy until it succeeds,
        // is cancelled, or the policy gives up.
        internal static InstallerManifest FetchManifestWithRetry(Func<InstallerManifest> fetch,
            DownloadMeasurement measurement)
        {
            // The token is re-read on each pass because ResetDownload can replace the source. Each
            // fetch counts one request; on failure the policy's result is both the retry number
            // and the wait in seconds, so 2 waits 2000 ms, and 0 rethrows the original error.
            var retry = new DownloadRetryPolicy();
            CancellationToken token;
            while (true)
            {
                token = DownloadCancellation.Token; token.ThrowIfCancellationRequested();
                measurement.HttpStatus = 0; measurement.Requests++;
                try { return fetch(); }
                catch (Exception error)
                {
                    // A failure caused by cancellation surfaces as OperationCanceledException
                    // rather than the abort's WebException.
                    token = DownloadCancellation.Token; token.ThrowIfCancellationRequested();
                    string code = FailureCode(error);
                    // Keeps the earlier status unless the exception carries an HTTP response with
                    // its own.
                    measurement.HttpStatus = ResponseStatus(error, measurement.HttpStatus);
                    int index = retry.Next(code, measurement.HttpStatus, 0L);
                    if (index == 0) { throw; }
                    WaitForRetry(index); ReportRetry("manifest", index, code, measurement.HttpStatus, measurement, retry);
                }
            }
        }

        private static int ResponseStatus(Exception error, int observed)
        {
            // The response is disposed after its status is read.
            WebException w = error as WebException;
            HttpWebResponse response = w == null ? null : w.Response as HttpWebResponse;
            if (response == null) { return observed; }
            using (response) { return (int)response.StatusCode; }
        }

        private static void WaitForRetry(int index)
        {
            // Cancellable backoff: WaitOne returns early on cancellation.
            DownloadCancellation.Token.WaitHandle.WaitOne(index * 1000);
            // If the wait ended early because of a pause, this turns it into
            // OperationCanceledException, which failure reporting skips.
            DownloadCancellation.Token.ThrowIfCancellationRequested();
        }

        private static void ReportRetry(string stage, int index, string code, int status,
            DownloadMeasurement measurement, DownloadRetryPolicy policy)
        {
            // Tells the policy a retry began and counts it as automatic in the measurement; the
            // HTTP status is included only when one was seen.
            policy.Started();
            if (measurement != null) { measurement.AutomaticRetries++; }
            var fields = new Dictionary<string, object> { { "retry_stage", stage }, { "retry_index", index }, { "retry_reason", code } };
            if (status != 0) { fields["http_status"] = status; }
            QueueDiagnostic("cue_download_auto_retry_started", "started", fields);
        }

        // The stable install identity sent with the manifest request; falls
        // back to a per-process random id.
        private static readonly string FallbackManifestInstallId = Guid.NewGuid().ToString("D").ToLowerInvariant();
        /// <summary>
        /// Uses analytics_client_id from the store only when it is a version-4 UUID, lowercased;
        /// store errors or any other value fall back to one random id fixed for the process, so
        /// every retry sends the same header.
        /// </summary>
        internal static string ResolveManifestInstallId()
        {
            InstallationState store = TelemetryStore;
            if (store != null)
            {
                try
                {
                    var identity = store.EnsureIdentity(null);
                    object value;
                    if (identity != null && identity.TryGetValue("analytics_client_id", out value))
                    {
                        string id = value as string;
                        if (id != null && InstallIdPattern.IsMatch(id))
                            return id.ToLowerInvariant();
                    }
                }
                catch { }
            }
            return FallbackManifestInstallId;
        }

        private static InstallerManifest LoadManifest(Uri manifestUri, DownloadMeasurement measurement)
        {
            // No query is allowed and redirects are off, so a redirect response arrives as a
            // non-OK status and fails with code http.
            RequireHttps(manifestUri, false);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(manifestUri);
            request.Method = "GET";
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "PeldeNor/0.1";
            // Non-campaign install identity; the signed manifest carries no cid.
            request.Headers["X-Cue-Install-Id"] = ResolveManifestInstallId();
            AddInternalDownloadHeader(request);
            // Cancelling the shared token aborts the request, which ends a blocked GetResponse or
            // read.
            CancellationTokenRegistration cancellation = DownloadCancellation.Token.Register(delegate { try { request.Abort(); } catch { } });
            using (cancellation)
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                measurement.HttpStatus = (int)response.StatusCode;
                if (response.StatusCode != HttpStatusCode.OK) { throw new InstallPhaseFailure("Manifest download failed.", "http"); }
                // ContentLength is -1 when unknown, so only a declared oversize body is refused
                // here; CopyBounded enforces the same limit while reading.
                if (response.ContentLength > MaximumManifestBytes) { throw new InvalidDataException("Manifest is too large."); }
                using (Stream input = response.GetResponseStream()) using (MemoryStream output = new MemoryStream())
                {
                    CopyBounded(input, output, MaximumManifestBytes);
                    // A declared length must be met exactly; a short body is reported as
                    // incomplete.
                    if (response.ContentLength >= 0 && output.Length != response.ContentLength) { throw new InstallPhaseFailure("Manifest download was incomplete.", "incomplete"); }
                    return ParseManifestDocument(output.ToArray());
                }
            }
        }

        private static InstallerManifest ParseManifestDocument(byte[] bytes)
        {
            // A release record wraps the signed installation manifest; check the
            // record's scope and verify the inner signed document.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes };
            // Without a bootstrap key the bytes are taken as the signed manifest itself.
            var document = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
            if (document == null || !document.ContainsKey("bootstrap")) return ParseAndVerifyManifest(bytes);
            // The release record must be scoped to this product, production, stable, Windows and
            // x64 exactly.
            if (!String.Equals(Convert.ToString(document["productId"]), "obnolin", StringComparison.Ordinal)
                || !String.Equals(Convert.ToString(document["environment"]), "production", StringComparison.Ordinal)
                || !String.Equals(Convert.ToString(document["ring"]), "stable", StringComparison.Ordinal)
                || !String.Equals(Convert.ToString(document["os"]), "windows", StringComparison.Ordinal)
                || !String.Equals(Convert.ToString(document["arch"]), "x64", StringComparison.Ordinal))
                throw new InvalidDataException("Release record scope is invalid.");
            var bootstrap = document["bootstrap"] as Dictionary<string, object>;
            var signed = bootstrap == null || !bootstrap.ContainsKey("installationManifest")
                ? null : bootstrap["installationManifest"] as Dictionary<string, object>;
            if (signed == null)
                throw new InvalidDataException("Release record has no signed installation manifest.");
            // The inner object is serialized again and checked on its own, so its signature covers
            // its own signedPayload, not the outer record.
            return ParseAndVerifyManifest(Encoding.UTF8.GetBytes(serializer.Serialize(signed)));
        }

        // Parses a manifest document, verifies the RSA signature over its
        // signed payload, and checks that the visible fields match it.
        internal static InstallerManifest ParseAndVerifyManifest(byte[] bytes)
        {
            // The signature covers the raw base64url-decoded signedPayload bytes, while the
            // signature field itself is standard base64.
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumManifestBytes)
                throw new InvalidDataException("Manifest is empty or too large.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes };
            var model = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(bytes));
            if (model == null) throw new InvalidDataException("Manifest is invalid.");
            string algorithm;
            RequireString(model,"signatureAlgorithm",80,false,out algorithm);
            if (!String.Equals(algorithm, SignatureAlgorithm, StringComparison.Ordinal))
                throw new InvalidDataException("Manifest signature algorithm is invalid.");
            string encodedPayload;
            RequireString(model,"signedPayload",MaximumManifestBytes,false,out encodedPayload);
            string encodedSignature;
            RequireString(model,"signature",4096,false,out encodedSignature);
            byte[] payload = FromBase64Url(encodedPayload);
            byte[] signature;
            try { signature = Convert.FromBase64String(encodedSignature); }
            catch { throw new InvalidDataException("Manifest signature is invalid."); }
            // Nothing from the document is used until the signature has verified.
            if (!VerifySignature(payload, signature)) throw new InvalidDataException("Manifest signature verification failed.");
            // The visible duplicate cannot replace the signed object.
            var signed = ParseManifestFields(serializer.Deserialize<Dictionary<string,object>>(
                Encoding.UTF8.GetString(payload)), true);
            // The signed payload must carry exactly the twelve fields, while the visible copy may
            // also hold the signature fields; all visible values must equal the signed ones.
            var visible = ParseManifestFields(model, false);
            if (!ManifestsEqual(signed, visible)) throw new InvalidDataException("Visible manifest fields do not match the signed payload.");
            // The host was already matched ignoring case, so this only rewrites its spelling to
            // the constant.
            if (!string.Equals(signed.Url.Host, DownloadHost, StringComparison.Ordinal))
                signed.Url = new UriBuilder(signed.Url) { Host = DownloadHost }.Uri;
            return signed;
        }

        private static InstallerManifest ParseManifestFields(
            Dictionary<string,object> values, bool requireExactFields)
        {
            // A payload missing a key with the right count, or any visible copy missing one, fails
            // on the indexer below.
            if (values == null || (requireExactFields && values.Count != ManifestKeys.Length))
                throw new InvalidDataException("Manifest payload fields are invalid.");
            // Schema 2, Windows and x64 are fixed; any other value is refused before the remaining
            // fields are read.
            if (Convert.ToInt64(values["schemaVersion"]) != 2
                || !String.Equals(Convert.ToString(values["platform"]), "windows", StringComparison.Ordinal)
                || !String.Equals(Convert.ToString(values["arch"]), "x64", StringComparison.Ordinal))
                throw new InvalidDataException("Manifest platform contract is invalid.");
            string environment, appId, version, buildNumber, rawUrl, sha256, publisher, minimum;
            RequireString(values,"environment",20,false,out environment);
            RequireString(values,"appId",80,false,out appId);
            if (environment != "production" || appId != "ai.obnolin")
                throw new InvalidDataException("Manifest installation identity mismatch.");
            RequireString(values,"version",80,false,out version);
            RequireString(values,"buildNumber",80,false,out buildNumber);
            RequireString(values,"url",4096,false,out rawUrl);
            RequireString(values,"sha256",64,false,out sha256);
            RequireString(values,"publisher",256,false,out publisher);
            RequireString(values,"minimumWindowsVersion",20,false,out minimum);
            // Both checks run on the raw strings, before the build number is parsed as an integer
            // by Main.
            if (!VersionPattern.IsMatch(version) || !BuildPattern.IsMatch(buildNumber))
                throw new InvalidDataException("Manifest version is invalid.");
            sha256 = sha256.ToLowerInvariant();
            if (!Sha256Pattern.IsMatch(sha256)) throw new InvalidDataException("Manifest SHA-256 is invalid.");
            // CR, LF and NUL are refused so the publisher stays a single clean value for the
            // certificate comparison.
            if (publisher.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                throw new InvalidDataException("Manifest publisher is invalid.");
            // The required minimum must be the exact string "10.0" and the running Windows major
            // version must be at least 10.
            if (!String.Equals(minimum, "10.0", StringComparison.Ordinal) || !IsSupportedWindowsVersion())
                throw new InvalidDataException("This Windows version is not supported.");
            // The size must be between 1 byte and 4 GiB inclusive.
            long size = Convert.ToInt64(values["size"]);
            if (size <= 0 || size > MaximumInstallerSize)
                throw new InvalidDataException("Manifest size is invalid.");
            // The URL must be absolute HTTPS on the default port without user info, query or
            // fragment.
            Uri uri = new Uri(rawUrl, UriKind.Absolute);
            RequireHttps(uri, false);
            bool host = String.Equals(uri.Host, DownloadHost, StringComparison.OrdinalIgnoreCase)
                || (environment == "staging"
                    && String.Equals(uri.Host, "internal-releases.example", StringComparison.OrdinalIgnoreCase));
            // For production the path must be exactly the installer prefix followed by version and
            // build, so a URL for another version or build is refused even on the right host.
            string pathScope = environment == "staging"
                ? "/obnolin/staging/stable/win/releases/" + version + "-build-" + buildNumber + "-x64.exe"
                : "/download/production/stable/win/x64/installer/" + version + "/" + buildNumber;
            if (!host || !String.Equals(uri.AbsolutePath, pathScope, StringComparison.Ordinal))
                throw new InvalidDataException("Installer URL is outside the ObnoLin release scope.");
            return new InstallerManifest {
                Environment=environment, AppId=appId, Version=version, BuildNumber=buildNumber,
                Url=uri, Size=size, Sha256=sha256, Publisher=publisher, MinimumWindowsVersion=minimum };
        }

        /// <summary>
        /// A missing key or a non-string value, such as a JSON number, is refused, as is a value
        /// longer than the maximum or empty when not allowed.
        /// </summary>
        private static void RequireString(Dictionary<string,object> values,string key,
            int maximum,bool allowEmpty,out string value)
        {
            if (!values.ContainsKey(key) || !(values[key] is string))
                throw new InvalidDataException("Manifest field is missing.");
            value = (string)values[key];
            if ((!allowEmpty && value.Length == 0) || value.Length > maximum)
                throw new InvalidDataException("Manifest field is out of bounds.");
        }

        private static bool ManifestsEqual(InstallerManifest left, InstallerManifest right)
        {
            // URLs are compared by AbsoluteUri, so spellings that the Uri class normalizes to the
            // same text are equal.
            return left.Environment == right.Environment && left.AppId == right.AppId
                && left.Version == right.Version && left.BuildNumber == right.BuildNumber
                && left.Url.AbsoluteUri == right.Url.AbsoluteUri && left.Size == right.Size
                && left.Sha256 == right.Sha256 && left.Publisher == right.Publisher
                && left.MinimumWindowsVersion == right.MinimumWindowsVersion;
        }

        private static bool VerifySignature(byte[] payload, byte[] signature)
        {
            // The public key is a fixed modulus with exponent 65537, given as the bytes 1, 0, 1.
            byte[] modulus = FromBase64Url("9iDAIDLwMYKPKCoXHfIRUbrh3eNvztPy6CuGxICpdI8Kh1KO1Tn2fPQviNJVA1OY51b3oknMGm6oYFtmqpbp5u44Yeiog0MShOMdtimnoZNJbE_j_zEHFkl7HiqfbDifBIr_Nhx1VkdDyyUk1-t7PySMPhKwOdPZck_Ebr-QlYdjUKtHwyZdoJ0D0wlQxJG6pD2JgX1wGqTcZ-XTwjceRiPrzgZndGFTtbpi2_yQN_0_HN-bJrmAqx3XtNGRICf7SW2tqMVPVld01KLuJUMrg9zktKsd3nOOVLM9iJGiBxFOnxtA0mR3VUKHoOCTD5PRSoUVVwHyi76AaMig8K33f-SsTb1D-tYsT_u7SWCz2isVBjmQa7eZmdR2BVj2ScINbK_zzCHUuHgu7BtDxE-jKYosnc5CkBVODYGNYspZnndnV9Xpe_DpEb-zP2EoK3MviVKsf_pSgQYLN9lEnqyvMfNLkoQGydy-1HTx96jWl9NRu7eYqxL63Q-Iw658U1DD");
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus=modulus, Exponent=new byte[]{1,0,1} });
                // VerifyData on this provider checks a PKCS#1 v1.5 signature over the SHA-256 hash
                // of the payload.
                return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
        }

        private static byte[] FromBase64Url(string value)
        {
            // Only the URL-safe alphabet without padding is allowed, and characters are mapped
            // back to the standard alphabet.
            if (string.IsNullOrEmpty(value) || !Regex.IsMatch(value, "^[A-Za-z0-9_-]+$"))
                throw new InvalidDataException("Manifest base64url field is invalid.");
            string base64 = value.Replace('-', '+').Replace('_', '/');
            while ((base64.Length % 4) != 0) base64 += "=";
            // Padding is added to a multiple of four, so 22 characters become 24 with "=="; a
            // length of 4n+1 cannot be decoded and is reported as invalid data.
            try { return Convert.FromBase64String(base64); }
            catch { throw new InvalidDataException("Manifest base64url field is invalid."); }
        }

        /// <summary>
        /// Downloads into a .partial file beside the target and renames it only when complete. A
        /// failed pass goes to the retry policy, which decides whether to wait and try again; the
        /// next pass resumes from whatever bytes the partial file already holds.
        /// </summary>
        internal static void DownloadWithResume(InstallerManifest manifest, string installerPath, DownloadMeasurement measurement = null)
        {
            // The cache is checked by size only; VerifyDownloadedInstaller checks the hash later
            // and deletes the file on mismatch, which forces a fresh download.
            if (File.Exists(installerPath) && new FileInfo(installerPath).Length == manifest.Size)
            {
                // The source is marked cache only when no request has been made yet in this
                // measurement.
                if (measurement != null && measurement.Requests == 0) { measurement.Source = "cache"; }
                return;
            }
            string partPath = installerPath + ".partial";
            // With a measurement the policy lives in it, so retry state carries across calls for
            // the same attempt.
            var policy = measurement == null ? new DownloadRetryPolicy() : measurement.TransferRetry;
            int nextRetry = 0, observedStatus = 0; string observedReason = null;
            while (true)
            {
                DownloadCancellation.Token.ThrowIfCancellationRequested();
                long received = 0L; int httpStatus = 0;
                Stopwatch interval = Stopwatch.StartNew();
                try
                {
                    CancellationToken token;
                    try
                    {
                        long resumeLength = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
                        // A partial file longer than the signed size is discarded and the download
                        // restarts from zero.
                        if (resumeLength < 0 || resumeLength > manifest.Size) { File.Delete(partPath); resumeLength = 0; }
                        received = resumeLength; policy.Begin(resumeLength);
                        // A partial file of exactly the signed size is promoted without any
                        // request.
                        if (resumeLength == manifest.Size)
                        {
                            if (measurement != null && measurement.Requests == 0) { measurement.Source = "cache"; measurement.Resumed = resumeLength; }
                            if (File.Exists(installerPath)) { File.Delete(installerPath); }
                            File.Move(partPath, installerPath);
                            break;
                        }
                        // Space is checked only for the bytes still missing: a 100 MB installer
                        // with 40 MB already saved needs 60 MB free.
                        InstallerSpace.CheckDownload(Path.GetDirectoryName(installerPath),
                            manifest.Size - resumeLength);
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(manifest.Url);
                        request.Method = "GET";
                        request.AllowAutoRedirect = false;
                        request.Timeout = 30000;
                        request.ReadWriteTimeout = 30000;
                        request.UserAgent = "PeldeNor/0.1";
                        AddInternalDownloadHeader(request);
                        // Asks for the bytes from the saved length to the end of the file.
                        if (resumeLength > 0) { request.AddRange(resumeLength); }
                        DownloadCancellation.Token.ThrowIfCancellationRequested();
                        // A pending retry is reported just before its request is sent, so a pause
                        // during the wait reports no retry.
                        if (nextRetry != 0) { ReportRetry("transfer", nextRetry, observedReason, observedStatus, measurement, policy); }
                        if (measurement != null) { measurement.Requests++; measurement.HttpStatus = 0; }
                        token = DownloadCancellation.Token;
                        using (token.Register(delegate { try { request.Abort(); } catch { } }))
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            httpStatus = (int)response.StatusCode;
                            if (measurement != null) { measurement.HttpStatus = httpStatus; }
                            // A 206 reply is accepted only when resuming; a 200 on a resume means
                            // the server sent the whole file.
                            bool accepted = resumeLength > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                            if (response.StatusCode != HttpStatusCode.OK && !accepted)
                            { throw new InstallPhaseFailure("Installer download returned an unexpected HTTP status.", "http"); }
                            // RFC 7233: 206 must be bounded by the exact expected range.
                            if (accepted)
                            {
                                // For a 1000-byte installer resumed at 400 bytes the header must
                                // read "bytes 400-999/1000".
                                string contentRange = response.Headers["Content-Range"];
                                if (contentRange != "bytes " + resumeLength + "-" + (manifest.Size - 1) + "/" + manifest.Size)
                                    throw new InstallPhaseFailure("Download resume range mismatch.", "invalid_response");
                            }
                            // For example, resuming at 400 of 1000 bytes expects 600 bytes, while
                            // a full 200 reply expects 1000; a content encoding other than
                            // identity is refused because the hash covers raw bytes.
                            long expectedLength = manifest.Size - (accepted ? resumeLength : 0);
                            // Unknown length remains stream-bounded; a declared
                            // length must be exact.
                            if ((response.ContentLength >= 0 && response.ContentLength != expectedLength)
                                || (!String.IsNullOrEmpty(response.ContentEncoding)
                                    && response.ContentEncoding != "identity"))
                            { throw new InstallPhaseFailure("Installer download headers do not match the signed package.", "invalid_response"); }
                            if (measurement != null)
                            {
                                // The first reply sets the source for the measurement; a later
                                // resume does not override it.
                                if (!accepted) { measurement.Source = "network"; measurement.Resumed = 0; }
                                else if (measurement.Source == "unknown") { measurement.Source = "resume"; measurement.Resumed = resumeLength; }
                            }
                            // A full reply to a resume request resets the offset so the partial
                            // file is overwritten from the start.
                            if (resumeLength > 0 && !accepted) { resumeLength = 0; }
                            received = resumeLength;
                            // Append continues the partial file, Create truncates it; no other
                            // writer may open it meanwhile.
                            using (FileStream output = new FileStream(partPath,
                                resumeLength > 0 ? FileMode.Append : FileMode.Create,
                                FileAccess.Write, FileShare.None))
                            using (Stream input = response.GetResponseStream())
                            {
                                byte[] buffer = new byte[65536];
                                long transferred = resumeLength;
                                var progressClock = Stopwatch.StartNew();
                                int count;
                                while ((count = ReadResponse(input, buffer)) > 0)
                                {
                                    // Checked after every block, so a pause stops within one 64
                                    // KiB read.
                                    DownloadCancellation.Token.ThrowIfCancellationRequested();
                                    transferred += count;
                                    if (measurement != null) { measurement.Transferred += count; }
                                    // Bytes beyond the signed size are refused before they are
                                    // written.
                                    if (transferred > manifest.Size) { throw new InvalidDataException("Download exceeds the signed size."); }
                                    output.Write(buffer, 0, count);
                                    received = transferred;
                                    // Progress is throttled to one update per 150 ms, plus a final
                                    // update when the last byte arrives.
                                    if (progressClock.ElapsedMilliseconds > 150 || transferred == manifest.Size)
                                    {
                                        if (DownloadProgress != null) { DownloadProgress(transferred, manifest.Size); }
                                        progressClock.Restart();
                                    }
                                }
                            }
                        }
                        // This catches a stream that ended early when the server declared no
                        // length.
                        if (new FileInfo(partPath).Length != manifest.Size) { throw new InstallPhaseFailure("Installer download was incomplete.", "incomplete"); }
                        if (File.Exists(installerPath)) { File.Delete(installerPath); }
                        File.Move(partPath, installerPath);
                        break;
                    }
                    catch (Exception error)
                    {
                        // A pause takes priority over whatever error the abort produced, so it is
                        // never reported as a failure.
                        DownloadCancellation.Token.ThrowIfCancellationRequested();
                        string code = FailureCode(error);
                        // A full disk stops the retries at once and is reported against the
                        // download folder.
                        if (code == "disk_full" && !(error is InstallPhaseFailure))
                        { throw InstallerSpace.Failure(true, Path.GetDirectoryName(installerPath),
                            error.HResult & 0xffff, error, null, true); }
                        httpStatus = ResponseStatus(error, httpStatus);
                        if (measurement != null) { measurement.HttpStatus = httpStatus; }
                        // The policy sees the failure code, HTTP status and the byte count reached
                        // in this pass; 0 means give up and rethrow.
                        nextRetry = policy.Next(code, httpStatus, received);
                        if (nextRetry == 0) { throw; }
                        observedReason = code; observedStatus = httpStatus;
                        // The interval stops before the backoff wait, so TransferMilliseconds
                        // excludes it.
                        interval.Stop(); WaitForRetry(nextRetry);
                    }
                }
                finally { if (measurement != null) { measurement.TransferMilliseconds += interval.ElapsedMilliseconds; } }
            }
        }

        private static int ReadResponse(Stream input, byte[] buffer)
        {
            // Read errors become InstallPhaseFailure with code interrupted, which the retry policy
            // can treat as a dropped connection.
            try { return input.Read(buffer, 0, buffer.Length); }
            catch (IOException error) { throw new InstallPhaseFailure("Installer response was interrupted.", "interrupted", null, error); }
        }

        private static void CopyBounded(Stream input, Stream output, long maximum)
        {
            // Reads until the stream ends, throwing once the running total passes the maximum,
            // before the extra bytes are written.
            byte[] buffer = new byte[65536]; long total = 0;
            while (true)
            {
                // Cancellation is checked before every transport read.
                DownloadCancellation.Token.ThrowIfCancellationRequested();
                int count = ReadResponse(input, buffer);
                if (count <= 0) break;
                total += count;
                if (total > maximum) { throw new InvalidDataException("Download exceeds the signed size."); }
                output.Write(buffer, 0, count);
            }
        }

        internal static FileStream VerifyDownloadedInstaller(InstallerManifest manifest, string path)
        {
            // Keep the verified binary open until the installer is started so it
            // cannot be replaced after the hash check.
            FileStream handle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // Size is checked first so a wrong file is refused without hashing all of it.
                if (handle.Length != manifest.Size) { throw new InvalidDataException("Installer size mismatch."); }
                using (SHA256 hash = SHA256.Create())
                {
                    // The hash is read through the held handle and formatted as lowercase hex
                    // without dashes to match the manifest value.
                    if (!String.Equals(BitConverter.ToString(hash.ComputeHash(handle)).Replace("-", "").ToLowerInvariant(), manifest.Sha256, StringComparison.Ordinal))
                    { throw new InvalidDataException("Installer SHA-256 mismatch."); }
                }
                // Authenticode is checked on the same handle; the certificate is then read by path
                // while the handle still blocks writers.
                if (!Authenticode.VerifyHandle(handle)) { throw new InvalidDataException("Installer signature is not trusted."); }
                using (X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    // The signer's simple name must equal the publisher from the signed manifest
                    // exactly.
                    if (!String.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), manifest.Publisher, StringComparison.Ordinal))
                    { throw new InvalidDataException("Installer publisher mismatch."); }
                }
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                // The binary must report the product name, the manifest version and the exact
                // build string as its FileVersion.
                if (!String.Equals(info.ProductName, ProductName, StringComparison.Ordinal)
                    || !MatchesPackageVersion(info.ProductVersion, manifest.Version)
                    || !String.Equals(info.FileVersion, manifest.BuildNumber, StringComparison.Ordinal))
                { throw new InvalidDataException("Installer product or build identity mismatch."); }
                return handle;
            }
            catch { handle.Dispose(); throw; }
        }

        private static void StartInstaller(
            string path,
            FileStream lockedInstaller,
            InstallerWindow ui,
            string expectedVersion,
            int expectedBuild,
            Action<string> phase)
        {
            // Scope is decided from fresh registry data at launch time; a refusal carries its own
            // message and code, with native code 3 when none is given.
            var scopeDecision = ResolveInstallScope(ui.InstallDirectory, ReadInstallScopeEnvironment());
            if (!scopeDecision.Allowed)
            {
                throw new InstallPhaseFailure(
                    InstallerLocale.Text(scopeDecision.MessageKey),
                    scopeDecision.FailureCode,
                    scopeDecision.NativeCode ?? 3);
            }
            // The child runs silently with the chosen scope flag, the file-association choice, and
            // reporting switches that tell it to commit its result for this launcher.
            string arguments = "/S " + scopeDecision.ScopeArgument + " /OBNOLINUI=1 /OBNOLINREPORT=launcher /OBNOLINASSOC="
                + (ui.AssociateFiles ? "yes" : "no");
            arguments += " /OBNOLINCHILDREPORT=1";
            // The launcher is identified by process id plus its start time in UTC ticks, so a
            // reused process id does not match.
            using (Process current = Process.GetCurrentProcess())
                arguments += " /OBNOLINLAUNCHER=" + current.Id + ":"
                    + current.StartTime.ToUniversalTime().Ticks;
            // The attempt, kind, installation kind and retry id let the child record its result
            // under the same attempt.
            arguments += " /OBNOLINATTEMPT=" + TelemetryAttempt
                + " /OBNOLINKIND=" + TelemetryKind + " /OBNOLININSTALLATION=" + InstallationKind;
            if (TelemetryRetry != null) { arguments += " /OBNOLINRETRY=" + TelemetryRetry; }
            if (!ui.DesktopShortcut) { arguments += " --no-desktop-shortcut"; }
            // The install directory is appended last, after all other switches.
            arguments += " /D=" + ui.InstallDirectory;
            string executable = Path.Combine(ui.InstallDirectory, ApplicationExecutable);
            var info = new ProcessStartInfo { FileName = path, UseShellExecute = false, Arguments = arguments };
            // The phase callback advances the caller's stage before each step, so a failure is
            // reported at launch, execute or check_target.
            phase("launch");
            Process process;
            try
            {
                process = Process.Start(info);
            }
            catch (Win32Exception error)
            {
                // Win32 error 1223 is reported as uac_cancelled; every other launch error is
                // launch_failed with its native code.
                throw new InstallPhaseFailure(
                    InstallerLocale.Text("launchFailed"),
                    error.NativeErrorCode == 1223 ? "uac_cancelled" : "launch_failed",
                    error.NativeErrorCode,
                    error);
            }
            finally
            {
                // The verified handle is released right after the launch attempt, whether it
                // succeeded or not.
                if (lockedInstaller != null) { lockedInstaller.Dispose(); }
            }
            using (process)
            {
                // Process.Start can return null without throwing, and that too counts as a launch
                // failure.
                if (process == null) { throw new InstallPhaseFailure(InstallerLocale.Text("launchFailed"), "launch_failed"); }
                phase("execute"); process.WaitForExit();
                if (process.ExitCode != 0 && TelemetryStore != null)
                {
                    // After a nonzero exit the store is asked to reconcile any result the child
                    // left pending; errors there are ignored.
                    try { TelemetryStore.ReconcilePendingInstall(TelemetryAttempt, true); }
                    catch { }
                }
                // The child's committed result is preferred; otherwise the store derives one from
                // the exit code.
                var committed = TelemetryStore == null ? null
                    : TelemetryStore.ReadCommittedInstallResult(TelemetryAttempt, expectedBuild);
                var exitResult = committed ?? (TelemetryStore == null ? null
                    : TelemetryStore.ReadNativeInstallResult(TelemetryAttempt,
                        expectedBuild, process.ExitCode));
                object resultKind;
                // Only "first_run" or "upgrade" reported by the child replaces the locally
                // observed kind.
                if (exitResult != null && exitResult.TryGetValue("installation_kind", out resultKind)
                    && (Object.Equals(resultKind, "first_run") || Object.Equals(resultKind, "upgrade")))
                    InstallationKind = (string)resultKind;
                if (process.ExitCode != 0
                    && (committed == null || !Object.Equals(committed["state"], "success")))
                {
                    // A nonzero exit without a committed success can be mapped by InstallerSpace
                    // to a specific failure, such as lack of space.
                    var synthesized = InstallerSpace.ChildFailure(process.ExitCode,
                        Path.GetTempPath(), ui.InstallDirectory, exitResult);
                    if (synthesized != null) { throw synthesized; }
                }
                ThrowIfCommittedFailure(committed);
                // A nonzero exit after a committed success is accepted only when the installed
                // target checks out, and is then merely logged; otherwise the code is
                // uac_cancelled for 1223, cancelled when the child committed a cancel, or derived
                // from the child's result.
                if (process.ExitCode != 0)
                {
                    // A committed, verified success overrides a nonzero exit code.
                    if (committed != null && Object.Equals(committed["state"], "success")
                        && ui.CheckInstalledTarget(executable, expectedVersion, expectedBuild) == null)
                    {
                        RecordInstallLog("execute", "failed", TelemetryAttemptClock, "child_process_exit_after_commit", process.ExitCode, null, expectedBuild);
                    }
                    else
                    {
                        object resultState;
                        bool committedCancel = exitResult != null
                            && exitResult.TryGetValue("state", out resultState)
                            && Object.Equals(resultState, "cancelled");
                        string code = process.ExitCode == 1223
                            ? "uac_cancelled" : committedCancel ? "cancelled"
                            : DeriveChildFailureCode(exitResult, process.ExitCode);
                        throw new InstallPhaseFailure(
                            InstallerLocale.Text("diskPermission"),
                            code,
                            process.ExitCode,
                            null,
                            exitResult);
                    }
                }
            }
            // The installed executable is checked against the expected version and build even
            // after a clean exit.
            phase("check_target");
            string targetFailure = ui.CheckInstalledTarget(executable, expectedVersion, expectedBuild);
            if (targetFailure != null)
            {
                int? targetNative = null;
                // The failure text is reduced to a safe reason and mapped to a code, with 4 as the
                // process code when no native code is found.
                string targetReason = InstallStep.SafeReason(targetFailure, ref targetNative);
                string targetCode = InstallStep.FailureCode("check_target", targetReason, 4,
                    targetNative);
                throw new InstallPhaseFailure(InstallerLocale.Text("invalidPackage"),
                    targetCode, targetNative ?? 4);
            }

            // Prefer the committed shortcut result; on a first install with a
            // requested desktop shortcut, verify it directly.
            ui.ShortcutResult = TelemetryStore == null ? null
                : TelemetryStore.ReadShortcutResult(TelemetryAttempt, expectedBuild);
            // Without a committed shortcut result, a requested desktop shortcut on a first install
            // is checked directly on the desktop that matches the scope.
            if (ui.ShortcutResult == null && ui.DesktopShortcut && InstallationKind == "first_run")
            {
                ui.ShortcutResult = ShortcutVerification.VerifyRequestedDesktop(
                    delegate { return ShortcutVerification.DesktopDirectory(
                        scopeDecision.Scope == ManualInstallScope.AllUsers); },
                    executable);
            }
            // The pin choice is stored only on a first install; an upgrade leaves any earlier
            // choice as it was.
            if (InstallationKind == "first_run")
                RememberPinChoice(Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), ProductName),
                    executable, ui.PinTaskbar);
        }

        private static string DeriveChildFailureCode(
            Dictionary<string,object> result, int exitCode)
        {
            // Step, reason and native code from the child's result are mapped through InstallStep;
            // when no code comes out, exit_nonzero is used.
            if (result != null)
            {
                object step, reason, native;
                result.TryGetValue("step", out step);
                result.TryGetValue("reason", out reason);
                result.TryGetValue("native_code", out native);
                int? nativeValue = native is int ? (int?)native : null;
                string safeReason = InstallStep.SafeReason(reason as string, ref nativeValue);
                string derived = InstallStep.FailureCode(step as string, safeReason, exitCode, nativeValue);
                if (!String.IsNullOrEmpty(derived)) { return derived; }
            }
            return "exit_nonzero";
        }

        private static void ThrowIfCommittedFailure(Dictionary<string,object> committed)
        {
            // A missing result or a committed success passes; anything else throws with the
            // committed data attached.
            if (committed == null || Object.Equals(committed["state"], "success")) { return; }
            object native;
            // Without an integer process_code the failure uses 4.
            int processCode = committed.TryGetValue("process_code", out native) && native is int
                ? (int)native : 4;
            string code = Object.Equals(committed["state"], "cancelled") ? "cancelled"
                : DeriveChildFailureCode(committed, processCode);
            throw new InstallPhaseFailure(InstallerLocale.Text("diskPermission"),
                code, processCode, null, committed);
        }

        // Name-based (v5) GUID for the application id under the
        // electron-builder namespace.
        internal static string InstallerAppGuid(string appId)
        {
            // The input is the namespace bytes followed by the UTF-8 application id; the first 16
            // bytes of its SHA-1 hash become the GUID.
            if (String.IsNullOrEmpty(appId)) throw new ArgumentException("Missing application identity.", "appId");
            byte[] appBytes = Encoding.UTF8.GetBytes(appId);
            byte[] input = new byte[ElectronBuilderNamespaceBytes.Length + appBytes.Length];
            Buffer.BlockCopy(ElectronBuilderNamespaceBytes, 0, input, 0, ElectronBuilderNamespaceBytes.Length);
            Buffer.BlockCopy(appBytes, 0, input, ElectronBuilderNamespaceBytes.Length, appBytes.Length);
            byte[] hash;
            using (SHA1 sha = SHA1.Create()) { hash = sha.ComputeHash(input); }
            // UUIDv5: set version to 5 and RFC4122 variant, then use hyphens
            // at the exact hexadecimal segment boundaries.
            hash[6] = (byte)((hash[6] & 0x0f) | 0x50);
            // Version 5 goes in the high nibble of byte 6 and the RFC 4122 variant in the top bits
            // of byte 8; dashes before bytes 4, 6, 8 and 10 give the 8-4-4-4-12 layout.
            hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
            StringBuilder output = new StringBuilder(36);
            for (int i = 0; i < 16; i++)
            {
                if (i == 4 || i == 6 || i == 8 || i == 10) { output.Append('-'); }
                output.Append(hash[i].ToString("x2"));
            }
            return output.ToString();
        }

        internal static ManualScopeProbeEnvironment ReadInstallScopeEnvironment()
        {
            // The install locations are read under a subkey named from the application GUID, in
            // both registry views of both hives.
            string appGuid = InstallerAppGuid("ai.obnolin");
            string subKeyTail = "Software\\" + appGuid;
            bool registryReadError = false;
            // The flag is passed by reference through all four reads, so one failed read marks the
            // whole scope.
            ManualScopeProbeEnvironment scope = new ManualScopeProbeEnvironment
            {
                ProductName = Program.ProductName,
                Hklm64InstallLocation = ReadInstallLocation(RegistryHive.LocalMachine, RegistryView.Registry64, subKeyTail, ref registryReadError),
                Hklm32InstallLocation = ReadInstallLocation(RegistryHive.LocalMachine, RegistryView.Registry32, subKeyTail, ref registryReadError),
                Hkcu64InstallLocation = ReadInstallLocation(RegistryHive.CurrentUser, RegistryView.Registry64, subKeyTail, ref registryReadError),
                Hkcu32InstallLocation = ReadInstallLocation(RegistryHive.CurrentUser, RegistryView.Registry32, subKeyTail, ref registryReadError),
                RegistryReadError = registryReadError,
                IsSupportedLocalDrive = InstallerWindowsTrust.IsSupportedLocalDrive,
                ProbeDirectory = InstallerWindowsTrust.ProbeDirectoryStatus,
                ProbeExistingDirectoryWriteCode = InstallerWindowsTrust.ProbeDirectoryWriteAccess,
                ProbeProductExecutable = delegate(string dir) { return DefaultProbeInstalledExecutable(dir, ProductName); },
                ProbeProductUninstaller = delegate(string dir) { return DefaultProbeInstalledUninstaller(dir, ProductName); },
                ProbeInstalledVersion = delegate(string dir) { return DefaultProbeInstalledVersion(dir, ProductName); }
            };
            return scope;
        }

        private static string ReadInstallLocation(RegistryHive hive, RegistryView view, string subKey, ref bool readError)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey key = baseKey.OpenSubKey(subKey, false))
                {
                    if (key == null) return null;
                    // Environment names are left unexpanded, so a value like %ProgramFiles%\App
                    // reaches path validation as written.
                    object raw = key.GetValue("InstallLocation", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    string value = raw as string;
                    // Blank values count as missing; others are trimmed.
                    return String.IsNullOrWhiteSpace(value) ? null : value.Trim();
                }
            }
            catch
            {
                // A denied or failed read is NOT proof of absence.
                readError = true;
                return null;
            }
        }

        /// <summary>
        /// Defaults to the recorded location of an existing installation, if
        /// any; otherwise to the fresh directory.
        /// </summary>
        internal static string SelectInitialInstallDirectory(string freshDirectory,
            ManualScopeProbeEnvironment environment)
        {
            // Without a probe environment the fresh directory is used.
            if (environment == null) return freshDirectory;
            string productName = environment.ProductName ?? ProductName;
            var isSupportedLocalDrive = environment.IsSupportedLocalDrive
                ?? (Func<string,bool>)InstallerWindowsTrust.IsSupportedLocalDrive;
            Func<string,PathProbeStatus> probeDirectory = environment.ProbeDirectory
                ?? InstallerWindowsTrust.ProbeDirectoryStatus;
            // Current-user keys first, then machine keys.
            foreach (string publicPath in new[] { environment.Hkcu64InstallLocation,
                environment.Hkcu32InstallLocation, environment.Hklm64InstallLocation,
                environment.Hklm32InstallLocation })
            {
                // A registry path is used only if it validates and holds an existing installation,
                // or if it could not be inspected without elevation; the first such path wins.
                if (String.IsNullOrEmpty(publicPath)) continue;
                string valid; bool privileged;
                if (!InstallerWindowsTrust.ValidateSafeInstallPath(
                    publicPath, productName, isSupportedLocalDrive, probeDirectory,
                    out valid, out privileged) && !privileged) continue;
                // Only a recorded ObnoLin installation authorizes the default.
                if (privileged || HasExistingProductInstallation(publicPath, productName, environment))
                    return InstallerWindowsTrust.NormalizeLocalPath(publicPath);
            }
            return freshDirectory;
        }

        // Pure manual-scope decision (test-injected)
        internal static ManualScopeResolution ResolveInstallScope(
            string installDirectory,
            ManualScopeProbeEnvironment environment)
        {
            // Any missing probe or product name refuses the scope instead of guessing.
            if (environment == null
                || String.IsNullOrEmpty(environment.ProductName)
                || environment.IsSupportedLocalDrive == null
                || environment.ProbeDirectory == null
                || environment.ProbeExistingDirectoryWriteCode == null)
            { return RejectScope(
                "invalid_probe_environment",
                "invalid_destination",
                "invalidPath",
                null); }
            string normalized;
            bool privileged;
            if (!InstallerWindowsTrust.ValidateSafeInstallPath(
                installDirectory,
                environment.ProductName,
                environment.IsSupportedLocalDrive,
                environment.ProbeDirectory,
                out normalized,
                out privileged))
            {
                // A path that needs elevation to inspect installs for all users, which means
                // elevation.
                if (privileged)
                {
                    return new ManualScopeResolution(
                        true, ManualInstallScope.AllUsers,
                        "requires_elevation_for_probe");
                }
                return RejectScope(normalized ?? "invalid_target_path",
                    "invalid_destination", "invalidPath", null);
            }
            string normalizedTarget = InstallerWindowsTrust.NormalizeLocalPath(installDirectory);
            // An exact, existing, unreparsed HKLM install location is the
            // machine signal.
            foreach (string machinePath in new[] {
                environment.Hklm64InstallLocation,
                environment.Hklm32InstallLocation })
            {
                // Only an HKLM location equal to the target, ignoring case, counts; it still must
                // validate, or need privilege, and hold an installation of this product.
                if (String.IsNullOrEmpty(machinePath)) continue;
                string machineNormalized = InstallerWindowsTrust.NormalizeLocalPath(machinePath);
                if (machineNormalized != null
                    && PathsEqual(machineNormalized, normalizedTarget))
                {
                    string _v; bool prv;
                    if (InstallerWindowsTrust.ValidateSafeInstallPath(
                        machineNormalized, environment.ProductName,
                        environment.IsSupportedLocalDrive, environment.ProbeDirectory,
                        out _v, out prv) || prv)
                    {
                        if (prv || HasExistingProductInstallation(machineNormalized, environment.ProductName, environment))
                        {
                            return new ManualScopeResolution(true,
                                ManualInstallScope.AllUsers, "existing_hklm_install");
                        }
                    }
                }
            }
            // Otherwise writability decides: writable means current-user install, access denied
            // means all-users install with elevation.
            int winError;
            var writability = ProbeTargetDirectoryWritability(normalizedTarget,
                environment.ProbeDirectory, environment.ProbeExistingDirectoryWriteCode,
                out winError);
            if (writability == TargetWritabilityStatus.Writable)
            {
                return new ManualScopeResolution(true,
                    ManualInstallScope.CurrentUser, "writable_current_user");
            }
            if (writability == TargetWritabilityStatus.AccessDenied)
            {
                return new ManualScopeResolution(true, ManualInstallScope.AllUsers,
                    "requires_elevation");
            }
            // Any other probe result refuses the install as a file error, passing the Win32 code
            // when one was seen.
            return RejectScope("target_writability_error", "file_io",
                "diskPermission", winError == 0 ? (int?)null : winError);
        }

        private static ManualScopeResolution RejectScope(string reason, string failureCode,
            string messageKey, int? nativeCode = null)
        {
            return new ManualScopeResolution(false, ManualInstallScope.CurrentUser,
                reason, failureCode, messageKey, nativeCode);
        }

        internal static string NormalizeWindowsPath(string path)
        {
            return InstallerWindowsTrust.NormalizeLocalPath(path);
        }

        private static bool PathsEqual(string left, string right)
        {
            return String.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "C:\A\B" gives "C:\A", "C:\A" gives the root "C:\", and a root or shorter path gives ""
        /// to end the walk.
        /// </summary>
        private static string ParentDirectory(string normalizedPath)
        {
            if (String.IsNullOrEmpty(normalizedPath) || normalizedPath.Length <= 3) return "";
            int i = normalizedPath.LastIndexOf('\\');
            if (i < 2) return "";
            if (i == 2) return normalizedPath.Substring(0, 3);
            return normalizedPath.Substring(0, i);
        }

        // Walks up from the target to the first existing ancestor and probes
        // its write access; an access-denied probe means elevation is needed.
        internal static TargetWritabilityStatus ProbeTargetDirectoryWritability(
            string normalizedTarget,
            Func<string, PathProbeStatus> probeDirectory,
            Func<string, int> probeExistingDirectoryWriteCode,
            out int win32Error)
        {
            // Missing directories are skipped upward; for target "C:\Apps\New\Sub" where only
            // "C:\Apps" exists, the write probe runs on "C:\Apps". The walk stops after 256
            // levels.
            win32Error = 0;
            if (String.IsNullOrEmpty(normalizedTarget) || probeDirectory == null
                || probeExistingDirectoryWriteCode == null)
            { return TargetWritabilityStatus.Unverifiable; }
            string current = normalizedTarget;
            for (int depth = 0; depth < MaxDirectoryProbeDepth && !String.IsNullOrEmpty(current); depth++)
            {
                PathProbeStatus probe = probeDirectory(current);
                if (probe == PathProbeStatus.Exists)
                {
                    win32Error = probeExistingDirectoryWriteCode(current);
                    if (win32Error == 0) return TargetWritabilityStatus.Writable;
                    // Code 5 means access denied; any other nonzero code is reported as
                    // unverifiable with the code kept in win32Error.
                    if (win32Error != 5)
                    { return TargetWritabilityStatus.Unverifiable; }
                    return TargetWritabilityStatus.AccessDenied;
                }
                // A directory that cannot even be probed is treated as access denied with code 5.
                if (probe == PathProbeStatus.AccessDenied) { win32Error = 5;
                    return TargetWritabilityStatus.AccessDenied; }
                if (probe == PathProbeStatus.Invalid) { return TargetWritabilityStatus.Unverifiable; }
                string parent = ParentDirectory(current);
                if (String.IsNullOrEmpty(parent) || String.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
                { return TargetWritabilityStatus.Unverifiable; }
                current = parent;
            }
            return TargetWritabilityStatus.Unverifiable;
        }

        internal static void RememberPinChoice(string folder, string executable, bool requested)
        {
            // Requesting a pin writes the executable path into a marker file; declining deletes
            // any old marker; IO and access errors are ignored.
            string marker = Path.Combine(folder, "taskbar-pin-request.txt");
            try { if (requested) { Directory.CreateDirectory(folder); File.WriteAllText(marker, executable); }
                else if (File.Exists(marker)) { File.Delete(marker); } } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static void RequireHttps(Uri url, bool allowQuery)
        {
            // Refuses any URL that is not HTTPS on the default port, has user info or a fragment,
            // or has a query when none is allowed.
            if (!String.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || !String.IsNullOrEmpty(url.UserInfo)
                || !url.IsDefaultPort || !String.IsNullOrEmpty(url.Fragment) || (!allowQuery && !String.IsNullOrEmpty(url.Query)))
            { throw new InvalidDataException("URL is not an allowed HTTPS URL."); }
        }

        private static void AddInternalDownloadHeader(HttpWebRequest request)
        {
            if (!String.IsNullOrEmpty("")) { request.Headers["X-Cue-Internal-Token"] = ""; }
        }

        private static bool IsSupportedWindowsVersion()
        {
            // Only the major version is compared, so any Windows 10 or later build passes.
            return InstallationState.WindowsVersion().Major >= 10;
        }

        private static string SafeMessage(Exception error)
        {
            // Network and IO errors get one generic retry message, and any message over 240
            // characters is replaced by a short fixed text.
            if (error is WebException || error is IOException) { return "The verified download could not be completed. Please check your connection and try again."; }
            if (error.Message.Length > 240) { return "A security check failed."; }
            return error.Message;
        }

        private static void ShowError(string message)
        {
            MessageBox.Show(message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
