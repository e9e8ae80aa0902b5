/*
 * Keeps one installation's records as JSON files under a single directory. These are an anonymous
 * identity with an optional campaign id, per-attempt install step logs, sealed final outcome
 * plans, pending-install notes, a telemetry event queue and a one-time install-success receipt.
 * Queued events and the receipt are posted over HTTPS. Every write goes through WriteAtomic and
 * every read through ReadObject, which enforces a byte cap. Identity creation and step-log appends
 * are serialized across processes by a named mutex derived from the directory path. An install
 * result flows from RememberPendingInstall or CommitInstallOutcome through SaveInstallOutcome into
 * a plan file. ReplayInstallOutcome then copies that plan into the event queue and the step log,
 * and FlushEvents replays plans before it sends queued files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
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
using Microsoft.Win32;
namespace PeldeNor {
    /// <summary>
    /// All durable state lives in files under directory. The fields hold only the flush guard and
    /// the counters for immediate sends, so separate instances or processes using the same
    /// directory coordinate through file-existence checks, no-overwrite writes and, for identity
    /// and step logs, the named mutex.
    /// </summary>
    internal sealed class InstallationState {
        /// <summary>
        /// Matches a lowercase version-4 GUID in "D" format: the third group starts with 4 and the
        /// fourth with 8, 9, a or b. Guid.NewGuid().ToString("D") produces this form, and EventId
        /// forces the same version and variant bits, so generated ids, client ids and queue file
        /// names all pass this check.
        /// </summary>
        private static readonly Regex Id =
            new Regex(@"\A[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z",
                RegexOptions.CultureInvariant);
        private readonly string directory;
        /// <summary>
        /// The serializer's own length limit is lifted, so ReadObject's per-file byte caps are the
        /// only size bound on reads. JavaScriptSerializer turns JSON integers into int when they
        /// fit and into long otherwise, which is why later checks compare against boxed int values
        /// such as Equals(x, 1).
        /// </summary>
        private readonly JavaScriptSerializer json =
            new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked in FlushEvents, so at most one flush runs
        /// per instance and a second caller returns at once instead of waiting.
        /// </summary>
        private int flushing;
        /// <summary>
        /// Counts SubmitEventAsync sends that have been queued but not finished. It is changed only
        /// under immediateLock, and WaitForImmediateEvents waits for it to reach zero.
        /// </summary>
        private int immediatePending;
        /// <summary>
        /// Caps concurrent immediate sends at four. Further thread-pool items block in Wait until a
        /// running send releases its slot.
        /// </summary>
        private readonly SemaphoreSlim immediateSlots = new SemaphoreSlim(4);
        private readonly object immediateLock = new object();
        /// <summary>
        /// CreateDirectory must run before GetAttributes, because GetAttributes throws for a
        /// missing path. A directory that is a reparse point (junction or symbolic link) makes the
        /// constructor throw, so no record is written through a link to another location. Stale
        /// queue files are pruned once at construction.
        /// </summary>
        internal InstallationState(string directory) {
            this.directory = directory;
            Directory.CreateDirectory(directory);
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("installation_directory_invalid");
            PruneEvents();
        }
        /// <summary>
        /// A campaign id is accepted when it is any non-empty string. Every attribution_cid check
        /// in this class goes through here.
        /// </summary>
        internal static bool IsCid(string value) {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Extracts a campaign id from an installer file name, or returns null. With downloader
        /// true and productName "Foo", "Foo Installer abc (2).exe" yields "abc": the lazy group
        /// stops before the optional " (n)" copy suffix that browsers append. Names that are empty
        /// or contain invalid file-name characters return null. The extension is matched
        /// case-insensitively, but the product name is matched exactly.
        /// </summary>
        internal static string ParseFilename(string fileName, string productName, bool downloader, string packageVersion = null) {
            if (string.IsNullOrEmpty(fileName) ||
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return null;
            // The downloader itself uses the same product-name shape as the full
            // installer, but its canonical identity is reserved for download and
            // install attribution. Do not collapse that namespace into "organic".
            // The full installer's own package is separately reserved by this
            // package's immutable filename. An accidental identical copy fails
            // closed rather than becoming organic install attribution.
            if (!downloader && Regex.IsMatch(fileName,
                    @"\A" + Regex.Escape(productName + " Setup " +
                        (packageVersion ?? Program.PackageSemanticVersion)) +
                        @"(?: \([0-9]+\))?\.[eE][xX][eE]\z"))
                return null;
            // The bare downloader name, such as "Foo Installer.exe" or "Foo Installer (1).exe",
            // carries no id and is rejected for both downloader values.
            if (Regex.IsMatch(fileName,
                    @"\A" + Regex.Escape(productName + " Installer") +
                        @"(?: \([0-9]+\))?\.[eE][xX][eE]\z", RegexOptions.CultureInvariant))
                return null;
            // For the full installer, the plain product executable "Foo.exe" or "Foo (3).exe" is
            // not an attributed copy.
            if (!downloader && Regex.IsMatch(fileName,
                    @"\A" + Regex.Escape(productName) +
                        @"(?: \([0-9]+\))?\.[eE][xX][eE]\z",
                    RegexOptions.CultureInvariant))
                return null;
            // The downloader expects "<product> Installer <cid>.exe", and the full installer
            // expects "<product> <cid>.exe". For example, with downloader false, "Foo xyz.exe"
            // gives "xyz".
            string pattern = productName + (downloader ? " Installer " : " ");
            Match match = Regex.Match(fileName,
                @"\A" + Regex.Escape(pattern) + @"(.+?)(?: \([0-9]+\))?\.[eE][xX][eE]\z",
                RegexOptions.CultureInvariant);
            if (!match.Success) {
                // Preserve compatibility with filenames that carry only the CID.
                string compact = productName.Replace(" ", "") + ".cid-";
                // Removes spaces from the product name, so with productName "My App",
                // "MyApp.cid-xyz (1).exe" yields "xyz".
                match = Regex.Match(fileName,
                    @"\A" + Regex.Escape(compact) + @"(.+?)(?: \([0-9]+\))?\.[eE][xX][eE]\z",
                    RegexOptions.CultureInvariant);
            }
            // Group 1 is non-empty whenever the match succeeds, because the pattern requires
            // ".+?". This check keeps the result consistent with IsCid.
            if (!match.Success || !IsCid(match.Groups[1].Value))
                return null;
            return match.Groups[1].Value;
        }

        /// <summary>
        /// Returns the identity record and creates it on first use. A campaign id is added only if
        /// none is stored yet, so the first id recorded stays for good. The fast path reads without
        /// the lock and returns when the file is valid and either already has a cid or no candidate
        /// was given. Malformed or oversized identity files throw IOException to the caller instead
        /// of being replaced.
        /// </summary>
        internal Dictionary<string, object> EnsureIdentity(string candidateCid) {
            string path = Path.Combine(directory, "identity.json");
            Dictionary<string, object> identity = ReadObject(path, int.MaxValue);
            if (identity != null) {
                ValidateIdentity(identity);
                if (identity.ContainsKey("attribution_cid") || !IsCid(candidateCid)) return identity;
            }
            // Another process may have created or attributed the identity since the unlocked read,
            // so everything below re-reads and decides under the cross-process mutex.
            using (Mutex mutex = AcquireLock(directory)) {
                try {
                    path = Path.Combine(directory, "identity.json");
                    // This locked re-read caps the file at 4096 bytes, while the unlocked read
                    // above accepts any size.
                    Dictionary<string, object> current = ReadObject(path, 4096);
                    bool existed = current != null;
                    if (current == null) {
                        current = new Dictionary<string, object> {
                            { "schema_version", 1 },
                            { "analytics_client_id", Guid.NewGuid().ToString("D") }
                        };
                    } else ValidateIdentity(current);
                    // An existing campaign id is never replaced. For example, if the stored cid is
                    // "a" and the candidate is "b", the stored "a" is returned unchanged.
                    if (current.ContainsKey("attribution_cid")) return current;
                    // A new file with no candidate falls through and is written without a cid, so
                    // a fresh analytics_client_id is persisted even on unattributed runs. An
                    // existing file with no candidate needs no write.
                    if (IsCid(candidateCid)) current["attribution_cid"] = candidateCid;
                    else if (existed) return current;
                    WriteAtomic(path, current);
                    return current;
                } finally {
                    // The release sits in finally so the lock is freed even when validation or the
                    // write throws. AcquireLock hands back a mutex this thread already owns, which
                    // ReleaseMutex requires.
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Builds one mutex name per directory regardless of spelling. The path is made full,
        /// trailing separators are trimmed, and forward slashes become backslashes. Then only ASCII
        /// a–z are upper-cased, with no culture rules, so "c:\data\" and "C:/DATA" both map to
        /// "C:\DATA". Hashing gives a fixed-length name without backslashes, and the Global\ prefix
        /// makes the name visible across sessions.
        /// </summary>
        internal static string MutexName(string directory) {
            string normalized = Path.GetFullPath(directory).TrimEnd('\\', '/').Replace('/', '\\');
            StringBuilder canonical = new StringBuilder(normalized.Length);
            foreach (char character in normalized)
                canonical.Append(character >= 'a' && character <= 'z' ? (char)(character - 32) : character);
            string key = canonical.ToString();
            using (SHA256 sha = SHA256.Create())
                return "Global\\ObnoLinAttribution." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "").ToLowerInvariant();
        }

        private static Mutex AcquireLock(string directory) {
            // The mutex is created unowned. Ownership comes only from WaitOne below.
            Mutex mutex = new Mutex(false, MutexName(directory));
            try {
                try {
                    // Waits at most half a second, then gives up with IOException
                    // "installation_identity_busy". AbandonedMutexException means a previous owner
                    // exited without releasing; the wait still grants ownership, so the mutex is
                    // returned as held.
                    if (!mutex.WaitOne(500)) throw new IOException("installation_identity_busy");
                } catch (AbandonedMutexException) {}
                // On any other failure the handle is disposed before rethrowing. On success the
                // caller must both ReleaseMutex and dispose.
                return mutex;
            } catch { mutex.Dispose(); throw; }
        }

        private static void ValidateIdentity(Dictionary<string, object> identity) {
            object version, client, cid;
            // The identity must be exactly schema_version int 1 plus a well-formed
            // analytics_client_id, optionally with a non-empty string attribution_cid, and no
            // other keys. For example, a record with a "note" key and no cid has three keys where
            // two are expected, so it throws.
            if (!identity.TryGetValue("schema_version", out version) || !(version is int) || (int)version != 1 ||
                !identity.TryGetValue("analytics_client_id", out client) || !(client is string) || !Id.IsMatch((string)client) ||
                identity.Count != (identity.ContainsKey("attribution_cid") ? 3 : 2) ||
                (identity.TryGetValue("attribution_cid", out cid) && (!(cid is string) || !IsCid((string)cid))))
                throw new IOException("installation_identity_invalid");
        }

        /// <summary>
        /// Null-safe: Regex.IsMatch would throw on null.
        /// </summary>
        internal static bool IsAttempt(string value) { return value != null && Id.IsMatch(value); }

        /// <summary>
        /// An empty key gives a fresh random id, and a well-formed id is kept as is. Any other key
        /// is hashed with the client id through EventId, so the same key from the same client
        /// yields the same attempt id in every process.
        /// </summary>
        internal static string AttemptId(string key, string clientId) {
            if (string.IsNullOrEmpty(key)) return Guid.NewGuid().ToString("D");
            return Id.IsMatch(key) ? key : EventId("attempt", key, clientId);
        }
        internal string QueueEvent(string name, string component, string state, string info, string attemptKey,
            string installerKind = "full", string retryOf = null, string installationKind = "unknown",
            Dictionary<string, object> diagnostics = null, bool sharedInstallLifecycle = false) {
            // Returns the queued file's path, or null when nothing new was written. That happens
            // when the event was already sent or rejected, the same id is already queued, or the
            // queue could not be made room in. SubmitEventAsync ignores null.
            return PersistQueuedEvent(CreateQueuedEvent(name, component, state, info, attemptKey,
                installerKind, retryOf, installationKind, diagnostics, sharedInstallLifecycle));
        }
        /// <summary>
        /// Builds a schema-4 event record ready for ValidQueuedEvent. It calls
        /// EnsureIdentity(null), which may create the identity file, and samples network, OS
        /// version and proxy state at call time.
        /// </summary>
        private Dictionary<string, object> CreateQueuedEvent(string name, string component, string state, string info, string attemptKey,
            string installerKind, string retryOf, string installationKind,
            Dictionary<string, object> diagnostics, bool sharedInstallLifecycle) {
            DateTime date = DateTime.UtcNow;
            Dictionary<string, object> identity = EnsureIdentity(null);
            string client = (string)identity["analytics_client_id"];
            string attemptId = AttemptId(attemptKey, client);
            // Verify events are classified by name before component, so
            // "cue_install_verify_started" from component "installer" gets "verify", not
            // "install".
            string action = name.StartsWith("cue_install_verify_", StringComparison.Ordinal) ? "verify" :
                component == "uninstaller" ? "uninstall" : component == "installer" ? "install" :
                name == "cue_downloader_open" ? "open" : "download";
            // These three events can legitimately repeat within one attempt, so they get random
            // ids. All others get ids derived from name, attempt and client, so recording the same
            // event twice collapses to one queue file and one server-side event.
            bool unique = name == "cue_download_auto_retry_started" ||
                name == "cue_install_ui" || name == "cue_install_phase_started";
            // In the shared lifecycle, every final install event of an attempt (completed, failed
            // or cancelled) hashes to the same "install:terminal" id. Only one of them can
            // therefore be queued per attempt. ReadInstallOutcome recomputes this id to verify
            // saved plans.
            string deterministicName = sharedInstallLifecycle ?
                (name == "cue_install_started" ? "install:start" : "install:terminal") : name;
            Dictionary<string, object> record = new Dictionary<string, object> {
                { "schema_version", 4 },
                { "product_id", "obnolin" },
                { "environment", "production" },
                { "component", component },
                { "client_id", identity["analytics_client_id"] },
                { "event_id", unique ? Guid.NewGuid().ToString("D") :
                    EventId(deterministicName, attemptId, string.Format(CultureInfo.InvariantCulture, "{0}", identity["analytics_client_id"])) },
                { "occurred_at", date.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) },
                { "event_name", name },
                { "os", "windows" },
                { "arch", "x64" },
                { "version", Program.PackageSemanticVersion },
                { "build_number", Program.BuildNumber },
                { "collection_enabled", true },
                { "action", action },
                { "page", component },
                { "state", state },
                { "language", InstallerLanguage.Current },
                { "language_source", "system" }
            };
            // Optional fields are normalised to the values ValidQueuedEvent accepts: any installer
            // kind other than "bootstrap" becomes "full", and any installation kind other than
            // "upgrade" or "first_run" becomes "unknown".
            record["attempt_id"] = attemptId;
            record["installer_kind"] = installerKind == "bootstrap" ? "bootstrap" : "full";
            record["installation_kind"] = installationKind == "upgrade" || installationKind == "first_run" ? installationKind : "unknown";
            // retry_of is kept only when it is well formed and differs from this attempt, because
            // the validator rejects a record that retries itself.
            if (!string.IsNullOrEmpty(retryOf) && Id.IsMatch(retryOf) && retryOf != attemptId) record["retry_of"] = retryOf;
            if (identity.ContainsKey("attribution_cid")) record["attribution_cid"] = identity["attribution_cid"];
            if (info != null) record["info"] = info;
            if (diagnostics != null) {
                // Add throws ArgumentException if a diagnostic key repeats a field already set
                // above, so callers cannot silently overwrite core fields.
                foreach (KeyValuePair<string, object> field in diagnostics) record.Add(field.Key, field.Value);
            }
            // Runs after the diagnostics merge, so network_type or tunnel_signal values supplied
            // by the caller win over the sampled ones. os_version and proxy_signal below are
            // always overwritten.
            ObserveNetwork(record);
            record["os_version"] = WindowsVersion().ToString(3);
            record["proxy_signal"] = ObserveProxy();
            return record;
        }

        private string PersistQueuedEvent(Dictionary<string, object> record) {
            // Queue files are named "<event_id>.json". A matching ".sent" or ".rejected" marker
            // means that id is finished and must not be queued again.
            string events = Path.Combine(directory, "events-v2");
            Directory.CreateDirectory(events);
            // A reparse-point queue folder makes the method return null without writing.
            if ((File.GetAttributes(events) & FileAttributes.ReparsePoint) != 0) return null;
            string eventId = (string)record["event_id"];
            string eventPath = Path.Combine(events, eventId + ".json");
            if (File.Exists(Path.ChangeExtension(eventPath, ".sent")) ||
                File.Exists(Path.ChangeExtension(eventPath, ".rejected"))) return null;
            string[] existingEvents = Directory.GetFiles(events, "*.json");
            // Caps the queue at 200 JSON files. With 200 present, the one with the oldest write
            // time is deleted first, so the queue stays at 200 after the new write. Only
            // GUID-named, non-link files other than this event's own path are candidates, and if
            // none qualify nothing is written.
            if (existingEvents.Length >= 200) {
                FileInfo oldest = existingEvents.Select(file => new FileInfo(file))
                    .Where(file => Id.IsMatch(Path.GetFileNameWithoutExtension(file.Name)) &&
                        file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == 0 &&
                        file.FullName != eventPath)
                    .OrderBy(file => file.LastWriteTimeUtc).FirstOrDefault();
                if (oldest == null) return null;
                oldest.Delete();
            }
            // Writes without overwrite: if this id is already queued, the existing file is kept
            // and null is returned.
            return WriteAtomic(eventPath, record, false) ? eventPath : null;
        }


        internal static bool InstalledBuildMatches(string executable, string expectedVersion, int expectedBuild) {
            // GetVersionInfo throws FileNotFoundException for a missing file, so callers must
            // handle that.
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(executable);
            Version semantic;
            // The product name must match, and the product version's major.minor.build must equal
            // expectedVersion. The file version must be exactly expectedBuild.0.0.0. For example,
            // expectedVersion "2.3.1" and build 57 need product 2.3.1.x and file 57.0.0.0. A
            // two-part version such as "2.3" parses with Build -1, which never matches.
            return version.ProductName == Program.ProductName &&
                Version.TryParse(expectedVersion, out semantic) &&
                version.ProductMajorPart == semantic.Major && version.ProductMinorPart == semantic.Minor &&
                version.ProductBuildPart == semantic.Build && version.FileMajorPart == expectedBuild &&
                version.FileMinorPart == 0 && version.FileBuildPart == 0 && version.FilePrivatePart == 0;
        }
        /// <summary>
        /// Mirrors the native OSVERSIONINFOW layout: a size field, four 32-bit values and a
        /// 128-character UTF-16 buffer. Size must hold the struct's marshalled size before the
        /// call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RtlOsVersionInfo {
            internal uint Size;
            internal uint Major;
            internal uint Minor;
            internal uint Build;
            internal uint PlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            internal string ServicePack;
        }
        /// <summary>
        /// RtlGetVersion reports the real OS version. On .NET Framework, Environment.OSVersion can
        /// report an older version to an executable whose manifest does not declare newer Windows
        /// support. A return of 0 (STATUS_SUCCESS) means the block was filled.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError = false)]
        private static extern int RtlGetVersion(ref RtlOsVersionInfo version);
        internal static Version WindowsVersion() {
            RtlOsVersionInfo versionBlock = new RtlOsVersionInfo {
                Size = (uint)Marshal.SizeOf(typeof(RtlOsVersionInfo))
            };
            if (RtlGetVersion(ref versionBlock) == 0)
                return new Version((int)versionBlock.Major, (int)versionBlock.Minor,
                    (int)versionBlock.Build);
            // An undefined Build component is -1, and the Version constructor rejects negatives,
            // so the build is clamped to 0. That keeps ToString(3) valid, giving for example
            // "10.0.0".
            Version fallback = Environment.OSVersion.Version;
            return new Version(fallback.Major, fallback.Minor, Math.Max(0, fallback.Build));
        }
        /// <summary>
        /// Returns "observed" when HTTPS_PROXY is set or the per-user Windows Internet Settings
        /// enable a proxy or name an auto-config script. In every other case, including registry
        /// errors, it returns "unknown".
        /// </summary>
        private static string ObserveProxy() {
            try {
                if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("HTTPS_PROXY"))) return "observed";
                using (RegistryKey internetSettings = Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Internet Settings")) {
                    // A registry DWORD comes back as a boxed int, so Equals with the int 1 matches
                    // ProxyEnable = 1. A value stored as the string "1" would not match.
                    if (internetSettings != null && (Equals(internetSettings.GetValue("ProxyEnable"), 1) ||
                            !string.IsNullOrWhiteSpace(internetSettings.GetValue("AutoConfigURL") as string)))
                        return "observed";
                }
            } catch {}
            return "unknown";
        }

        /// <summary>
        /// Sorts adapters that are up into categories. PPP or tunnel interfaces only set
        /// tunnel_signal, and loopback and unlisted types are ignored. Values already present in
        /// fields are left untouched.
        /// </summary>
        private static void ObserveNetwork(Dictionary<string, object> fields) {
            string type = "unknown";
            string tunnel = "unknown";
            try {
                HashSet<string> activeTypes = new HashSet<string>();
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                    switch (adapter.NetworkInterfaceType) {
                        case NetworkInterfaceType.Ppp:
                        case NetworkInterfaceType.Tunnel:
                            tunnel = "interface_up"; break;
                        case NetworkInterfaceType.Wireless80211:
                            activeTypes.Add("wifi"); break;
                        case NetworkInterfaceType.Ethernet:
                        case NetworkInterfaceType.FastEthernetT:
                        case NetworkInterfaceType.FastEthernetFx:
                        case NetworkInterfaceType.GigabitEthernet:
                            activeTypes.Add("ethernet"); break;
                        case NetworkInterfaceType.Wwanpp:
                        case NetworkInterfaceType.Wwanpp2:
                            activeTypes.Add("cellular"); break;
                    }
                }
                // A type is reported only when exactly one category is active. Wi-Fi plus Ethernet
                // stays "unknown". When Windows reports no network available, the result is
                // "offline" whatever adapters were seen.
                if (activeTypes.Count == 1) foreach (string value in activeTypes) type = value;
                if (!NetworkInterface.GetIsNetworkAvailable()) type = "offline";
            } catch {}
            if (!fields.ContainsKey("network_type")) fields["network_type"] = type;
            if (!fields.ContainsKey("tunnel_signal")) fields["tunnel_signal"] = tunnel;
        }
        /// <summary>
        /// Stages a single install-success receipt per directory, and only when the identity
        /// carries a campaign id. Each decision is written as a trace, and all exceptions are
        /// reduced to a "persist_failed" trace.
        /// </summary>
        internal void QueueInstallSuccess(string attemptId) {
            try {
                Dictionary<string, object> identity = EnsureIdentity(null);
                object cid;
                if (!identity.TryGetValue("attribution_cid", out cid) || !(cid is string) || !IsCid((string)cid))
                { TraceReceipt(attemptId, "skip", "skipped", "missing_cid"); return; }
                string path = Path.Combine(directory, "install-success.json");
                // Either the pending file or the done marker blocks re-queuing, so a receipt that
                // was sent or permanently rejected is never staged again.
                if (File.Exists(path) || File.Exists(Path.Combine(directory, "install-success.done")))
                { TraceReceipt(attemptId, "skip", "skipped", "existing_receipt"); return; }
                // created_at is Unix milliseconds; subtracting the epoch works on ticks whatever
                // the DateTimeKind. attempts 0 and next_attempt_at 0 make the receipt sendable on
                // the next SendInstallSuccess call. No-overwrite means a receipt staged
                // concurrently wins, and then no "queued" trace is written.
                if (WriteAtomic(path, new Dictionary<string, object> {
                    {"schema_version", 1}, {"environment", "production"}, {"cid", cid},
                    {"receipt_id", attemptId},
                    {"created_at", (long)(DateTime.UtcNow - new DateTime(1970,1,1)).TotalMilliseconds},
                    {"attempts", 0}, {"next_attempt_at", 0}}, false))
                    TraceReceipt(attemptId, "queue", "success", "queued");
            } catch { TraceReceipt(attemptId, "queue", "failed", "persist_failed"); }
        }

        /// <summary>
        /// Overwrites the single installed-target record with the latest completed install.
        /// Malformed attempts, builds below 1, missing files and reparse points are ignored, and
        /// all errors are swallowed.
        /// </summary>
        internal void RecordInstalledTarget(string attemptId, string executable, int build) {
            try {
                FileInfo file = new FileInfo(executable);
                if (!Id.IsMatch(attemptId) || build < 1 || !file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0) return;
                string hash;
                // The path is hashed after the same ASCII-only upper-casing as MutexName, but
                // without trimming, so "c:\app\x.exe" and "C:\APP\X.EXE" give the same
                // target_hash.
                using (SHA256 sha = SHA256.Create()) {
                    StringBuilder canonical = new StringBuilder(file.FullName.Length);
                    foreach (char character in file.FullName)
                        canonical.Append(character >= 'a' && character <= 'z' ? (char)(character - 32) : character);
                    byte[] value = Encoding.UTF8.GetBytes(canonical.ToString());
                    hash = BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
                }
                // All three timestamps are Unix milliseconds measured from this UTC epoch.
                DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                WriteAtomic(Path.Combine(directory, "installed-target.json"), new Dictionary<string, object> {
                    {"schema_version", 1}, {"environment", "production"},
                    {"client_id", EnsureIdentity(null)["analytics_client_id"]},
                    {"attempt_id", attemptId}, {"build_number", build}, {"target_hash", hash},
                    {"binary_birth_ms", (long)(file.CreationTimeUtc - epoch).TotalMilliseconds},
                    {"binary_modified_ms", (long)(file.LastWriteTimeUtc - epoch).TotalMilliseconds},
                    {"completed_at_ms", (long)(DateTime.UtcNow - epoch).TotalMilliseconds}
                }, true);
            } catch {}
        }

        /// <summary>
        /// Records one shortcut check per attempt, and the first result written wins. Unknown
        /// scopes, malformed attempts and a reparse-point folder are ignored, and errors are
        /// swallowed.
        /// </summary>
        internal void RecordShortcutResult(string attemptId, string scope, ShortcutVerification result) {
            try {
                if (!IsAttempt(attemptId) || (scope != "current" && scope != "all")) return;
                string folder = Path.Combine(directory, "install-shortcut-results");
                Directory.CreateDirectory(folder);
                if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return;
                string path = Path.Combine(folder, attemptId + ".json");
                if (File.Exists(path)) return;
                // Keeps the 199 newest other results before adding this one, capping the folder at
                // 200. For example, with 250 existing files the 51 oldest are deleted. ToArray
                // finishes the enumeration before any file is deleted.
                foreach (FileInfo record in new DirectoryInfo(folder).GetFiles("*.json")
                        .Where(file => IsAttempt(Path.GetFileNameWithoutExtension(file.Name)) &&
                            (file.Attributes & FileAttributes.ReparsePoint) == 0)
                        .OrderByDescending(file => file.LastWriteTimeUtc).ToArray().Skip(199)) record.Delete();
                // The enum values are stored by name, and ReadShortcutResult accepts only exact
                // names back.
                WriteAtomic(path, new Dictionary<string, object> {
                    { "event_name", "cue_install_completed" },
                    { "attempt_id", attemptId },
                    { "build_number", Program.BuildNumber },
                    { "scope", scope },
                    { "desktop_shortcut", result.Outcome.ToString() },
                    { "reason", result.Reason.ToString() },
                    { "start_menu", result.StartMenu.ToString() }
                }, false);
            } catch {}
        }
        /// <summary>
        /// Returns null unless the stored attempt and build match and all three enum names parse
        /// exactly. A missing folder or key throws inside the try and also ends as null.
        /// </summary>
        internal ShortcutVerification ReadShortcutResult(string attemptId, int build) {
            try {
                if (!IsAttempt(attemptId)) return null;
                string folder = Path.Combine(directory, "install-shortcut-results");
                if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return null;
                Dictionary<string, object> value = ReadObject(Path.Combine(folder, attemptId + ".json"), 1024);
                ShortcutOutcome desktop; ShortcutReason reason; StartMenuShortcut start;
                if (value == null || !Equals(value["attempt_id"], attemptId) || !Equals(value["build_number"], build) ||
                    !ReadShortcutValue(value["desktop_shortcut"], out desktop) ||
                    !ReadShortcutValue(value["reason"], out reason) ||
                    !ReadShortcutValue(value["start_menu"], out start)) return null;
                return new ShortcutVerification(desktop, reason, start);
            } catch { return null; }
        }
        /// <summary>
        /// Enum.TryParse also accepts numeric strings and comma-joined names. Requiring GetName of
        /// the parsed value to equal the original string admits only a single defined name. For
        /// example, "3" parses, but GetName returns a different string or null, so it fails. A
        /// non-string value becomes null and fails TryParse.
        /// </summary>
        private static bool ReadShortcutValue<T>(object value, out T parsed) where T : struct {
            return Enum.TryParse(value as string, out parsed) &&
                Equals(Enum.GetName(typeof(T), parsed), value);
        }

        /// <summary>
        /// Makes at most one receipt request per call, gated by a stored schedule. Nothing is sent
        /// after six attempts, after three days, when created_at lies in the future, or before
        /// next_attempt_at. A 202 with a valid body writes the done marker, and so do the listed
        /// permanent HTTP errors. Other failures leave the receipt for a later call.
        /// </summary>
        internal void SendInstallSuccess() {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string environment = "production";
            string token =
                "YOUR_INSTALL_SUCCESS_TOKEN";
            // Returns without sending when the environment is not one of the two known values or
            // the token is empty.
            if ((environment != "staging" && environment != "production") ||
                string.IsNullOrEmpty(token)) return;
            string path = Path.Combine(directory, "install-success.json");
            string done = Path.Combine(directory, "install-success.done");
            if (File.Exists(done)) return;
            Dictionary<string, object> record = ReadObject(path, 4096);
            // A receipt staged for another environment or without a valid cid is left untouched.
            if (record == null || Convert.ToString(record["environment"]) != environment ||
                !(record["cid"] is string) || !IsCid((string)record["cid"])) return;
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            long created = Convert.ToInt64(record["created_at"]);
            int attempted = Convert.ToInt32(record["attempts"]);
            if (attempted < 0 || attempted >= 6 || created > now || now - created > 3L * 24 * 60 * 60 * 1000 ||
                Convert.ToInt64(record["next_attempt_at"]) > now) return;
            // Backoff is indexed by the attempts made so far, so retries follow 1 min, 5 min, 15
            // min, 1 h and then 6 h. For example, attempted = 5 gives index min(5, 4) = 4, a 6 h
            // delay, and then attempts becomes 6, which stops further sends.
            int[] delays = { 60000, 300000, 900000, 3600000, 21600000 };
            // Reuses the receipt_id from QueueInstallSuccess so traces of every retry share one
            // attempt id. A missing or malformed value is replaced with a random id that is then
            // persisted.
            string attemptId = record.ContainsKey("receipt_id") && record["receipt_id"] is string &&
                Id.IsMatch((string)record["receipt_id"]) ? (string)record["receipt_id"] :
                Guid.NewGuid().ToString("D");
            record["receipt_id"] = attemptId;
            record["attempts"] = attempted + 1;
            record["next_attempt_at"] = now + delays[Math.Min(attempted, delays.Length - 1)];
            // The attempt count and next time are saved before the request, so a crash or hang
            // mid-request still uses up an attempt and respects the backoff.
            WriteAtomic(path, record);
            TraceReceipt(attemptId, "request", "started", "request", attempted + 1);
            Stopwatch request = Stopwatch.StartNew();
            string baseUrl = environment == "staging" ?
                "https://staging.app.example/api/events/install-success" :
                "https://app.example/api/events/install-success";
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(baseUrl);
            // With redirects disabled, a 3xx response comes back from GetResponse and is traced as
            // "http_error" by the status check below.
            http.Method = "POST"; http.AllowAutoRedirect = false; http.ContentType = "application/json";
            http.Headers["Authorization"] = "Bearer " + token;
            http.Timeout = 5000; http.ReadWriteTimeout = 5000;
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(
                new Dictionary<string, object> { { "cid", record["cid"] } }));
            http.ContentLength = body.Length;
            int responseStatus = 0;
            // Timeout and ReadWriteTimeout bound individual operations only. This timer aborts a
            // request still running after 5 s in total, and the resulting WebException is
            // classified as "timeout" by elapsed time. Disposing the timer at the end of the using
            // stops it.
            using (new Timer(delegate {
                try { http.Abort(); } catch {}
            }, null, 5000, Timeout.Infinite))
            try {
                using (Stream stream = http.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (HttpWebResponse response = (HttpWebResponse)http.GetResponse()) {
                    responseStatus = (int)response.StatusCode;
                    if (response.StatusCode != HttpStatusCode.Accepted) {
                        TraceReceipt(attemptId, "request", "failed", "http_error", attempted + 1,
                            request.ElapsedMilliseconds, (int)response.StatusCode);
                        return;
                    }
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                        // Reads one character past the 4096 cap. A count of 4097 proves the body
                        // is too long, and it is rejected without parsing.
                        char[] buffer = new char[4097]; int count = reader.ReadBlock(buffer, 0, buffer.Length);
                        if (count > 4096) {
                            TraceReceipt(attemptId, "request", "failed", "invalid_receipt",
                                attempted + 1, request.ElapsedMilliseconds, 202);
                            return;
                        }
                        Dictionary<string, object> receipt = json.Deserialize<Dictionary<string, object>>(new string(buffer, 0, count));
                        object accepted, eventId, duplicate, status;
                        // The request counts as accepted only with accepted = true and a non-empty
                        // string event_id.
                        if (receipt == null || !receipt.TryGetValue("accepted", out accepted) || !(accepted is bool) ||
                            !(bool)accepted || !receipt.TryGetValue("event_id", out eventId) ||
                            !(eventId is string) || ((string)eventId).Length == 0) {
                            TraceReceipt(attemptId, "request", "failed", "invalid_receipt", attempted + 1,
                                request.ElapsedMilliseconds, 202); return;
                        }
                        // duplicate is reduced to yes, no or unknown, and status to a fixed list
                        // with "unknown" as fallback, so arbitrary server strings never reach
                        // trace files.
                        string duplicateValue = receipt.TryGetValue("duplicate", out duplicate) && duplicate is bool ?
                            ((bool)duplicate ? "yes" : "no") : "unknown";
                        string statusValue = receipt.TryGetValue("status", out status) && status is string &&
                            Array.IndexOf(new[] { "pending", "working", "sending", "skipped", "dry_run", "sent", "rejected", "unknown" },
                                (string)status) >= 0 ? (string)status : "unknown";
                        TraceReceipt(attemptId, "request", "success", "accepted", attempted + 1,
                            request.ElapsedMilliseconds, 202, duplicateValue, statusValue);
                        // The done marker keeps the server's event_id, and its existence ends all
                        // further sends.
                        WriteAtomic(done, new Dictionary<string, object> {
                            {"schema_version", 1}, {"environment", environment}, {"status", "accepted"}, {"event_id", eventId}
                        });
                    }
                }
            } catch (WebException ex) {
                // A WebException carries the response for error statuses. With no response, the
                // failure is a timeout when the status says so or 5 s have passed, and a transport
                // error otherwise.
                using (HttpWebResponse response = ex.Response as HttpWebResponse) {
                    TraceReceipt(attemptId, "request", "failed", response == null ?
                        (ex.Status == WebExceptionStatus.Timeout || request.ElapsedMilliseconds >= 5000L ? "timeout" : "transport_error") : "http_error",
                        attempted + 1, request.ElapsedMilliseconds, response == null ? 0 : (int)response.StatusCode);
                    // Listed client errors are final, so a done marker with "http_<code>" stops
                    // retries. Server errors and other codes leave the receipt for the backoff
                    // schedule.
                    if (response != null && Array.IndexOf(new[] { 400, 401, 403, 404, 413, 422 },
                            (int)response.StatusCode) >= 0)
                        WriteAtomic(done, new Dictionary<string, object> {
                            {"schema_version", 1}, {"environment", environment}, {"status", "http_" + (int)response.StatusCode}
                        });
                }
            } catch {
                // Any other failure, such as an unparsable body, is traced with the last status
                // seen (0 if none). The receipt stays scheduled for retry.
                TraceReceipt(attemptId, "request", "failed", request.ElapsedMilliseconds >= 5000L ? "timeout" : "invalid_receipt",
                    attempted + 1, request.ElapsedMilliseconds, responseStatus);
            }
        }

        /// <summary>
        /// Writes one trace file per call under a random id and never throws. Once the folder holds
        /// 200 files of any kind, new traces are dropped. Duration is clamped to 0..86 400 000 ms.
        /// </summary>
        private void TraceReceipt(string attemptId, string action, string state, string info, int attempt = 0,
            long duration = 0, int http = 0, string duplicate = "unknown", string receiptState = "none") {
            try {
                string folder = Path.Combine(directory, "install-success-traces");
                Directory.CreateDirectory(folder);
                if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0 ||
                        Directory.GetFiles(folder).Length >= 200) return;
                string eventId = Guid.NewGuid().ToString("D");
                Dictionary<string, object> telemetry = new Dictionary<string, object> {
                    { "event_name", "cue_install_receipt" }, { "event_id", eventId },
                    { "occurred_at_ms", (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds },
                    { "attempt_id", attemptId }, { "action", action }, { "page", "app" },
                    { "state", state }, { "info", info }, { "source", "installer" },
                    { "attempt_number", attempt }, { "request_duration_ms", Math.Min(86400000L, Math.Max(0L, duration)) },
                    { "http_status", http }, { "duplicate", duplicate }, { "receipt_state", receiptState }
                };
                WriteAtomic(Path.Combine(folder, eventId + ".json"), new Dictionary<string, object> {
                    {"environment", "production"}, {"event", telemetry}
                }, false);
            } catch {}
        }
        /// <summary>
        /// Derives a stable GUID from "name:key:client". The first 16 bytes of the SHA-256 hash are
        /// kept, and the version and variant bits are forced. An empty key falls back to a random
        /// GUID.
        /// </summary>
        private static string EventId(string name, string attemptKey, string client) {
            if (string.IsNullOrEmpty(attemptKey)) return Guid.NewGuid().ToString("D");
            using (SHA256 sha = SHA256.Create()) {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(name + ":" + attemptKey + ":" + client));
                byte[] id = new byte[16];
                Array.Copy(bytes, id, id.Length);
                // The Guid(byte[]) constructor reads the third field little-endian, so byte 7
                // becomes the first printed digit of the third group. Setting its high nibble to 4
                // makes that group start with "4".
                id[7] = (byte)((id[7] & 0x0f) | 0x40);
                // Byte 8 is printed first in the fourth group. Its top bits 10 make that group
                // start with 8, 9, a or b, as the Id regex requires.
                id[8] = (byte)((id[8] & 0x3f) | 0x80);
                return new Guid(id).ToString("D");
            }
        }
        /// <summary>
        /// Null paths, for example from a deduplicated QueueEvent, and an empty endpoint are
        /// ignored.
        /// </summary>
        internal void SubmitEventAsync(string path) {
            if (path == null || string.IsNullOrEmpty(Program.TelemetryEndpoint)) return;
            // The pending count rises before queuing so WaitForImmediateEvents sees the send at
            // once. If the thread pool refuses the item, the count is rolled back immediately.
            lock (immediateLock) immediatePending++;
            if (!ThreadPool.QueueUserWorkItem(delegate {
                immediateSlots.Wait();
                // Send errors are swallowed. The slot is released and the count lowered in
                // finally, so a failed send never leaves a waiter stuck.
                try { SendQueuedEvent(path); } catch { } finally {
                    immediateSlots.Release(); CompleteImmediate();
                }
            })) CompleteImmediate();
        }
        private void CompleteImmediate() {
            lock (immediateLock) {
                immediatePending--;
                // Wakes every waiter only when the last pending send finishes.
                if (immediatePending == 0) Monitor.PulseAll(immediateLock);
            }
        }
        /// <summary>
        /// Waits at most 1.5 s in total, re-computing the remaining time after each wake.
        /// Monitor.Wait releases immediateLock so workers can decrement. On timeout it returns
        /// while the sends continue in the background.
        /// </summary>
        internal void WaitForImmediateEvents() {
            lock (immediateLock) {
                Stopwatch deadline = Stopwatch.StartNew();
                while (immediatePending > 0) {
                    int remaining = 1500 - (int)deadline.ElapsedMilliseconds;
                    if (remaining <= 0) return;
                    Monitor.Wait(immediateLock, remaining);
                }
            }
        }
        internal void FlushEventsAsync() {
            // A background thread does not keep the process alive. This flush is limited to 10
            // files, and all errors are swallowed.
            new Thread(delegate() { try { FlushEvents(10); } catch {} }) { IsBackground = true }.Start();
        }
        internal void FlushEvents(int limit = 200) {
            // If another flush on this instance is running, it returns at once instead of queuing
            // behind it. The flag is cleared in finally even when sending throws.
            if (Interlocked.CompareExchange(ref flushing, 1, 0) != 0) return;
            try { FlushEventsCore(limit); } finally { Interlocked.Exchange(ref flushing, 0); }
        }
        private void FlushEventsCore(int limit) {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Outcome plans are replayed into the queue before the endpoint check, so plans and
            // logs stay consistent even when events cannot be sent.
            ReplayInstallOutcomes();
            if (string.IsNullOrEmpty(Program.TelemetryEndpoint)) return;
            Stopwatch deadline = Stopwatch.StartNew();
            // Keep historical v1 files flushable after an upgrade. New strict events live in
            // events-v2 so an upgrade cannot replay old events against the stricter taxonomy.
            foreach (string eventsName in new[] { "events-v2", "events" }) {
                string events = Path.Combine(directory, eventsName);
                if (!Directory.Exists(events) || (File.GetAttributes(events) & FileAttributes.ReparsePoint) != 0) continue;
                foreach (string path in Directory.GetFiles(events, "*.json")) {
                    // Post-decrement means a limit of 10 attempts exactly 10 files. A false result
                    // (transport failure) ends the whole flush, so an offline machine does not try
                    // every queued file.
                    if (limit-- <= 0 || deadline.ElapsedMilliseconds >= 15000L) return; if (!SendQueuedEvent(path)) return;
                }
            }
        }

        /// <summary>
        /// Returns true to continue with the next file and false to stop flushing. A queued file is
        /// deleted only when a marker exists or when it is over 72 hours old. Invalid or foreign
        /// records are left on disk unsent. Only a 202 receipt confirming "durably_received",
        /// accepted = true and the same event_id marks the event ".sent".
        /// </summary>
        private bool SendQueuedEvent(string path) {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Stray files with non-GUID names are skipped without stopping the flush.
            if (!Id.IsMatch(Path.GetFileNameWithoutExtension(path))) return true;
            try {
                // A marker plus a leftover JSON file means a previous MarkFinished stopped between
                // its two steps, so only the deletion remains.
                if (File.Exists(Path.ChangeExtension(path, ".sent")) || File.Exists(Path.ChangeExtension(path, ".rejected"))) {
                    File.Delete(path); return true;
                }
                Dictionary<string, object> envelope;
                // A file that cannot be read or parsed is skipped like an invalid record.
                try { envelope = ReadObject(path, 4096); } catch { return true; }
                if (!ValidQueuedEvent(envelope)) return true;
                // An event is sent only when its id matches its file name and its client matches
                // the current identity. Otherwise the file is kept but never sent.
                if (Convert.ToString(envelope["event_id"]) !=
                        Path.GetFileNameWithoutExtension(path) ||
                    Convert.ToString(envelope["client_id"]) !=
                        Convert.ToString(EnsureIdentity(null)["analytics_client_id"])) return true;
                DateTime occurredAt;
                if (envelope == null || !envelope.ContainsKey("occurred_at") ||
                    !DateTime.TryParseExact(Convert.ToString(envelope["occurred_at"]),
                        "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out occurredAt))
                    return true;
                // Events older than 72 hours are discarded unsent.
                if ((DateTime.UtcNow - occurredAt) > TimeSpan.FromHours(72)) {
                    File.Delete(path); return true;
                }
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(envelope));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Program.TelemetryEndpoint);
                request.Method = "POST"; request.AllowAutoRedirect = false; request.ContentType = "application/json";
                    request.Timeout = 5000; request.ReadWriteTimeout = 5000;
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        // A non-202 success or redirect leaves the file for a later flush, and the
                        // flush continues.
                        if (response.StatusCode != HttpStatusCode.Accepted) return true;
                        using (Stream stream = response.GetResponseStream())
                        using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) {
                            // One character past the 2048 cap detects an over-long receipt.
                            char[] buffer = new char[2049]; int count = reader.ReadBlock(buffer, 0, buffer.Length);
                            // An over-long or unparsable receipt is treated as unconfirmed.
                            if (count > 2048) return true;
                            Dictionary<string, object> receipt;
                            try { receipt = json.Deserialize<Dictionary<string, object>>(new string(buffer, 0, count)); }
                            catch { return true; }
                            object state, accepted, received;
                            if (receipt != null && receipt.TryGetValue("receipt", out state) &&
                                Convert.ToString(state) == "durably_received" &&
                                receipt.TryGetValue("accepted", out accepted) && accepted is bool && (bool)accepted &&
                                receipt.TryGetValue("event_id", out received) &&
                                Convert.ToString(received) == Convert.ToString(envelope["event_id"]))
                                MarkFinished(path, ".sent");
                        }
                    }
            } catch (WebException ex) {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                // 400, 409, 413 and 422 are final rejections. The event is marked ".rejected" with
                // its code and never retried. The response is disposed before the marker is
                // written.
                if (response != null && (response.StatusCode == HttpStatusCode.BadRequest ||
                    response.StatusCode == HttpStatusCode.Conflict ||
                    response.StatusCode == HttpStatusCode.RequestEntityTooLarge ||
                    response.StatusCode == (HttpStatusCode)422)) {
                    int statusCode = (int)response.StatusCode;
                    response.Dispose();
                    try { MarkFinished(path, ".rejected", "http_" + statusCode); }
                    catch { }
                    return true;
                }
                if (response != null) response.Dispose();
                return false; // Preserve the event for a later offline launch.
            } catch { return false; }
            return true;
        }
        /// <summary>
        /// Writes the marker before deleting the queued file. If the process stops in between,
        /// SendQueuedEvent finishes the deletion later. The marker's own occurred_at lets
        /// PruneEvents expire it after 72 hours.
        /// </summary>
        private void MarkFinished(string path, string extension, string code = null) {
            Dictionary<string, object> finished = new Dictionary<string, object> {
                {"schema_version", 1}, {"occurred_at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)}
            };
            if (code != null) finished["code"] = code;
            WriteAtomic(Path.ChangeExtension(path, extension), finished); File.Delete(path);
        }
        private void PruneEvents() {
            PruneEvents(Path.Combine(directory, "events"));
            PruneEvents(Path.Combine(directory, "events-v2"));
        }
        /// <summary>
        /// Deletes GUID-named .json, .sent and .rejected files that have no parsable occurred_at or
        /// are older than 72 hours. Files that ReadObject rejects, such as empty or over 4096
        /// bytes, throw inside the try and are kept.
        /// </summary>
        private void PruneEvents(string events) {
            if (!Directory.Exists(events) || (File.GetAttributes(events) & FileAttributes.ReparsePoint) != 0) return;
            List<string> records = new List<string>();
            foreach (string file in Directory.GetFiles(events)) {
                string extension = Path.GetExtension(file);
                if (!Id.IsMatch(Path.GetFileNameWithoutExtension(file)) ||
                    (extension != ".json" && extension != ".sent" && extension != ".rejected")) continue;
                try {
                    Dictionary<string, object> value = ReadObject(file, 4096);
                    DateTime occurred;
                    if (value == null || !value.ContainsKey("occurred_at") ||
                        !DateTime.TryParseExact(Convert.ToString(value["occurred_at"]), "yyyy-MM-ddTHH:mm:ss.fffZ",
                            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out occurred) ||
                        DateTime.UtcNow - occurred > TimeSpan.FromHours(72)) {
                        File.Delete(file); continue;
                    }
                    // Only marker files are counted for the cap below. Queued JSON files are
                    // capped separately at 200 by PersistQueuedEvent.
                    if (extension != ".json") records.Add(file);
                } catch {}
            }
            records.Sort((left, right) => File.GetLastWriteTimeUtc(left).CompareTo(File.GetLastWriteTimeUtc(right)));
            // Keeps the 1000 newest markers. For example, with 1200 markers the 200 oldest by
            // write time are deleted, and at 1000 or fewer nothing is.
            for (int index = 0; index < records.Count - 1000; index++)
                try { File.Delete(records[index]); } catch {}
        }
        /// <summary>
        /// Accepts a queued event only if it matches a strict per-name schema. All base fields must
        /// be present, and extra fields are allowed only for specific v4 event names. Fixed values
        /// must match, and v4-only fields must be present in v4 records and absent in v1 records.
        /// Component, page, action and state must equal what the event name implies, and info must
        /// come from a closed list. A null record is rejected.
        /// </summary>
        private static bool ValidQueuedEvent(Dictionary<string, object> record) {
            if (record == null) return false;
            string[] required = { "schema_version", "product_id", "environment", "component", "client_id", "event_id", "occurred_at", "event_name", "os", "arch", "version", "build_number", "collection_enabled", "action", "page", "state" };
            foreach (string field in required) if (!record.ContainsKey(field)) return false;
            string name = Convert.ToString(record["event_name"]);
            bool diagnostic = name == "cue_download_diagnostic" || name == "cue_install_diagnostic";
            string[] diagnosticFields = { "duration_ms", "start_trigger", "target_build", "failure_stage", "failure_code" };
            string[] contextFields = { "os_version", "network_type", "tunnel_signal", "proxy_signal" };
            bool v4 = Equals(record["schema_version"], 4);
            bool autoRetry = name == "cue_download_auto_retry_started";
            string[] retryFields = { "retry_stage", "retry_index", "failure_code", "http_status" };
            bool installUi = name == "cue_install_ui";
            bool installPhase = name == "cue_install_phase_started";
            bool finalInstallEvent = Array.IndexOf(new[] {
                "cue_download_completed", "cue_download_failed", "cue_download_cancelled",
                "cue_install_completed", "cue_install_failed", "cue_install_cancelled" }, name) >= 0;
            // The union list differs by diagnostic kind. Download diagnostics may carry transfer
            // and network detail, while install diagnostics may add only verify_ms and
            // process_code.
            string[] unionFields = name == "cue_download_diagnostic" ?
                new[] { "transfer_ms", "payload_bytes", "transferred_bytes", "resume_bytes",
                    "request_count", "retry_count", "download_source",
                    "network_type", "tunnel_signal", "proxy_signal", "http_status" } :
                new[] { "verify_ms", "process_code" };
            foreach (string field in record.Keys) {
                bool extraAllowed = false;
                // Extra fields apply only to schema 4. For example, "ui_step" passes on
                // "cue_install_ui" but makes "cue_install_started" fail, because it is neither
                // required nor in the common optional list below.
                if (v4) extraAllowed = diagnostic ? (Array.IndexOf(diagnosticFields, field) >= 0 ||
                        Array.IndexOf(unionFields, field) >= 0 || Array.IndexOf(contextFields, field) >= 0) :
                    ((autoRetry && Array.IndexOf(retryFields, field) >= 0) ||
                        (name.StartsWith("cue_uninstall_", StringComparison.Ordinal) && field == "uninstall_intent") ||
                        (installUi && (field == "ui_step" || field == "launch_attempt_id")) ||
                        (installPhase && field == "install_stage") ||
                        Array.IndexOf(contextFields, field) >= 0 || (field == "duration_ms" && finalInstallEvent) ||
                        (field == "start_trigger" && (name == "cue_download_started" ||
                            name == "cue_downloader_retry_clicked" || name == "cue_install_started")));
                if (extraAllowed) continue;
                // These optional fields are allowed on every event name, and the schema checks
                // below decide whether each fits the record's version.
                if (Array.IndexOf(required, field) < 0 && field != "attribution_cid" && field != "info" &&
                    field != "attempt_id" && field != "retry_of" && field != "installer_kind" &&
                    field != "installation_kind" && field != "language" && field != "language_source")
                    return false;
            }
            // build_number must be a boxed int, which JavaScriptSerializer yields for small
            // integers. version must be a plain x.y.z string such as "1.4.2".
            if (!(record["schema_version"] is int) || ((int)record["schema_version"] != 1 &&
                    (int)record["schema_version"] != 4) ||
                    !(record["collection_enabled"] is bool) || !(bool)record["collection_enabled"] ||
                    Convert.ToString(record["product_id"]) != "obnolin" ||
                    Convert.ToString(record["environment"]) != "production" ||
                    Convert.ToString(record["os"]) != "windows" || Convert.ToString(record["arch"]) != "x64" ||
                    !(record["client_id"] is string) || !Id.IsMatch((string)record["client_id"]) ||
                    !(record["event_id"] is string) || !Id.IsMatch((string)record["event_id"]) ||
                    !(record["version"] is string) || !Regex.IsMatch((string)record["version"], @"\A[0-9]+\.[0-9]+\.[0-9]+\z") ||
                    !(record["build_number"] is int) || (int)record["build_number"] < 1) return false;
            if (record.ContainsKey("attribution_cid") && (!(record["attribution_cid"] is string) || !IsCid((string)record["attribution_cid"]))) return false;
            // Schema 4 requires a well-formed attempt_id and an installer kind of "full" or
            // "bootstrap". A present retry_of must be well formed and differ from attempt_id.
            if (v4) {
                if (!record.ContainsKey("attempt_id") || !(record["attempt_id"] is string) ||
                    !Id.IsMatch((string)record["attempt_id"]) || !record.ContainsKey("installer_kind") ||
                    Array.IndexOf(new object[] { "full", "bootstrap" }, record["installer_kind"]) < 0 ||
                    (record.ContainsKey("retry_of") && (!(record["retry_of"] is string) ||
                        !Id.IsMatch((string)record["retry_of"]) || Equals(record["retry_of"], record["attempt_id"]))))
                    return false;
                if (record.ContainsKey("installation_kind") && Array.IndexOf(new object[] { "first_run", "upgrade", "unknown" }, record["installation_kind"]) < 0) return false;
                // language and language_source must appear together or not at all.
                if (record.ContainsKey("language") != record.ContainsKey("language_source")) return false;
                if (record.ContainsKey("language") && (!(record["language"] is string) ||
                        !InstallerLanguage.IsSupported((string)record["language"]) ||
                        !Equals(record["language_source"], "system"))) return false;
            } else if (record.ContainsKey("attempt_id") || record.ContainsKey("retry_of") ||
                    record.ContainsKey("installer_kind") || record.ContainsKey("installation_kind") ||
                    record.ContainsKey("language") || record.ContainsKey("language_source")) return false;
            // Diagnostic events exist only in schema 4.
            if (diagnostic) { if (!v4) return false; }
            // Schema 1 allows only four downloader names. The rest of the download vocabulary is
            // v4-only.
            bool downloader = name == "cue_download_diagnostic" || name == "cue_downloader_open" || name == "cue_download_completed" || name == "cue_download_failed" ||
                (v4 && Array.IndexOf(new[] { "cue_download_started", "cue_download_paused", "cue_download_resumed",
                    "cue_download_cancelled", "cue_download_manifest_started", "cue_download_manifest_completed",
                    "cue_download_manifest_failed", "cue_downloader_retry_clicked", "cue_download_auto_retry_started" }, name) >= 0);
            bool verifyEvent = v4 && (name == "cue_install_verify_started" || name == "cue_install_verify_completed" || name == "cue_install_verify_failed");
            bool install = name == "cue_install_diagnostic" || verifyEvent || name == "cue_install_started" || name == "cue_install_completed" ||
                name == "cue_install_failed" || (v4 && (name == "cue_install_cancelled" || installUi || installPhase));
            bool uninstall = v4 && (name == "cue_uninstall_started" || name == "cue_uninstall_completed");
            // Any name outside the downloader, install and uninstall sets is rejected.
            if (!downloader && !install && !uninstall) return false;
            // Uninstall events must come from the full installer, carry an allowed
            // uninstall_intent and have no info.
            if (uninstall && (!Equals(record["installer_kind"], "full") || !record.ContainsKey("uninstall_intent") ||
                    Array.IndexOf(new object[] { "explicit", "upgrade", "unknown" }, record["uninstall_intent"]) < 0 ||
                    record.ContainsKey("info"))) return false;
            if (name == "cue_downloader_retry_clicked" && !record.ContainsKey("retry_of")) return false;
            if (!ValidDiagnosticValues(record, autoRetry)) return false;
            if ((installUi || installPhase) && !ValidInstallUiStage(record, installUi)) return false;
            string expectedComponent = uninstall ? "uninstaller" : install ? "installer" : "downloader";
            string expectedAction = uninstall ? "uninstall" : verifyEvent ? "verify" : install ?
                "install" : name == "cue_downloader_open" ? "open" : "download";
            // The expected state comes from the name's suffix. "cue_download_paused" gives
            // "paused", "cue_install_verify_started" gives "started", and "cue_downloader_open"
            // gives "success".
            string expectedState = name.EndsWith("_cancelled", StringComparison.Ordinal) ? "cancelled" :
                name.EndsWith("_paused", StringComparison.Ordinal) ? "paused" :
                name.EndsWith("_resumed", StringComparison.Ordinal) ? "resumed" :
                name.EndsWith("_failed", StringComparison.Ordinal) ? "failed" :
                name.EndsWith("_started", StringComparison.Ordinal) || name == "cue_downloader_retry_clicked" ? "started" : "success";
            // Diagnostics may report success, failed or cancelled. Every other event must carry
            // exactly the state its name implies.
            if (Convert.ToString(record["component"]) != expectedComponent ||
                    Convert.ToString(record["page"]) != expectedComponent ||
                    Convert.ToString(record["action"]) != expectedAction ||
                    (diagnostic ? Array.IndexOf(new[] { "success", "failed", "cancelled" }, record["state"]) < 0 : Convert.ToString(record["state"]) != expectedState)) return false;
            if (record.ContainsKey("info")) return Array.IndexOf(new object[] { "first_run", "upgrade", "manual", "automatic", "network_error", "timeout", "cancelled", "integrity_failed", "install_failed", "unknown" }, record["info"]) >= 0;
            return true;
        }
        /// <summary>
        /// For install_stage (ui false), only the full installer and four stages are accepted. A
        /// ui_step with launch_attempt_id must name a well-formed attempt and one of four launch
        /// steps, whatever the installer kind. Without it, only the full installer and the listed
        /// steps pass, except "launch_requested". For example, a bootstrap record with ui_step
        /// "welcome_shown" and no launch_attempt_id fails.
        /// </summary>
        internal static bool ValidInstallUiStage(Dictionary<string, object> record, bool ui) {
            object value;
            if (!record.TryGetValue(ui ? "ui_step" : "install_stage", out value) || !(value is string)) return false;
            bool full = Equals(record["installer_kind"], "full");
            if (!ui) return full && Array.IndexOf(new[] { "prepare", "launch", "execute", "check_target" }, (string)value) >= 0;
            object attemptId;
            if (record.TryGetValue("launch_attempt_id", out attemptId)) {
                return attemptId is string && IsAttempt((string)attemptId) &&
                    Array.IndexOf(new[] { "open_clicked", "launch_requested", "launch_succeeded", "launch_failed" }, (string)value) >= 0;
            }
            if (!full || Equals(value, "launch_requested")) return false;
            return Array.IndexOf(new[] { "welcome_shown", "install_clicked", "retry_clicked", "options_clicked", "options_shown",
                "options_closed", "location_clicked", "location_selected", "location_cancelled", "location_edited", "launch_enabled", "launch_disabled",
                "shortcut_enabled", "shortcut_disabled", "associations_enabled", "associations_disabled",
                "failure_shown", "completion_shown", "open_clicked", "launch_succeeded", "launch_failed",
                "close_clicked", "window_closed" }, (string)value) >= 0 &&
                (!Equals(value, "retry_clicked") || record.ContainsKey("retry_of"));
        }
        /// <summary>
        /// Checks the values of optional diagnostic fields that are present; absent fields pass.
        /// Auto-retry events use a narrower failure_code list and must additionally be bootstrap
        /// events with retry_stage, failure_code and retry_index 1 or 2.
        /// </summary>
        internal static bool ValidDiagnosticValues(Dictionary<string, object> record, bool autoRetry) {
            var enums = new Dictionary<string, string[]> {
                {"network_type",new[]{"wifi","ethernet","cellular","offline","unknown"}},{"tunnel_signal",new[]{"interface_up","unknown"}},{"proxy_signal",new[]{"observed","not_observed","unknown"}},
                {"start_trigger",new[]{"automatic","manual"}},{"retry_stage",new[]{"manifest","transfer"}},{"download_source",new[]{"network","resume","cache","unknown"}},
                {"failure_stage",new[]{"manifest","prepare","transfer","verify","mount","copy","replace","launch","execute","check_target","app_running"}},
                {"failure_code",autoRetry ?
                    new[] { "timeout", "offline", "dns", "connect", "interrupted", "incomplete", "http" } :
                    new[] { "timeout", "offline", "dns", "connect", "tls", "http", "interrupted", "invalid_response", "incomplete",
                        "integrity", "permission", "disk_full", "file_io", "launch_failed", "exit_nonzero", "uac_cancelled",
                        "missing_target", "app_running", "invalid_destination", "nsis_failed", "unknown" }}
            };
            foreach (KeyValuePair<string,string[]> rule in enums) {
                object value;
                if (record.TryGetValue(rule.Key,out value) && (!(value is string) || Array.IndexOf(rule.Value,(string)value)<0)) return false;
            }
            object osVersion;
            // Accepts exactly the three-part form produced by WindowsVersion().ToString(3), for
            // example "10.0.22631".
            if (record.TryGetValue("os_version",out osVersion) && (!(osVersion is string) ||
                    !Regex.IsMatch((string)osVersion,@"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z"))) return false;
            object status;
            if (record.TryGetValue("http_status",out status) && (!(status is int) || (int)status<100 || (int)status>599)) return false;
            // Counters and durations may be int or long, because the serializer returns long for
            // values above int range.
            foreach (string field in new[]{"duration_ms","transfer_ms","verify_ms","payload_bytes","transferred_bytes","resume_bytes","request_count","retry_count","target_build","process_code"}) {
                object value;
                if (record.TryGetValue(field,out value) && !(value is int) && !(value is long)) return false;
            }
            if (!autoRetry) return true;
            object attempt;
            return Equals(record["installer_kind"],"bootstrap") && record.ContainsKey("retry_stage") &&
                record.ContainsKey("failure_code") && record.TryGetValue("retry_index",out attempt) &&
                attempt is int && ((int)attempt==1 || (int)attempt==2);
        }
        /// <summary>
        /// Returns null only when the file is missing. A reparse point, an empty file or one longer
        /// than maximum bytes throws IOException, and so does JSON "null". Serializer errors on
        /// malformed JSON propagate to the caller.
        /// </summary>
        private Dictionary<string, object> ReadObject(string path, int maximum) {
            if (!File.Exists(path)) return null;
            FileInfo file = new FileInfo(path);
            if ((file.Attributes & FileAttributes.ReparsePoint) != 0 || file.Length < 1 ||
                    file.Length > maximum) throw new IOException("installation_record_invalid");
            Dictionary<string, object> value = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            if (value == null) throw new IOException("installation_record_invalid");
            return value;
        }
        /// <summary>
        /// Writes to a unique sibling temporary file and flushes it to disk. The temporary file
        /// then replaces the target, or is moved into place when the target does not exist yet.
        /// With overwrite false, a target that appears first makes Move fail and the method return
        /// false. Any other failure throws. The temporary file is removed in finally if it is still
        /// there.
        /// </summary>
        private bool WriteAtomic(string path, object value, bool overwrite = true) {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                byte[] data = new UTF8Encoding(false).GetBytes(json.Serialize(value) + "\n");
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(data, 0, data.Length); stream.Flush(true);
                }
                if (overwrite && File.Exists(path)) File.Replace(temporary, path, null);
                else { try { File.Move(temporary, path); } catch (IOException) { if (overwrite || !File.Exists(path)) throw; return false; } }
                return true;
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Folder names under directory for per-attempt step logs, sealed outcome plans and
        /// pending-install notes.
        /// </summary>
        private const string InstallLogFolder = "install-attempts-v1";
        private const string InstallOutcomeFolder = "install-outcomes-v1";
        private const string PendingInstallFolder = "install-pending-v1";
        /// <summary>
        /// Outcome and pending folders keep at most 48 files of up to 12000 bytes each. Step logs
        /// keep at most 48 files of up to 32 KiB, with 64 rows per log.
        /// </summary>
        private const int MaxInstallOutcomes = 48;
        private const int MaxInstallOutcomeBytes = 12000;
        private const int MaxInstallLogs = 48;
        private const int MaxInstallSteps = 64;
        private const int MaxInstallLogBytes = 32 * 1024;
        /// <summary>
        /// Returns null for a malformed attempt, so only GUID-shaped names ever become path
        /// segments.
        /// </summary>
        internal string InstallLogPath(string attempt) {
            return IsAttempt(attempt)
                ? Path.Combine(directory, InstallLogFolder, attempt + ".json") : null;
        }
        /// <summary>
        /// Validates the step name against InstallStep.Stages and the source and state against
        /// fixed lists, returning null on any mismatch. Otherwise it returns the row as stored or,
        /// for a repeated terminal, the earlier terminal row. It returns null when the append
        /// fails.
        /// </summary>
        internal Dictionary<string, object> RecordInstallStep(string attempt, string retry, string source, string kind,
                string installation, string step, string state, string reason, long? elapsed, int? processCode = null,
                int? nativeCode = null, int? targetBuild = null, bool terminal = false) {
            if (!IsAttempt(attempt) || !InstallStep.Stages.ContainsKey(step) ||
                Array.IndexOf(new[] { "full_ui", "download_ui", "silent", "app_update", "nsis" }, source) < 0 ||
                Array.IndexOf(new[] { "started", "success", "failed", "cancelled", "degraded", "skipped" }, state) < 0)
                return null;
            // Provider/UAC results can be retained as forensic detail even when
            // they do not change the final outcome. Normalise both notification
            // vocabularies here: regardless of the source label, a non-blocking
            // correction is not the last visible install phase and therefore
            // must not stop the UI receipt loop.
            if (state == "degraded" || state == "skipped") terminal = false;
            return AppendInstallStep(attempt, retry,
                MakeInstallStep(source, kind, installation, step, state, reason,
                    elapsed, processCode, nativeCode, targetBuild, terminal));
        }

        /// <summary>
        /// Builds a log row. The kinds are normalised, elapsed_ms is kept only within 0..7 days,
        /// and target_build only when positive. SafeReason may change nativeCode through ref, and a
        /// native code is stored together with its domain.
        /// </summary>
        private static Dictionary<string, object> MakeInstallStep(string source, string kind, string installation,
                string step, string state, string reason, long? elapsed, int? processCode,
                int? nativeCode, int? targetBuild, bool terminal) {
            Dictionary<string, object> row = new Dictionary<string, object> {
                { "entry", source },
                { "step", step },
                { "state", state },
                { "terminal", terminal },
                { "version", Program.PackageSemanticVersion },
                { "build_number", Program.BuildNumber },
                { "installer_kind", kind == "bootstrap" ? "bootstrap" : "full" },
                { "installation_kind", installation == "upgrade" || installation == "first_run" ? installation : "unknown" },
                { "at_utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }
            };
            string safeReason = InstallStep.SafeReason(reason, ref nativeCode);
            if (safeReason != null) row["reason"] = safeReason;
            if (elapsed != null && elapsed.Value >= 0 && elapsed.Value <= 7L * 24 * 60 * 60 * 1000) row["elapsed_ms"] = elapsed.Value;
            if (processCode != null) row["process_code"] = processCode.Value;
            if (nativeCode != null) {
                row["native_code"] = nativeCode.Value;
                row["native_code_domain"] = InstallStep.NativeCodeDomain(safeReason, step);
            }
            if (targetBuild != null && targetBuild.Value > 0) row["target_build"] = targetBuild.Value;
            return row;
        }

        /// <summary>
        /// Appends a row under the same cross-process mutex as the identity, creating the log if
        /// needed. Every error, including a busy mutex or a log over 32 KiB, yields null and writes
        /// nothing.
        /// </summary>
        private Dictionary<string, object> AppendInstallStep(string attempt, string retry, Dictionary<string, object> row) {
            try {
                string folder = Path.Combine(directory, InstallLogFolder);
                string path = InstallLogPath(attempt);
                using (Mutex mutex = AcquireLock(directory)) try {
                    Directory.CreateDirectory(folder);
                    if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return null;
                    Dictionary<string, object> log = ReadObject(path, MaxInstallLogBytes) ?? new Dictionary<string, object> {
                        { "schema_version", 1 }, { "attempt_id", attempt }, { "environment", "production" }
                    };
                    // A valid retry link overwrites any earlier retry_of in the log.
                    if (IsAttempt(retry) && retry != attempt) log["retry_of"] = retry;
                    object stepsObject;
                    List<object> steps = log.TryGetValue("steps", out stepsObject) && stepsObject is IList
                        ? ((IList)stepsObject).Cast<object>().ToList() : new List<object>();
                    // The first non-download terminal row is final. A later terminal returns that
                    // stored row without writing, so an attempt keeps its first final result.
                    if (Equals(row["terminal"], true) && !Equals(row["step"], "download")) {
                        Dictionary<string, object> stored = steps.OfType<Dictionary<string, object>>()
                            .LastOrDefault(previous => previous.ContainsKey("terminal") &&
                                Equals(previous["terminal"], true) && previous.ContainsKey("step") &&
                                !Equals(previous["step"], "download"));
                        if (stored != null) return stored;
                    }
                    object rawElapsed;
                    long elapsed;
                    if (row.TryGetValue("elapsed_ms", out rawElapsed) && long.TryParse(Convert.ToString(rawElapsed), out elapsed)) {
                        // Measures a step's duration against the latest row with the same entry
                        // and step. That row must be a start whose elapsed value is not after the
                        // current one. For example, started at 1200 ms and succeeded at 4700 ms
                        // gives step_duration_ms 3500. If the latest matching row is not a start,
                        // no duration is added.
                        Dictionary<string, object> matchingStart = steps.OfType<Dictionary<string, object>>()
                            .LastOrDefault(previous => previous.ContainsKey("entry") &&
                                Equals(previous["entry"], row["entry"]) && previous.ContainsKey("step") &&
                                Equals(previous["step"], row["step"]));
                        object rawStart;
                        long start;
                        if (!Equals(row["state"], "started") && matchingStart != null && matchingStart.ContainsKey("state") &&
                                Equals(matchingStart["state"], "started") && matchingStart.TryGetValue("elapsed_ms", out rawStart) &&
                                long.TryParse(Convert.ToString(rawStart), out start) && start >= 0 && start <= elapsed)
                            row["step_duration_ms"] = elapsed - start;
                    }
                    // Row 0 is always kept. At 64 rows, one row after it is removed, so the log is
                    // back at 64 after the append.
                    if (steps.Count >= MaxInstallSteps) steps.RemoveRange(1, steps.Count - MaxInstallSteps + 1);
                    steps.Add(row); log["steps"] = steps.ToArray();
                    WriteAtomic(path, log);
                    // Pruning runs while the mutex is still held, and the current log is excluded
                    // from it.
                    PruneInstallLogs(folder, path);
                    return row;
                } finally { mutex.ReleaseMutex(); }
            } catch { return null; }
        }
        /// <summary>
        /// Saves the outcome plan, with the first plan for the attempt winning, then replays it
        /// into the queue and step log. With dispatch it also starts immediate sends of both
        /// events. Errors are swallowed.
        /// </summary>
        internal void CommitInstallOutcome(string attempt, string retry, string source, string kind, string installation,
                string step, string state, string reason, long elapsed, string trigger, int? processCode = null,
                int? nativeCode = null, int? targetBuild = null, long? verifyMs = null, bool dispatch = false) {
            try {
                Dictionary<string, object> plan = SaveInstallOutcome(attempt, retry, source, kind, installation,
                    step, state, reason, elapsed, trigger, processCode, nativeCode, targetBuild, verifyMs);
                if (plan == null) return;
                ReplayInstallOutcome(attempt, plan);
                if (dispatch) foreach (string key in new[] { "terminal", "diagnostic" }) {
                    Dictionary<string, object> record = (Dictionary<string, object>)plan[key];
                    string eventId = (string)record["event_id"];
                    // The path is rebuilt from the plan's event_id, the same naming
                    // PersistQueuedEvent uses.
                    SubmitEventAsync(Path.Combine(directory, "events-v2", eventId + ".json"));
                }
            } catch {}
        }
        /// <summary>
        /// Builds a plan only when none exists for the attempt, then returns the validated plan
        /// from disk. For example, a "failed" save followed by a "success" save for the same
        /// attempt returns the failed plan both times. Invalid attempts, unknown steps and
        /// non-final states return null.
        /// </summary>
        internal Dictionary<string, object> SaveInstallOutcome(string attempt, string retry, string source,
                string kind, string installation, string step, string state, string reason, long elapsed,
                string trigger, int? processCode = null, int? nativeCode = null, int? targetBuild = null, long? verifyMs = null,
                string observedVersion = null) {
            if (!IsAttempt(attempt) || !InstallStep.Stages.ContainsKey(step) ||
                (state != "success" && state != "failed" && state != "cancelled")) return null;
            string folder = Path.Combine(directory, InstallOutcomeFolder);
            Directory.CreateDirectory(folder);
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return null;
            string path = Path.Combine(folder, attempt + ".json");
            if (!File.Exists(path)) {
                // Elapsed is clamped to 0..7 days, so -5 becomes 0.
                long bounded = Math.Max(0, Math.Min(elapsed, 7L * 24 * 60 * 60 * 1000));
                // "success" maps to cue_install_completed, while "failed" and "cancelled" keep
                // their names.
                string eventName = "cue_install_" + (state == "success" ? "completed" : state);
                Dictionary<string, object> fields = new Dictionary<string, object> { { "duration_ms", bounded } };
                // The diagnostic event copies duration_ms and adds start_trigger, where anything
                // but "manual" is recorded as "automatic".
                Dictionary<string, object> diagnosticFields = new Dictionary<string, object>(fields) {
                    { "start_trigger", trigger == "manual" ? "manual" : "automatic" }
                };
                if (targetBuild != null && targetBuild.Value > 0) diagnosticFields["target_build"] = targetBuild.Value;
                if (processCode != null) diagnosticFields["process_code"] = processCode.Value;
                if (verifyMs != null && verifyMs.Value >= 0 && verifyMs.Value <= 7L * 24 * 60 * 60 * 1000)
                    diagnosticFields["verify_ms"] = verifyMs.Value;
                if (state == "failed") {
                    diagnosticFields["failure_stage"] = InstallStep.Stages[step];
                    diagnosticFields["failure_code"] = InstallStep.FailureCode(step, InstallStep.SafeReason(reason, ref nativeCode), processCode, nativeCode);
                }
                string info = state == "failed" ? "install_failed" : state == "cancelled" ? "cancelled" : null;
                // The terminal event uses the shared lifecycle id and the diagnostic event an id
                // from its own name. ReadInstallOutcome recomputes both ids, and both are
                // deterministic, so replays produce the same queue files.
                Dictionary<string, object> terminal = CreateQueuedEvent(eventName, "installer", state, info, attempt,
                    kind, retry, installation, fields, true);
                Dictionary<string, object> diagnostic = CreateQueuedEvent("cue_install_diagnostic", "installer", state, null, attempt,
                    kind, retry, installation, diagnosticFields, false);
                Dictionary<string, object> log = MakeInstallStep(source, kind, installation, step, state, reason, bounded,
                    processCode, nativeCode, targetBuild, true);
                // A child launcher can report the target's exact build before
                // renaming its executable. Keep its version with that observed
                // binary instead of publishing the staging launcher's version.
                if (observedVersion != null && targetBuild != null && targetBuild.Value > 0)
                    foreach (Dictionary<string, object> row in new[] { terminal, diagnostic, log }) {
                        row["version"] = observedVersion;
                        row["build_number"] = targetBuild.Value;
                    }
                Dictionary<string, object> plan = new Dictionary<string, object> { { "schema_version", 1 },
                    { "attempt_id", attempt }, { "terminal", terminal }, { "diagnostic", diagnostic }, { "log", log } };
                // Older plans are pruned only after this plan was actually written.
                if (WriteAtomic(path, plan, false)) PruneOutcomes(folder, path);
            }
            return ReadInstallOutcome(attempt);
        }
        /// <summary>
        /// Also used for the pending folder. Deletes files older than 72 hours and keeps at most 47
        /// other files beside current. For example, with 50 others sorted newest first, indices 47
        /// to 49 are deleted.
        /// </summary>
        private static void PruneOutcomes(string folder, string current) {
            FileInfo[] outcomes = new DirectoryInfo(folder).EnumerateFiles("*.json")
                .Where(file => file.FullName != current && IsAttempt(Path.GetFileNameWithoutExtension(file.Name)) &&
                    (file.Attributes & FileAttributes.ReparsePoint) == 0)
                .OrderByDescending(file => file.LastWriteTimeUtc).ToArray();
            for (int index = 0; index < outcomes.Length; index++)
                if (index >= MaxInstallOutcomes - 1 || DateTime.UtcNow - outcomes[index].LastWriteTimeUtc > TimeSpan.FromHours(72))
                    outcomes[index].Delete();
        }
        /// <summary>
        /// Returns a plan only if it is fully consistent. The attempt ids must match, both events
        /// must validate, and the states must agree across events and log row. Builds must agree,
        /// event ids must equal their recomputed values, and the client must match the current
        /// identity. The terminal must also be at most 72 hours old. A missing file returns null,
        /// but a damaged one can throw.
        /// </summary>
        private Dictionary<string, object> ReadInstallOutcome(string attempt) {
            if (!IsAttempt(attempt)) return null;
            string folder = Path.Combine(directory, InstallOutcomeFolder);
            if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return null;
            Dictionary<string, object> record = ReadObject(Path.Combine(folder, attempt + ".json"), MaxInstallOutcomeBytes);
            if (record == null || !Equals(record["schema_version"], 1) || !Equals(record["attempt_id"], attempt)) return null;
            Dictionary<string, object> terminal = record["terminal"] as Dictionary<string, object>;
            Dictionary<string, object> diagnostic = record["diagnostic"] as Dictionary<string, object>;
            Dictionary<string, object> entry = record["log"] as Dictionary<string, object>;
            if (!ValidQueuedEvent(terminal) || !ValidQueuedEvent(diagnostic) || entry == null ||
                    !Equals(terminal["attempt_id"], attempt) || !Equals(diagnostic["attempt_id"], attempt) ||
                    !Equals(terminal["state"], diagnostic["state"]) || !Equals(terminal["state"], entry["state"]) ||
                    !Equals(terminal["build_number"], diagnostic["build_number"]) ||
                    !Equals(terminal["event_id"], EventId("install:terminal", attempt, Convert.ToString(terminal["client_id"]))) ||
                    !Equals(diagnostic["event_id"], EventId("cue_install_diagnostic", attempt, Convert.ToString(terminal["client_id"]))) ||
                    !Equals(terminal["client_id"], diagnostic["client_id"]) ||
                    !Equals(terminal["client_id"], EnsureIdentity(null)["analytics_client_id"]) ||
                    DateTime.UtcNow - DateTime.Parse(Convert.ToString(terminal["occurred_at"]), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal) > TimeSpan.FromHours(72)) return null;
            return record;
        }
        private void ReplayInstallOutcome(string attempt, Dictionary<string, object> plan) {
            Dictionary<string, object> terminal = (Dictionary<string, object>)plan["terminal"];
            Dictionary<string, object> diagnostic = (Dictionary<string, object>)plan["diagnostic"];
            // Both writes are idempotent: deterministic ids plus the no-overwrite write and the
            // sent or rejected markers mean that repeated replays queue each event at most once.
            PersistQueuedEvent(terminal);
            PersistQueuedEvent(diagnostic);
            object retry; terminal.TryGetValue("retry_of", out retry);
            // If the log already has the terminal row, this returns that
            // existing terminal rather than creating a second one. Otherwise it
            // idempotently publishes the exact terminal already sealed above.
            AppendInstallStep(attempt, retry as string, (Dictionary<string, object>)plan["log"]);
        }
        /// <summary>
        /// Runs on every flush. It first reconciles up to 48 pending installs, which may create
        /// plans, then replays up to 48 valid plans. Per-file errors are swallowed so one bad file
        /// does not block the rest.
        /// </summary>
        internal void ReplayInstallOutcomes() {
            string pendingFolder = Path.Combine(directory, PendingInstallFolder);
            if (Directory.Exists(pendingFolder) && (File.GetAttributes(pendingFolder) & FileAttributes.ReparsePoint) == 0) {
                foreach (string file in Directory.EnumerateFiles(pendingFolder, "*.json").Take(MaxInstallOutcomes)) {
                    try { ReconcilePendingInstall(Path.GetFileNameWithoutExtension(file)); }
                    catch { }
                }
            }
            string folder = Path.Combine(directory, InstallOutcomeFolder);
            if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return;
            foreach (string file in Directory.EnumerateFiles(folder, "*.json").Take(MaxInstallOutcomes)) {
                try {
                    string attempt = Path.GetFileNameWithoutExtension(file);
                    Dictionary<string, object> plan = ReadInstallOutcome(attempt);
                    if (plan != null) ReplayInstallOutcome(attempt, plan);
                } catch {}
            }
        }
        /// <summary>
        /// Used as DPAPI entropy. A sealed note therefore only unprotects for the same user, the
        /// same analytics client id and the same attempt.
        /// </summary>
        private byte[] PendingInstallPurpose(string attempt) {
            return Encoding.UTF8.GetBytes("ai.obnolin|install-check-v1|" +
                EnsureIdentity(null)["analytics_client_id"] + "|" + attempt);
        }

        /// <summary>
        /// "pid:startTicks" identifies one process instance, so a later process that reuses the PID
        /// has different ticks and does not match. It throws ArgumentException when no process has
        /// that PID.
        /// </summary>
        internal static string ProcessInstance(int pid) {
            using (Process child = Process.GetProcessById(pid))
                return pid + ":" + child.StartTime.ToUniversalTime().Ticks;
        }
        /// <summary>
        /// An empty instance means there is nothing to wait for. A malformed one is assumed to be
        /// running. A vanished or exited process means not running, while Win32Exception, when the
        /// start time cannot be read, means it may still be running.
        /// </summary>
        private static bool InstanceMayBeRunning(string instance) {
            if (string.IsNullOrEmpty(instance)) return false;
            string[] parts = instance.Split(':');
            int pid;
            if (parts.Length != 2 || !int.TryParse(parts[0], out pid) || pid <= 0) return true;
            try { return ProcessInstance(pid) == instance; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (Win32Exception) { return true; }
        }
        /// <summary>
        /// Records intent to observe an install. The target must look like "X:\...\&lt;application
        /// executable&gt;" of 4 to 1024 characters with no further colon and no "." or ".."
        /// segment, and it must be on a supported local drive. The length checks come before
        /// target[1] and target[2] are read. UNC paths fail at target[1].
        /// </summary>
        internal void RememberPendingInstall(string attempt, string retry, string source, string kind,
            string installation, string target, string launcher, string installer, long elapsed) {
            if (!IsAttempt(attempt) || string.IsNullOrEmpty(target) || target.Length > 1024 ||
                target.Length < 4 || target[1] != ':' || target[2] != '\\' || target.IndexOf(':', 2) >= 0 ||
                target.Split('\\').Any(part => part == "." || part == "..") ||
                !string.Equals(Path.GetFileName(target), Program.ApplicationExecutable,
                    StringComparison.OrdinalIgnoreCase) ||
                // Recording intent is not a destination escape hatch. The same
                // fixed filesystem policy that the installer UI accepts must be
                // enforced before the detached observer commits the result.
                !InstallerWindowsTrust.IsSupportedLocalDrive(target)) return;
            target = Path.GetFullPath(target);
            string folder = Path.Combine(directory, PendingInstallFolder);
            Directory.CreateDirectory(folder);
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return;
            string path = Path.Combine(folder, attempt + ".json");
            // Nothing is recorded when a note already exists or the attempt already has a valid
            // outcome.
            if (File.Exists(path) || ReadInstallOutcome(attempt) != null) return;
            // The note holds everything ReconcilePendingInstall needs later. elapsed is clamped to
            // 0..7 days, and observed is UTC ticks for the age check.
            Dictionary<string, object> plain = new Dictionary<string, object> {
                { "version", Program.PackageSemanticVersion }, { "build", Program.BuildNumber },
                { "target", target }, { "launcher", launcher }, { "installer", installer },
                { "entry", source }, { "kind", kind }, { "installation", installation },
                { "retry", retry }, { "elapsed", Math.Max(0, Math.Min(7L * 24 * 3600000, elapsed)) },
                { "observed", DateTime.UtcNow.Ticks }
            };
            // DPAPI ties the note to the current user and the purpose bytes. Unprotect throws if
            // the blob was changed or is read under another identity or attempt.
            byte[] sealedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(plain)),
                PendingInstallPurpose(attempt), DataProtectionScope.CurrentUser);
            if (WriteAtomic(path, new Dictionary<string, object> {
                    { "sealed", Convert.ToBase64String(sealedData) }
                }, false)) PruneOutcomes(folder, path);
        }
        /// <summary>
        /// Turns a pending note into an outcome. An existing valid plan is reused; otherwise the
        /// note is decrypted and the installed target inspected. After replaying, a successful
        /// result stages the install-success receipt and the note is deleted. Any exception before
        /// the deletion leaves the note for the next flush.
        /// </summary>
        internal void ReconcilePendingInstall(string attempt, bool childFinished = false) {
            if (!IsAttempt(attempt)) return;
            string folder = Path.Combine(directory, PendingInstallFolder);
            if (!Directory.Exists(folder) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) return;
            string path = Path.Combine(folder, attempt + ".json");
            Dictionary<string, object> pending = ReadObject(path, MaxInstallOutcomeBytes);
            if (pending == null) return;
            Dictionary<string, object> plan = ReadInstallOutcome(attempt);
            if (plan == null) {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String((string)pending["sealed"]),
                    PendingInstallPurpose(attempt), DataProtectionScope.CurrentUser);
                Dictionary<string, object> note = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                TimeSpan age = DateTime.UtcNow - new DateTime((long)note["observed"], DateTimeKind.Utc);
                // Notes with a future or over-72-hour timestamp are left in place without
                // producing an outcome.
                if (age < TimeSpan.Zero || age > TimeSpan.FromHours(72)) return;
                // && binds tighter than ||. The method waits while the installer may be running,
                // or while the launcher may be running during the first 30 seconds. For example,
                // at age 10 s with only the launcher alive it waits, and at 40 s the launcher is
                // ignored. childFinished skips both waits.
                if (!childFinished && (InstanceMayBeRunning(note["installer"] as string) ||
                    age < TimeSpan.FromSeconds(30) && InstanceMayBeRunning(note["launcher"] as string))) return;
                string target = (string)note["target"];
                string expectedVersion = (string)note["version"];
                int expectedBuild = (int)note["build"];
                // Zero is recorded as success at the "complete" step. Any other value becomes a
                // failure at "check_target" with reason "target_check_<value>" and process code 4.
                int collision = InstallerWindowsTrust.InspectInstalledTarget(target, expectedVersion, expectedBuild);
                // The note's version and build are passed as the observed version, so the events
                // report the build that was checked rather than this process's own.
                plan = SaveInstallOutcome(attempt, note["retry"] as string, (string)note["entry"], (string)note["kind"],
                    (string)note["installation"], collision == 0 ? "complete" : "check_target",
                    collision == 0 ? "success" : "failed",
                    collision == 0 ? null : "target_check_" + collision,
                    Convert.ToInt64(note["elapsed"]), "automatic",
                    collision == 0 ? 0 : 4, null, expectedBuild, null, expectedVersion);
            }
            if (plan == null) return;
            ReplayInstallOutcome(attempt, plan);
            if (Equals(((Dictionary<string, object>)plan["log"])["state"], "success")) QueueInstallSuccess(attempt);
            // The note is deleted only after the plan has been replayed and any receipt staged.
            File.Delete(path);
        }
        /// <summary>
        /// Returns the plan's terminal log row only when its target_build equals expectedBuild.
        /// Otherwise, or on any error, it returns null.
        /// </summary>
        internal Dictionary<string, object> ReadCommittedInstallResult(string attempt, int expectedBuild) {
            try {
                Dictionary<string, object> plan = ReadInstallOutcome(attempt);
                if (plan == null) return null;
                Dictionary<string, object> row = (Dictionary<string, object>)plan["log"];
                object build;
                return row.TryGetValue("target_build", out build) && Equals(build, expectedBuild) ? row : null;
            } catch { return null; }
        }
        private static void PruneInstallLogs(string folder, string current) {
            IOrderedEnumerable<FileInfo> logs = new DirectoryInfo(folder).EnumerateFiles("*.json")
                .Where(file => file.FullName != current && IsAttempt(Path.GetFileNameWithoutExtension(file.Name)) &&
                    (file.Attributes & FileAttributes.ReparsePoint) == 0)
                .OrderByDescending(file => file.LastWriteTimeUtc);
            // The counter starts at 1 to count the current log, which is excluded from the list.
            // The first other log is number 2, so up to 47 others survive beside it. Logs
            // untouched for 7 days are deleted regardless of rank. For example, with 50 others the
            // three oldest are removed.
            int index = 1;
            foreach (FileInfo file in logs) if (++index > MaxInstallLogs || DateTime.UtcNow - file.LastWriteTimeUtc > TimeSpan.FromDays(7)) file.Delete();
        }
        /// <summary>
        /// Finds the latest terminal row from entry "nsis" whose build and process_code equal the
        /// given build and exit code. A mismatch, a reparse point, a missing log or any read error
        /// gives null.
        /// </summary>
        internal Dictionary<string, object> ReadNativeInstallResult(string attempt, int expectedBuild, int exitCode) {
            if (!IsAttempt(attempt)) return null;
            try {
                if ((File.GetAttributes(Path.Combine(directory, InstallLogFolder)) & FileAttributes.ReparsePoint) != 0) return null;
                Dictionary<string, object> log = ReadObject(InstallLogPath(attempt), MaxInstallLogBytes);
                object steps;
                if (log == null || !Equals(log["attempt_id"], attempt) || !log.TryGetValue("steps", out steps) || !(steps is IList)) return null;
                return ((IList)steps).OfType<Dictionary<string, object>>().LastOrDefault(row => Equals(row["entry"], "nsis") &&
                    Equals(row["terminal"], true) && Equals(row["build_number"], expectedBuild) &&
                    row.ContainsKey("process_code") && Equals(row["process_code"], exitCode));
            } catch { return null; }
        }
    }
}
