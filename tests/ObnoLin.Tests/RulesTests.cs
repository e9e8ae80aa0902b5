/*
 * Checks pure decision helpers: which Authenticode results count as a revocation check that could
 * not be done, whether a signer key is approved, how versions with build numbers compare, and how
 * exceptions become failure codes and window text.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using NUnit.Framework;

namespace PeldeNor.Tests
{
    public class RulesTests
    {
        [Test]
        public void OnlyUnavailableRevocationResultsAllowTheSecondCheckAndSignerKeysMatchExactly()
        {
            // Only these three results allow the second check; success and the other trust
            // failures below do not.
            foreach (uint result in new uint[] { 0x80092012, 0x80092013, 0x800B010E })
                Assert.That(Authenticode.IsUnavailableRevocation(result), Is.True);
            foreach (uint result in new uint[] { 0, 0x800B0100, 0x80096010, 0x800B0109 })
                Assert.That(Authenticode.IsUnavailableRevocation(result), Is.False);
            // Both null and a short hex prefix are refused.
            Assert.That(Authenticode.IsApprovedUpgradeSignerKey(null), Is.False);
            Assert.That(Authenticode.IsApprovedUpgradeSignerKey("C1BD6B90"), Is.False);
        }

        [Test]
        public void VersionsCompareByPartThenBuildAndUnreadableInputsStayUnreadable()
        {
            // The version decides first: 1.3.0 beats 1.2.9 whatever the builds. Only equal
            // versions fall back to the build, so 135 is older than 140.
            Assert.That(Program.CompareVersions("1.3.0", 100, "1.2.9", 200), Is.EqualTo(InstalledVersionRelation.Newer));
            Assert.That(Program.CompareVersions("1.2.3", 135, "1.2.3", 140), Is.EqualTo(InstalledVersionRelation.Older));
            // The '-beta' suffix does not count, so 2.0.1-beta and 2.0.1 with the same build are
            // Same.
            Assert.That(Program.CompareVersions("2.0.1-beta", 7, "2.0.1", 7), Is.EqualTo(InstalledVersionRelation.Same));
            // A two-part version, or a build of 0, gives Unreadable instead of an ordering.
            Assert.That(Program.CompareVersions("1.2", 1, "1.2.0", 1), Is.EqualTo(InstalledVersionRelation.Unreadable));
            Assert.That(Program.CompareVersions("1.2.0", 0, "1.2.0", 1), Is.EqualTo(InstalledVersionRelation.Unreadable));
        }

        [Test]
        public void FailuresMapToTheirCodesAndTheWindowsDetail()
        {
            Assert.That(Program.FailureCode(new InvalidDataException()), Is.EqualTo("integrity"));
            Assert.That(Program.FailureCode(new CryptographicException()), Is.EqualTo("integrity"));
            // The HRESULT passed with the IOException, not its message, is what separates
            // disk_full from the plain file_io case below.
            Assert.That(Program.FailureCode(new IOException("full", unchecked((int)0x80070070))), Is.EqualTo("disk_full"));
            Assert.That(Program.FailureCode(new IOException("other")), Is.EqualTo("file_io"));
            // An InstallPhaseFailure carries its own code, which wins over its inner IOException.
            Assert.That(Program.FailureCode(new InstallPhaseFailure("x", "launch_failed", 2, new IOException())), Is.EqualTo("launch_failed"));
            Assert.That(Program.FailureCode(new WebException("slow", WebExceptionStatus.Timeout)), Is.EqualTo("timeout"));
            // The window text is the locale message followed by the code and number in brackets.
            Assert.That(InstallerWindow.InstallFailureDetail(new InstallPhaseFailure("x", "permission", 5)),
                Is.EqualTo(InstallerLocale.Text("diskPermission") + " [permission:5]"));
            Assert.That(InstallerWindow.InstallFailureDetail(new WebException("down", WebExceptionStatus.NameResolutionFailure)),
                Does.StartWith(InstallerLocale.Text("network")));
        }
    }
}
