/*
 * Checks the install-folder rules from the outside. NormalizeInstallDirectory turns a chosen
 * folder into the final directory or throws IOException. ResolveInstallScope turns a folder and a
 * probe environment into an allowed or refused scope. ValidateSafeInstallPath returns false and
 * puts a reason code in its target out parameter. Paths are given in backslash form, and host
 * paths such as the user profile are converted to that form before use.
 */
using System;
using System.IO;
using NUnit.Framework;

namespace PeldeNor.Tests
{
    public class InstallFolderTests
    {
        [Test]
        public void InstallFolderIsAcceptedAndBlankRelativeForbiddenOrLongIsRefused()
        {
            // The product name is appended to the chosen folder and the result comes back with '/'
            // separators, so '\tmp\Apps' becomes '/tmp/Apps/ObnoLin'.
            Assert.That(InstallerWindow.NormalizeInstallDirectory(@"\tmp\Apps", "ObnoLin"), Is.EqualTo("/tmp/Apps/ObnoLin"));
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace('/', '\\');
            // Each of these must throw IOException: blank, relative, the user profile itself, a
            // folder whose own name is 180 characters, a UNC share, and a name with '?'. The input
            // is the assertion message, so a failure names it.
            foreach (string refused in new[] { "  ", @"Apps\ObnoLin", profile, @"\tmp\" + new string('a', 180), @"\\server\share", @"\tmp\Apps?" })
                Assert.Throws<IOException>(() => InstallerWindow.NormalizeInstallDirectory(refused, "ObnoLin"), refused);
        }

        [Test]
        public void InstallScopeIsCurrentUserForAWritableFolderAndRefusedForAnInvalidOne()
        {
            // A fresh GUID-named folder under the temp path is not created first and must still
            // resolve to a per-user install.
            string folder = Path.Combine(Path.GetTempPath(), "obnolin-scope-" + Guid.NewGuid().ToString("N"), "ObnoLin").Replace('/', '\\');
            ManualScopeResolution scope = Program.ResolveInstallScope(folder, Program.ReadInstallScopeEnvironment());
            Assert.That(scope.Allowed, Is.True, scope.Reason);
            Assert.That(scope.ScopeArgument, Is.EqualTo("/currentuser"));
            ManualScopeResolution relative = Program.ResolveInstallScope(@"Apps\ObnoLin", Program.ReadInstallScopeEnvironment());
            Assert.That(relative.Allowed, Is.False);
            Assert.That(relative.MessageKey, Is.EqualTo("invalidPath"));
            // A default-constructed probe environment is refused with its own reason, even for the
            // folder accepted above.
            Assert.That(Program.ResolveInstallScope(folder, new ManualScopeProbeEnvironment()).Reason, Is.EqualTo("invalid_probe_environment"));
        }

        [Test]
        public void SafeInstallPathNamesWhyAFolderIsRefused()
        {
            string file = Path.GetTempFileName();
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Replace('/', '\\');
            // The real drive and directory probes serve the refused cases, and the last two calls
            // each swap one for a stub to reach the drive and access-denied branches.
            Func<string, bool> local = InstallerWindowsTrust.IsSupportedLocalDrive;
            Func<string, PathProbeStatus> probe = InstallerWindowsTrust.ProbeDirectoryStatus;
            string target;
            bool privileged;
            // Each pair is an input and the reason code expected back in target. A temp file used
            // as a parent folder gives the ancestor failure, and '\tmp\Apps' differs from
            // '\tmp\ObnoLin' below only in its last name.
            foreach (var refused in new[] {
                new[] { "relative", "invalid_path" }, new[] { @"\", "bare_root_forbidden" }, new[] { profile, "system_dir_forbidden" },
                new[] { @"\tmp\Apps", "channel_mismatch" }, new[] { file.Replace('/', '\\') + @"\ObnoLin", "ancestor_reparse_or_invalid" } })
            {
                Assert.That(InstallerWindowsTrust.ValidateSafeInstallPath(refused[0], "ObnoLin", local, probe, out target, out privileged), Is.False, refused[0]);
                Assert.That(target, Is.EqualTo(refused[1]));
            }
            Assert.That(InstallerWindowsTrust.ValidateSafeInstallPath(@"\tmp\ObnoLin", "ObnoLin", path => false, probe, out target, out privileged), Is.False);
            Assert.That(target, Is.EqualTo("invalid_drive"));
            // A folder on the way that cannot be read asks for elevation instead of refusing.
            Assert.That(InstallerWindowsTrust.ValidateSafeInstallPath(@"\tmp\ObnoLin", "ObnoLin", local, path => PathProbeStatus.AccessDenied, out target, out privileged), Is.False);
            Assert.That(privileged, Is.True);
            // The temp file is only removed if every assertion passed, because a failed one ends
            // the test first.
            File.Delete(file);
        }
    }
}
