using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CritHappensLauncher {
    // ---- Start and helpers ------------------------------------------------
    // Reads the command line into the options the update screen uses, and
    // holds the small checks and records that the update screen calls.
    internal static class Program {
        // "--name value" becomes name -> value; a "--name" with no value
        // after it (such as --update or --elevated) becomes name -> "".
        [STAThread]
        static void Main(string[] argv) {
            Dictionary<string, string> args = new Dictionary<string, string>();
            for (int i = 0; i < argv.Length; i++) {
                if (!argv[i].StartsWith("--")) continue;
                // A value may not begin with "--"; such a word is read as the next option instead.
                // A repeated option keeps its last value.
                bool hasValue = i + 1 < argv.Length && !argv[i + 1].StartsWith("--");
                // The ++i consumes the value so the loop doesn't read it again as an option.
                args[argv[i].Substring(2)] = hasValue ? argv[++i] : "";
            }
            Application.EnableVisualStyles();
            Application.Run(new UpdateForm(args));
        }

        // Only an absolute http or https address is fetched.
        internal static bool IsWebUri(Uri uri) {
            return uri != null && uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        // Text that is such an address.
        internal static bool IsSafeUrl(string url) {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && IsWebUri(uri);
        }

        // A version such as 1.4.2 or 2.0.0-beta1.
        internal static bool IsSafeVersion(string version) {
            // The first character must be a letter or digit, so "-1.0" and ".1" fail; 1 + 31 caps
            // the length at 32. \z, unlike $, lets no trailing newline through. Slashes and spaces
            // are never accepted.
            return !string.IsNullOrEmpty(version) && Regex.IsMatch(version, "^[A-Za-z0-9][A-Za-z0-9.+-]{0,31}\\z");
        }

        // Whether files can be written in the folder, which is made if it's missing.
        internal static bool CanWrite(string dir) {
            try {
                Directory.CreateDirectory(dir);
                // A fresh GUID name can't overwrite a file already in the folder.
                string probe = Path.Combine(dir, ".crit-write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            } catch (UnauthorizedAccessException) { return false; } catch (IOException) { return false; }
        }

        // One argument quoted for a Windows command line, so the program
        // started with it reads back exactly the same value.
        internal static string QuoteArg(string value) {
            StringBuilder sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value) {
                // Backslashes are held back. They stay literal unless a quote follows; then each
                // is doubled and the quote escaped, so a\"b becomes "a\\\"b".
                if (c == '\\') { slashes++; continue; }
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            // Trailing backslashes are doubled so they don't escape the closing quote: C:\Games\
            // becomes "C:\Games\\".
            return sb.Append('\\', slashes * 2).Append('"').ToString();
        }

        // Lower-case hex SHA-256, as UpdateForm's Hash writes it.
        internal static string Sha256Hex(byte[] data) {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        // What the release signature covers: the version and the file list's hash.
        internal static string SignedMessage(string version, string filesSha256) {
            // Changing the separator or the order makes every existing signature fail.
            return version + "\n" + filesSha256;
        }

        // Whether the release key signed the message.
        internal static bool VerifyRelease(string message, string signature) {
            return VerifyRelease(message, signature, UpdateForm.RELEASE_PUBLIC_KEY);
        }

        // The signature is base64 of an RSA PKCS#1 v1.5 SHA-256 signature.
        internal static bool VerifyRelease(string message, string signature, string publicKeyXml) {
            try {
                using (RSA rsa = RSA.Create()) {
                    rsa.FromXmlString(publicKeyXml);
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            } catch (FormatException) { return false; } catch (CryptographicException) { return false; }
        }

        // Records the installed game for the current user.
        internal static void Register(string dir, string version) {
            // This is the per-user hive; both values are overwritten on each install.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\CritHappens")) {
                key.SetValue("InstallDir", dir);
                key.SetValue("Version", version);
            }
        }

        // Remembers that this launcher put the file there.
        internal static void RecordInstalled(string dir, string path) {
            string listPath = Path.Combine(dir, ".crit-installed");
            // The match is exact and case-sensitive, so the same file spelt differently is listed
            // twice.
            if (File.Exists(listPath) && Array.IndexOf(File.ReadAllLines(listPath), path) >= 0) return;
            File.AppendAllText(listPath, path + Environment.NewLine);
        }
    }
}
