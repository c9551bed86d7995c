/*
 * Tests the launcher: picking an FFmpeg engine from PATH in a child process, refusing a downloaded
 * archive whose hash differs, cancelling a download by closing its window, caching embedded
 * libraries, and adding a folder to the user Path in text and in the registry. The static
 * constructor sets the cache variable and starts the single UI thread before any test runs. Serve
 * rewrites Bootstrap's private Sources array in place, so the download tests depend on running one
 * at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share one X display, the process environment and Bootstrap's static cache path.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests
{
    /// <summary>
    /// Four levels up from the build output; this folder holds the stub ffmpeg.exe that the
    /// prepare-only test expects to be chosen.
    /// </summary>
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    static readonly string Cache = Path.Combine(TempDir(), "ffmpeg-9.0.2");
    // Mono's WinForms posts every await continuation to the first thread that ran a window, so
    // all windows in the tests run on this one thread.
    static readonly BlockingCollection<Action> Ui = new BlockingCollection<Action>();

    static LauncherTests()
    {
        // The variable names the parent of Cache, so Bootstrap's downloads land in a fresh temp
        // folder rather than a real cache.
        Environment.SetEnvironmentVariable("MINIRECORDER_TEST_CACHE", Path.GetDirectoryName(Cache));
        // The thread runs queued actions one by one for the life of the process; being a
        // background thread, it doesn't keep the test host alive.
        new Thread(() => { foreach (Action action in Ui.GetConsumingEnumerable()) action(); }) { IsBackground = true }.Start();
    }

    internal static void OnUiThread(Action test)
    {
        // The task is created unstarted and run synchronously on the UI thread; GetResult blocks
        // the test thread until it ends and rethrows any failed assertion there.
        Task run = new Task(test);
        Ui.Add(run.RunSynchronously);
        run.GetAwaiter().GetResult();
    }

    internal static string TempDir()
    {
        // The GUID in "N" form (32 hex digits, no dashes) keeps each folder unique across tests
        // and runs.
        string dir = Path.Combine(Path.GetTempPath(), "MiniRecorderTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Writes an ffmpeg.exe shell script with the given body into the folder.
    internal static string FakeEngine(string dir, string body)
    {
        string path = Path.Combine(dir, "ffmpeg.exe");
        // The shebang and chmod make the script runnable under the ffmpeg.exe name, so it can
        // stand in for a real engine.
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        return path;
    }

    [Fact]
    public void PrepareOnlyWritesTheFirstEngineOnPathThatEncodesH264()
    {
        string fake = TempDir(), output = Path.Combine(fake, "engine.txt");
        // This engine lists only an mpeg4 encoder, so it must be skipped in favour of the stub
        // that comes later on PATH.
        FakeEngine(fake, "echo ' V..... mpeg4  MPEG-4 part 2'");
        ProcessStartInfo start = new ProcessStartInfo("mono",
            "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MiniRecorder.exe") + "\" --prepare-only \"" + output + "\"") { UseShellExecute = false };
        // The fake folder goes first so it is found first; passing means the launcher kept
        // searching past it.
        start.EnvironmentVariables["PATH"] = fake + ":" + Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        using (Process p = Process.Start(start))
        {
            // The 60 s limit turns a hung launcher into a failure instead of a stuck run.
            Assert.True(p.WaitForExit(60000));
            Assert.Equal(0, p.ExitCode);
        }
        Assert.Equal(Path.Combine(Stubs, "ffmpeg.exe"), File.ReadAllText(output));
    }

    /// <summary>
    /// Keeps every progress text in arrival order, so a test can check that one was shown.
    /// </summary>
    sealed class Reports : ConcurrentQueue<string>, IProgress<DownloadProgress>
    {
        public void Report(DownloadProgress value) { Enqueue(value.Text); }
    }

    // Serves the body to every request on a local port and points both download sources there;
    // with no body the server stalls after reading the request.
    static ConcurrentQueue<string> Serve(byte[] body)
    {
        ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
        // Port 0 lets the OS choose a free port, which is read back to build the URL.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
                using (TcpClient client = await listener.AcceptTcpClientAsync())
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream);
                    requests.Enqueue(reader.ReadLine());
                    // Headers are skipped up to the blank line that ends the request before the
                    // server answers.
                    while (reader.ReadLine() != "") { }
                    // With no body the connection is held for 30 s without a reply, then dropped
                    // by the using block.
                    if (body == null) { await Task.Delay(30000); continue; }
                    // Content-Length and Connection: close tell the client exactly where the body
                    // ends.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
        });
        string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
        // The array is changed element by element, not replaced, so Bootstrap reads the new URLs
        // through its own reference.
        string[] sources = (string[])typeof(Bootstrap).GetField("Sources", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        sources[0] = url + "first.zip";
        sources[1] = url + "second.zip";
        return requests;
    }

    [Fact]
    public async Task DownloadRefusesAnArchiveWithAnotherHash()
    {
        // Any body other than the pinned archive fails the hash; both sources must be tried in
        // order before the error is thrown.
        ConcurrentQueue<string> requests = Serve(Encoding.ASCII.GetBytes("not the pinned archive"));
        Reports progress = new Reports();
        IOException error = await Assert.ThrowsAsync<IOException>(() => Bootstrap.Download(progress, CancellationToken.None));
        Assert.Equal("Контрольная сумма FFmpeg не совпала.", error.Message);
        Assert.Equal(new[] { "GET /first.zip HTTP/1.1", "GET /second.zip HTTP/1.1" }, requests);
        Assert.Contains("Проверка загрузки…", progress);
        // A failed check must leave no download-* working folder in the cache.
        Assert.Empty(Directory.GetDirectories(Cache, "download-*"));
    }

    [Fact]
    public void ClosingTheWindowCancelsAStalledDownloadQuietly()
    {
        Serve(null);
        OnUiThread(() =>
        {
            bool failure = false;
            using (DownloadWindow window = new DownloadWindow())
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 })
            {
                // After one second, any other open form such as an error dialog counts as a
                // failure and is closed; then the window is closed while the download is still
                // stalled.
                timer.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != window).ToList()) { failure = true; dialog.Close(); }
                    window.Close();
                };
                timer.Start();
                // Runs the message loop, and with it the timer, until the window closes.
                Application.Run(window);
                Assert.Null(window.Engine);
                Assert.False(failure);
            }
        });
    }

    [Fact]
    public void ResolvingAnEmbeddedLibraryAgainGivesTheSameCopy()
    {
        MethodInfo resolve = typeof(Bootstrap).GetMethod("ResolveEmbedded", BindingFlags.NonPublic | BindingFlags.Static);
        // A null sender and an assembly name are enough to invoke the handler; Assert.Same needs
        // both calls to return one object.
        Func<object> load = () => resolve.Invoke(null, new object[] { null, new ResolveEventArgs("NAudio.Wasapi, Version=2.2.1.0") });
        Assert.Same(load(), load());
    }

    [Fact]
    public void AppendDirectoryAddsTheFolderOnce()
    {
        Assert.Equal("A;B;C", UserPath.AppendDirectory("A;B", "C"));
        // A trailing separator adds no empty entry, so "A;" gives "A;C" rather than "A;;C".
        Assert.Equal("A;C", UserPath.AppendDirectory("A;", "C"));
        Assert.Equal("C", UserPath.AppendDirectory(null, "C"));
        // Case, quotes and a trailing slash don't make a folder new.
        string current = "A;;\"/Tools/FFmpeg/\"";
        // Assert.Same checks that the same string comes back when the folder is already present.
        Assert.Same(current, UserPath.AppendDirectory(current, "/tools/ffmpeg"));
        // A folder containing ';' is refused, since it would read as two entries.
        Assert.Throws<ArgumentException>(() => UserPath.AppendDirectory("A", "/a;b"));
    }

    [Fact]
    public void UpdateRegistryKeepsTheValueAsItWas()
    {
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MiniRecorderTests\" + Guid.NewGuid().ToString("N")))
        {
            // A Path value that didn't exist is created as ExpandString.
            Assert.True(UserPath.UpdateRegistry(key, "/opt/a"));
            Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind("Path"));
            key.SetValue("Path", "/opt/b", RegistryValueKind.String);
            Assert.True(UserPath.UpdateRegistry(key, "/opt/a"));
            Assert.Equal(RegistryValueKind.String, key.GetValueKind("Path"));
            Assert.Equal("/opt/b;/opt/a", key.GetValue("Path"));
            key.SetValue("Path", "%HOME%/bin", RegistryValueKind.ExpandString);
            Assert.True(UserPath.UpdateRegistry(key, "/opt/a"));
            // The raw read shows that %HOME% was kept unexpanded.
            Assert.Equal("%HOME%/bin;/opt/a", key.GetValue("Path", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
            // False means nothing was written: "/opt/a/" matches the "/opt/a" already present.
            Assert.False(UserPath.UpdateRegistry(key, "/opt/a/"));
            key.SetValue("Path", 1, RegistryValueKind.DWord);
            // A Path value that isn't a string is refused with IOException.
            Assert.Throws<IOException>(() => UserPath.UpdateRegistry(key, "/opt/a"));
        }
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\MiniRecorderTests");
    }
}
