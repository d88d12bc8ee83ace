/*
 * Checks the static helpers on their own, without the update screen: which addresses and version
 * strings pass, that a release signature verifies only against the key that made it, how QuoteArg
 * escapes backslashes and quotes, and the folder, file-list and registry records. Tests in this
 * assembly run one at a time.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CritHappensLauncher.Tests {
    // The rules behind the jobs: addresses, versions, the release
    // signature, the elevated re-run's command line and the records kept.
    public class ProgramTests {
        [Fact]
        public void AddressesAndVersions() {
            Assert.True(Program.IsSafeUrl("http://example.invalid/m.json"));
            Assert.True(Program.IsSafeUrl("https://example.invalid/m.json"));
            // An address passes only when it parses as absolute with an http or https scheme, so a
            // relative path, another scheme, empty text and null all fail.
            foreach (string bad in new[] { "ftp://example.invalid/m.json", "file:///etc/passwd", "files/m.json", "", null })
                Assert.False(Program.IsSafeUrl(bad), bad);
            Assert.False(Program.IsWebUri(new Uri("m.json", UriKind.Relative)));
            foreach (string good in new[] { "1.4.2", "2.0.0-beta1", "1.0+build7", new string('1', 32) })
                Assert.True(Program.IsSafeVersion(good), good);
            // The first character must be a letter or digit and the whole string at most 32
            // characters, so "-1.0", ".1", a space, a slash and 33 digits fail.
            foreach (string bad in new[] { null, "", "-1.0", ".1", "1.0 beta", "1.0/2", new string('1', 33) })
                Assert.False(Program.IsSafeVersion(bad), bad);
        }

        [Fact]
        public void OnlyTheKeysOwnSignaturePasses() {
            using (RSA mine = RSA.Create()) {
                mine.KeySize = 2048;
                string message = Program.SignedMessage("1.0", new string('a', 64));
                string signature = Convert.ToBase64String(mine.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                Assert.True(Program.VerifyRelease(message, signature, mine.ToXmlString(false)));
                // Without a key argument the built-in release key is used, and it did not make
                // this fresh key's signature.
                Assert.False(Program.VerifyRelease(message, signature));
                Assert.False(Program.VerifyRelease(Program.SignedMessage("1.1", new string('a', 64)), signature, mine.ToXmlString(false)));
                // Text that isn't base64 makes FromBase64String throw FormatException, which
                // VerifyRelease turns into false.
                Assert.False(Program.VerifyRelease(message, "not base64!", mine.ToXmlString(false)));
            }
        }

        [Fact]
        public void QuoteArgKeepsValuesWhole() {
            Assert.Equal("\"C:\\Program Files\\Crit Happens\"", Program.QuoteArg("C:\\Program Files\\Crit Happens"));
            Assert.Equal("\"say \\\"hi\\\"\"", Program.QuoteArg("say \"hi\""));
            // For a\"b the backslash before a quote is doubled and one more escapes the quote,
            // giving three backslashes before it.
            Assert.Equal("\"a\\\\\\\"b\"", Program.QuoteArg("a\\\"b"));
            // A trailing backslash is doubled so it doesn't escape the closing quote.
            Assert.Equal("\"C:\\Games\\\\\"", Program.QuoteArg("C:\\Games\\"));
        }

        [Fact]
        public void CanWriteMakesTheFolderOrSaysNo() {
            string dir = UpdateTests.NewFolder();
            Assert.True(Program.CanWrite(Path.Combine(dir, "game")));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "game")));
            File.WriteAllText(Path.Combine(dir, "file"), "");
            // A folder can't be made under an ordinary file, so CanWrite catches the IO error and
            // answers false.
            Assert.False(Program.CanWrite(Path.Combine(dir, "file", "game")));
        }

        [Fact]
        public void InstalledFilesAreListedOnce() {
            string dir = UpdateTests.NewFolder();
            Program.RecordInstalled(dir, "data\\a.pak");
            Program.RecordInstalled(dir, "game.exe");
            // This path is already in the list, so no second line is appended.
            Program.RecordInstalled(dir, "data\\a.pak");
            Assert.Equal(new[] { "data\\a.pak", "game.exe" }, File.ReadAllLines(Path.Combine(dir, ".crit-installed")));
        }

        // Job 7: the installed version and folder are registered.
        [Fact]
        public void RegisterRecordsTheInstall() {
            // Writes to the real current-user registry key, not a temporary one.
            Program.Register("/games/crit", "1.4.2");
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\CritHappens")) {
                Assert.Equal("/games/crit", key.GetValue("InstallDir"));
                Assert.Equal("1.4.2", key.GetValue("Version"));
            }
        }
    }
}
