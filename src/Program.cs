/*
 * Starts the app by finding an FFmpeg executable that can encode H.264, downloading and verifying
 * one into a per-user cache if none is found, and then loading a core assembly embedded as a
 * resource and running it. Main drives the flow: FindEngine probes candidate locations with
 * UsableEngine, and if none pass, a download window runs, which can call Download; Download uses
 * Fetch and InstallArchive. The chosen path is stored in AppDomain data before the core runs.
 * ResolveEmbedded serves the three NAudio libraries from embedded resources, so it is registered
 * before any code that needs them is loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class Bootstrap
{
    private static readonly string[] Sources =
    {
        "https://github.com/GyanD/codexffmpeg/releases/download/9.0.2/ffmpeg-9.0.2-essentials_build.zip",
        "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip"
    };
    internal const string DownloadPage = "https://www.gyan.dev/ffmpeg/builds/";
    /// <summary>
    /// The cache root can be redirected through an environment variable; otherwise it sits under
    /// the user's local application data folder, and a versioned subfolder is always appended.
    /// </summary>
    private static readonly string Cache = Path.Combine(
        Environment.GetEnvironmentVariable("MINIRECORDER_TEST_CACHE") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiniRecorder"),
        "ffmpeg-9.0.2");
    /// <summary>
    /// Lowercase hex SHA-256 of the expected archive, matching the format Hash produces; every
    /// source must deliver this exact file.
    /// </summary>
    private const string ZipHash = "60f467265b1e312373dbcd92200c2618a74850f98d3d078e94296bb3fa2047ba";
    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [STAThread]
    private static void Main(string[] args)
    {
        // Wrapped in try because the user32 entry point may not exist on the running Windows
        // version; the app then keeps the default DPI handling.
        try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
        try
        {
            string engine = FindEngine();
            if (engine == null)
            {
                using (DownloadWindow wizard = new DownloadWindow())
                {
                    Application.Run(wizard);
                    engine = wizard.Engine;
                    if (engine == null) return;
                }
            }
            // The PATH step runs only for the cached copy, since a sibling or PATH hit is already
            // reachable. A failure there is reported only as a warning, and startup continues.
            if (string.Equals(Path.GetFullPath(engine),
                Path.Combine(Cache, "ffmpeg.exe"), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    UserPath.EnsureDirectory(Cache);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("FFmpeg готов к работе, но добавить его в пользовательский PATH не удалось.\n" +
                        "Запись будет работать.\n\n" + ex.Message, "MiniRecorder",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            AppDomain.CurrentDomain.SetData("MiniRecorder.FFmpeg", engine);
            // With exactly two arguments starting with --prepare-only, the resolved path is
            // written to the named file and the core assembly is never loaded.
            if (args.Length == 2 && args[0] == "--prepare-only") { File.WriteAllText(args[1], engine); return; }
            using (Stream coreStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MiniRecorder.Core.dll"))
            using (MemoryStream core = new MemoryStream())
            {
                coreStream.CopyTo(core);
                Assembly asm = Assembly.Load(core.ToArray());
                // GetType with throwOnError true makes a missing type fail loudly. Run is invoked
                // statically with the original arguments, and anything it throws arrives wrapped
                // in TargetInvocationException.
                asm.GetType("RecorderProgram", true).GetMethod("Run").Invoke(null, new object[] { args });
            }
        }
        catch (Exception ex)
        {
            // Unwraps reflection's wrapper so the message box shows the core's own error, not the
            // generic invocation message.
            if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
            MessageBox.Show(ex.Message, "MiniRecorder",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.ExitCode = 1;
        }
    }

    private static Assembly ResolveEmbedded(object sender, ResolveEventArgs args)
    {
        string name = new AssemblyName(args.Name).Name;
        // Returning null for any other name lets normal assembly probing continue and fail as
        // usual.
        if (name != "NAudio.Core" && name != "NAudio.Wasapi" && name != "NAudio.WinMM") return null;
        // Each byte-loaded library asks again; handing back the loaded copy keeps their types one.
        Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        if (loaded != null) return loaded;
        using (Stream dllStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".dll"))
        using (MemoryStream dll = new MemoryStream())
        { dllStream.CopyTo(dll); return Assembly.Load(dll.ToArray()); }
    }

    /// <summary>
    /// Accepts a path only if the binary runs, exits with code 0 within five seconds, and lists at
    /// least one of the four named H.264 encoders. Any exception while starting it counts as
    /// unusable.
    /// </summary>
    private static bool UsableEngine(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using (Process p = new Process { StartInfo = new ProcessStartInfo(path, "-hide_banner -encoders")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true } })
            {
                p.Start();
                Task<string> encoders = p.StandardOutput.ReadToEndAsync();
                // Stderr is drained even though it is ignored, so a full pipe cannot block the
                // child process before it exits.
                p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(5000)) { p.Kill(); return false; }
                string output = encoders.GetAwaiter().GetResult();
                return p.ExitCode == 0 && new[] { "h264_nvenc", "h264_amf", "h264_qsv", "libx264" }.Any(output.Contains);
            }
        }
        catch { return false; }
    }

    private static string FindEngine()
    {
        string sibling = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        if (UsableEngine(sibling)) return sibling;
        // Searches the process PATH first and then the user Path read separately. If the user
        // value is null, the join only adds an empty entry.
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        try
        {
            path = path + ";" + Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User);
        }
        catch { }
        foreach (string dir in path.Split(Path.PathSeparator))
            try { string candidate = Path.Combine(dir.Trim().Trim('"'), "ffmpeg.exe"); if (Path.IsPathRooted(candidate) && UsableEngine(candidate)) return candidate; } catch { }
        string cached = Path.Combine(Cache, "ffmpeg.exe"); return UsableEngine(cached) ? cached : null;
    }

    private static string Hash(string path)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    internal static async Task<string> Download(IProgress<DownloadProgress> progress, CancellationToken token)
    {
        Directory.CreateDirectory(Cache);
        // Each call gets its own scratch folder named by a fresh GUID, and the finally block
        // removes it whether install succeeds, fails or is cancelled.
        string scratch = Path.Combine(Cache, "download-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            string archive = Path.Combine(scratch, "ffmpeg.zip");
            Exception last = null;
            // Sources are tried in order, and the first archive whose hash matches ends the loop.
            // Each attempt overwrites the same archive file, and only the last failure is
            // rethrown.
            foreach (string url in Sources)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    await Fetch(url, archive, progress, token).ConfigureAwait(false);
                    progress.Report(new DownloadProgress("Проверка загрузки…", 100));
                    if (Hash(archive) != ZipHash) throw new IOException("Контрольная сумма FFmpeg не совпала.");
                    last = null;
                    break;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested) { last = new IOException("Сервер не ответил вовремя."); }
                catch (Exception ex) { last = ex; }
            }
            if (last != null) throw last;
            progress.Report(new DownloadProgress("Распаковка FFmpeg…", 100));
            return InstallArchive(archive, scratch, token);
        }
        finally { try { Directory.Delete(scratch, true); } catch { } }
    }
    private static string InstallArchive(string archive, string scratch, CancellationToken token)
    {
        // The hash is checked again here, right before the archive is opened.
        if (Hash(archive) != ZipHash) throw new IOException("Контрольная сумма FFmpeg не совпала.");
        using (ZipArchive zip = ZipFile.OpenRead(archive))
        {
            // Takes the first entry ending in /bin/ffmpeg.exe at any folder depth. Licence files
            // get an FFmpeg- prefix and overwrite each other, so the last matching entry wins.
            ZipArchiveEntry exe = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith("/bin/ffmpeg.exe", StringComparison.OrdinalIgnoreCase));
            if (exe == null) throw new IOException("В архиве нет ffmpeg.exe.");
            exe.ExtractToFile(Path.Combine(scratch, "ffmpeg.exe"));
            foreach (ZipArchiveEntry e in zip.Entries.Where(e => e.Name == "LICENSE" || e.Name == "README.txt"))
                e.ExtractToFile(Path.Combine(scratch, "FFmpeg-" + e.Name), true);
        }
        token.ThrowIfCancellationRequested();
        string staged = Path.Combine(scratch, "ffmpeg.exe");
        // The extracted binary is tested in scratch before it can replace anything in the cache.
        if (!UsableEngine(staged)) throw new IOException("Загруженный FFmpeg не поддерживает кодирование H.264.");
        string target = Path.Combine(Cache, "ffmpeg.exe");
        try { File.Move(staged, target); }
        catch (IOException) { if (!UsableEngine(target)) File.Copy(staged, target, true); }
        foreach (string license in Directory.GetFiles(scratch, "FFmpeg-*"))
            File.Copy(license, Path.Combine(Cache, Path.GetFileName(license)), true);
        return target;
    }
    private static async Task Fetch(string url, string path, IProgress<DownloadProgress> progress, CancellationToken token)
    {
        // Adds TLS 1.2 to the process-wide protocol flags without removing the ones already
        // enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        using (CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(token))
        using (HttpClient client = new HttpClient())
        {
            client.Timeout = TimeSpan.FromMinutes(20);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("MiniRecorder/3.0");
            // The linked source works as an idle watchdog: it is re-armed before every read, so
            // only 30 seconds without data cancels, while the client timeout caps the whole
            // transfer at 20 minutes.
            request.CancelAfter(TimeSpan.FromSeconds(30));
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, request.Token).ConfigureAwait(false))
            using (CancellationTokenRegistration watchdog = request.Token.Register(response.Dispose))
            {
                response.EnsureSuccessStatusCode();
                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                {
                    byte[] buffer = new byte[65536]; long total = 0; long known = response.Content.Headers.ContentLength ?? 0;
                    var clock = Stopwatch.StartNew();
                    while (true)
                    {
                        request.CancelAfter(TimeSpan.FromSeconds(30));
                        int read = await source.ReadAsync(buffer, 0, buffer.Length, request.Token).ConfigureAwait(false);
                        if (read == 0) break;
                        // The write observes only the caller's token, so the idle limit applies
                        // only to network reads.
                        await file.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                        total += read;
                        // Progress is sent at most about every 150 ms. For example, 52,428,800
                        // bytes of a declared 104,857,600 shows 50.0 MB and 50. Without
                        // Content-Length the percent stays 0, and Math.Min caps it at 100 if the
                        // body runs past the declared size.
                        if (clock.ElapsedMilliseconds > 150) { progress.Report(new DownloadProgress(string.Format("Загрузка FFmpeg: {0:0.0} МБ", total / 1048576.0), known > 0 ? (int)Math.Min(100, total * 100 / known) : 0)); clock.Restart(); }
                    }
                }
            }
        }
    }
}

/// <summary>
/// Immutable pair of status text and a 0–100 percent, passed through IProgress from the download
/// code.
/// </summary>
internal sealed class DownloadProgress
{
    public readonly string Text; public readonly int Percent;
    public DownloadProgress(string text, int percent) { Text = text; Percent = percent; }
}
