/*
 * Checks Authenticode signatures through WinVerifyTrust. The private Verify builds the trust
 * structures in unmanaged memory. When told to pin the signer, it keeps the verification state
 * open while HasApprovedSigner hashes the first signer's public key with SHA-256 and looks it up,
 * and then closes that state. VerifyUpgradeFile retries with relaxed revocation settings when
 * revocation status cannot be obtained.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PeldeNor {
    // Native WinVerifyTrust Authenticode check with revocation checking.
    internal static class Authenticode {
        private const uint CacheOnlyUrlRetrieval = 0x1000;
        private const uint CheckRevocationChain = 0x40;
        private const uint NoAdditionalRevocation = 0x10;
        /// <summary>
        /// Returned in place of a successful result when the signature is valid but the signer key
        /// is not approved.
        /// </summary>
        private const uint UnapprovedSigner = 0x800B0004;

        private static readonly Guid GenericVerifyV2 = new Guid(
            "00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // SHA-256 of the approved signers' public keys.
        private static readonly string[] UpgradeSignerKeys = {
            "D156CBAB323BB329E4101A08C1338941DC1AAB35190EDB01941B232EDA9F6653",
            "156331AEBA94EAD50F054FABFDBA30E67D51A40CAC28A6BC3DC5858E41448303"
        };

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern uint WinVerifyTrust(IntPtr window, [In] ref Guid action, [In] IntPtr data);
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(
            IntPtr data, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counterSigner, uint counterSignerIndex);
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint cert);

        /// <summary>
        /// Succeeds for any validly signed file; the signer is not compared with the approved keys.
        /// </summary>
        internal static bool Verify(string path) {
            return Verify(path, IntPtr.Zero, CheckRevocationChain, 1, false) == 0;
        }

        // Check the handle that will execute.
        internal static bool VerifyHandle(System.IO.FileStream lockedFile) {
            // Only the raw handle, not a reference to the stream, reaches WinVerifyTrust, so the
            // stream must stay open through the call. The stream's name is passed alongside the
            // handle.
            if (lockedFile == null) return false;
            IntPtr handle = lockedFile.SafeFileHandle.DangerousGetHandle();
            return Verify(lockedFile.Name, handle, CheckRevocationChain, 1, true) == 0;
        }

        internal static bool VerifyUpgradeFile(System.IO.FileStream lockedFile) {
            IntPtr handle = lockedFile.SafeFileHandle.DangerousGetHandle();
            // The first attempt uses cached revocation data only. If its result is one of the
            // three codes IsUnavailableRevocation accepts, a second attempt runs with
            // revocationChecks 0 and the NoAdditionalRevocation flag. It still needs a valid
            // signature and an approved signer. Any other failure returns false.
            uint result = Verify(lockedFile.Name, handle,
                CheckRevocationChain | CacheOnlyUrlRetrieval, 1, true);
            return result == 0 || IsUnavailableRevocation(result) &&
                Verify(lockedFile.Name, handle,
                    NoAdditionalRevocation | CacheOnlyUrlRetrieval, 0, true) == 0;
        }

        internal static bool IsUnavailableRevocation(uint result) {
            return result == 0x80092012 ||
                   result == 0x80092013 ||
                   result == 0x800B010E;
        }

        /// <summary>
        /// The match is exact and case-sensitive. HasApprovedSigner builds keys as uppercase hex
        /// with no separators, so list entries must be written the same way.
        /// </summary>
        internal static bool IsApprovedUpgradeSignerKey(string key) {
            return Array.IndexOf(UpgradeSignerKeys, key) >= 0;
        }

        /// <summary>
        /// Follows the state data to the provider data, then to the first signer that is not a
        /// countersigner, then to its first certificate. A zero pointer anywhere on that path means
        /// not approved. The key must also carry the single accepted algorithm OID.
        /// </summary>
        private static bool HasApprovedSigner(IntPtr state) {
            if (state == IntPtr.Zero) return false;
            IntPtr provider = WTHelperProvDataFromStateData(state);
            if (provider == IntPtr.Zero) return false;
            IntPtr signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            if (signer == IntPtr.Zero) return false;
            IntPtr certificate = WTHelperGetProvCertFromChain(signer, 0);
            if (certificate == IntPtr.Zero) return false;
            // Reads only the leading size and certificate-context fields of the provider
            // certificate record.
            ProviderCertificatePrefix cert =
                (ProviderCertificatePrefix)Marshal.PtrToStructure(certificate, typeof(ProviderCertificatePrefix));
            if (cert.Context == IntPtr.Zero) return false;
            // The certificate is built from the context's encoded bytes, which every runtime reads
            // (Mono cannot initialize a certificate from a native handle).
            CertificateContextPrefix context =
                (CertificateContextPrefix)Marshal.PtrToStructure(cert.Context, typeof(CertificateContextPrefix));
            byte[] encoded = new byte[context.EncodedSize];
            Marshal.Copy(context.Encoded, encoded, 0, encoded.Length);
            using (X509Certificate2 signerCert = new X509Certificate2(encoded))
            using (SHA256 sha256 = SHA256.Create()) {
                // Hashes the public key bytes returned by GetPublicKey, not the whole certificate.
                string key = BitConverter.ToString(sha256.ComputeHash(signerCert.GetPublicKey()))
                    .Replace("-", "");
                return signerCert.PublicKey.Oid.Value == "1.2.840.113549.1.1.1" &&
                       IsApprovedUpgradeSignerKey(key);
            }
        }

        /// <summary>
        /// Returns the WinVerifyTrust result, 0 meaning trusted. Without pinning, one call is made
        /// and no state is kept. With pinning, the state is read back, checked, and closed by a
        /// second call in a finally block, even if the signer check throws.
        /// </summary>
        private static uint Verify(string path, IntPtr handle, uint providerFlags,
            uint revocationChecks, bool pinSigner) {
            WinTrustFileInfo fileInfo = new WinTrustFileInfo {
                Size = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                FilePath = path,
                FileHandle = handle
            };
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            IntPtr dataPtr = IntPtr.Zero;
            // Set only after StructureToPtr has marshaled the path string, so DestroyStructure
            // frees that string only if it was allocated.
            bool destroyFileInfo = false;
            try {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                destroyFileInfo = true;
                WinTrustData data = new WinTrustData {
                    Size = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    UiChoice = 2,
                    RevocationChecks = revocationChecks,
                    UnionChoice = 1,
                    FileInfo = fileInfoPtr,
                    StateAction = (uint)(pinSigner ? 1 : 0),
                    ProviderFlags = providerFlags,
                    UiContext = 0
                };
                dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
                Marshal.StructureToPtr(data, dataPtr, false);
                Guid action = GenericVerifyV2;
                uint verifyResult = WinVerifyTrust(IntPtr.Zero, ref action, dataPtr);
                if (!pinSigner) return verifyResult;
                // Re-read because WinVerifyTrust fills StateData in the unmanaged copy, not in the
                // managed struct.
                data = (WinTrustData)Marshal.PtrToStructure(dataPtr, typeof(WinTrustData));
                try {
                    // A failing result is returned as is, without looking at the signer.
                    return verifyResult == 0 && !HasApprovedSigner(data.StateData) ?
                        UnapprovedSigner : verifyResult;
                } finally {
                    data.StateAction = 2;
                    Marshal.StructureToPtr(data, dataPtr, false);
                    WinVerifyTrust(IntPtr.Zero, ref action, dataPtr);
                }
            } finally {
                if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
                if (destroyFileInfo) Marshal.DestroyStructure(fileInfoPtr, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        /// <summary>
        /// Field order and sizes must match the native layouts, because these structs are copied to
        /// and from unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProviderCertificatePrefix {
            internal uint Size;
            internal IntPtr Context;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CertificateContextPrefix {
            internal uint EncodingType;
            internal IntPtr Encoded;
            internal uint EncodedSize;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo {
            internal uint Size;
            internal string FilePath;
            internal IntPtr FileHandle;
            internal IntPtr KnownSubject;
        }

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
    }
}
