/*
 * Normalizes raw install-step failure reports. SafeReason turns a raw reason string into a known
 * reason token and can fill in a native code. FailureCode then folds the step name, that reason
 * and the codes into one of a small set of failure classes. Before it tests a native code,
 * FailureCode asks NativeCodeDomain how to read it, so a code means permission or disk_full only
 * when it is read as a Win32 error. Stages is an ordinal, case-sensitive lookup from step name to
 * a coarser stage group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PeldeNor {
    internal sealed class InstallStep {
        /// <summary>
        /// Several steps share one group, and a group name can also be a key, as check_target maps
        /// to itself.
        /// </summary>
        internal static readonly Dictionary<string, string> Stages =
            new Dictionary<string,string>(StringComparer.Ordinal) {
                {"begin", "prepare"},
                {"prepare", "prepare"},
                {"download", "prepare"},
                {"initial_path", "prepare"},
                {"stop_app", "app_running"},
                {"close_app", "app_running"},
                {"replace_old", "replace"},
                {"preview_shell", "replace"},
                {"file_associations", "replace"},
                {"pdf_printer", "replace"},
                {"shortcuts", "replace"},
                {"payload_stage", "copy"},
                {"payload_copy", "copy"},
                {"registration", "check_target"},
                {"complete", "check_target"},
                {"verify", "verify"},
                {"launch", "launch"},
                {"execute", "execute"},
                {"check_target", "check_target"},
            };

        /// <summary>
        /// SafeReason returns every token in this set unchanged.
        /// </summary>
        private static readonly HashSet<string> Reasons = new HashSet<string>(
            ("invalid_destination integrity permission disk_full file_io launch_failed " +
             "exit_nonzero uac_cancelled missing_target nsis_failed cancelled timeout dns " +
             "connect tls http interrupted invalid_response incomplete unknown " +
             "child_process_exit_after_commit app_running not_running exited_gracefully " +
             "exited_after_update_quit app_close_cancelled app_still_running " +
             "app_still_running_after_update_quit invalid_drive invalid_path system_dir_forbidden " +
             "bare_root_forbidden channel_mismatch root_invalid depth_exceeded " +
             "ancestor_reparse_or_invalid ancestor_access_denied " +
             "install_payload_stage_failed install_payload_copy_failed " +
             "install_registration_write_failed install_registration_unverified " +
             "install_target_verification_unavailable install_target_version_mismatch " +
             "install_target_inspection_failed " +
             "direct_overwrite_no_old_uninstaller cross_dir_old_files_cleaned " +
             "cross_dir_old_files_skipped_elevated legacy_recovery_keys_cleared " +
             "old_files_cleanup_degraded same_version_installed newer_version_installed " +
             "preview_elevated_com_check_skipped preview_shell_degraded " +
             "preview_file_busy_renamed preview_file_busy_skipped preview_signature_skipped " +
             "preview_legacy_msix_degraded file_associations_degraded pdf_printer_degraded " +
             "desktop_shortcut_degraded").Split(' '), StringComparer.Ordinal);

        private static readonly Regex NativeReason = new Regex(
            @"\A(app_process_check_failed|ancestor_stat_error)_([0-9]{1,10})\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// FailureCode passes these reasons through as their own class, but only after none of its
        /// earlier checks has applied.
        /// </summary>
        private static readonly HashSet<string> ClassifiedFailures = new HashSet<string>(
            ("invalid_destination integrity permission disk_full file_io launch_failed exit_nonzero uac_cancelled " +
            "missing_target app_running timeout dns connect tls http interrupted invalid_response incomplete").Split(' '),
            StringComparer.Ordinal);

        /// <summary>
        /// Returns null for null or empty input, the raw value if it is a known reason, and
        /// otherwise a mapped reason or unknown. nativeCode is read and can be overwritten.
        /// Example: target_check_-2147024891 parses to a value whose upper 16 bits are 32775, so
        /// nativeCode becomes 5 and the result is permission.
        /// </summary>
        internal static string SafeReason(string raw, ref int? nativeCode) {
            if (string.IsNullOrEmpty(raw)) return null;
            if (Reasons.Contains(raw)) return raw;

            int target;
            const string TargetPrefix = "target_check_";
            if (raw.StartsWith(TargetPrefix, StringComparison.Ordinal) &&
                int.TryParse(raw.Substring(TargetPrefix.Length), out target)) {
                nativeCode = target;
                // Any parsed target_check value sets nativeCode, even when one of these two fixed
                // values returns before the Win32 test.
                if (target == 40) return "invalid_destination";
                if (target == 41) return "install_target_version_mismatch";
                const int facilityWin32 = 32775;
                // The shift is done as uint, so a negative value's sign bit does not fill the
                // upper half before it is compared with 32775.
                if ((int)((uint)target >> 16) == facilityWin32) {
                    nativeCode = target & 0xFFFF;
                    if (nativeCode == 2 || nativeCode == 3) return "missing_target";
                    if (nativeCode == 5) return "permission";
                    return "file_io";
                }
                return "install_target_inspection_failed";
            }

            // A bare prefix such as ancestor_stat_error, arriving with a separate code, is
            // returned as is when prefix, underscore and the code printed unsigned form a valid
            // NativeReason string. A code of -1 appends 4294967295, which fits in ten digits.
            if (nativeCode != null && NativeReason.IsMatch(raw + "_" +
                    ((uint)nativeCode.Value).ToString(CultureInfo.InvariantCulture))) {
                return raw;
            }
            Match match = NativeReason.Match(raw);
            uint parsed;
            // Ten digits can exceed uint, so a suffix of 9999999999 fails TryParse and gives
            // unknown. A suffix of 4294967295 parses and is stored as -1 through the unchecked
            // cast.
            if (!match.Success || !uint.TryParse(
                    match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture,
                    out parsed)) return "unknown";
            nativeCode = unchecked((int)parsed);
            return match.Groups[1].Value;
        }

        /// <summary>
        /// Checks run in a fixed order and the first hit wins, so moving one changes results.
        /// Example: step payload_copy, reason timeout and nativeCode 112 return disk_full from the
        /// Win32 test before timeout is passed through. Anything that matches nothing ends as
        /// nsis_failed, including launch without a process code.
        /// </summary>
        internal static string FailureCode(string step, string reason, int? processCode,
                                           int? nativeCode) {
            // Returned first, so a disk_full report that carries nativeCode 5 is not reclassified
            // as permission.
            if (reason == "disk_full") return "disk_full";

            string domain = NativeCodeDomain(reason, step);
            if (reason == "launch_failed" ||
                reason == "install_target_verification_unavailable") return "launch_failed";
            if (reason == "install_target_version_mismatch" ||
                reason == "integrity") return "integrity";
            if (reason == "install_target_inspection_failed") return "file_io";
            // Under check_target with reason invalid_destination the domain is target_check, so
            // code 5 skips this test and the result stays invalid_destination.
            if (domain == "win32" &&
                nativeCode == 5) {
                return "permission";
            }
            if (domain == "win32" && (
                    nativeCode == 112 ||
                    nativeCode == 39)) {
                return "disk_full";
            }
            if (ClassifiedFailures.Contains(reason)) return reason;
            if (step == "initial_path" ||
                reason == "system_dir_forbidden" ||
                reason == "bare_root_forbidden" ||
                reason == "channel_mismatch" ||
                reason == "ancestor_reparse_or_invalid" ||
                reason == "invalid_drive" ||
                reason == "invalid_path") return "invalid_destination";
            if (step == "stop_app" || step == "close_app" ||
                reason == "app_still_running" ||
                reason == "app_still_running_after_update_quit") return "app_running";
            if (step != null && step.StartsWith("payload_", StringComparison.Ordinal)) return "file_io";
            if (step == "launch" && processCode != null) return "launch_failed";
            return "nsis_failed";
        }

        /// <summary>
        /// Picks how a native code is read. It gives target_check only for those two reasons under
        /// the check_target step, hresult for inspection failures on any step, preview_shell for
        /// that step, and win32 for everything else, including a null step or reason.
        /// </summary>
        internal static string NativeCodeDomain(string reason, string step) {
            if (step == "check_target" && (
                    reason == "invalid_destination" ||
                    reason == "install_target_version_mismatch")) {
                return "target_check";
            }
            if (reason == "install_target_inspection_failed") return "hresult";
            return step == "preview_shell" ? "preview_shell"
                                           : "win32";
        }
    }
}
