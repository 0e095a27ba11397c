/*
 * End-to-end tests that copy the built auto.exe and its DLLs into a fresh temp folder, point its
 * config at a local HttpListener on a free port, and run it under Mono beside a native autoshow
 * stub compiled from stubs/autoshow.c. Pids reads autoshow.log as one pid per line, and the tests
 * count those lines to tell whether autoshow was started again. Serve answers /update.zip with an
 * in-memory zip and every other path with version JSON, while xdotool finds and clicks the dialog
 * buttons. Dispose kills every process started or logged and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace auto.Tests
{
    // Runs auto.exe under Mono in a temp folder, as a user does. auto closes every autoshow on the machine,
    // so all tests stay in this one class, which xunit runs one test at a time.
    public class UpdaterTests : IDisposable
    {
        // A vesion= line in another section comes first: it must be neither read nor rewritten.
        static readonly string[] Conf = { "[other]", "vesion=9.0", "[douyin]", "name=demo", "vesion=1.0" };
        /// <summary>
        /// A new Guid per instance gives each test its own folder, since xunit builds a new
        /// instance for every test.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "auto-test-" + Guid.NewGuid().ToString("N"));
        readonly string app;
        readonly List<Process> started = new List<Process>();
        readonly string port = FreePort();
        HttpListener server;
        /// <summary>
        /// Incremented by the listener thread with Interlocked and read by the test thread after
        /// auto exits.
        /// </summary>
        int zipRequests;

        public UpdaterTests()
        {
            app = Path.Combine(root, "app");
            Directory.CreateDirectory(app);
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string f in Directory.GetFiles(bin, "*.dll").Concat(new[] { Path.Combine(bin, "auto.exe") }))
                File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
            string config = File.ReadAllText(Path.Combine(bin, "auto.exe.config"));
            // The built config must contain this exact URL, or auto never reaches the local
            // server.
            File.WriteAllText(Path.Combine(app, "auto.exe.config"),
                config.Replace("https://updates.example/v.txt", $"http://127.0.0.1:{port}/v.txt"));
            File.WriteAllLines(Path.Combine(app, "conf.ini"), Conf);
        }

        [Fact]
        public void WithoutAutoshowItSaysSoAndStaysOpen()
        {
            Process auto = RunAuto();
            Window("未找到 autoshow.exe");
            // Still running after two seconds means the message window kept auto open.
            Assert.False(auto.WaitForExit(2000));
            Assert.Empty(Pids());
        }

        [Fact]
        public void UpToDateRestartsAutoshow()
        {
            Process old = StartAutoshow();
            Serve(1.0, 0);
            // Serve runs before auto so the listener is already up when auto asks for the version.
            Assert.True(RunAuto().WaitForExit(30000));
            AssertRestarted(old);
            Assert.Equal(Conf, File.ReadAllLines(Path.Combine(app, "conf.ini")));
            Assert.Equal(0, zipRequests);
        }

        [Fact]
        public void SkipRestartsAutoshow()
        {
            Process old = StartAutoshow();
            Serve(2.5, 0);
            Process auto = RunAuto();
            Click("跳过");
            Assert.True(auto.WaitForExit(30000));
            AssertRestarted(old);
            Assert.Equal(Conf, File.ReadAllLines(Path.Combine(app, "conf.ini")));
            Assert.Equal(0, zipRequests);
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)] // the first try gets HTTP 500, the second succeeds
        public void UpdateUnpacksZipWritesVersionAndRestarts(int failures)
        {
            Process old = StartAutoshow();
            Serve(2.5, failures);
            Process auto = RunAuto();
            Click("更新");
            Assert.True(auto.WaitForExit(60000));
            AssertRestarted(old);
            // With one failure, the first Increment returns 1, which is at most 1, so it gets 500;
            // the second returns 2 and succeeds, giving two requests.
            Assert.Equal(failures + 1, zipRequests);
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "sub", "file.txt")));
            // The zip holds a ../outside.txt entry, which would land in root if extraction
            // followed its path.
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            Assert.Empty(Directory.GetFiles(app, "*.zip"));
            // Only the vesion line under [douyin] changes; the one under [other] keeps 9.0.
            Assert.Equal(new[] { "[other]", "vesion=9.0", "[douyin]", "name=demo", "vesion=2.5" },
                File.ReadAllLines(Path.Combine(app, "conf.ini")));
        }

        [Fact]
        public void ServerErrorStillStartsAutoshow()
        {
            // Without Serve nothing listens on the port, so auto's version request fails.
            StartAutoshow();
            Assert.True(RunAuto().WaitForExit(30000));
            Assert.Equal(2, Pids().Count);
        }

        void AssertRestarted(Process old)
        {
            Assert.True(old.WaitForExit(5000));
            List<int> pids = Pids();
            Assert.Equal(2, pids.Count);
            // The second logged pid is the new start, and its /proc entry shows it is still alive.
            Assert.True(Directory.Exists("/proc/" + pids[1]));
        }

        List<int> Pids()
        {
            string log = Path.Combine(app, "autoshow.log");
            // No log means autoshow never started; a non-numeric line makes int.Parse throw.
            return File.Exists(log) ? File.ReadAllLines(log).Select(int.Parse).ToList() : new List<int>();
        }

        Process StartAutoshow()
        {
            string source = Path.Combine(RepoRoot(), "stubs", "autoshow.c");
            // Compiled into root as well, because Serve packs root/autoshow.exe into the update
            // zip, so Serve needs this to run first.
            Assert.Equal("", Run("cc", $"-o {Path.Combine(root, "autoshow.exe")} {source}"));
            File.Copy(Path.Combine(root, "autoshow.exe"), Path.Combine(app, "autoshow.exe"));
            Process p = Start(Path.Combine(app, "autoshow.exe"), "");
            Until(() => Pids().Count == 1, "autoshow to start");
            return p;
        }

        Process RunAuto() => Start("mono", "auto.exe");

        Process Start(string file, string args)
        {
            // The working directory is app, so the relative auto.exe in RunAuto resolves there.
            Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = app });
            started.Add(p);
            return p;
        }

        void Serve(double version, int failures)
        {
            var zip = new MemoryStream();
            // Disposing the ZipOutputStream finishes the archive, and IsStreamOwner false keeps
            // the MemoryStream open for ToArray.
            using (var z = new ZipOutputStream(zip) { IsStreamOwner = false })
            {
                foreach (var entry in new[] { ("autoshow.exe", File.ReadAllBytes(Path.Combine(root, "autoshow.exe"))),
                    ("sub/file.txt", Encoding.UTF8.GetBytes("new")), ("../outside.txt", Encoding.UTF8.GetBytes("out")) })
                {
                    z.PutNextEntry(new ZipEntry(entry.Item1));
                    z.Write(entry.Item2, 0, entry.Item2.Length);
                }
            }
            string v = $"{{\"v\": {version}, \"url\": \"http://127.0.0.1:{port}/update.zip\", \"remark\": \"新功能\"}}";
            server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            new Thread(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext c;
                    // GetContext throws once Dispose closes the listener, which ends the thread.
                    try { c = server.GetContext(); } catch { return; }
                    byte[] body = Encoding.UTF8.GetBytes(v);
                    if (c.Request.Url.AbsolutePath == "/update.zip")
                    {
                        body = zip.ToArray();
                        // The 500 response still carries the full zip body.
                        if (Interlocked.Increment(ref zipRequests) <= failures) c.Response.StatusCode = 500;
                    }
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        void Click(string name)
        {
            // Clicks 10 pixels in from the top-left of the window whose title equals the button
            // text.
            Run("xdotool", $"mousemove --window {Window(name)} 10 10 click 1");
        }

        string Window(string name)
        {
            string found = null;
            // search --name . lists every window with a non-empty name, and each one's trimmed
            // name must equal name exactly; found is set inside the lambda so the id is kept.
            Until(() => (found = Run("xdotool", "search --name .").Split('\n')
                .FirstOrDefault(id => id != "" && Run("xdotool", "getwindowname " + id).Trim() == name)) != null, name);
            return found;
        }

        static void Until(Func<bool> done, string what)
        {
            // Polls every 200 ms and fails the test once 30 seconds have passed.
            for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(200))
                Assert.True(clock.Elapsed.TotalSeconds < 30, "timed out waiting for " + what);
        }

        static string Run(string file, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read before WaitForExit so a full pipe cannot block the child.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "autoshow.c"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static string FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and released.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port.ToString();
        }

        public void Dispose()
        {
            // Kill is wrapped because a process may already have exited.
            foreach (Process p in started) try { p.Kill(); } catch { }
            // Also kills autoshow instances that auto itself started, which are not in started.
            foreach (int pid in Pids()) try { Process.GetProcessById(pid).Kill(); } catch { }
            server?.Close();
            Directory.Delete(root, true);
        }
    }
}
