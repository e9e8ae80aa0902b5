/*
 * Decides whether the installer's desktop and start-menu shortcuts point at the installed program.
 * Each probe runs through ProbeWithDeadline on a background STA thread, which turns exceptions and
 * a two-second timeout into probe values. ReadLink does the actual check: it loads the .lnk
 * through the shell link COM object and compares its target and arguments. Classify combines the
 * probe from before the install with the one after, under a mode string, into an outcome and
 * reason. Start-menu checks reduce to a single Available or NotVerified value.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;

namespace PeldeNor {
    internal sealed class ShortcutVerification {
        internal readonly ShortcutOutcome Outcome;
        internal readonly ShortcutReason Reason;
        internal readonly StartMenuShortcut StartMenu;

        internal ShortcutVerification(
                ShortcutOutcome outcome,
                ShortcutReason reason,
                StartMenuShortcut startMenu = StartMenuShortcut.Unchecked) {
            Outcome = outcome;
            Reason = reason;
            StartMenu = startMenu;
        }

        /// <summary>
        /// Missing always asks for feedback. Unverified asks too, unless only the prior state was
        /// unknown, which is what VerifyRequestedDesktop gives for a link that does match.
        /// </summary>
        internal bool NeedsFeedback {
            get {
                return Outcome == ShortcutOutcome.Missing ||
                    (Outcome == ShortcutOutcome.Unverified &&
                     Reason != ShortcutReason.PriorStateUnavailable);
            }
        }

        /// <summary>
        /// Under keep, a matching link is Retained whatever its prior state. Any other mode besides
        /// skip and disabled, create included, counts a matching link as Created only if it was
        /// Missing or WrongTarget before. A match with an unknown prior state gives Unverified with
        /// PriorStateUnavailable rather than claiming creation.
        /// </summary>
        internal static ShortcutVerification Classify(
                string mode,
                ShortcutProbe before,
                ShortcutProbe after) {
            if (mode == "skip")
                return new ShortcutVerification(
                    ShortcutOutcome.Skipped, ShortcutReason.ExplicitSkip);
            if (mode == "disabled")
                return new ShortcutVerification(
                    ShortcutOutcome.Skipped, ShortcutReason.Disabled);

            if (after == ShortcutProbe.Matches) {
                if (mode == "keep" ||
                        before == ShortcutProbe.Matches) {
                    return new ShortcutVerification(
                        ShortcutOutcome.Retained, ShortcutReason.Verified);
                }
                if (before == ShortcutProbe.Missing ||
                        before == ShortcutProbe.WrongTarget) {
                    return new ShortcutVerification(
                        ShortcutOutcome.Created, ShortcutReason.Verified);
                }
                return new ShortcutVerification(
                    ShortcutOutcome.Unverified, ShortcutReason.PriorStateUnavailable);
            }
            // Under keep, an absent link that was absent before is Retained, and one whose prior
            // state was unavailable stays Unverified. Every other absent link is Missing.
            if (after == ShortcutProbe.Missing) {
                if (mode == "keep" &&
                        before == ShortcutProbe.Missing) {
                    return new ShortcutVerification(
                        ShortcutOutcome.Retained, ShortcutReason.PreviouslyAbsent);
                }
                if (mode == "keep" &&
                        before == ShortcutProbe.Unavailable) {
                    return new ShortcutVerification(
                        ShortcutOutcome.Unverified, ShortcutReason.ProbeUnavailable);
                }
                return new ShortcutVerification(
                    ShortcutOutcome.Missing, ShortcutReason.LinkMissing);
            }
            // Every remaining probe value leaves the outcome Unverified, with a reason naming the
            // probe value and ProbeUnavailable for any value not listed.
            ShortcutReason reason =
                after == ShortcutProbe.WrongTarget ? ShortcutReason.WrongTarget :
                after == ShortcutProbe.Unreadable ? ShortcutReason.Unreadable :
                after == ShortcutProbe.AccessDenied ? ShortcutReason.AccessDenied :
                ShortcutReason.ProbeUnavailable;
            return new ShortcutVerification(ShortcutOutcome.Unverified, reason);
        }

        /// <summary>
        /// primary and legacy must be full paths under the chosen desktop, since ReadLink rejects
        /// anything else. The legacy link is read only if the primary does not match and legacy is
        /// set and differs from primary, ignoring case. Example: primary WrongTarget with legacy
        /// Missing gives WrongTarget, and primary Missing with legacy Unreadable gives Unreadable.
        /// </summary>
        internal static ShortcutProbe Desktop(string scope, string primary,
                                              string legacy, string target) {
            Func<ShortcutProbe> operation = delegate {
                string root = DesktopDirectory(scope == "all");
                ShortcutProbe current = ReadLink(root, primary, target);
                if (current == ShortcutProbe.Matches || string.IsNullOrEmpty(legacy) ||
                        string.Equals(primary, legacy, StringComparison.OrdinalIgnoreCase)) {
                    return current;
                }
                ShortcutProbe old = ReadLink(root, legacy, target);
                return old == ShortcutProbe.Matches || current == ShortcutProbe.Missing ?
                    old : current;
            };
            return ProbeWithDeadline(operation);
        }

        /// <summary>
        /// DoNotVerify returns the folder path even if the folder does not exist, leaving existence
        /// to ReadLink and MissingIfFolderReachable.
        /// </summary>
        internal static string DesktopDirectory(bool allUsers) {
            return Environment.GetFolderPath(
                allUsers ? Environment.SpecialFolder.CommonDesktopDirectory :
                           Environment.SpecialFolder.DesktopDirectory,
                Environment.SpecialFolderOption.DoNotVerify);
        }

        /// <summary>
        /// The desktop path is resolved inside the worker, so a slow lookup also falls under the
        /// deadline. Classify gets create with an unknown prior state: a good link yields
        /// Unverified with PriorStateUnavailable, which NeedsFeedback ignores, and an absent one
        /// yields Missing.
        /// </summary>
        internal static ShortcutVerification VerifyRequestedDesktop(
                Func<string> desktopDirectory, string target) {
            ShortcutProbe after = ProbeWithDeadline(delegate {
                string root = desktopDirectory();
                return ReadLink(root, Path.Combine(root, "ObnoLin.lnk"),
                                 target);
            });
            return Classify("create", ShortcutProbe.Unavailable, after);
        }

        /// <summary>
        /// Only Matches, with the target file present, becomes Available. Timeouts and missing,
        /// wrong or unreadable links all become NotVerified.
        /// </summary>
        internal static StartMenuShortcut CheckStartMenu(string scope, string path, string target) {
            Func<ShortcutProbe> operation = delegate {
                string root = Environment.GetFolderPath(
                    scope == "all" ?
                        Environment.SpecialFolder.CommonPrograms :
                        Environment.SpecialFolder.Programs,
                    Environment.SpecialFolderOption.DoNotVerify);
                return ReadStartMenuLink(root, path, target);
            };
            return ProbeWithDeadline(operation) == ShortcutProbe.Matches ?
                StartMenuShortcut.Available : StartMenuShortcut.NotVerified;
        }

        internal static ShortcutProbe ReadStartMenuLink(string root, string path, string target) {
            ShortcutProbe link = ReadLink(root, path, target);
            if (link != ShortcutProbe.Matches) return link;
            return File.Exists(target) ? ShortcutProbe.Matches : ShortcutProbe.Unavailable;
        }

        /// <summary>
        /// After 2000 ms Unavailable is returned; the worker keeps running in the background and
        /// its later result is discarded. The shell link COM object is created and used on this STA
        /// thread. UnauthorizedAccessException, including one from File.GetAttributes in ReadLink,
        /// becomes AccessDenied, and any other exception becomes Unavailable.
        /// </summary>
        private static ShortcutProbe ProbeWithDeadline(Func<ShortcutProbe> probe) {
            ShortcutProbe result = ShortcutProbe.Unavailable;
            Thread worker = new Thread(delegate() {
                try { result = probe(); }
                catch (UnauthorizedAccessException) { result = ShortcutProbe.AccessDenied; }
                catch { result = ShortcutProbe.Unavailable; }
            });
            worker.IsBackground = true;
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            return worker.Join(2000) ? result : ShortcutProbe.Unavailable;
        }

        // PreserveSig maps HRESULTs directly.
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")] private class ShellLink {}
        /// <summary>
        /// Methods are declared in native vtable order, so they cannot be reordered or dropped even
        /// if unused. Only the slots up to GetArguments are declared.
        /// </summary>
        [ComImportAttribute()]
        [GuidAttribute("000214F9-0000-0000-C000-000000000046")]
        [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW {
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,
                        int length, IntPtr findData, uint flags);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetIdList(out IntPtr idList);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetIdList(IntPtr idList);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder description,
                               int length);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory,
                                    int length);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments,
                             int length);
        }

        /// <summary>
        /// Returns Unavailable without touching the link file if an argument is empty, the path
        /// root is shorter than a drive plus separator, the full path is not under root, or the
        /// extension is not .lnk. The backslash added to root stops C:\Desk from prefix-matching
        /// C:\Desktop\x.lnk.
        /// </summary>
        internal static ShortcutProbe ReadLink(string root, string path, string target) {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path) ||
                    string.IsNullOrEmpty(target) ||
                    (Path.GetPathRoot(path) ?? "").Length < 3) {
                return ShortcutProbe.Unavailable;
            }
            string rootFull = Path.GetFullPath(root).TrimEnd('\\') + "\\";
            string pathFull = Path.GetFullPath(path);
            if (!pathFull.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(Path.GetExtension(pathFull), ".lnk",
                                   StringComparison.OrdinalIgnoreCase)) {
                return ShortcutProbe.Unavailable;
            }
            // A directory or reparse-point name is never handed to ShellLink.Load.
            try {
                // Other exceptions here, such as access denied on the link file, go up to
                // ProbeWithDeadline.
                FileAttributes attributes = File.GetAttributes(pathFull);
                if ((attributes & (FileAttributes.Directory |
                        FileAttributes.ReparsePoint)) != 0) {
                    return ShortcutProbe.Unreadable;
                }
            } catch (FileNotFoundException) {
                // Disambiguate an inaccessible user-folder root from an absent link.
                return MissingIfFolderReachable(root);
            } catch (DirectoryNotFoundException) {
                return MissingIfFolderReachable(root);
            }
            IShellLinkW link = (IShellLinkW)new ShellLink();
            try {
                IPersistFile file = (IPersistFile)link;
                file.Load(pathFull, 0);
                StringBuilder linkTarget = new StringBuilder(4096);
                StringBuilder arguments = new StringBuilder(4096);
                // Any nonzero HRESULT, not only a failure code, makes the link Unreadable.
                if (link.GetPath(linkTarget, linkTarget.Capacity,
                                 IntPtr.Zero, 0) != 0 ||
                        link.GetArguments(arguments, arguments.Capacity) != 0 ||
                        // Empty output never implies a match.
                        linkTarget.Length == 0) {
                    return ShortcutProbe.Unreadable;
                }
                // A link with any arguments is WrongTarget even when its path matches. Paths are
                // compared as full paths, ignoring case.
                return arguments.Length == 0 && string.Equals(
                    Path.GetFullPath(linkTarget.ToString()), Path.GetFullPath(target),
                    StringComparison.OrdinalIgnoreCase) ? ShortcutProbe.Matches : ShortcutProbe.WrongTarget;
            } catch (COMException error) {
                // Only the access-denied HRESULT is told apart. Every other COM failure while
                // loading or reading counts as Unreadable.
                return error.ErrorCode == unchecked((int)0x80070005) ?
                    ShortcutProbe.AccessDenied : ShortcutProbe.Unreadable;
            } finally {
                Marshal.ReleaseComObject(link);
            }
        }

        /// <summary>
        /// Reached only when the link file was not found. A root that is a directory means the link
        /// is absent, and a root that is a file gives Unavailable. A missing or denied root throws,
        /// which ProbeWithDeadline turns into Unavailable or AccessDenied.
        /// </summary>
        private static ShortcutProbe MissingIfFolderReachable(string root) {
            return (File.GetAttributes(root) & FileAttributes.Directory) != 0 ?
                ShortcutProbe.Missing : ShortcutProbe.Unavailable;
        }
    }

    internal enum ShortcutProbe { Matches, Missing, WrongTarget, Unreadable, AccessDenied, Unavailable }

    internal enum StartMenuShortcut { Unchecked, Available, NotVerified }

    internal enum ShortcutOutcome { Created, Retained, Skipped, Missing, Unverified }

    internal enum ShortcutReason { Verified, PreviouslyAbsent, ExplicitSkip, Disabled, LinkMissing, WrongTarget, Unreadable, AccessDenied, ProbeUnavailable, PriorStateUnavailable }
}
