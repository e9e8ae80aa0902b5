/*
 * Runs a single-instance Windows installer that either downloads a signed release or takes a local
 * payload given as --payload=, then checks the file, runs it silently and confirms the installed
 * executable, reporting telemetry events along the way. Main takes a named mutex, opens the
 * attribution store and gives the window a callback; the callback resolves a manifest
 * (LoadManifest, ParseManifestDocument, ParseAndVerifyManifest, ParseManifestFields), downloads
 * with DownloadWithResume, verifies, then calls StartInstaller. Every network loop reads one
 * static CancellationTokenSource, so PauseDownload aborts work in flight and ResetDownload must
 * run before another attempt can proceed. Telemetry state sits in static fields:
 * BeginTelemetryAttempt opens an attempt, TryQueue marks it terminal on failed events, and the
 * pause, cancel and begin methods read those flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PeldeNor
{
    /// <summary>
    /// Static entry point that holds the shared download and telemetry state, so every member
    /// assumes one install flow per process, which the mutex in Main enforces.
    /// </summary>
    internal static class Program
    {
        private const string DownloadHost = "download.product.example";
        /// <summary>
        /// The envelope's signatureAlgorithm must equal this text exactly, with an ordinal
        /// comparison; VerifySignature checks an RSA PKCS#1 v1.5 signature over SHA-256 to match
        /// it.
        /// </summary>
        private const string SignatureAlgorithm = "RSA-3072-SHA256-PKCS1-v1_5";
        /// <summary>
        /// 4 GiB, that is 4,294,967,296 bytes; the L suffixes keep the multiplication in long,
        /// which int would overflow. ParseManifestFields rejects sizes above this.
        /// </summary>
        private const long MaximumInstallerSize = 4L * 1024L * 1024L * 1024L;
        /// <summary>
        /// 64 KiB (65,536 bytes); it caps the manifest response body, the JSON serializer length,
        /// the signedPayload field and the bytes given to ParseAndVerifyManifest.
        /// </summary>
        private const int MaximumManifestBytes = 64 * 1024;
        /// <summary>
        /// \A and \z anchor the whole string, so a trailing newline fails, which $ would let
        /// through; allows 1 to 80 letters, digits, dot, underscore, plus or minus.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex("\\A[A-Za-z0-9._+-]{1,80}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Build number as a positive decimal with no leading zero and at most 16 digits: "456"
        /// passes, "0" and "0456" fail.
        /// </summary>
        private static readonly Regex BuildPattern = new Regex("\\A[1-9][0-9]{0,15}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly 64 lowercase hex digits; ParseManifestFields lowercases the value before
        /// matching, so uppercase input still passes.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex("\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only the count of this array is used, to require exactly twelve keys in the signed
        /// payload; ParseManifestFields then reads each of these keys by name.
        /// </summary>
        private static readonly string[] ManifestKeys = { "schemaVersion", "platform", "arch", "version", "buildNumber", "url", "size", "sha256", "publisher", "environment", "appId", "minimumWindowsVersion" };

        /// <summary>
        /// Shared by the manifest loop, the transfer loop and their waits; once cancelled it stays
        /// cancelled until ResetDownload swaps in a new source.
        /// </summary>
        private static CancellationTokenSource DownloadCancellation = new CancellationTokenSource();
        /// <summary>
        /// Null when the attribution store could not be created; TryQueue and QueueDiagnostic then
        /// send nothing.
        /// </summary>
        private static InstallationState TelemetryStore;
        /// <summary>
        /// Identifier of the current attempt, in GUID "D" format; BeginTelemetryAttempt moves it to
        /// TelemetryRetry and draws a new one when a started attempt is retried.
        /// </summary>
        private static string TelemetryAttempt = Guid.NewGuid().ToString("D");
        private static string TelemetryRetry;
        private static bool TelemetryStarted;
        /// <summary>
        /// True between PauseDownload and the next BeginTelemetryAttempt; a begin call while paused
        /// and not terminal counts as a resume and keeps the same attempt identifier.
        /// </summary>
        private static bool TelemetryPaused;
        /// <summary>
        /// Set once an attempt has ended in failure, cancellation or success; it stops
        /// CancelTelemetryAttempt from reporting twice and stops a pause from being reported.
        /// </summary>
        private static bool TelemetryTerminal;
        private static bool TelemetryDownloaded;
        /// <summary>
        /// Main sets this to "bootstrap" for the download flow or "full" when a local payload was
        /// given; many telemetry methods act only for one of the two.
        /// </summary>
        private static string TelemetryKind = "bootstrap";
        private static string InstallationKind = "unknown";
        /// <summary>
        /// Per-attempt transfer measurements; created only in bootstrap mode, and kept across a
        /// resume so timing continues.
        /// </summary>
        private static DownloadMeasurement DownloadTiming;
        /// <summary>
        /// Progress callback installed only for the transfer step and cleared in a finally block,
        /// so DownloadWithResume reports progress only while Main is waiting on it.
        /// </summary>
        private static Action<long, long> DownloadProgress;
        /// <summary>
        /// Derived from the token source rather than stored, so it stays true until ResetDownload
        /// replaces the cancelled source.
        /// </summary>
        internal static bool DownloadPaused { get { return DownloadCancellation.IsCancellationRequested; } }
        internal static void PauseDownload()
        {
            // The paused event is reported at most once per attempt and never after a terminal
            // event, but the cancellation below happens in every case.
            if (TelemetryStarted && !TelemetryTerminal && !TelemetryPaused)
            {
                TelemetryPaused = true;
                TryQueue(TelemetryStore, "cue_download_paused", "paused");
            }
            DownloadCancellation.Cancel();
        }
        /// <summary>
        /// Opens or resumes a telemetry attempt; call it before any event of the attempt is queued,
        /// since it fixes TelemetryAttempt and TelemetryRetry for them.
        /// </summary>
        private static void BeginTelemetryAttempt(string trigger, Stopwatch clickClock)
        {
            // A resume needs a started, paused and non-terminal attempt; a terminal attempt or a
            // second begin without a pause counts as a retry.
            var resumed = TelemetryStarted && TelemetryPaused && !TelemetryTerminal;
            if (TelemetryStarted && !resumed)
            {
                // On retry the old identifier becomes TelemetryRetry, so later events of the new
                // attempt point back to the one they replace.
                TelemetryRetry = TelemetryAttempt;
                TelemetryAttempt = Guid.NewGuid().ToString("D");
                if (TelemetryKind == "bootstrap" && trigger == "manual") TryQueue(TelemetryStore, "cue_downloader_retry_clicked", "started", null, null, trigger);
            }
            // A resume keeps the existing measurement and its clock; a fresh attempt gets a new
            // one, or null in full mode, where download timing is not collected.
            if (!resumed) DownloadTiming = TelemetryKind == "bootstrap" ? new DownloadMeasurement(trigger, clickClock) : null;
            TelemetryStarted = true;
            TelemetryPaused = false;
            TelemetryTerminal = false;
            // Cleared on both paths, so a resumed download must reach completion again before
            // cancellation is reported as an install cancellation.
            TelemetryDownloaded = false;
            if (TelemetryKind == "bootstrap")
                TryQueue(TelemetryStore, resumed ? "cue_download_resumed" : "cue_download_started",
                         resumed ? "resumed" : "started", null, null, resumed ? null : trigger);
        }
        internal static void CancelTelemetryAttempt()
        {
            // Does nothing before the first attempt or after the attempt already ended, so
            // repeated cancel calls queue one event.
            if (!TelemetryStarted || TelemetryTerminal) return;
            TelemetryTerminal = true;
            // Reported as an install cancellation once the download finished or in full mode; the
            // duration is attached only for a bootstrap attempt still downloading.
            TryQueue(TelemetryStore,
                     TelemetryDownloaded || TelemetryKind == "full" ?
                        "cue_install_cancelled" : "cue_download_cancelled",
                     "cancelled", "cancelled",
                     !TelemetryDownloaded && DownloadTiming != null ?
                        DownloadTiming.Clock.ElapsedMilliseconds : (long?)null);
            // A cancellation during transfer also queues a download diagnostic snapshot with no
            // error.
            if (DownloadTiming != null && !TelemetryDownloaded)
                QueueDiagnostic("cue_download_diagnostic", "cancelled", DownloadTiming.Snapshot(null));
        }
        /// <summary>
        /// Disposes the cancelled source and creates a fresh one; the loops read
        /// DownloadCancellation anew on each pass, so they pick up the new token.
        /// </summary>
        internal static void ResetDownload() { DownloadCancellation.Dispose(); DownloadCancellation = new CancellationTokenSource(); }
        /// <summary>
        /// Full mode only: starts the attempt for an offline install, and records which button was
        /// used when the click was manual.
        /// </summary>
        internal static void RecordOfflineInstallIntent(string trigger, Stopwatch clock)
        {
            if (TelemetryKind != "full") return;
            // Read before BeginTelemetryAttempt sets TelemetryStarted, so it tells a first click
            // ("install_clicked") from a retry ("retry_clicked").
            var restart = TelemetryStarted;
            InstallationKind = "unknown";
            BeginTelemetryAttempt(trigger, clock);
            if (trigger == "manual") RecordOfflineUi(restart ? "retry_clicked" : "install_clicked");
        }
        internal static void RecordOfflineUi(string step)
        {
            if (TelemetryKind == "full")
                QueueDiagnostic("cue_install_ui", "success", new Dictionary<string, object>
                    { { "ui_step", step } });
        }
        /// <summary>
        /// Records the stage name passed in by Main and StartInstaller (prepare, launch, execute,
        /// check_target), only in full mode.
        /// </summary>
        internal static void RecordOfflinePhase(string phase)
        {
            if (TelemetryKind == "full")
                QueueDiagnostic("cue_install_phase_started", "started",
                    new Dictionary<string, object> { { "install_stage", phase } });
        }
        /// <summary>
        /// Reports a destination the window refused; full mode reports it as a failed install with
        /// code invalid_destination, bootstrap mode as a failed download in the prepare stage.
        /// </summary>
        internal static void RecordRejectedSelection(string trigger, Stopwatch clickClock, Exception error)
        {
            if (TelemetryKind == "full")
            {
                // The click clock is stopped first so the failed event and the diagnostic both
                // carry the time from the click to the rejection.
                clickClock.Stop();
                TryQueue(TelemetryStore, "cue_install_started", "started", null, null, trigger);
                TryQueue(TelemetryStore, "cue_install_failed", "failed", "install_failed",
                         clickClock.ElapsedMilliseconds);
                // The error is wrapped in InstallPhaseFailure so FailureCode yields its
                // invalid_destination code instead of classifying the inner exception.
                QueueInstallDiagnostic("failed", clickClock, trigger, 108, 0L, "prepare", new InstallPhaseFailure(
                    "Installation directory is invalid.", "invalid_destination", null, error));
                RecordOfflineUi("failure_shown");
                return;
            }
            // While a paused download is still open, a rejected selection is not reported, so the
            // paused attempt stays open for a resume.
            if (TelemetryPaused && !TelemetryTerminal) return;
            InstallationKind = "unknown";
            // In bootstrap mode this always creates DownloadTiming, so the lines below can use it
            // without a null check.
            BeginTelemetryAttempt(trigger, clickClock);
            DownloadTiming.Stage = "prepare";
            DownloadTiming.Clock.Stop();
            TryQueue(TelemetryStore, "cue_download_failed", "failed", DownloadFailureInfo(error),
                     DownloadTiming.Clock.ElapsedMilliseconds);
            QueueDiagnostic("cue_download_diagnostic", "failed", DownloadTiming.Snapshot(error));
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            Application.EnableVisualStyles();
            // Adds TLS 1.2 to the enabled protocols without removing any already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            bool ownsMutex = false;
            // The session-local named mutex keeps to one downloader per session; return code 2
            // means another instance holds it.
            using (var mutex = new Mutex(false, "Local\\ai.obnolin.BootstrapDownload"))
            {
                try
                {
                    // A zero timeout makes the check non-blocking; an abandoned mutex is still
                    // acquired by this thread, so it counts as owned.
                    try { ownsMutex = mutex.WaitOne(TimeSpan.Zero, false); }
                    catch (AbandonedMutexException) { ownsMutex = true; }
                    if (!ownsMutex)
                    {
                        ShowError("ObnoLin is already downloading.");
                        return 2;
                    }

                    // The campaign identifier comes from the executable's file name unless a
                    // --payload= argument gives one; with several such arguments the last one
                    // wins.
                    var cid = ParseCidFromExecutableName(Path.GetFileName(Environment.GetCommandLineArgs()[0]));
                    foreach (var argument in Environment.GetCommandLineArgs())
                        if (argument.StartsWith("--payload=", StringComparison.Ordinal))
                            cid = InstallationState.ParseFilename(
                                Path.GetFileName(argument.Substring(10)), "ObnoLin", false);
                    // Failure to create the store is swallowed, leaving it null, which turns all
                    // telemetry calls into no-ops while the install still runs.
                    InstallationState attribution = null;
                    try
                    {
                        attribution = new InstallationState(Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "ObnoLin", "Attribution"));
                        attribution.EnsureIdentity(cid);
                    }
                    catch { }
                    // The payload path is the text after the ten characters of "--payload="; a
                    // null value selects download mode.
                    string offlinePayload = null;
                    foreach (var argument in Environment.GetCommandLineArgs())
                        if (argument.StartsWith("--payload=", StringComparison.Ordinal))
                            offlinePayload = argument.Substring(10);
                    TelemetryStore = attribution; TelemetryKind = offlinePayload == null ? "bootstrap" : "full";
                    var selection = new InstallerSelection();
                    // The callback runs the whole install once per start; it rethrows every
                    // failure after reporting it.
                    var window = new InstallerWindow(ui =>
                    {
                        // Observed before anything is written, so all events of the attempt carry
                        // the state of the target directory as it was before install.
                        InstallationKind = ObserveInstallationKind(ui.InstallDirectory);
                        // Only bootstrap attempts begin here; full mode begins through
                        // RecordOfflineInstallIntent.
                        if (offlinePayload == null) BeginTelemetryAttempt(ui.StartTrigger, ui.ClickClock);
                        var downloadTiming = DownloadTiming;
                        // 108 is the fallback build used when the manifest is absent or its build
                        // number does not parse; installClock stays null until the install stage
                        // starts, which the catch block uses to choose between reports.
                        Stopwatch installClock = null; var installStage = "prepare"; long verifyMilliseconds = 0; int targetBuild = 108;
                        try
                        {
                            string readyInstallerPath = offlinePayload;
                            InstallerManifest manifest = null;
                            if (readyInstallerPath == null)
                            {
                                // Manifest events are queued inside the fetch delegate, so they
                                // appear only when a fetch actually runs.
                                manifest = selection.Resolve(() =>
                                {
                                    TryQueue(attribution, "cue_download_manifest_started", "started");
                                    try
                                    {
                                        var loaded = LoadManifestWithRetry(new Uri("https://download.product.example/obnolin/production/stable/win/latest.json"), downloadTiming);
                                        TryQueue(attribution, "cue_download_manifest_completed", "success");
                                        return loaded;
                                    }
                                    catch (Exception error)
                                    {
                                        TryQueue(attribution, "cue_download_manifest_failed", "failed", DownloadFailureInfo(error));
                                        throw;
                                    }
                                });
                                // When the stage is still manifest, the manifest requests are
                                // cleared, so DownloadWithResume, which labels the source cache
                                // only while Requests is zero, counts transfer requests alone.
                                if (downloadTiming.Stage == "manifest") downloadTiming.Requests = 0;
                                downloadTiming.Stage = "prepare"; downloadTiming.HttpStatus = 0;
                                downloadTiming.Payload = manifest.Size;
                                // If the build number does not parse, TryParse sets targetBuild to
                                // 0, and QueueInstallDiagnostic then leaves target_build out.
                                if (int.TryParse(manifest.BuildNumber, out targetBuild)) downloadTiming.TargetBuild = targetBuild;
                                // The download lands in a fixed folder under the user temp
                                // directory, created if missing.
                                var directory = Path.Combine(Path.GetTempPath(), "ai.obnolin.Bootstrap");
                                Directory.CreateDirectory(directory);
                                // The first 16 hex digits of the signed SHA-256 name the file, so
                                // each build gets its own file and a matching cached file of the
                                // right size is reused.
                                readyInstallerPath = Path.Combine(directory, "ObnoLinInstaller." + manifest.Sha256.Substring(0, 16) + ".exe");
                                // Example: 52,428,800 of 104,857,600 bytes shows "50.0 MB / 100.0
                                // MB" and 50 percent; total is the signed size, which
                                // ParseManifestFields keeps above zero.
                                DownloadProgress = (received, total) => ui.Status(InstallerLocale.Text("downloading"), String.Format("{0:F1} MB / {1:F1} MB", received / 1048576.0, total / 1048576.0), (int)(received * 100L / total), true);
                                ui.Status(InstallerLocale.Text("downloading"), InstallerLocale.Text("checking"), -1, true);
                                downloadTiming.Stage = "transfer";
                                // The progress callback is cleared even when the transfer throws,
                                // so no later call reaches this window.
                                try { DownloadWithResume(manifest, readyInstallerPath, downloadTiming); }
                                finally { DownloadProgress = null; }
                                // The download clock stops before verification, so download
                                // duration does not include hashing or the install.
                                downloadTiming.Clock.Stop();
                                TelemetryDownloaded = true;
                                TryQueue(attribution, "cue_download_completed", "success", null, downloadTiming.Clock.ElapsedMilliseconds);
                                QueueDiagnostic("cue_download_diagnostic", "success", downloadTiming.Snapshot(null));
                            }
                            // In bootstrap mode install time starts after the download; in offline
                            // mode it starts from the user's click.
                            installClock = offlinePayload == null ? Stopwatch.StartNew() : ui.ClickClock;
                            RunInstallStage(() =>
                            {
                                installStage = "verify";
                                ui.Status(InstallerLocale.Text("checking"), InstallerLocale.Text("wait"), -1, false);
                                var verifyClock = Stopwatch.StartNew();
                                try
                                {
                                    // Downloaded files get size, hash, Authenticode and publisher
                                    // checks; every payload then gets the product and version
                                    // check.
                                    ObserveVerification(() =>
                                    {
                                        if (manifest != null) VerifyDownloadedInstaller(manifest, readyInstallerPath);
                                        ValidateOfflinePayload(readyInstallerPath, manifest);
                                    });
                                }
                                catch
                                {
                                    // Only a downloaded file is deleted on a failed check, so the
                                    // next attempt downloads it again; a user-supplied payload is
                                    // left in place.
                                    if (manifest != null)
                                    {
                                        try { File.Delete(readyInstallerPath); } catch { }
                                    }
                                    throw;
                                }
                                finally { verifyMilliseconds = verifyClock.ElapsedMilliseconds; }
                                // Reset before StartInstaller so a failure that happens before the
                                // launch phase is reported against prepare.
                                installStage = "prepare"; RecordOfflinePhase(installStage);
                                ui.Status(InstallerLocale.Text("installing"), InstallerLocale.Text("wait"), -1, false);
                                // Offline payloads are expected to carry the fixed version string
                                // and build 108.
                                StartInstaller(readyInstallerPath, ui, manifest == null ? "0.4.3" : manifest.Version, targetBuild, stage => {
                                    installStage = stage; RecordOfflinePhase(stage);
                                });
                                installClock.Stop();
                                TryQueue(attribution, "cue_install_completed", "success", null, installClock.ElapsedMilliseconds);
                                QueueInstallDiagnostic("success", installClock, ui.StartTrigger, targetBuild, verifyMilliseconds, installStage);
                                // Records the attempt against the installed executable path and
                                // build after a successful install.
                                if (attribution != null) attribution.RecordInstalledTarget(TelemetryAttempt,
                                    Path.Combine(ui.InstallDirectory, "ObnoLin.exe"), targetBuild);
                            }, installClock, ui.StartTrigger);
                            // Success makes the attempt terminal, so a later cancel call reports
                            // nothing.
                            TelemetryTerminal = true;
                        }
                        catch (Exception error) {
                            // A started install clock means the failure came from the install
                            // stage, reported as an install diagnostic with the last known stage.
                            if (installClock != null)
                            {
                                installClock.Stop();
                                QueueInstallDiagnostic("failed", installClock, ui.StartTrigger,
                                    targetBuild, verifyMilliseconds, installStage, error);
                            }
                            else if (!TelemetryPaused && downloadTiming != null &&
                                     ShouldReportDownloadFailure(error, DownloadPaused))
                            {
                                downloadTiming.Clock.Stop();
                                TryQueue(attribution, "cue_download_failed", "failed", DownloadFailureInfo(error), downloadTiming.Clock.ElapsedMilliseconds);
                                QueueDiagnostic("cue_download_diagnostic", "failed", downloadTiming.Snapshot(error));
                            }
                            // Rethrown so the window can show the failure; paused or cancelled
                            // transfers are not reported as download failures.
                            throw;
                        }
                    }, 0f, true, null,
                        () =>
                        {
                            // Runs when the window opens and queues the open event for the mode in
                            // use.
                            if (offlinePayload == null)
                                TryQueue(attribution, "cue_downloader_open", "success");
                            else RecordOfflineUi("welcome_shown");
                            // Starts sending queued events without waiting for them.
                            if (attribution != null) attribution.FlushEventsAsync();
                        });
                    using (window) Application.Run(window);
                    // After the window closes, waits for the pending events before the process
                    // exits.
                    if (attribution != null) attribution.WaitForImmediateEvents();
                    return 0;
                }
                catch (Exception error)
                {
                    // Any exception outside the callback ends the process with code 1 after a
                    // short message; SafeMessage decides what the user sees.
                    ShowError("ObnoLin could not be installed safely.\n\n" + SafeMessage(error));
                    return 1;
                }
                finally { if (ownsMutex) mutex.ReleaseMutex(); }
            }
        }

        internal static string ParseCidFromExecutableName(string fileName)
        { return InstallationState.ParseFilename(fileName, "ObnoLin", true); }
        /// <summary>
        /// Wraps the install stage with started and failed events; a failed event marks the attempt
        /// terminal in TryQueue before the exception goes on.
        /// </summary>
        internal static void RunInstallStage(Action install, Stopwatch clock = null, string trigger = null)
        {
            TryQueue(TelemetryStore, "cue_install_started", "started", null, null, trigger);
            try { install(); }
            catch (Exception error)
            {
                TryQueue(TelemetryStore, "cue_install_failed", "failed", DownloadFailureInfo(error),
                         clock == null ? (long?)null : clock.ElapsedMilliseconds);
                throw;
            }
        }
        /// One immutable fact for the install attempt.  Missing shortcut or
        /// association state cannot change a first install into an upgrade.
        internal static string ObserveInstallationKind(string directory)
        {
            // An existing product executable means upgrade, a missing file or folder means
            // first_run, and anything else, including read errors, means unknown.
            try
            {
                var path = Path.Combine(directory, "ObnoLin.exe");
                var attributes = File.GetAttributes(path);
                // A directory or reparse point in place of the executable is not trusted as a
                // prior install.
                if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    return "unknown";
                return FileVersionInfo.GetVersionInfo(path).ProductName == "ObnoLin" ?
                    "upgrade" : "unknown";
            }
            catch (FileNotFoundException) { return "first_run"; }
            catch (DirectoryNotFoundException) { return "first_run"; }
            catch { return "unknown"; }
        }
        /// <summary>
        /// Queues verify started, then failed with a coarse reason and rethrow, or completed when
        /// the checks pass.
        /// </summary>
        internal static void ObserveVerification(Action verify)
        {
            TryQueue(TelemetryStore, "cue_install_verify_started", "started");
            try { verify(); }
            catch (Exception error)
            {
                TryQueue(TelemetryStore, "cue_install_verify_failed", "failed",
                         DownloadFailureInfo(error));
                throw;
            }
            TryQueue(TelemetryStore, "cue_install_verify_completed", "success");
        }
        /// <summary>
        /// A pause or any OperationCanceledException is an expected stop, not a failure to report.
        /// </summary>
        internal static bool ShouldReportDownloadFailure(Exception error, bool paused)
        {
            return !paused && !(error is OperationCanceledException);
        }
        /// <summary>
        /// Coarse three-way reason for events: integrity, timeout or other network error; every
        /// non-web error that is not integrity becomes unknown.
        /// </summary>
        internal static string DownloadFailureInfo(Exception error)
        {
            if (error is InvalidDataException || error is CryptographicException)
                return "integrity_failed";
            var web = error as WebException;
            return web == null ? "unknown" :
                web.Status == WebExceptionStatus.Timeout ? "timeout" : "network_error";
        }
        /// <summary>
        /// Finer failure code for diagnostics; an InstallPhaseFailure's own code takes priority
        /// over any other classification.
        /// </summary>
        internal static string FailureCode(Exception error)
        {
            var phase = error as InstallPhaseFailure;
            if (phase != null) return phase.Code;
            if (error is InvalidDataException || error is CryptographicException) return "integrity";
            if (error is UnauthorizedAccessException) return "permission";
            if (error is IOException)
            {
                // The low 16 bits of an HResult hold the Win32 error code; 39 and 112 map to
                // disk_full and other I/O errors to file_io.
                switch (error.HResult & 0xffff) { case 39: case 112: return "disk_full"; }
                return "file_io";
            }
            var web = error as WebException;
            if (web == null) return "unknown";
            switch (web.Status)
            {
                case WebExceptionStatus.Timeout: return "timeout";
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure: return "dns";
                case WebExceptionStatus.ConnectFailure: return "connect";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure: return "tls";
                case WebExceptionStatus.ProtocolError: return "http";
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.RequestCanceled:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure: return "interrupted";
                default: return "unknown";
            }
        }
        /// <summary>
        /// Builds the install diagnostic; failure fields are added only when an error is passed,
        /// and target_build only when it is positive.
        /// </summary>
        private static void QueueInstallDiagnostic(string state, Stopwatch clock, string trigger,
            int targetBuild, long verifyMs, string stage, Exception error = null)
        {
            var values = new Dictionary<string, object>
            {
                { "duration_ms", clock.ElapsedMilliseconds },
                { "start_trigger", trigger }, { "verify_ms", verifyMs },
            };
            // A build number that did not parse gives 0 and is left out.
            if (targetBuild > 0) values["target_build"] = targetBuild;
            if (error != null)
            {
                values["failure_stage"] = stage;
                values["failure_code"] = FailureCode(error);
                var phase = error as InstallPhaseFailure;
                if (phase != null && phase.NativeCode != null)
                    values["process_code"] = phase.NativeCode.Value;
            }
            QueueDiagnostic("cue_install_diagnostic", state, values);
        }
        /// <summary>
        /// Fire-and-forget diagnostic send; every exception, including from the store, is swallowed
        /// so telemetry never breaks the install.
        /// </summary>
        private static void QueueDiagnostic(string name, string state, Dictionary<string, object> fields)
        {
            try
            {
                if (TelemetryStore == null) return;
                // The event name prefix picks the component, so cue_install_ events go under
                // installer and all others under downloader.
                var component = name.StartsWith("cue_install_", StringComparison.Ordinal) ?
                    "installer" : "downloader";
                var id = TelemetryStore.QueueEvent(name,
                     component,
                     state, null, TelemetryAttempt, TelemetryKind,
                     TelemetryRetry, InstallationKind, fields, false);
                TelemetryStore.SubmitEventAsync(id);
            }
            catch { }
        }
        /// <summary>
        /// Queues and submits a lifecycle event with optional duration and trigger fields; errors
        /// are swallowed.
        /// </summary>
        private static void TryQueue(InstallationState store, string name, string state,
            string info = null, long? duration = null, string trigger = null)
        {
            // Set before the null check, so failed events end the attempt even when no store
            // exists.
            if (name == "cue_install_failed" || name == "cue_download_failed") TelemetryTerminal = true;
            try
            {
                if (store == null) return;
                var fields = new Dictionary<string, object>();
                if (duration != null) fields.Add("duration_ms", duration.Value);
                if (trigger != null) fields.Add("start_trigger", trigger);
                var component = name.StartsWith("cue_install_", StringComparison.Ordinal) ?
                    "installer" : "downloader";
                // The final flag is true only for install started, completed and failed events.
                var id = store.QueueEvent(name, component,
                     state, info, TelemetryAttempt, TelemetryKind,
                     TelemetryRetry, InstallationKind, fields,
                     name == "cue_install_started" || name == "cue_install_completed" ||
                     name == "cue_install_failed");
                store.SubmitEventAsync(id);
            }
            catch { }
        }
        /// <summary>
        /// Exact ordinal match; no version normalization is applied.
        /// </summary>
        internal static bool MatchesPackageVersion(string actual, string productVersion) { return String.Equals(actual, productVersion, StringComparison.Ordinal); }
        /// <summary>
        /// Checks that the payload exists and that its file version info names the product with the
        /// expected version and build, using the signed manifest values when present.
        /// </summary>
        private static void ValidateOfflinePayload(string path, InstallerManifest manifest)
        {
            if (!File.Exists(path))
                throw new IOException(InstallerLocale.Text("invalidPackage"));
            // The file name cannot override the executable metadata.
            var info = FileVersionInfo.GetVersionInfo(path);
            // Without a manifest the fixed version and build 108 are expected.
            var version = manifest == null ? "0.4.3" : manifest.Version;
            var build = manifest == null ? 108.ToString() : manifest.BuildNumber;
            if (info.ProductName != "ObnoLin" ||
                !MatchesPackageVersion(info.ProductVersion, version) ||
                info.FileVersion != build)
                throw new InvalidDataException(InstallerLocale.Text("invalidPackage"));
        }
        /// <summary>
        /// Binds LoadManifest to the shared retry loop for the given URI.
        /// </summary>
        private static InstallerManifest LoadManifestWithRetry(Uri manifestUri,
            DownloadMeasurement measurement)
        {
            return FetchManifestWithRetry(() => LoadManifest(manifestUri, measurement), measurement);
        }
        // This loop is the only manifest retry owner.  LoadManifest performs
        // exactly one request and cannot multiply attempts through helpers.
        internal static InstallerManifest FetchManifestWithRetry(
            Func<InstallerManifest> fetch, DownloadMeasurement measurement)
        {
            // A fresh retry policy per call, so manifest retries do not use up the transfer policy
            // kept on the measurement.
            var retries = new DownloadRetryPolicy();
            while (true)
            {
                // The token is read on each pass, so a ResetDownload between passes is seen.
                var token = DownloadCancellation.Token;
                token.ThrowIfCancellationRequested();
                measurement.HttpStatus = 0; measurement.Requests++;
                try { return fetch(); }
                catch (Exception error)
                {
                    // A cancelled fetch leaves as OperationCanceledException instead of being
                    // counted as a failure.
                    DownloadCancellation.Token.ThrowIfCancellationRequested();
                    var code = FailureCode(error);
                    // Keeps the status LoadManifest already recorded when the error carries no
                    // HTTP response.
                    measurement.HttpStatus = ResponseStatus(error, measurement.HttpStatus);
                    // The policy returns 0 to stop; any other value is both the retry number and
                    // the wait in seconds.
                    var index = retries.Next(code, measurement.HttpStatus, 0);
                    // The retry is reported after the wait, so a pause during the wait ends the
                    // loop without a retry event.
                    if (index == 0) throw; WaitForRetry(index);
                    ReportRetry("manifest", index, code,
                                measurement.HttpStatus,
                                measurement, retries);
                }
            }
        }
        /// <summary>
        /// Uses the status from a WebException response when one exists and disposes that response;
        /// otherwise keeps the observed value.
        /// </summary>
        private static int ResponseStatus(Exception error, int observed)
        {
            var web = error as WebException;
            var response = web == null ? null : web.Response as HttpWebResponse;
            if (response == null) return observed;
            using (response) return (int)response.StatusCode;
        }
        private static void WaitForRetry(int index)
        {
            var cancellation = DownloadCancellation.Token;
            // Waits index seconds (index 3 waits 3,000 ms) but wakes at once on cancellation, then
            // throws if cancelled.
            cancellation.WaitHandle.WaitOne(index * 1000);
            DownloadCancellation.Token.ThrowIfCancellationRequested();
        }
        /// <summary>
        /// Tells the policy a retry began, then, with a measurement, counts it and queues a retry
        /// diagnostic.
        /// </summary>
        private static void ReportRetry(string stage, int index, string code, int status,
            DownloadMeasurement measurement, DownloadRetryPolicy policy)
        {
            // Keep the pacing budget even when measurement is omitted.
            policy.Started();
            if (measurement == null) return;
            measurement.AutomaticRetries++;
            var values = new Dictionary<string, object> { { "retry_stage", stage }, { "retry_index", index }, { "failure_code", code } };
            // Only a status in the HTTP range 100 to 599 is attached; 0 means no response was
            // seen.
            if (status >= 100 && status <= 599) values["http_status"] = status;
            QueueDiagnostic("cue_download_auto_retry_started", "started", values);
        }
        /// <summary>
        /// Performs one manifest GET; the host must equal DownloadHost case-insensitively and the
        /// path must match exactly, and only a 200 body of at most 64 KiB is accepted.
        /// </summary>
        private static InstallerManifest LoadManifest(Uri manifestUri, DownloadMeasurement measurement)
        {
            RequireHttps(manifestUri, false);
            const string expectedPath = "/obnolin/production/stable/win/latest.json";
            if (!String.Equals(manifestUri.Host, DownloadHost, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(manifestUri.AbsolutePath, expectedPath, StringComparison.Ordinal))
                throw new InvalidDataException("Manifest URL is outside the ObnoLin release scope.");
            var request = (HttpWebRequest)WebRequest.Create(manifestUri);
            request.Method = "GET";
            // Redirects are refused, so a 3xx fails the 200 check and cannot move the request to
            // another host.
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "PeldeNor/0.1";
            AddInternalDownloadHeader(request);
            var token = DownloadCancellation.Token;
            // Cancellation aborts the request, which ends a blocked GetResponse or read.
            using (token.Register(() => { try { request.Abort(); } catch { } }))
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                measurement.HttpStatus = (int)response.StatusCode;
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new InstallPhaseFailure("Manifest download failed.", "http");
                // A declared length over the limit fails before reading; CopyBounded still limits
                // bodies with no length header.
                if (response.ContentLength > MaximumManifestBytes)
                    throw new InvalidDataException("Manifest is too large.");
                using (var input = response.GetResponseStream())
                using (var output = new MemoryStream())
                {
                    CopyBounded(input, output, MaximumManifestBytes);
                    // A length of -1 means no header; otherwise the body must match it exactly.
                    if (response.ContentLength >= 0 && output.Length != response.ContentLength)
                        throw new InstallPhaseFailure("Manifest download was incomplete.", "incomplete");
                    return ParseManifestDocument(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Accepts either a signed envelope or a release record whose
        /// bootstrap.installationManifest holds one; the record's scope keys must exist with fixed
        /// values.
        /// </summary>
        private static InstallerManifest ParseManifestDocument(byte[] bytes)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes };
            var document = serializer.Deserialize<Dictionary<string, object>>(
                System.Text.Encoding.UTF8.GetString(bytes));
            // A document without bootstrap is taken as the envelope itself and verified as sent.
            if (document == null || !document.ContainsKey("bootstrap"))
                return ParseAndVerifyManifest(bytes);
            if (!String.Equals(Convert.ToString(document["productId"]), "obnolin",
                               StringComparison.Ordinal) ||
                !String.Equals(Convert.ToString(document["environment"]), "production",
                               StringComparison.Ordinal) ||
                !String.Equals(Convert.ToString(document["ring"]), "stable",
                               StringComparison.Ordinal) ||
                !String.Equals(Convert.ToString(document["os"]), "windows",
                               StringComparison.Ordinal) ||
                !String.Equals(Convert.ToString(document["arch"]), "x64",
                               StringComparison.Ordinal))
                throw new InvalidDataException("Release record scope is invalid.");
            // The embedded envelope is re-serialized to JSON and verified the same way; its
            // signature covers only signedPayload, so re-serializing does not change what is
            // checked.
            var choices = document["bootstrap"] as Dictionary<string, object>;
            var signed = choices == null || !choices.ContainsKey("installationManifest") ?
                null : choices["installationManifest"] as Dictionary<string, object>;
            if (signed == null)
                throw new InvalidDataException(
                    "Release record has no signed installation manifest.");
            return ParseAndVerifyManifest(System.Text.Encoding.UTF8.GetBytes(
                serializer.Serialize(signed)));
        }

        /// <summary>
        /// Verifies the signed payload, then requires the visible envelope fields to match it; only
        /// the signed values are returned.
        /// </summary>
        internal static InstallerManifest ParseAndVerifyManifest(byte[] bytes)
        {
            // Rejects null, empty or oversized input before any JSON parsing.
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumManifestBytes)
                throw new InvalidDataException("Manifest is empty or too large.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumManifestBytes };
            var envelope = serializer.Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(bytes));
            if (envelope == null) throw new InvalidDataException("Manifest is invalid.");
            string algorithm, signedPayload, signature;
            RequireString(envelope, "signatureAlgorithm", 80, false, out algorithm);
            if (!String.Equals(algorithm, SignatureAlgorithm, StringComparison.Ordinal))
                throw new InvalidDataException("Manifest signature algorithm is invalid.");
            // signedPayload is base64url and can be up to the full manifest size; the signature is
            // standard base64 of at most 4,096 characters.
            RequireString(envelope, "signedPayload", MaximumManifestBytes, false, out signedPayload);
            RequireString(envelope, "signature", 4096, false, out signature);
            var payloadBytes = FromBase64Url(signedPayload);
            byte[] signatureBytes;
            // A bad base64 signature becomes InvalidDataException so FailureCode reports
            // integrity.
            try { signatureBytes = Convert.FromBase64String(signature); }
            catch { throw new InvalidDataException("Manifest signature is invalid."); }
            // The signature is checked over the decoded payload bytes before any of them are
            // parsed.
            if (!VerifySignature(payloadBytes, signatureBytes))
                throw new InvalidDataException("Manifest signature verification failed.");
            var payloadText = System.Text.Encoding.UTF8.GetString(payloadBytes);
            var payload = serializer.Deserialize<Dictionary<string, object>>(payloadText);
            // The signed payload must have exactly the twelve keys; the visible copy may carry
            // extra ones such as the signature fields.
            var signed = ParseManifestFields(payload, true);
            // ManifestsEqual compares every returned field, so a visible value that differs from
            // its signed value fails.
            var visible = ParseManifestFields(envelope, false);
            if (!ManifestsEqual(signed, visible))
                throw new InvalidDataException("Visible manifest fields do not match the signed payload.");
            if (signed.Url.Host != DownloadHost)
                signed.Url = new UriBuilder(signed.Url) { Host = DownloadHost }.Uri;
            return signed;
        }

        /// <summary>
        /// Validates one manifest map against the fixed platform, identity, version and URL rules
        /// and builds the manifest from it.
        /// </summary>
        private static InstallerManifest ParseManifestFields(Dictionary<string, object> values,
            bool requireExactFields)
        {
            // With requireExactFields the count must be twelve; together with the reads by key
            // below this pins the payload to exactly those keys.
            if (values == null || (requireExactFields && values.Count != ManifestKeys.Length))
                throw new InvalidDataException("Manifest payload fields are invalid.");
            // schemaVersion must equal 2 and platform and arch must be windows and x64; missing
            // keys throw from the dictionary indexer.
            if (Convert.ToInt64(values["schemaVersion"]) != 2 ||
                !String.Equals(Convert.ToString(values["platform"]), "windows", StringComparison.Ordinal) ||
                !String.Equals(Convert.ToString(values["arch"]), "x64", StringComparison.Ordinal))
                throw new InvalidDataException("Manifest platform contract is invalid.");
            string environment, appId, version, buildNumber, urlText, sha256, publisher, minimumWindowsVersion;
            RequireString(values, "environment", 20, false, out environment);
            RequireString(values, "appId", 80, false, out appId);
            // Only production and this app identifier are accepted, so later branches on "staging"
            // never match.
            if (environment != "production" ||
                appId != "ai.obnolin")
                throw new InvalidDataException("Manifest installation identity mismatch.");
            RequireString(values, "version", 80, false, out version);
            RequireString(values, "buildNumber", 80, false, out buildNumber);
            RequireString(values, "url", 4096, false, out urlText);
            RequireString(values, "sha256", 64, false, out sha256);
            RequireString(values, "publisher", 256, false, out publisher);
            RequireString(values, "minimumWindowsVersion", 20, false, out minimumWindowsVersion);
            // Runs after the length bounds, so the patterns see strings of at most 80 characters.
            if (!VersionPattern.IsMatch(version) || !BuildPattern.IsMatch(buildNumber))
                throw new InvalidDataException("Manifest version is invalid.");
            // Lowercased so the later ordinal compare with the computed hex digest matches.
            sha256 = sha256.ToLowerInvariant();
            if (!Sha256Pattern.IsMatch(sha256))
                throw new InvalidDataException("Manifest SHA-256 is invalid.");
            string publisherInput = publisher; if (publisherInput.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new InvalidDataException("Manifest publisher is invalid.");
            // The manifest must ask for 10.0 and the running system must be major version 10 or
            // later.
            if (!String.Equals(minimumWindowsVersion, "10.0", StringComparison.Ordinal) || !IsSupportedWindowsVersion())
                throw new InvalidDataException("This Windows version is not supported.");
            // Convert.ToInt64 accepts the JSON number; the size must be 1 byte to 4 GiB.
            var size = Convert.ToInt64(values["size"]);
            if (size <= 0 || size > MaximumInstallerSize)
                throw new InvalidDataException("Manifest size is invalid.");
            // The URL must be absolute HTTPS on the default port with no user info, query or
            // fragment.
            var url = new Uri(urlText, UriKind.Absolute);
            RequireHttps(url, false);
            var allowedHost = String.Equals(url.Host, DownloadHost, StringComparison.OrdinalIgnoreCase) ||
                (environment == "staging" && String.Equals(url.Host, "internal-releases.example", StringComparison.OrdinalIgnoreCase));
            // In production, version 1.2.3 with build 456 must give the path
            // /download/production/stable/win/x64/installer/1.2.3/456.
            var expectedPath = environment == "staging" ?
                "/obnolin/staging/stable/win/releases/" + version + "-build-" + buildNumber + "-x64.exe" :
                "/download/production/stable/win/x64/installer/" + version + "/" + buildNumber;
            if (!allowedHost || !String.Equals(url.AbsolutePath, expectedPath, StringComparison.Ordinal))
                throw new InvalidDataException("Installer URL is outside the ObnoLin release scope.");
            return new InstallerManifest {
                Environment = environment, AppId = appId,
                Version = version, BuildNumber = buildNumber, Url = url, Size = size, Sha256 = sha256,
                Publisher = publisher, MinimumWindowsVersion = minimumWindowsVersion
            };
        }

        /// <summary>
        /// The key must be present with a string value; numbers or null fail as missing, and an
        /// empty string fails unless allowEmpty.
        /// </summary>
        private static void RequireString(Dictionary<string, object> values, string key, int maximum, bool allowEmpty, out string value)
        {
            if (!values.ContainsKey(key) || !(values[key] is string))
                throw new InvalidDataException("Manifest field is missing.");
            value = (string)values[key];
            if ((!allowEmpty && value.Length == 0) || value.Length > maximum)
                throw new InvalidDataException("Manifest field is out of bounds.");
        }
        /// <summary>
        /// Compares URLs by AbsoluteUri, so text that differs only in ways Uri normalizes still
        /// counts as equal.
        /// </summary>
        private static bool ManifestsEqual(InstallerManifest left, InstallerManifest right)
        {
            return left.Environment == right.Environment &&
                left.AppId == right.AppId &&
                left.Version == right.Version && left.BuildNumber == right.BuildNumber &&
                left.Url.AbsoluteUri == right.Url.AbsoluteUri && left.Size == right.Size &&
                left.Sha256 == right.Sha256 && left.Publisher == right.Publisher &&
                left.MinimumWindowsVersion == right.MinimumWindowsVersion;
        }

        /// <summary>
        /// Verifies a PKCS#1 v1.5 SHA-256 signature against the embedded public key; returns false
        /// on mismatch, while malformed keys or signatures throw.
        /// </summary>
        private static bool VerifySignature(byte[] payload, byte[] signature)
        {
            // The embedded modulus is stored as base64url and decoded by the same helper as the
            // payload.
            var modulus = FromBase64Url("9iDAIDLwMYKPKCoXHfIRUbrh3eNvztPy6CuGxICpdI8Kh1KO1Tn2fPQviNJVA1OY51b3oknMGm6oYFtmqpbp5u44Yeiog0MShOMdtimnoZNJbE_j_zEHFkl7HiqfbDifBIr_Nhx1VkdDyyUk1-t7PySMPhKwOdPZck_Ebr-QlYdjUKtHwyZdoJ0D0wlQxJG6pD2JgX1wGqTcZ-XTwjceRiPrzgZndGFTtbpi2_yQN_0_HN-bJrmAqx3XtNGRICf7SW2tqMVPVld01KLuJUMrg9zktKsd3nOOVLM9iJGiBxFOnxtA0mR3VUKHoOCTD5PRSoUVVwHyi76AaMig8K33f-SsTb1D-tYsT_u7SWCz2isVBjmQa7eZmdR2BVj2ScINbK_zzCHUuHgu7BtDxE-jKYosnc5CkBVODYGNYspZnndnV9Xpe_DpEb-zP2EoK3MviVKsf_pSgQYLN9lEnqyvMfNLkoQGydy-1HTx96jWl9NRu7eYqxL63Q-Iw658U1DD");
            // .NET Framework 4.x RSA exponents are big-endian octet strings.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = new byte[] { 0x01, 0x00, 0x01 } });
                // Hashes the payload with SHA-256, identified by its OID, and checks the signature
                // over that hash.
                return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
            }
        }

        /// <summary>
        /// Decodes unpadded base64url; an empty string or any character outside the alphabet is
        /// rejected.
        /// </summary>
        private static byte[] FromBase64Url(string value)
        {
            if (String.IsNullOrEmpty(value) || !Regex.IsMatch(value, "^[A-Za-z0-9_-]+$"))
                throw new InvalidDataException("Manifest base64url field is invalid.");
            // Example: "AQID_w" becomes "AQID/w", length 6, padded with "==" to 8 before decoding.
            var padded = value.Replace('-', '+').Replace('_', '/');
            while (padded.Length % 4 != 0) padded += "=";
            try { return Convert.FromBase64String(padded); }
            catch { throw new InvalidDataException("Manifest base64url field is invalid."); }
        }

        /// <summary>
        /// Downloads the signed installer to installerPath, resuming from a .partial file when
        /// possible; a retry index from the policy controls each new try.
        /// </summary>
        internal static void DownloadWithResume(InstallerManifest manifest, string installerPath, DownloadMeasurement measurement = null)
        {
            // A final file of exactly the signed size is reused without any request; the hash
            // check in VerifyDownloadedInstaller still runs after.
            if (File.Exists(installerPath) && new FileInfo(installerPath).Length == manifest.Size)
            {
                if (measurement != null && measurement.Requests == 0) measurement.Source = "cache";
                return;
            }
            // Data is written to the .partial file and moved into place only at full size, so a
            // half-written installer never takes the final name.
            var partialPath = installerPath + ".partial";
            // With a measurement the policy lives there, so retry budget carries across a pause
            // and resume.
            var retries = measurement == null ? new DownloadRetryPolicy() : measurement.TransferRetry;
            // These hold the previous failure so the retry can be reported once a new request is
            // about to go out.
            var retryIndex = 0; int retryStatus = 0; string retryCode = null;
            while (true)
            {
                var token = DownloadCancellation.Token; token.ThrowIfCancellationRequested();
                long received = 0; int status = 0;
                var attempt = Stopwatch.StartNew();
                try
                {
                // The partial length is read on every pass, so bytes written by a failed try
                // become the next Range start.
                var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0L;
                // A partial file larger than the signed size is deleted and the download starts
                // over.
                if (existing < 0 || existing > manifest.Size)
                {
                    File.Delete(partialPath);
                    existing = 0;
                }
                received = existing;
                // Tells the policy how many bytes exist at the start of this try, so it can tell
                // progress from repeated failure.
                retries.Begin(received);
                // A partial file already at full size is moved into place with no request.
                if (existing == manifest.Size)
                {
                    if (measurement != null && measurement.Requests == 0)
                    {
                        measurement.Source = "cache";
                        measurement.Resumed = existing;
                    }
                    if (File.Exists(installerPath)) File.Delete(installerPath);
                    File.Move(partialPath, installerPath);
                    break;
                }
                var request = (HttpWebRequest)WebRequest.Create(manifest.Url);
                request.Method = "GET";
                // Redirects are refused, so the response must come from the signed URL itself.
                request.AllowAutoRedirect = false;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                request.UserAgent = "PeldeNor/0.1";
                AddInternalDownloadHeader(request);
                // Asks for bytes from existing to the end; the server may still answer 200 with
                // the whole file.
                if (existing > 0) request.AddRange(existing);
                DownloadCancellation.Token.ThrowIfCancellationRequested();
                // Reported only once a request is actually about to be sent.
                if (retryIndex != 0) ReportRetry("transfer", retryIndex, retryCode, retryStatus, measurement, retries);
                // Status is cleared so a failure before a response does not keep an old status.
                if (measurement != null) { measurement.Requests++; measurement.HttpStatus = 0; }
                var cancellation = DownloadCancellation.Token;
                // Cancellation aborts the request, so blocked network calls return and the catch
                // sees the cancelled token.
                using (cancellation.Register(() => { try { request.Abort(); } catch { } }))
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    status = (int)response.StatusCode;
                    if (measurement != null) measurement.HttpStatus = status;
                    // A 206 counts as resumed only when a range was requested; a 206 without a
                    // range fails as an unexpected status.
                    var resumed = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                    if (response.StatusCode != HttpStatusCode.OK && !resumed)
                        throw new InstallPhaseFailure("Installer download returned an unexpected HTTP status.", "http");
                    if (resumed)
                    {
                        // Example: existing 1,000 of 5,000 bytes needs "bytes 1000-4999/5000"
                        // exactly.
                        var expectedRange = "bytes " + existing + "-" + (manifest.Size - 1L) + "/" + manifest.Size;
                        if (response.Headers["Content-Range"] != expectedRange)
                            throw new InstallPhaseFailure("Download resume range mismatch.", "invalid_response");
                    }
                    // Content-Length must be the exact remaining signed size.
                    // Content-Range declares total; it is not the body length.
                    var expectedResponseLength = manifest.Size - (resumed ? existing : 0L);
                    // Example: resumed at 1,000 of 5,000 bytes the body must be 4,000 bytes; any
                    // content encoding other than identity is refused so the bytes are the signed
                    // ones.
                    if ((response.ContentLength >= 0 && response.ContentLength != expectedResponseLength) ||
                        (!String.IsNullOrEmpty(response.ContentEncoding) &&
                        response.ContentEncoding != "identity"))
                        throw new InstallPhaseFailure("Installer download headers do not match the signed package.", "invalid_response");
                    if (measurement != null)
                    {
                        if (!resumed)
                        {
                            // Partial data became invalid on an HTTP 200 response.
                            measurement.Source = "network"; measurement.Resumed = 0;
                        }
                        else if (measurement.Source == "unknown")
                        {
                            measurement.Source = "resume"; measurement.Resumed = existing;
                        }
                    }
                    // A 200 answer to a range request replaces the partial data, so the count
                    // restarts at zero and the file is recreated below.
                    if (existing > 0 && !resumed) existing = 0;
                    received = existing;
                    // Append keeps the resumed bytes; Create truncates any old partial file;
                    // FileShare.None blocks other writers.
                    using (var output = new FileStream(partialPath, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                    using (var input = response.GetResponseStream())
                    {
                        // Reads in 64 KiB chunks; ReadResponse turns read I/O errors into
                        // interrupted failures.
                        var buffer = new byte[64 * 1024];
                        int read;
                        long copied = existing;
                        var progressTimer = Stopwatch.StartNew();
                        while ((read = ReadResponse(input, buffer)) > 0)
                        {
                            // Cancellation is checked on each chunk as well as through request
                            // abort.
                            DownloadCancellation.Token.ThrowIfCancellationRequested();
                            copied += read;
                            if (measurement != null) measurement.Transferred += read;
                            // The signed size is checked before writing, so the partial file never
                            // grows beyond it.
                            if (copied > manifest.Size)
                                throw new InvalidDataException("Download exceeds the signed size.");
                            output.Write(buffer, 0, read);
                            received = copied;
                            // Progress is shown at most about every 150 ms, plus once at
                            // completion.
                            if (progressTimer.ElapsedMilliseconds > 150 || copied == manifest.Size)
                            {
                                if (DownloadProgress != null) DownloadProgress(copied, manifest.Size);
                                progressTimer.Restart();
                            }
                        }
                    }
                }
                // A body that ended early leaves the partial file in place for the next try to
                // resume.
                if (new FileInfo(partialPath).Length != manifest.Size)
                    throw new InstallPhaseFailure("Installer download was incomplete.", "incomplete");
                if (File.Exists(installerPath)) File.Delete(installerPath);
                File.Move(partialPath, installerPath);
                break;
                }
                catch (Exception error)
                {
                    // When cancelled, the cancellation exception replaces the original error so
                    // the pause is not treated as a failure.
                    DownloadCancellation.Token.ThrowIfCancellationRequested();
                    var failureCode = FailureCode(error);
                    status = ResponseStatus(error, status);
                    if (measurement != null) measurement.HttpStatus = status;
                    // received is the count of bytes on disk, so the policy sees how far this try
                    // got; 0 means give up.
                    retryIndex = retries.Next(failureCode, status, received);
                    if (retryIndex == 0) throw;
                    retryCode = failureCode; retryStatus = status;
                    // The attempt clock stops before the wait, so backoff time is not added to
                    // TransferMilliseconds.
                    attempt.Stop();
                    WaitForRetry(retryIndex);
                }
                finally
                {
                    // Adds this try's elapsed time whether it succeeded, failed or was cancelled.
                    if (measurement != null) measurement.TransferMilliseconds += attempt.ElapsedMilliseconds;
                }
            }
        }

        /// <summary>
        /// Wraps read I/O errors in InstallPhaseFailure with code interrupted, so FailureCode
        /// classifies them as interrupted rather than file_io.
        /// </summary>
        private static int ReadResponse(Stream input, byte[] buffer)
        {
            try { return input.Read(buffer, 0, buffer.Length); }
            catch (IOException error)
            {
                throw new InstallPhaseFailure("Installer response was interrupted.", "interrupted", null, error);
            }
        }

        /// <summary>
        /// Copies until end of stream, failing once the running total exceeds maximum and checking
        /// cancellation before each read.
        /// </summary>
        private static void CopyBounded(Stream input, Stream output, long maximum)
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            while (true)
            {
                DownloadCancellation.Token.ThrowIfCancellationRequested();
                var read = ReadResponse(input, buffer);
                if (read <= 0) return;
                total += read;
                if (total > maximum) throw new InvalidDataException("Download exceeds the signed size.");
                output.Write(buffer, 0, read);
            }
        }
        /// <summary>
        /// Checks size, lowercase hex SHA-256, Authenticode, signer name and version info in that
        /// order; the cheaper size check runs before hashing.
        /// </summary>
        private static void VerifyDownloadedInstaller(InstallerManifest manifest, string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != manifest.Size) throw new InvalidDataException("Installer size mismatch.");
            using (var stream = File.OpenRead(path))
            using (var sha256 = SHA256.Create())
            {
                // The digest is turned into lowercase hex without dashes to match the lowercased
                // manifest value.
                var built = sha256.ComputeHash(stream);
                var digest = BitConverter.ToString(built).Replace("-", "").ToLowerInvariant();
                if (!String.Equals(digest, manifest.Sha256, StringComparison.Ordinal))
                    throw new InvalidDataException("Installer SHA-256 mismatch.");
            }
            // Authenticode must pass before the signer certificate is read from the file.
            if (!Authenticode.Verify(path))
                throw new InvalidDataException("Installer signature is not trusted.");
            // The signer's simple name must equal the signed publisher exactly, case included.
            var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var subject = certificate.GetNameInfo(X509NameType.SimpleName, false);
            if (!String.Equals(subject, manifest.Publisher, StringComparison.Ordinal))
                throw new InvalidDataException("Installer publisher mismatch.");
            // Product version must match exactly and file version must equal the build number
            // string.
            var versionInfo = FileVersionInfo.GetVersionInfo(path);
            if (!String.Equals(versionInfo.ProductName, "ObnoLin", StringComparison.Ordinal) ||
                !MatchesPackageVersion(versionInfo.ProductVersion, manifest.Version) ||
                !String.Equals(versionInfo.FileVersion, manifest.BuildNumber, StringComparison.Ordinal))
                throw new InvalidDataException("Installer product or build identity mismatch.");
        }

        /// <summary>
        /// Runs the installer silently with options from the window, waits for it, and checks that
        /// the target executable has the expected product and file versions.
        /// </summary>
        private static void StartInstaller(string path, InstallerWindow ui, string expectedVersion, int expectedBuild, Action<string> phase)
        {
            var hasAllUsersAccess = true;
            // Creates a file that deletes itself on close; only UnauthorizedAccessException
            // changes the flag, while other errors go out to the caller.
            try
            {
                Directory.CreateDirectory(ui.InstallDirectory);
                var writeProbe = Path.Combine(ui.InstallDirectory,
                    ".cue-write-" + Guid.NewGuid().ToString("N"));
                using (new FileStream(writeProbe, FileMode.CreateNew, FileAccess.Write,
                                      FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            }
            catch (UnauthorizedAccessException)
            {
                hasAllUsersAccess = false;
            }
            // The attempt, kind and installation identifiers are passed on so the installer can
            // tie its own reports to this attempt.
            var arguments = "/S " + (hasAllUsersAccess ? "/currentuser" : "/allusers") + " /OBNOLINUI=1 /OBNOLINREPORT=launcher /OBNOLINASSOC=" + (ui.AssociateFiles ? "yes" : "no");
            arguments += " /OBNOLINATTEMPT=" + TelemetryAttempt + " /OBNOLINKIND=" + TelemetryKind + " /OBNOLININSTALLATION=" + InstallationKind;
            if (TelemetryRetry != null) arguments += " /OBNOLINRETRY=" + TelemetryRetry;
            if (!ui.DesktopShortcut) arguments += " --no-desktop-shortcut";
            // The destination is appended last and without quotes.
            arguments = arguments + " /D=" + ui.InstallDirectory;
            // The phase callback moves the stage that failures are reported against: launch,
            // execute, then check_target.
            phase("launch");
            Process process;
            // Starts the process directly without the shell; a start failure becomes
            // launch_failed, or uac_cancelled for native code 1223, keeping the native code.
            try { process = Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = false, Arguments = arguments }); }
            catch (Win32Exception error)
            {
                throw new InstallPhaseFailure(error.Message,
                    error.NativeErrorCode == 1223 ? "uac_cancelled" : "launch_failed",
                    error.NativeErrorCode, error);
            }
            using (process)
            {
                if (process == null) throw new InstallPhaseFailure(InstallerLocale.Text("launchFailed"), "launch_failed");
                phase("execute");
                process.WaitForExit();
                // A nonzero exit fails the install and keeps the exit code; 1223 is mapped to
                // uac_cancelled.
                if (process.ExitCode != 0)
                {
                    var message = InstallerLocale.Text("incomplete") + " (" + process.ExitCode + ")";
                    throw new InstallPhaseFailure(message,
                        process.ExitCode == 1223 ? "uac_cancelled" : "exit_nonzero",
                        process.ExitCode);
                }
            }
            // Runs only after a zero exit; the executable must exist in the chosen directory.
            phase("check_target");
            var applicationPath = Path.Combine(ui.InstallDirectory, "ObnoLin.exe");
            if (!File.Exists(applicationPath))
                throw new InstallPhaseFailure(InstallerLocale.Text("invalidPackage"),
                    "missing_target");
            // A stale/foreign EXE cannot satisfy the install promise.
            var info = FileVersionInfo.GetVersionInfo(applicationPath);
            Version parsed;
            // Example: expected version "1.2.3" with build 456 needs product version 1.2.3 (any
            // private part) and file version exactly 456.0.0.0.
            if (info.ProductName != "ObnoLin" || !Version.TryParse(expectedVersion, out parsed) ||
                info.ProductMajorPart != parsed.Major || info.ProductMinorPart != parsed.Minor ||
                info.ProductBuildPart != parsed.Build ||
                info.FileMajorPart != expectedBuild || info.FileMinorPart != 0 ||
                info.FileBuildPart != 0 || info.FilePrivatePart != 0)
                throw new InstallPhaseFailure(InstallerLocale.Text("invalidPackage"),
                    "integrity");
        }

        /// <summary>
        /// Requires https, no user info, the default port, no fragment, and no query unless
        /// allowQuery.
        /// </summary>
        private static void RequireHttps(Uri url, bool allowQuery)
        {
            if (!String.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                !String.IsNullOrEmpty(url.UserInfo) || !url.IsDefaultPort || !String.IsNullOrEmpty(url.Fragment) ||
                (!allowQuery && !String.IsNullOrEmpty(url.Query)))
                throw new InvalidDataException("URL is not an allowed HTTPS URL.");
        }

        private static void AddInternalDownloadHeader(HttpWebRequest request)
        {
            var token = ""; if (!String.IsNullOrEmpty(token)) request.Headers["X-Cue-Internal-Token"] = token;
        }
        /// <summary>
        /// Reads the running system version through InstallationState.
        /// </summary>
        private static bool IsSupportedWindowsVersion()
        {
            // The public minimum is Windows 10/11.
            return InstallationState.WindowsVersion().Major >= 10;
        }
        private static string SafeMessage(Exception error)
        {
            if (error is WebException || error is IOException) return "The verified download could not be completed. Please check your connection and try again.";
            // Messages over 240 characters are replaced with a fixed short message; shorter ones
            // are shown as they are.
            if (error.Message.Length > 240) return "A security check failed.";
            return error.Message;
        }
        /// <summary>
        /// Blocking error box with the product caption; Main returns its exit code after the user
        /// closes it.
        /// </summary>
        private static void ShowError(string message)
        {
            MessageBox.Show(message, "ObnoLin", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
