using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace CritHappensLauncher {
    // ---- The update screen ------------------------------------------------
    // Shows a window with a progress bar, checks the update server, and
    // brings the files in the game folder up to date. Only files that are
    // missing or changed are downloaded. Runs in the background so the
    // window keeps moving while it works, then opens the game itself.
    internal class UpdateForm : Form {
        private readonly Dictionary<string, string> args;
        private readonly ProgressBar bar;
        private readonly Label status;
        private const string CacheName = ".crit-files";
        internal const string RELEASE_PUBLIC_KEY = "<RSAKeyValue><Modulus>krFEnldKVcXXJL4xo3enpbrZH998O4Ai4CUor2KyAsA19UkbaQFtMhAQfzvUiQRhdESU3UB23Z2zS39p7P0jgtfWhooWbSeGsYlgvUUq0q5twWbUTLwX1SPojn4ETGPsUfUcp2A3plxN+J7/nQRlzuhy07Ns6MhBy0nPmmP4dQ4Dv+KFiYAN/B+pd9c84Mdi7sCcHxEUdyBqh1ShvpF74Ii1BNGZRsk0e8bf6Fv60WPLxh2tXGZ7FA+bLmG1kt8r9icoS75EN1/bA90acmiFbYf3Er7YJwGeIzuGXCvjouSxDcTGzkqKC0O5guxtv3akAIZluvz4W/LtrumRAlEEb8iK4LBbBB1HwEe377CSB10YR1MrehDGjRV0bpM1ZoWmNtcoZPyKiGHlUOhkFllzWkMNPPYs/wvLP1L0Icwt3kt4kSW8F6zrH3yNH5GTmbTsQc70eWWWY5IkumRPRHYMHPFiclfo3wGEBVB52Nq/TdW54v3T1CnjfuaAG4tIF9qb</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public UpdateForm(Dictionary<string, string> args) {
            this.args = args;
            Text = "Updating Crit Happens";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ClientSize = new Size(460, 110);
            StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            status = new Label { Text = "Getting ready…", AutoSize = false, Location = new Point(16, 16), Size = new Size(428, 40) };
            bar = new ProgressBar { Location = new Point(16, 64), Width = 428, Height = 20, Maximum = 1000 };
            Controls.AddRange(new Control[] { status, bar });
            Shown += OnShown;
        }

        private string Arg(string key, string fallback) { string v; return args.TryGetValue(key, out v) ? v : fallback; }

        private void Run() {
            string dir = Arg("dir", Path.GetDirectoryName(Application.ExecutablePath));
            string exe = Arg("exe", "CritHappens.exe");
            string url = Arg("manifest", "");
            string wanted = Arg("version", "");
            try {
                if (url.Length == 0) throw new Exception("No update address was given.");
                if (!Program.IsSafeUrl(url)) throw new Exception("The update address is not a valid web address.");
                if (wanted.Length > 0 && !Program.IsSafeVersion(wanted)) throw new Exception("The requested version is not valid.");
                // Only a bare file name is allowed, so the game is started from inside dir.
                if (!Regex.IsMatch(exe, "^[A-Za-z0-9 ._-]{1,100}\\.exe\\z")) throw new Exception("The game program name is not valid.");
                if (RELEASE_PUBLIC_KEY.Length == 0)
                    throw new Exception("This updater has no release key, so it can't check updates. Download the game again from the official page.");
                // If the game's folder isn't ours to write to, run this same
                // updater once with administrator rights and let it do the
                // rest of the work.
                if (!Program.CanWrite(dir) && !args.ContainsKey("elevated")) {
                    // --elevated stops the elevated copy from asking for rights again. This
                    // instance then closes without doing any work.
                    string elevated = "--update --elevated --manifest " + Program.QuoteArg(url)
                        + (wanted.Length > 0 ? " --version " + Program.QuoteArg(wanted) : "")
                        + " --dir " + Program.QuoteArg(dir) + " --exe " + Program.QuoteArg(exe);
                    // The runas verb only takes effect with UseShellExecute set to true.
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, elevated)
                        { Verb = "runas", UseShellExecute = true });
                    BeginClose(); return;
                }
                // A running copy of the game may still hold the files this
                // update needs to write, so give it up to 30 seconds to close.
                int waitPid;
                if (int.TryParse(Arg("pid", ""), out waitPid)) {
                    Say("Waiting for the game to close…", 0);
                    try {
                        // After 30 seconds the update goes on even if the game is still running. A
                        // process that has already exited throws, and that is ignored.
                        Process.GetProcessById(waitPid).WaitForExit(30000);
                    } catch { /* already closed */ }
                }
                Say("Checking for the new version…", 0);
                Uri manifestUri = new Uri(url);
                string manifestText = Encoding.UTF8.GetString(DownloadSmall(manifestUri, 65536));
                string newVersion = JsonValue(manifestText, "version");
                string filesName = JsonValue(manifestText, "files");
                string filesUrl  = JsonValue(manifestText, "files_url");
                string signature = JsonValue(manifestText, "signature");
                if (!Program.IsSafeVersion(newVersion)) throw new Exception("The server's update information is incomplete.");
                // The version was signed along with the file list, so only
                // the holder of the release key can make this updater
                // install something.
                if (filesName.Length == 0 || signature.Length == 0)
                    throw new Exception("This server's update is not signed by the Crit Happens team, so it was not installed.");
                Uri filesUri = filesUrl.Length > 0 ? new Uri(filesUrl) : new Uri(manifestUri, "files/" + Uri.EscapeDataString(filesName));
                byte[] filesBytes = DownloadSmall(filesUri, 16 << 20);
                // The signature covers the version together with the SHA-256 of the raw list
                // bytes. The list is checked before it is parsed, and its per-file hashes then
                // vouch for each downloaded piece.
                if (!Program.VerifyRelease(Program.SignedMessage(newVersion, Program.Sha256Hex(filesBytes)), signature))
                    throw new Exception("This update is not signed by the Crit Happens team (or was changed on the way), so it was not installed.");
                if (wanted.Length > 0 && newVersion != wanted)
                    throw new Exception("The server offered version " + newVersion + " instead of " + wanted + ", so nothing was installed.");
                DeltaUpdate(manifestUri, Encoding.UTF8.GetString(filesBytes), JsonValue(manifestText, "blob_index_url"), newVersion, dir);
                // If registration fails, the update is still treated as complete.
                try { Program.Register(dir, newVersion); } catch { }
                Say("Done. Starting the game…", 1);
                Process.Start(new ProcessStartInfo(Path.Combine(dir, exe)) { WorkingDirectory = dir });
                BeginClose();
            } catch (Exception ex) {
                // Run is on a background thread, so the message box and Close must go through the
                // window's thread.
                Invoke((MethodInvoker)(() => {
                    MessageBox.Show(this, "The update failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Close();
                }));
            }
        }

        // Reads a small listing from the network into memory.
        private static byte[] DownloadSmall(Uri uri, int maxBytes) {
            if (!Program.IsWebUri(uri)) throw new Exception("The update uses an address that is not a web address.");
            using (WebClient web = new WebClient()) {
                using (Stream stream = web.OpenRead(uri))
                using (MemoryStream ms = new MemoryStream()) {
                    byte[] buf = new byte[65536]; int n;
                    while ((n = stream.Read(buf, 0, buf.Length)) > 0) {
                        // The limit is checked after each write, so up to 64 KB past maxBytes may
                        // be held before the exception.
                        ms.Write(buf, 0, n);
                        // Stop rather than fill memory once the limit is passed.
                        if (ms.Length > maxBytes) throw new Exception("The server sent too much update information.");
                    }
                    return ms.ToArray();
                }
            }
        }

        // Brings the game folder up to the new version file by file. The
        // update's file list names every file the game should have; any file
        // that's missing or different is downloaded (as a compressed piece,
        // unpacked one at a time), any file that's identical is kept, and
        // any file that was in the previous list but isn't in the new one
        // gets removed.
        private void DeltaUpdate(Uri manifest, string listText, string blobIndexUrl, string version, string dir) {
            // The blob index, if given, maps a piece's hash to where it can
            // be fetched; other pieces come from the server's blobs folder.
            Dictionary<string, string> blobByHash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (blobIndexUrl.Length > 0) {
                string blobIndex = Encoding.UTF8.GetString(DownloadSmall(new Uri(blobIndexUrl), 16 << 20));
                foreach (string raw in blobIndex.Split('\n')) {
                    string[] f = raw.TrimEnd('\r').Split('\t');
                    // Each line is expected as hash, tab, address. Other lines, or lines with a
                    // rejected address, are dropped, and a later line for the same hash wins.
                    if (f.Length == 2 && Program.IsSafeUrl(f[1])) blobByHash[f[0]] = f[1];
                }
            }

            List<Entry> entries = ParseList(listText);
            // An empty list is refused because the removal step below would otherwise delete every
            // file the cache lists.
            if (entries.Count == 0) throw new Exception("The server's file list is empty.");
            foreach (Entry e in entries) if (!IsSafeEntry(e)) throw new Exception("The update's file list has a bad entry: " + e.Path);

            string cachePath = Path.Combine(dir, CacheName);
            // What the last run recorded about each file — so an unchanged
            // file can be kept without reading its whole contents back in
            // just to prove it's the same.
            Dictionary<string, Entry> cached = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(cachePath))
                foreach (Entry e in ParseList(File.ReadAllText(cachePath))) cached[e.Path] = e;
            List<Entry> needed = new List<Entry>();
            Dictionary<string, Entry> recorded = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase); // what will be on disk after this run
            string rootFull = Path.GetFullPath(dir);
            for (int i = 0; i < entries.Count; i++) {
                Entry e = entries[i];
                if (i % 25 == 0) Say("Checking your files… " + i + " / " + entries.Count, 0.1 * i / entries.Count);
                string target = Path.GetFullPath(Path.Combine(rootFull, e.Path));
                // The separator is added so a sibling folder whose name starts with the same text
                // doesn't count as inside. An entry that lands outside is skipped: it is neither
                // kept, downloaded nor recorded in the cache.
                if (!target.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                FileInfo info = new FileInfo(target);
                // A file whose size and date match what the cache says is
                // kept without reading it again.
                string actualSha = null;
                // A missing file or one with the wrong size leaves actualSha null, which never
                // equals the listed hash, so the file is downloaded.
                if (info.Exists && info.Length == e.Size) {
                    Entry remembered;
                    // The cached hash is trusted only when both the size and the last write time
                    // match exactly. Otherwise the file is read and hashed.
                    if (cached.TryGetValue(e.Path, out remembered) && remembered.Size == info.Length && remembered.Ticks == info.LastWriteTimeUtc.Ticks)
                        actualSha = remembered.Sha;
                    else
                        actualSha = Hash(target);
                }
                // Hash returns lowercase, while the list may use either case.
                if (string.Equals(actualSha, e.Sha, StringComparison.OrdinalIgnoreCase))
                    recorded[e.Path] = new Entry { Sha = e.Sha, Size = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Path = e.Path };
                else
                    needed.Add(e);
            }

            long neededBytes = 0;
            foreach (Entry e in needed) neededBytes += e.Size;
            long done = 0;
            // Each run gets its own temp folder, named with a 32-hex-digit GUID.
            string tempRoot = Path.Combine(Path.GetTempPath(), "CritHappens-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);
            // This updater's own file can't be overwritten while it runs, so
            // a new copy of it is written beside it with a .new suffix.
            string selfPath = Path.GetFullPath(Application.ExecutablePath);
            try {
                for (int k = 0; k < needed.Count; k++) {
                    Entry e = needed[k];
                    string blobName = e.Sha + ".gz";
                    string blobPath = Path.Combine(tempRoot, blobName);
                    string label = "Downloading version " + version + " (" + (k + 1) + " / " + needed.Count + " changed files, " + (neededBytes >> 20) + " MB)";
                    // How far along the whole update is before and after
                    // this file, so the bar moves in proportion to size.
                    double progress = 0.10 + 0.85 * done / Math.Max(1L, neededBytes);
                    double progressEnd = 0.10 + 0.85 * (done + e.Size) / Math.Max(1L, neededBytes);
                    // Allow the compressed piece a little more than the
                    // file's own size.
                    long wireLimit = e.Size + e.Size / 10 + (1 << 20);
                    string blobUrl;
                    Download(blobByHash.TryGetValue(e.Sha, out blobUrl) ? new Uri(blobUrl) : new Uri(manifest, "blobs/" + blobName), blobPath, label, progress, progressEnd, wireLimit);
                    // Each piece is unpacked and put where it belongs right
                    // away, so two pieces are never held unpacked at once.
                    string unpacked = Path.Combine(tempRoot, e.Sha);
                    using (FileStream input = File.OpenRead(blobPath))
                    using (GZipStream zip = new GZipStream(input, CompressionMode.Decompress))
                    using (FileStream output = File.Create(unpacked)) {
                        byte[] buf = new byte[1 << 20]; int n;
                        long unpackedBytes = 0;
                        while ((n = zip.Read(buf, 0, buf.Length)) > 0) {
                            unpackedBytes += n;
                            // The unpacking stops as soon as the output passes the listed size.
                            // Output that is too short is caught by the hash check below.
                            if (unpackedBytes > e.Size) throw new Exception(e.Path + " was damaged while downloading. Please try again.");
                            output.Write(buf, 0, n);
                        }
                    }
                    File.Delete(blobPath);
                    // This hash comes from the signed list, so a piece from the blob index or the
                    // blobs folder is only installed if it matches that list.
                    if (!string.Equals(Hash(unpacked), e.Sha, StringComparison.OrdinalIgnoreCase))
                        throw new Exception(e.Path + " was damaged while downloading. Please try again.");
                    string target = Path.GetFullPath(Path.Combine(rootFull, e.Path));
                    // Only the running updater's own file takes the .new suffix.
                    if (string.Equals(target, selfPath, StringComparison.OrdinalIgnoreCase)) target += ".new";
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // A file still held open elsewhere is retried a few times.
                    for (int attempt = 0; ; attempt++) {
                        try { File.Copy(unpacked, target, true); break; }
                        catch (IOException) { if (attempt >= 20) throw; Thread.Sleep(500); }
                    }
                    File.Delete(unpacked);
                    // Remember that this launcher put the file there.
                    Program.RecordInstalled(dir, e.Path);
                    FileInfo written = new FileInfo(target);
                    // A .new copy isn't recorded, so the next run finds the old updater file
                    // unlisted in the cache and hashes it again.
                    if (!target.EndsWith(".new"))
                        recorded[e.Path] = new Entry { Sha = e.Sha, Size = written.Length, Ticks = written.LastWriteTimeUtc.Ticks, Path = e.Path };
                    done += e.Size;
                }
            } finally {
                // The temp folder is removed even when the update fails. Errors while removing it
                // are ignored.
                try { Directory.Delete(tempRoot, true); } catch { }
            }

            // Anything the cache says should be here that this version's
            // file list doesn't include — an old file that was renamed or
            // taken out — is taken out too, without touching anything the
            // player added themselves that was never in any list.
            foreach (Entry old in cached.Values) {
                bool inNew = false;
                foreach (Entry e in entries) if (string.Equals(e.Path, old.Path, StringComparison.OrdinalIgnoreCase)) { inNew = true; break; }
                if (inNew) continue;
                string target = Path.GetFullPath(Path.Combine(rootFull, old.Path));
                if (!target.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(target); } catch { }
            }

            // What the folder is now can be remembered for next time.
            StringBuilder sb = new StringBuilder();
            // Each row has four tab-separated fields, which ParseList reads back as the form that
            // includes ticks.
            foreach (Entry e in recorded.Values) sb.Append(e.Sha).Append('\t').Append(e.Size).Append('\t').Append(e.Ticks).Append('\t').Append(e.Path).Append('\n');
            // The cache is only rewritten after every download and removal has succeeded. A
            // failure anywhere earlier leaves the previous cache in place.
            File.WriteAllText(cachePath, sb.ToString());
            Say(needed.Count == 0 ? "All files were already up to date." : ("Updated " + needed.Count + " files."), 0.97);
        }

        // One row of a file list: a SHA-256 of the file's uncompressed
        // contents, how big that is, and where it belongs (forward slashes
        // are turned into backslashes). Ticks, when present, is the file's
        // last write time, used by the cache.
        private class Entry { public string Sha; public long Size; public long Ticks; public string Path; }

        private static List<Entry> ParseList(string text) {
            List<Entry> list = new List<Entry>();
            foreach (string raw in text.Split('\n')) {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0 || line[0] == '#') continue;
                string[] f = line.Split('\t');
                if (f.Length < 3) continue;
                // A size or ticks value that isn't a number throws. This applies to the local
                // cache file as well as the server's list.
                Entry e = new Entry { Sha = f[0], Size = long.Parse(f[1]) };
                // Four fields is the cache form, and three fields is the server list form.
                if (f.Length >= 4) { e.Ticks = long.Parse(f[2]); e.Path = f[3]; }
                else e.Path = f[2];
                e.Path = e.Path.Replace('/', '\\');
                list.Add(e);
            }
            return list;
        }

        // The file list comes straight off the server, so only a path that
        // can't reach outside the game's own folder is accepted.
        private static bool IsSafeEntry(Entry e) {
            // A SHA-256 written as hex is exactly 64 characters.
            if (e.Sha == null || !Regex.IsMatch(e.Sha, "^[0-9a-fA-F]{64}\\z")) return false;
            if (e.Size < 0 || string.IsNullOrEmpty(e.Path) || e.Path.Length > 260) return false;
            // The colon rule rejects drive letters and alternate data stream names.
            if (Path.IsPathRooted(e.Path) || e.Path.IndexOf(':') >= 0) return false;
            foreach (char c in e.Path) if (char.IsControl(c)) return false;
            // Empty parts reject leading, trailing or doubled backslashes, and ".." rejects
            // climbing out of the folder.
            foreach (string part in e.Path.Split('\\')) if (part.Length == 0 || part == "." || part == "..") return false;
            return true;
        }

        private static string Hash(string file) {
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        // Downloads one file asynchronously so the progress bar keeps
        // moving. Stops if it ends up bigger than it should.
        private void Download(Uri uri, string target, string label, double from, double to, long maxBytes) {
            if (!Program.IsWebUri(uri)) throw new Exception("The update uses an address that is not a web address.");
            using (WebClient wc = new WebClient()) {
                ManualResetEvent finished = new ManualResetEvent(false);
                Exception error = null;
                bool tooBig = false;
                wc.DownloadProgressChanged += (s, e) => {
                    // The flag makes sure the download is cancelled only once, even though
                    // progress events keep arriving.
                    if (e.BytesReceived > maxBytes && !tooBig) { tooBig = true; wc.CancelAsync(); return; }
                    // When the server sends no length, TotalBytesToReceive isn't positive, so the
                    // bar stays at the start of this file's range.
                    double p = e.TotalBytesToReceive > 0 ? (double)e.BytesReceived / e.TotalBytesToReceive : 0;
                    Say(label + "…", from + (to - from) * p);
                };
                // Cancellation only comes from the size limit, so a cancelled download is reported
                // as too big.
                wc.DownloadFileCompleted += (s, e) => { error = e.Error; if (e.Cancelled) tooBig = true; finished.Set(); };
                wc.DownloadFileAsync(uri, target);
                // This blocks the worker thread, not the window, because Run is started on a
                // separate thread.
                finished.WaitOne();
                if (tooBig) throw new Exception("A download was much bigger than it should be, so the update was stopped.");
                if (error != null) throw error;
            }
        }

        private static string JsonValue(string json, string key) {
            // Only plain string values without escaped quotes are found. A missing key gives "",
            // which the callers treat as absent.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : "";
        }

        private void BeginClose() { BeginInvoke((MethodInvoker)(() => Close())); }

        private void Say(string text, double p) {
            BeginInvoke((MethodInvoker)(() => {
                if (text != null) status.Text = text;
                // The value is clamped to 0..1000. For example, p = 0.355 shows as 355.
                bar.Value = Math.Max(0, Math.Min(bar.Maximum, (int)(p * bar.Maximum)));
            }));
        }

        private void OnShown(object sender, EventArgs e) {
            // As a background thread it doesn't keep the process alive once the window closes.
            Thread t = new Thread(Run); t.IsBackground = true; t.Start();
        }
    }

}
