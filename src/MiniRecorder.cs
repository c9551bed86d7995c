/*
 * Helps the recorder find ffmpeg.exe: one class adds the executable's folder to the user PATH, and
 * the other shows a window that fetches FFmpeg on first use. UserPath appends the folder to the
 * Path value under HKCU\Environment if it is not already there, broadcasts the change, and patches
 * the current process PATH too. DownloadWindow runs Bootstrap.Download on a worker thread when it
 * is shown and reports progress on the UI thread. A close request during the download becomes a
 * cancellation, and the window closes itself once the task ends; on failure it shows manual
 * instructions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class UserPath
{
    /// <summary>
    /// A semicolon is rejected because it separates PATH entries. Entries are compared after
    /// normalization and ignoring case, so "C:\Tools\ffmpeg\" matches "c:\tools\ffmpeg" and current
    /// is returned unchanged. Empty entries are skipped, and no extra separator is added after a
    /// trailing one: "A;" plus "B" gives "A;B".
    /// </summary>
    internal static string AppendDirectory(string current,string directory)
    {
        if(directory.IndexOf(';')>=0) throw new ArgumentException(
            "Папка FFmpeg не должна содержать точку с запятой.");
        string normalized=Normalize(directory);
        foreach(string part in (current??"").Split(';'))
            if(part.Trim().Length>0 &&
               string.Equals(Normalize(part),normalized,StringComparison.OrdinalIgnoreCase))
                return current;
        if(!string.IsNullOrEmpty(current)) return current+(current.EndsWith(";")?"":";")+directory;
        return directory;
    }
    /// <summary>
    /// Expands variables, strips quotes and trailing slashes; if GetFullPath throws on an invalid
    /// path, the trimmed raw text is compared instead.
    /// </summary>
    static string Normalize(string path)
    {
        try
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables
                (path.Trim().Trim('"'))).TrimEnd('\\','/');
        }catch{return path.Trim().Trim('"').TrimEnd('\\','/');}
    }
    [DllImport("user32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
    static extern IntPtr SendMessageTimeout(IntPtr hwnd,uint msg,
        IntPtr wParam,string text,uint flags,uint timeout,out IntPtr result);
    internal static bool UpdateRegistry(RegistryKey key,string directory)
    {
        // Reading without expansion keeps %VAR% references intact when the value is written back.
        string oldValue=key.GetValue("Path","",RegistryValueOptions.DoNotExpandEnvironmentNames)
            as string ?? "";
        string newValue=AppendDirectory(oldValue,directory);
        if(newValue==oldValue) return false;
        object current=key.GetValue("Path");
        // A missing Path is created as ExpandString; otherwise the existing kind is preserved.
        RegistryValueKind kind=current==null?RegistryValueKind.ExpandString
            :key.GetValueKind("Path");
        if(kind!=RegistryValueKind.String && kind!=RegistryValueKind.ExpandString)
            throw new IOException("Неизвестный формат пользовательского PATH.");
        key.SetValue("Path",newValue,kind); key.Flush(); return true;
    }
    internal static void EnsureDirectory(string directory)
    {
        if(!File.Exists(Path.Combine(directory,"ffmpeg.exe")))
            throw new FileNotFoundException("Не найден ffmpeg.exe для добавления в PATH.");
        using(RegistryKey key=Registry.CurrentUser.CreateSubKey("Environment"))
            if(UpdateRegistry(key,directory))
            {
                // Broadcasts WM_SETTINGCHANGE for "Environment" to all top-level windows, aborting
                // on hung ones with a 2000 ms timeout, so running programs can reload the user
                // environment.
                IntPtr ignore; SendMessageTimeout(new IntPtr(0xFFFF),0x001A,
                    IntPtr.Zero,"Environment",0x0002,2000,out ignore);
            }
        // The registry change does not reach this process's own environment block, so the folder
        // is appended here as well.
        string process=Environment.GetEnvironmentVariable("PATH")??"";
        string updated=AppendDirectory(process,directory);
        if(updated!=process) Environment.SetEnvironmentVariable("PATH",updated,
            EnvironmentVariableTarget.Process);
    }
}
internal sealed class DownloadWindow:Form
{
    readonly Label label=new Label();
    readonly ProgressBar bar=new ProgressBar();
    readonly CancellationTokenSource cancel=new CancellationTokenSource();
    /// <summary>
    /// running blocks closing while the task is active; closing marks a user cancel so no failure
    /// dialog appears.
    /// </summary>
    bool running,closing;
    public string Engine;
    public DownloadWindow()
    {
        Text="MiniRecorder"; Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize=new Size(350,118); Font=new Font("Segoe UI",10);
        FormBorderStyle=FormBorderStyle.FixedSingle; MaximizeBox=false;
        StartPosition=FormStartPosition.CenterScreen;
        label.Text="Для первой записи загружаю FFmpeg…";
        label.SetBounds(18,22,316,42); bar.SetBounds(20,78,310,16);
        Controls.AddRange(new Control[]{label,bar});
        Shown+=async delegate
        {
            running=true;
            var progress=new Progress<DownloadProgress>(p=>
            {
                // Progress callbacks are posted to the UI thread and may arrive after the form is
                // disposed.
                if(!IsDisposed){label.Text=p.Text;bar.Value=p.Percent;}
            });
            // Engine stays null if the download is cancelled or fails.
            try{Engine=await Task.Run(()=>Bootstrap.Download(progress,cancel.Token));}
            catch(OperationCanceledException){}catch(Exception)
            {
                if(!closing) ShowFailure();
            }
            finally{running=false;Close();}
        };
        FormClosing+=delegate(object s,FormClosingEventArgs e)
        {
            // The close is deferred: the token is cancelled and the Shown handler's finally block
            // closes the window.
            if(running){e.Cancel=true;closing=true;label.Text="Отмена загрузки…";cancel.Cancel();}
        };
    }
    void ShowFailure()
    {
        using(Form f=new Form())
        {
            f.Text="Требуется FFmpeg";f.Icon=Icon;f.ClientSize=new Size(420,185);
            f.Font=Font;f.FormBorderStyle=FormBorderStyle.FixedDialog;
            f.StartPosition=FormStartPosition.CenterParent;f.MaximizeBox=f.MinimizeBox=false;
            Label msg=new Label{Text="Для записи требуется FFmpeg.\n"+
                "Скачать автоматически не удалось.\n\nСкачайте архив essentials, "+
                "извлеките ffmpeg.exe\nи положите рядом с MiniRecorder.exe.",
                AutoSize=false,Bounds=new Rectangle(18,16,386,112)};
            LinkLabel link=new LinkLabel{Text="Открыть страницу загрузки FFmpeg",
                AutoSize=true,Location=new Point(18,140)};
            link.LinkClicked+=delegate
            {
                // If the shell cannot open the page, the address is shown in a message box
                // instead.
                try{Process.Start(new ProcessStartInfo(Bootstrap.DownloadPage){UseShellExecute=true});}
                catch{MessageBox.Show(Bootstrap.DownloadPage);}
            };
            Button ok=new Button{Text="ОК",Bounds=new Rectangle(320,135,80,32),DialogResult=DialogResult.OK};
            f.Controls.AddRange(new Control[]{msg,link,ok});f.AcceptButton=f.CancelButton=ok;
            f.ShowDialog(this);
        }
    }
}
