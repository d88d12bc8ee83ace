/*
 * Runs the update screen and its DeltaUpdate against an in-memory HTTP site on a free loopback
 * port. Site records each request path and can hold replies back, and Publish lays out a file
 * list, gzipped blobs named by content hash and a blob index. Delta calls the private DeltaUpdate
 * by reflection on a worker thread, while Screen runs the whole form on its own UI thread and
 * reads back the first message box it opens. The facts check responsiveness, option checks,
 * waiting for the game, the signature gate, and what an update downloads, writes, keeps and
 * deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CritHappensLauncher.Tests {
    // The update screen as the program runs it, and its DeltaUpdate, against
    // a small update site on 127.0.0.1.
    public class UpdateTests {
        // Serves paths from memory, laid out as the update server's, and
        // lists every request; Open can hold the answers back.
        private sealed class Site : IDisposable {
            public readonly Dictionary<string, byte[]> Paths = new Dictionary<string, byte[]>();
            public readonly List<string> Requests = new List<string>();
            /// <summary>
            /// Starts signalled, so replies go out at once until a test calls Reset.
            /// </summary>
            public readonly ManualResetEvent Open = new ManualResetEvent(true);
            public readonly string Root;
            private readonly HttpListener listener = new HttpListener();

            public Site() {
                // Binding to port 0 lets the system pick a free port, which is then released and
                // handed to the HttpListener.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                listener.Prefixes.Add(Root);
                listener.Start();
                // GetContext throws once Dispose closes the listener, which ends this background
                // loop quietly.
                new Thread(() => { try { while (true) Answer(listener.GetContext()); } catch (Exception) { } }) { IsBackground = true }.Start();
            }

            private void Answer(HttpListenerContext context) {
                // Drops the leading slash, so a request for /files/crit.txt is looked up as
                // files/crit.txt.
                string path = context.Request.Url.AbsolutePath.Substring(1);
                lock (Requests) Requests.Add(path);
                // The request is recorded before the wait, so a test can see it arrive while the
                // reply is still held.
                Open.WaitOne();
                byte[] body;
                if (Paths.TryGetValue(path, out body)) context.Response.OutputStream.Write(body, 0, body.Length);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }

            // Publishes path, contents, ... as files/crit.txt, a blob for
            // each file in the folder given, and blob-index.txt; returns the list.
            public string Publish(string blobs, params string[] files) {
                StringBuilder list = new StringBuilder(), index = new StringBuilder();
                for (int i = 0; i < files.Length; i += 2) {
                    string sha = Sha(files[i + 1]);
                    // Each list line is hash, length and path separated by tabs; for ("a.pak",
                    // "pak a") that is the hash of "pak a", then 5, then a.pak.
                    list.Append(sha).Append('\t').Append(files[i + 1].Length).Append('\t').Append(files[i]).Append('\n');
                    // Each index line maps the hash to this site's address for that blob, under
                    // the folder given.
                    index.Append(sha).Append('\t').Append(Root).Append(blobs).Append('/').Append(sha).Append(".gz\n");
                    Paths[blobs + "/" + sha + ".gz"] = Gzip(files[i + 1]);
                }
                // The list and index are replaced on each call, while blobs from earlier calls
                // stay served.
                Paths["files/crit.txt"] = Encoding.UTF8.GetBytes(list.ToString());
                Paths["blob-index.txt"] = Encoding.UTF8.GetBytes(index.ToString());
                return list.ToString();
            }

            public void Dispose() { listener.Close(); }
        }

        private static string Sha(string text) { return Program.Sha256Hex(Encoding.UTF8.GetBytes(text)); }

        private static byte[] Gzip(string text) {
            using (MemoryStream ms = new MemoryStream()) {
                // The GZipStream is disposed before ToArray so that its trailer is in the buffer.
                using (GZipStream zip = new GZipStream(ms, CompressionMode.Compress)) zip.Write(Encoding.UTF8.GetBytes(text), 0, text.Length);
                return ms.ToArray();
            }
        }

        internal static string NewFolder() {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        // Where Updater.cs puts a list entry.
        private static string InDir(string dir, string path) { return Path.Combine(dir, path.Replace('/', '\\')); }

        // Runs DeltaUpdate off the thread that made the form, as Run does.
        private static void Delta(Site site, string list, string dir, string blobIndexUrl = "") {
            using (UpdateForm form = new UpdateForm(new Dictionary<string, string>())) {
                // Reading Handle creates the form's window on the test thread before the worker
                // uses the form from another thread.
                IntPtr handle = form.Handle;
                Exception error = null;
                Thread worker = new Thread(() => {
                    try {
                        typeof(UpdateForm).GetMethod("DeltaUpdate", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(form, new object[] { new Uri(site.Root + "manifest.json"), list, blobIndexUrl, "1.0", dir });
                    } catch (TargetInvocationException e) { error = e.InnerException; }
                });
                worker.Start();
                worker.Join();
                // Rethrows the inner exception so callers see DeltaUpdate's own message rather
                // than the reflection wrapper.
                if (error != null) throw error;
            }
        }

        private static string Refused(Site site, string list) {
            return Assert.ThrowsAny<Exception>(() => Delta(site, list, NewFolder())).Message;
        }

        // Runs the update screen as Main does, with --update and the options
        // given, and returns the message it closes with.
        private static string Screen(Action<UpdateForm> onTick, params string[] options) {
            // An empty update entry matches what Main makes of a bare --update.
            Dictionary<string, string> args = new Dictionary<string, string> { { "update", "" } };
            // Later pairs overwrite earlier ones, so a test can replace an option given first.
            for (int i = 0; i < options.Length; i += 2) args[options[i]] = options[i + 1];
            string message = null;
            Thread ui = new Thread(() => {
                UpdateForm form = new UpdateForm(args);
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
                // Every 50 ms the hook runs, then the text of the first other open form is taken
                // once and that form closed, which lets the update screen finish.
                timer.Tick += (s, e) => {
                    if (onTick != null) onTick(form);
                    foreach (Form open in Application.OpenForms) {
                        if (open == form || message != null) continue;
                        // Mono's message box keeps its text here.
                        message = (string)open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(open);
                        open.Close();
                        break;
                    }
                };
                timer.Start();
                Application.Run(form);
            });
            ui.Start();
            // Fails if the screen has not closed within 60 seconds.
            Assert.True(ui.Join(60000), "The update screen did not close.");
            return message;
        }

        // Job 1: the window shows its progress while the work waits on the server.
        [Fact]
        public void TheWindowKeepsMovingWhileItWorks() {
            using (Site site = new Site()) {
                // Holds every reply, so the form stays on its first step.
                site.Open.Reset();
                string seen = null;
                Screen(form => {
                    // The first tick that sees a request reads the title and first control's text
                    // while the reply is held, which needs the UI thread to be free, then lets the
                    // server answer.
                    if (seen == null && site.Requests.Count > 0) { seen = form.Text + ": " + form.Controls[0].Text; site.Open.Set(); }
                }, "manifest", site.Root + "manifest.json", "dir", NewFolder());
                Assert.Equal("Updating Crit Happens: Checking for the new version…", seen);
            }
        }

        // Job 2.
        [Theory]
        [InlineData("manifest", "", "No update address was given.")]
        [InlineData("manifest", "ftp://example.invalid/m.json", "The update address is not a valid web address.")]
        [InlineData("version", "1.0/../2", "The requested version is not valid.")]
        [InlineData("exe", "..\\CritHappens.exe", "The game program name is not valid.")]
        public void BadOptionsAreRefused(string name, string value, string reason) {
            // A valid manifest is given first, so in the other rows the named option is the only
            // fault; the manifest rows overwrite it.
            Assert.Equal("The update failed: " + reason, Screen(null, "manifest", "https://example.invalid/m.json", name, value));
        }

        // Job 3: the manifest is asked for only once the game has closed.
        [Fact]
        public void ItWaitsForTheGameToClose() {
            using (Site site = new Site())
            using (Process game = Process.Start("sleep", "2")) {
                bool? closedFirst = null;
                // On the first tick after any request, records whether that process had already
                // exited.
                Screen(form => { if (closedFirst == null && site.Requests.Count > 0) closedFirst = game.HasExited; },
                    "manifest", site.Root + "manifest.json", "dir", NewFolder(), "pid", game.Id.ToString());
                Assert.True(closedFirst);
            }
        }

        // Job 5: nothing gets past the manifest without the release key's signature.
        [Fact]
        public void OnlyASignedUpdateGetsPastTheCheck() {
            using (Site site = new Site()) {
                // A valid file list is served at other.txt so the second manifest can point at it.
                site.Paths["other.txt"] = Encoding.UTF8.GetBytes(site.Publish("blobs", "a.pak", "pak a"));
                string[] options = { "manifest", site.Root + "manifest.json", "dir", NewFolder() };
                site.Paths["manifest.json"] = Encoding.UTF8.GetBytes("{\"version\": \"1.0\", \"files\": \"crit.txt\"}");
                // With no signature field the update is refused.
                Assert.Equal("The update failed: This server's update is not signed by the Crit Happens team, so it was not installed.", Screen(null, options));
                // Carries a signature the release key did not make, with files_url pointing at
                // other.txt.
                site.Paths["manifest.json"] = Encoding.UTF8.GetBytes("{\"version\": \"1.0\", \"files\": \"crit.txt\", \"files_url\": \"" + site.Root + "other.txt\", \"signature\": \"c2lnbmVk\"}");
                Assert.Contains("(or was changed on the way)", Screen(null, options));
                // The list is still fetched before the signature over it fails.
                Assert.Contains("other.txt", site.Requests);
                // This manifest has no version field.
                site.Paths["manifest.json"] = Encoding.UTF8.GetBytes("{\"files\": \"crit.txt\", \"signature\": \"c2lnbmVk\"}");
                Assert.Contains("incomplete", Screen(null, options));
                // One byte over 64 KiB of zeros.
                site.Paths["manifest.json"] = new byte[65537];
                Assert.Contains("too much update information", Screen(null, options));
            }
        }

        // Job 6: a first run installs, a second one changes only what changed.
        [Fact]
        public void UpdateBringsTheFolderUpToDate() {
            using (Site site = new Site()) {
                string dir = NewFolder();
                Delta(site, site.Publish("blobs", "CritHappens.exe", "game", "data/a.pak", "pak a", "data/b.pak", "pak b"), dir);
                Assert.Equal("pak a", File.ReadAllText(InDir(dir, "data/a.pak")));
                Assert.Equal("pak b", File.ReadAllText(InDir(dir, "data/b.pak")));
                Assert.Equal("game", File.ReadAllText(InDir(dir, "CritHappens.exe")));
                // Both record files list the three installed files.
                Assert.Equal(3, File.ReadAllLines(Path.Combine(dir, ".crit-files")).Length);
                Assert.Equal(3, File.ReadAllLines(Path.Combine(dir, ".crit-installed")).Length);
                File.WriteAllText(Path.Combine(dir, "notes.txt"), "the player's");
                // Clears the log so that only the second run's downloads are checked.
                site.Requests.Clear();
                Delta(site, site.Publish("blobs", "CritHappens.exe", "game", "data/a.pak", "pak A2"), dir);
                // Only the changed file's blob is downloaded; the unchanged exe is not fetched
                // again.
                Assert.Equal(new[] { "blobs/" + Sha("pak A2") + ".gz" }, site.Requests);
                Assert.Equal("pak A2", File.ReadAllText(InDir(dir, "data/a.pak")));
                Assert.Equal("game", File.ReadAllText(InDir(dir, "CritHappens.exe")));
                // b.pak left the new list after the first run installed it, so it is removed,
                // while notes.txt, never installed, stays.
                Assert.False(File.Exists(InDir(dir, "data/b.pak")));
                Assert.True(File.Exists(Path.Combine(dir, "notes.txt")));
            }
        }

        [Fact]
        public void BadListsAndDownloadsAreRefused() {
            using (Site site = new Site()) {
                string list = site.Publish("blobs", "a.pak", "pak a");
                // The blob at a.pak's hash now holds other content, so what arrives no longer
                // matches the hash.
                site.Paths["blobs/" + Sha("pak a") + ".gz"] = Gzip("pak b");
                Assert.Contains("was damaged", Refused(site, list));
                // 2 MiB of zeros for a file listed at 5 bytes.
                site.Paths["blobs/" + Sha("pak a") + ".gz"] = new byte[2 << 20];
                Assert.Contains("much bigger than it should be", Refused(site, list));
                // A path that climbs out of the folder is refused and reported with its slash
                // turned into a backslash.
                Assert.Contains("bad entry: ..\\outside.pak", Refused(site, Sha("x") + "\t1\t../outside.pak\n"));
                // A list whose only line is a comment has no entries.
                Assert.Contains("is empty", Refused(site, "# nothing here\n"));
            }
        }

        [Fact]
        public void TheBlobIndexSaysWhereEachFileIs() {
            using (Site site = new Site()) {
                string dir = NewFolder();
                // Blobs sit under pieces rather than blobs, so they can be found only through the
                // index.
                Delta(site, site.Publish("pieces", "a.pak", "pak a"), dir, site.Root + "blob-index.txt");
                // The index is fetched first, then the blob at the address it gives.
                Assert.Equal(new[] { "blob-index.txt", "pieces/" + Sha("pak a") + ".gz" }, site.Requests);
                Assert.Equal("pak a", File.ReadAllText(InDir(dir, "a.pak")));
            }
        }

        // A file already right is kept; then the cache is trusted: a file
        // of the same size and date isn't read again.
        [Fact]
        public void FilesAlreadyThereAreKept() {
            using (Site site = new Site()) {
                string dir = NewFolder(), list = site.Publish("blobs", "a.pak", "pak a");
                DateTime date = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The right content is already in place before the first run.
                File.WriteAllText(InDir(dir, "a.pak"), "pak a");
                File.SetLastWriteTimeUtc(InDir(dir, "a.pak"), date);
                Delta(site, list, dir);
                // Same length and timestamp as before, different content.
                File.WriteAllText(InDir(dir, "a.pak"), "pak z");
                File.SetLastWriteTimeUtc(InDir(dir, "a.pak"), date);
                Delta(site, list, dir);
                // The log was never cleared, so this covers both runs: neither downloaded
                // anything.
                Assert.Empty(site.Requests);
                Assert.Equal("pak z", File.ReadAllText(InDir(dir, "a.pak")));
            }
        }
    }
}
