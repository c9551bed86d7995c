using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;

public static class RecorderProgram
{
    public static void Run(string[] args)
    {
        // The launcher hands on the engine it found or downloaded through this AppDomain data.
        using(RecorderWindow window=new RecorderWindow((string)AppDomain.CurrentDomain.GetData("MiniRecorder.FFmpeg")))
            Application.Run(window);
    }
}
internal sealed class RecorderWindow:Form
{
    readonly string engine;
    readonly Button button=new Button();
    readonly Label status=new Label();
    bool recording,busy,closing;
    Process ffmpeg; string lastError,video,sound,noSound;
    WasapiLoopbackCapture capture; WaveFileWriter wav;
    public RecorderWindow(string engine)
    {
        this.engine=engine;
        Text="MiniRecorder"; Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize=new Size(380,150); Font=new Font("Segoe UI",10);
        FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false;
        StartPosition=FormStartPosition.CenterScreen;
        button.Text="Начать запись"; button.SetBounds(18,18,200,34);
        status.Text="Готово к записи."; status.SetBounds(18,64,344,72);
        Controls.AddRange(new Control[]{button,status});
        button.Click+=delegate{Toggle();};
        FormClosing+=delegate(object s,FormClosingEventArgs e)
        {
            // Closing while recording is deferred until the file is saved; Toggle closes again
            // once it is done.
            if(recording||busy){e.Cancel=true;closing=true;if(!busy)Toggle();}
        };
    }
    async void Toggle()
    {
        busy=true; button.Enabled=false;
        try
        {
            if(!recording)
            {
                status.Text="Подготовка записи…"; await Task.Run(()=>Begin());
                recording=true; button.Text="Остановить запись";
                status.Text=noSound==null?"Идёт запись.":"Идёт запись без звука: "+noSound;
            }
            else
            {
                status.Text="Сохранение записи…"; recording=false; button.Text="Начать запись";
                string saved=await Task.Run(()=>Finish());
                status.Text="Сохранено: "+saved+(noSound==null?"":"\nБез звука: "+noSound);
            }
        }
        catch(Exception ex){status.Text=ex.Message;}
        finally{busy=false;button.Enabled=true;if(closing)Close();}
    }
    Process Start(string arguments)
    {
        Process p=new Process{StartInfo=new ProcessStartInfo(engine,"-hide_banner -y "+arguments)
        {UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true}};
        // Both pipes are drained so FFmpeg never blocks on a full one; the last line on stderr is
        // kept as the error to show.
        lastError=null; p.OutputDataReceived+=delegate{};
        p.ErrorDataReceived+=(s,e)=>{if(!string.IsNullOrWhiteSpace(e.Data)) lastError=e.Data.Trim();};
        p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine(); return p;
    }
    bool Succeeds(string arguments)
    {
        using(Process p=Start(arguments)){p.WaitForExit();return p.ExitCode==0;}
    }
    void Begin()
    {
        // A build may list a hardware encoder that this machine lacks, so each is tried on one
        // test frame, in the launcher's order.
        string encoder=new[]{"h264_nvenc","h264_amf","h264_qsv","libx264"}.FirstOrDefault(e=>
            Succeeds("-f lavfi -i color=size=256x256 -frames:v 1 -c:v "+e+" -pix_fmt yuv420p -f null -"));
        if(encoder==null) throw new IOException(lastError);
        string temp=Path.Combine(Path.GetTempPath(),"MiniRecorder-"+Guid.NewGuid().ToString("N"));
        video=temp+".mp4"; sound=temp+".wav"; noSound=null;
        ffmpeg=Start("-f gdigrab -framerate 30 -i desktop -c:v "+encoder+" -pix_fmt yuv420p \""+video+"\"");
        try
        {
            capture=new WasapiLoopbackCapture(); wav=new WaveFileWriter(sound,capture.WaveFormat);
            capture.DataAvailable+=(s,e)=>wav.Write(e.Buffer,0,e.BytesRecorded);
            capture.StartRecording();
        }
        catch(Exception ex)
        {
            // Without WASAPI, as on Linux, the video is recorded all the same; the status line
            // says why it has no sound.
            capture?.Dispose(); wav?.Dispose(); capture=null; wav=null; noSound=ex.Message;
        }
    }
    string Finish()
    {
        try
        {
            // "q" asks FFmpeg to finish the file; it may have ended already on an error.
            try{ffmpeg.StandardInput.Write('q');ffmpeg.StandardInput.Close();}catch(IOException){}
            ffmpeg.WaitForExit();
            // Disposing the capture joins its thread, so nothing is written to the closed WAV.
            capture?.Dispose(); wav?.Dispose();
            if(ffmpeg.ExitCode!=0) throw new IOException(lastError);
            string folder=Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            string target=Path.Combine(folder,"MiniRecorder "+DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss")+".mp4");
            Directory.CreateDirectory(folder);
            if(capture==null) File.Move(video,target);
            else if(!Succeeds("-i \""+video+"\" -i \""+sound+"\" -c:v copy -c:a aac \""+target+"\""))
                throw new IOException(lastError);
            return target;
        }
        finally{ffmpeg.Dispose();File.Delete(video);File.Delete(sound);}
    }
}
