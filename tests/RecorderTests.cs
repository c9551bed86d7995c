/*
 * Drives the recorder window as a user would: Record hands the engine path over as the launcher
 * does, then a 200 ms timer on the UI thread clicks the window's button and reads its status line.
 * Each test first points the videos folder at an empty temp folder, so saved files can be counted
 * there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class RecorderTests
{
    // Runs the recorder as the launcher does and clicks its button: once to start and, about two
    // seconds into the recording, once to stop, or closes the window instead. Returns the status
    // line as it stood when the button was ready again.
    static string Record(string engine, bool closeWhileRecording)
    {
        AppDomain.CurrentDomain.SetData("MiniRecorder.FFmpeg", engine);
        string status = null;
        LauncherTests.OnUiThread(() =>
        {
            int clicks = 0;
            Stopwatch clock = Stopwatch.StartNew();
            using (Timer timer = new Timer { Interval = 200 })
            {
                timer.Tick += delegate
                {
                    Form form = Application.OpenForms.Cast<Form>().Single();
                    Button button = form.Controls.OfType<Button>().Single();
                    // A disabled button means Toggle is still starting or saving, so the tick
                    // waits.
                    if (!button.Enabled) return;
                    if (clicks++ == 0) { clock.Restart(); button.PerformClick(); return; }
                    // The recording runs at least 2.5 seconds, counted from the first click.
                    if (button.Text == "Остановить запись" && clock.ElapsedMilliseconds < 2500) return;
                    status = form.Controls.OfType<Label>().Single().Text;
                    // With the stop click, the next ready tick reads the saved status and closes;
                    // closing while recording instead lets FormClosing save first.
                    if (button.Text == "Остановить запись" && !closeWhileRecording) button.PerformClick();
                    else form.Close();
                };
                timer.Start();
                RecorderProgram.Run(new string[0]);
            }
        });
        return status;
    }

    static string Videos()
    {
        string videos = LauncherTests.TempDir();
        // The save folder comes from the videos special folder, which this variable points here.
        Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", videos);
        return videos;
    }

    [Fact]
    public void RecordsTheScreenIntoVideosTwice()
    {
        string videos = Videos();
        string stub = Path.Combine(LauncherTests.Stubs, "ffmpeg.exe");
        string status = Record(stub, false);
        string file = Directory.GetFiles(videos).Single();
        Assert.StartsWith("Сохранено: " + file + "\nБез звука: ", status);
        Assert.Matches(@"MiniRecorder \d{4}-\d\d-\d\d \d\d-\d\d-\d\d\.mp4$", file);
        ProcessStartInfo probe = new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_name -of csv=p=0 \"" + file + "\"")
        { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(probe)) Assert.Equal("h264", p.StandardOutput.ReadToEnd().Trim());
        // Closing the window while recording saves the second recording before the window goes.
        Record(stub, true);
        Assert.Equal(2, Directory.GetFiles(videos).Length);
    }

    [Fact]
    public void ShowsTheEngineErrorWhenNoEncoderWorks()
    {
        string videos = Videos();
        // The script's tenth argument is the encoder name in each probe, so every probe fails and
        // libx264, tried last, leaves this message.
        string engine = LauncherTests.FakeEngine(LauncherTests.TempDir(), "echo \"Unknown encoder '${10}'\" >&2; exit 1");
        Assert.Equal("Unknown encoder 'libx264'", Record(engine, false));
        Assert.Empty(Directory.GetFiles(videos));
    }
}
