/*
 * Tests the download and payload checks in Program. A signed manifest must pass its own format
 * rules and then an RSA signature check against a fixed key. A downloaded installer is checked for
 * size, SHA-256 and Authenticode signature. An installed copy is compared with the offered version
 * by reading the version info of its executable. Each test gets its own temp folder from SetUp,
 * which TearDown deletes, and builds small executables with CSharpCodeProvider so version info can
 * be set per case.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.CSharp;
using NUnit.Framework;

namespace PeldeNor.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// A new GUID-named folder for each test, so tests do not share files.
        /// </summary>
        private string folder;

        [SetUp]
        public void CreateFolder()
        {
            folder = Path.Combine(Path.GetTempPath(), "obnolin-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        [TearDown]
        public void DeleteFolder() { Directory.Delete(folder, true); }

        private static string Base64Url(byte[] bytes)
        {
            // Base64url without padding, the form the manifest's signedPayload field carries: '+'
            // becomes '-', '/' becomes '_', and trailing '=' is dropped.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] Manifest(string algorithm, string signedPayload, byte[] signature)
        {
            // Builds the outer manifest JSON: the algorithm name, the payload as base64url text,
            // and the signature as standard base64 over the payload bytes.
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "signatureAlgorithm", algorithm }, { "signedPayload", signedPayload },
                { "signature", Convert.ToBase64String(signature) } }));
        }

        [Test]
        public void ManifestNotSignedByTheFixedKeyIsRefused()
        {
            // The payload is signed correctly, but with a freshly generated 3072-bit key, so only
            // the key differs from what the program accepts.
            byte[] payload = Encoding.UTF8.GetBytes("{\"schemaVersion\":2,\"platform\":\"windows\",\"arch\":\"x64\"}");
            byte[] signature;
            using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(3072))
                signature = other.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
            string algorithm = "RSA-3072-SHA256-PKCS1-v1_5";
            var refused = Assert.Throws<InvalidDataException>(() => Program.ParseAndVerifyManifest(Manifest(algorithm, Base64Url(payload), signature)));
            Assert.That(refused.Message, Is.EqualTo("Manifest signature verification failed."));
            // The document's own rules come before the key: algorithm, base64url alphabet, size.
            Assert.That(Assert.Throws<InvalidDataException>(() => Program.ParseAndVerifyManifest(Manifest("RSA-SHA1", Base64Url(payload), signature))).Message,
                Does.Contain("algorithm"));
            // '+' and '/' are outside the base64url alphabet, and the message must name base64url.
            Assert.That(Assert.Throws<InvalidDataException>(() => Program.ParseAndVerifyManifest(Manifest(algorithm, "not+url/safe", signature))).Message,
                Does.Contain("base64url"));
            // An input of 65537 bytes, one more than 65536, must also throw InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Program.ParseAndVerifyManifest(new byte[65537]));
        }

        [Test]
        public void DownloadedFileOfOtherSizeOrHashIsRefused()
        {
            string path = Path.Combine(folder, "installer.exe");
            // The file holds the 17 ASCII bytes of 'not the installer', so a manifest size of 18
            // fails on size alone while the hash is still right.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("not the installer"));
            string sha;
            using (SHA256 hash = SHA256.Create())
                sha = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
            var manifest = new InstallerManifest { Size = 18, Sha256 = sha, Publisher = "Synenex LLC" };
            Assert.That(Assert.Throws<InvalidDataException>(() => Program.VerifyDownloadedInstaller(manifest, path)).Message, Does.Contain("size"));
            // The size is now right but the hash is not the file's, so the failure moves on to
            // SHA-256.
            manifest.Size = 17; manifest.Sha256 = new string('0', 64);
            Assert.That(Assert.Throws<InvalidDataException>(() => Program.VerifyDownloadedInstaller(manifest, path)).Message, Does.Contain("SHA-256"));
            // Size and hash match, so the unsigned file reaches the Authenticode check.
            manifest.Sha256 = sha;
            Assert.That(Assert.Throws<InvalidDataException>(() => Program.VerifyDownloadedInstaller(manifest, path)).Message, Does.Contain("signature"));
        }

        [Test]
        public void OfflinePayloadMissingOrUnsignedIsRefused()
        {
            // A missing path throws IOException, while an existing but unsigned executable throws
            // InvalidDataException, so the two failures stay apart.
            Assert.Throws<IOException>(() => Program.VerifyOfflinePayload(Path.Combine(folder, "missing.exe")));
            string unsigned = Compile("ObnoLin", "0.5.0", "135");
            Assert.Throws<InvalidDataException>(() => Program.VerifyOfflinePayload(unsigned));
        }

        [Test]
        public void InstalledCopyIsSameNewerOlderOrNotInstalled()
        {
            string directory = Path.Combine(folder, "ObnoLin");
            Directory.CreateDirectory(directory);
            // An empty product folder is NotInstalled, not a read failure.
            Assert.That(Program.EvaluateInstalledVersion(directory, "0.5.0", 135).Relation, Is.EqualTo(InstalledVersionRelation.NotInstalled));
            // Keys are the installed 'version|build', checked against an offered 0.5.0 build 135.
            // Both equal gives Same. The same version with build 136 gives Newer. Version 0.4.9
            // gives Older even with build 200, because the version is compared before the build.
            var expected = new Dictionary<string, InstalledVersionRelation> {
                { "0.5.0|135", InstalledVersionRelation.Same }, { "0.5.0|136", InstalledVersionRelation.Newer },
                { "0.4.9|200", InstalledVersionRelation.Older } };
            int copy = 0;
            foreach (var pair in expected)
            {
                string[] installed = pair.Key.Split('|');
                string executable = Compile("ObnoLin", installed[0], installed[1], "build" + copy++ + ".exe");
                // The compiled file is copied over ObnoLin.exe in the product folder, where
                // EvaluateInstalledVersion reads it.
                File.Copy(executable, Path.Combine(directory, "ObnoLin.exe"), true);
                PreFlightVersionDecision decision = Program.EvaluateInstalledVersion(directory, "0.5.0", 135);
                Assert.That(decision.Relation, Is.EqualTo(pair.Value), pair.Key);
                // The installed build number comes from the file version, which Compile sets to
                // the build string.
                Assert.That(decision.InstalledBuildNumber, Is.EqualTo(int.Parse(installed[1])));
            }
            // A different product name gives Foreign, even though the version and build match.
            File.Copy(Compile("Other", "0.5.0", "135"), Path.Combine(directory, "ObnoLin.exe"), true);
            Assert.That(Program.EvaluateInstalledVersion(directory, "0.5.0", 135).Relation, Is.EqualTo(InstalledVersionRelation.Foreign));
            // An offered version that does not parse gives Unreadable, even with the foreign file
            // still in place.
            Assert.That(Program.EvaluateInstalledVersion(directory, "five", 135).Relation, Is.EqualTo(InstalledVersionRelation.Unreadable));
        }

        // Builds a small program with the version info that the installed-copy checks read.
        private string Compile(string product, string version, string build, string name = "payload.exe")
        {
            // Product, version and build are placed unescaped inside attribute string literals, so
            // they must not contain quotes. The build string becomes the file version.
            string source = "using System.Reflection;\n[assembly: AssemblyProduct(\"" + product + "\")]\n" +
                "[assembly: AssemblyInformationalVersion(\"" + version + "\")]\n[assembly: AssemblyFileVersion(\"" + build + "\")]\n" +
                "class Payload { static void Main() {} }";
            string output = Path.Combine(folder, name);
            CompilerResults result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = output, GenerateExecutable = true }, source);
            // A compile error fails the test here, not later as a missing file.
            Assert.That(result.Errors.HasErrors, Is.False);
            return output;
        }
    }
}
