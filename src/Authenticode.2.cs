/*
 * Checks whether a file on disk has an Authenticode signature that Windows trusts, by calling
 * WinVerifyTrust from wintrust.dll. Verify fills two sequential structs, copies each into its own
 * unmanaged buffer, links them by pointer and hands the outer one to the API. The finally block
 * releases both buffers and the marshalled path string.
 */
using System;
using System.Runtime.InteropServices;

namespace PeldeNor {
    // Verifies an Authenticode signature via WinVerifyTrust.
    internal static class Authenticode {
        /// <summary>
        /// Fields are laid out in order to match the native trust-data structure. Size carries the
        /// marshalled size so the API can tell which layout it was given, and UnionChoice tells it
        /// that FileInfo points to a file-info block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData {
            internal uint Size;
            internal IntPtr PolicyCallbackData;
            internal IntPtr SipClientData;
            internal uint UiChoice;
            internal uint RevocationChecks;
            internal uint UnionChoice;
            internal IntPtr FileInfo;
            internal uint StateAction;
            internal IntPtr StateData;
            internal string UrlReference;
            internal uint ProviderFlags;
            internal uint UiContext;
        }

        /// <summary>
        /// When StructureToPtr runs, FilePath is marshalled as a pointer to a native Unicode
        /// string. FileHandle and KnownSubject are left zero, so the file is reached by its path.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo {
            internal uint Size;
            internal string FilePath;
            internal IntPtr FileHandle;
            internal IntPtr KnownSubject;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        private static extern uint WinVerifyTrust(IntPtr window, [In] ref Guid action, [In] IntPtr data);

        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint UiChoiceNone = 2;
        private const uint RevocationWholeChain = 1;
        private const uint UnionFile = 1;
        private const uint StateIgnore = 0;
        private const uint ProviderPassive = 0x00000040;

        // True when the file carries a valid Authenticode signature that chains to
        // a trusted root.
        internal static bool Verify(string path) {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo {
                Size = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = path
            };
            // The file info must live in unmanaged memory because WinTrustData refers to it
            // through a raw pointer.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            IntPtr dataPtr = IntPtr.Zero;
            // Set once StructureToPtr has copied the path string, which DestroyStructure frees.
            bool destroyFileInfo = false;
            try {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                destroyFileInfo = true;
                WinTrustData data = new WinTrustData {
                    Size = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = UiChoiceNone,
                    RevocationChecks = RevocationWholeChain,
                    UnionChoice = UnionFile,
                    FileInfo = fileInfoPtr,
                    StateAction = StateIgnore,
                    ProviderFlags = ProviderPassive,
                    UiContext = 0
                };

                dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
                Marshal.StructureToPtr(data, dataPtr, false);
                Guid action = GenericVerifyV2;
                // A zero window handle together with UiChoiceNone lets verification run without
                // showing any dialog.
                uint result = WinVerifyTrust(IntPtr.Zero, ref action, dataPtr);
                // Any nonzero status makes the method return false.
                return result == 0;
            } finally {
                if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
                // This must run before the buffer is freed, because it releases the path string
                // that StructureToPtr allocated and that the buffer points to.
                if (destroyFileInfo) Marshal.DestroyStructure(fileInfoPtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }
    }
}
