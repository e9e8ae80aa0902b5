using System.IO;
using NUnit.Framework;

namespace PeldeNor.Tests
{
    public class InstallFolderTests
    {
        [Test]
        public void InstallFolderIsAcceptedAndBlankIsRefused()
        {
            Assert.That(InstallerWindow.NormalizeInstallDirectory(@"\tmp\Apps", "ObnoLin"), Is.EqualTo("/tmp/Apps/ObnoLin"));
            Assert.Throws<IOException>(() => InstallerWindow.NormalizeInstallDirectory("  ", "ObnoLin"));
        }
    }
}
