/*
 * Uninstalls a per-user desktop application in two stages. With no arguments it shows a
 * confirmation window. On confirmation, the window copies this executable to the temp folder,
 * starts that copy with --remove, the install folder, a data flag and its own process id, and then
 * closes. The copy waits for the window's process to exit, then deletes shortcuts, Start-menu
 * folders and the uninstall registry key, optionally the data folder, and finally the install
 * folder. Both stages first require the folder to match the fixed per-user install path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorriLia {
/// <summary>
/// Fixed per-user locations that both stages rely on. Both roots sit under the local application
/// data folder, so no machine-wide folders are touched.
/// </summary>
internal static class ProductPaths {
    /// <summary>
    /// A path under HKEY_CURRENT_USER, since Remove deletes it from Registry.CurrentUser.
    /// </summary>
    public const string RegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GalsavioDesignStudio";
    public static string InstallRoot() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsavioDesign Studio", "Desktop Suite");
    }
    public static string DataRoot() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalsavioDesign Studio", "Certificate Studio");
    }
    /// <summary>
    /// Returns true only when the value resolves to the install root. Any exception maps to false,
    /// including a null value from Path.GetDirectoryName or invalid path characters.
    /// </summary>
    public static bool IsExactInstallRoot(string value) {
        try {
            // Trimming the trailing separator makes a path ending in a backslash equal to one
            // without it. The comparison ignores case, matching how Windows treats paths.
            string full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar);
            string expected = Path.GetFullPath(InstallRoot()).TrimEnd(Path.DirectorySeparatorChar);
            return String.Equals(full, expected, StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }
}

/// <summary>
/// Confirmation window. It performs no deletion itself; it only hands the work to a temp copy of
/// this executable.
/// </summary>
internal sealed class UninstallForm : Form {
    private static readonly Color Purple = Color.FromArgb(53, 52, 111); private static readonly Color Dark = Color.FromArgb(28, 27, 70);
    private static readonly Color Pink = Color.FromArgb(242, 154, 178); private static readonly Color Paper = Color.FromArgb(248, 245, 247);
    /// <summary>
    /// Its Checked state becomes the "1" or "0" argument that decides whether the data root is
    /// deleted.
    /// </summary>
    private readonly CheckBox removeData = new CheckBox();
    public UninstallForm() {
        Text = "Galsavio Connect — Деинсталација"; Width = 680; Height = 470; MinimumSize = new Size(680,470); MaximumSize = new Size(680,470);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox=false; BackColor=Paper; ForeColor=Color.FromArgb(23,22,41); Font=new Font("Segoe UI",9F);
        // Falls back to the generic application icon when no icon can be extracted from the
        // executable.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        Label brand=new Label{Text="GALSAVIO CONNECT",Left=30,Top=24,Width=610,Height=24,ForeColor=Purple,Font=new Font("Segoe UI",10,FontStyle.Bold)};
        Label title=new Label{Text="Деинсталација",Left=30,Top=52,Width=610,Height=42,ForeColor=Dark,Font=new Font("Segoe UI",22,FontStyle.Bold)};
        Label removedText=new Label{Text="Ќе бидат отстранети Windows апликацијата, USB алатките и кратенките. Android конекторот се отстранува посебно од Settings → Apps на телефонот.",Left=30,Top=115,Width=610,Height=66};
        Label keptText=new Label{Text="Стандардно, лиценцата и зачуваните поставувања остануваат на компјутерот за полесна повторна инсталација.",Left=30,Top=195,Width=610,Height=52,BackColor=Color.FromArgb(255,253,252),Padding=new Padding(12)};
        removeData.Text="Избриши ја и лиценцата и зачуваните поставувања"; removeData.SetBounds(32,270,590,32); removeData.ForeColor=Dark;
        var remove=MakeButton("Деинсталирај",350,Pink,Dark); var cancel=MakeButton("Откажи",480,Dark,Color.White);
        remove.Click += StartRemoval; cancel.Click += (s,e)=>Close(); Controls.AddRange(new Control[]{brand,title,removedText,keptText,removeData,remove,cancel});
    }
    /// <summary>
    /// All buttons share the same top and size, so only the left offset differs between them.
    /// </summary>
    private static Button MakeButton(string text,int left,Color background,Color foreground) {
        var b=new Button{Text=text,Left=left,Top=340,Width=125,Height=38,BackColor=background,ForeColor=foreground,FlatStyle=FlatStyle.Flat,Font=new Font("Segoe UI",9,FontStyle.Bold)};
        b.FlatAppearance.BorderColor=Purple; b.UseVisualStyleBackColor=false; return b;
    }
    /// <summary>
    /// Performs its checks in order: install location, then running processes, then user
    /// confirmation. Each failed check shows a message and returns without starting anything.
    /// </summary>
    private void StartRemoval(object sender,EventArgs e) {
        var root=Path.GetDirectoryName(Application.ExecutablePath);
        if(!ProductPaths.IsExactInstallRoot(root)) { MessageBox.Show(this,"Деинсталаторот не е стартуван од очекуваната инсталациска папка.","Безбедносна проверка",MessageBoxButtons.OK,MessageBoxIcon.Error); return; }
        // Both the current and the older process names block removal while any instance is still
        // running.
        var running=Process.GetProcessesByName("GalsavioConnect"); var legacy=Process.GetProcessesByName("GalsavioDesign_Studio");
        if(running.Length>0||legacy.Length>0){ MessageBox.Show(this,"Прво затворете го Galsavio Connect, па обидете се повторно.","Апликацијата е отворена",MessageBoxButtons.OK,MessageBoxIcon.Information); return; }
        var prompt=removeData.Checked ? "Апликацијата, лиценцата и зачуваните поставувања ќе бидат избришани. Да продолжам?" : "Апликацијата ќе биде отстранета, а лиценцата и поставувањата ќе останат зачувани. Да продолжам?";
        if(MessageBox.Show(this,prompt,"Потврдете деинсталација",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
        try {
            // A random file name in the temp folder, so the running copy is never inside the
            // folder that will be deleted.
            var cleanupCopy=Path.Combine(Path.GetTempPath(),"TelvaNo_"+Guid.NewGuid().ToString("N")+".exe");
            File.Copy(Application.ExecutablePath,cleanupCopy,true);
            // Produces, for example: --remove "C:\…\Desktop Suite" 1 4242. Main accepts this only
            // when it splits into exactly four arguments.
            var startInfo=new ProcessStartInfo { FileName=cleanupCopy, Arguments="--remove \""+root+"\" "+(removeData.Checked?"1":"0")+" "+Process.GetCurrentProcess().Id, UseShellExecute=true };
            // Closing lets this process exit, which ends the copy's wait on its parent id.
            Process.Start(startInfo); Close();
        } catch(Exception ex) { MessageBox.Show(this,"Деинсталацијата не може да започне.\r\n\r\n"+ex.Message,"Грешка",MessageBoxButtons.OK,MessageBoxIcon.Error); }
    }
}

internal static class Program {
    [STAThread]
    static int Main(string[] args) {
        // Dispatches on exact argument counts. Anything that matches no switch falls through to
        // the interactive window.
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // Returns 0 when this executable runs from the exact install root, 2 otherwise.
        if(args.Length==1 && args[0]=="--self-test") return ProductPaths.IsExactInstallRoot(Path.GetDirectoryName(Application.ExecutablePath))?0:2;
        // Renders the window off-screen at -30000,-30000 and saves it to the given path. It
        // returns 0 on success and 3 on any failure.
        if(args.Length==2 && args[0]=="--snapshot") {
            try { using(var f=new UninstallForm()){ f.ShowInTaskbar=false; f.StartPosition=FormStartPosition.Manual; f.Location=new Point(-30000,-30000); f.Show(); Application.DoEvents(); using(var bitmap=new Bitmap(f.Width,f.Height)){ f.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height)); FormSnapshot.DrawChildren(f,bitmap); bitmap.Save(args[1]); } f.Close(); } return 0; } catch { return 3; }
        }
        // If the id does not parse, TryParse leaves parentId at 0. The wait inside Remove is
        // wrapped in a catch-all.
        if(args.Length==4 && args[0]=="--remove") { int parentId; Int32.TryParse(args[3],out parentId); return Remove(args[1],args[2]=="1",parentId); }
        Application.Run(new UninstallForm()); return 0;
    }
    /// <summary>
    /// Missing files and delete errors are both ignored, so one locked shortcut does not stop the
    /// rest of the removal.
    /// </summary>
    private static void DeleteFileIfPresent(string path) { try { if(File.Exists(path)) File.Delete(path); } catch {} }
    /// <summary>
    /// Returns 6 if root is not the install root, 7 if any step throws, and 0 on success.
    /// </summary>
    private static int Remove(string root,bool removeData,int parentId) {
        // Repeats the location check here, because this entry point can be reached directly from
        // the command line.
        if(!ProductPaths.IsExactInstallRoot(root)) return 6;
        try {
            // Waits up to 15000 ms for the window's process. A process that has already exited is
            // ignored.
            try { var parent=Process.GetProcessById(parentId); parent.WaitForExit(15000); } catch {}
            // A short extra pause after the wait, before any files are deleted.
            System.Threading.Thread.Sleep(400);
            DeleteFileIfPresent(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Galsavio Connect.lnk"));
            DeleteFileIfPresent(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"GalsavioDesign Studio.lnk"));
            var startMenu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Galsavio Connect");
            if(Directory.Exists(startMenu)) Directory.Delete(startMenu,true);
            var legacyMenu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"GalsavioDesign Studio");
            if(Directory.Exists(legacyMenu)) Directory.Delete(legacyMenu,true);
            // The false argument suppresses the error when the key is absent.
            try { Registry.CurrentUser.DeleteSubKeyTree(ProductPaths.RegistryKey,false); } catch {}
            // The data root is deleted only when the user ticked the checkbox and the folder
            // exists.
            if(removeData) { var data=ProductPaths.DataRoot(); if(String.Equals(Path.GetFullPath(data),Path.GetFullPath(ProductPaths.DataRoot()),StringComparison.OrdinalIgnoreCase) && Directory.Exists(data)) Directory.Delete(data,true); }
            // Deleted last, after shortcuts and registry entries. A failure here still reports an
            // error and returns 7.
            if(Directory.Exists(root)) Directory.Delete(root,true);
            MessageBox.Show(removeData?"Galsavio Connect, лиценцата и поставувањата се отстранети.":"Galsavio Connect е отстранет. Лиценцата и поставувањата се зачувани.","Деинсталацијата е завршена",MessageBoxButtons.OK,MessageBoxIcon.Information); return 0;
        } catch(Exception ex) { MessageBox.Show("Деинсталацијата не заврши целосно.\r\n\r\n"+ex.Message,"Грешка",MessageBoxButtons.OK,MessageBoxIcon.Error); return 7; }
    }
}
}
