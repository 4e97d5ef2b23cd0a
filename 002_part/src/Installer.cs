/*
 * Installs or removes a per-user copy of the program, with Main choosing the mode from the command
 * line or from the running executable's file name. Install extracts embedded resources into a
 * staging folder inside the install root and swaps them into place one at a time, keeping each
 * replaced copy so it can be restored on failure. It then writes shortcuts and a current-user
 * uninstall registry key. Remove deletes the listed files, shortcuts and registry entries, and
 * moves its own running copy to the temp folder. A session-local named mutex stops Main from doing
 * either while that name is already held.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal class Installer
{
    const string Registration = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Daftar";
    const string Shortcut = "Daftar.lnk";
    static readonly string Root = Path.Combine(Folder(Environment.SpecialFolder.LocalApplicationData), "Programs", "Daftar");
    static readonly string Desktop = Folder(Environment.SpecialFolder.DesktopDirectory);
    static readonly string Menu = Folder(Environment.SpecialFolder.Programs);
    /// <summary>
    /// Files[0] must stay the main executable, because shortcuts and the uninstall icon point at
    /// it; each name is also the manifest resource name that Extract reads.
    /// </summary>
    static readonly string[] Files = { "Daftar.exe", "WebView2Loader.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "Guide.txt", "Tajawal.txt", "WebView2.txt", "WebView2-Notice.txt" };
    static string Folder(Environment.SpecialFolder folder) { return Environment.GetFolderPath(folder); }
    static void Extract(string name, string target)
    {
        // The resource name must match the file name exactly, and File.Create overwrites any
        // existing target before the copy.
        using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (FileStream output = File.Create(target)) source.CopyTo(output);
    }
    static void Link(string path, string exe)
    {
        // The Windows Script Host shell object writes the .lnk file, and dynamic binds these COM
        // calls at run time without an interop assembly.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic link = shell.CreateShortcut(path);
        link.TargetPath = exe;
        link.WorkingDirectory = Path.GetDirectoryName(exe);
        // The suffix ",0" selects the first icon resource inside the executable.
        link.IconLocation = exe + ",0";
        link.Description = "دفتر 1.0.1 | مكتب المذاكرة";
        link.Save();
        // Releasing both COM objects here frees them at once instead of waiting for finalization.
        Marshal.FinalReleaseComObject(link);
        Marshal.FinalReleaseComObject(shell);
    }
    internal static void Install(string root, string desktop, string menu, string registry)
    {
        Directory.CreateDirectory(root);
        // Staging sits inside root so that moves and replacements stay on one volume, which
        // File.Replace requires.
        string staging = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        string exe = Path.Combine(root, Files[0]);
        string uninstall = Path.Combine(root, "Uninstall.exe");
        // The copy of this setup executable is installed alongside the program files as
        // Uninstall.exe.
        List<string> names = new List<string>(Files); names.Add("Uninstall.exe");
        List<string> done = new List<string>();
        try
        {
            // Every file is extracted before any installed file is touched, so a failed extraction
            // leaves root as it was.
            foreach (string name in Files) Extract(name, Path.Combine(staging, name));
            File.Copy(Application.ExecutablePath, Path.Combine(staging, "Uninstall.exe"));
            foreach (string name in names)
            {
                string target = Path.Combine(root, name), source = Path.Combine(staging, name);
                // File.Replace leaves the old file at name.prev in staging for the catch block to
                // restore; files that are new get no .prev.
                if (File.Exists(target)) File.Replace(source, target, source + ".prev"); else File.Move(source, target);
                // Only finished swaps are recorded, so rollback touches nothing else.
                done.Add(name);
            }
            foreach (string folder in new[] { desktop, menu })
            {
                if (string.IsNullOrEmpty(folder)) continue;
                Directory.CreateDirectory(folder);
                Link(Path.Combine(folder, Shortcut), exe);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registry))
            {
                key.SetValue("DisplayName", "Daftar 1.0.1 | دفتر");
                key.SetValue("DisplayVersion", "1.0.1");
                key.SetValue("DisplayIcon", exe);
                key.SetValue("InstallLocation", root);
                // The "/uninstall" argument makes Main choose Remove.
                key.SetValue("UninstallString", "\"" + uninstall + "\" /uninstall");
            }
        }
        catch
        {
            // Example: if Guide.txt already existed and Tajawal.txt did not, a failure while
            // creating shortcuts restores the old Guide.txt and deletes the new Tajawal.txt; the
            // exception is then rethrown to Main.
            foreach (string name in done)
            {
                string previous = Path.Combine(staging, name + ".prev"), target = Path.Combine(root, name);
                if (File.Exists(previous)) File.Replace(previous, target, null); else File.Delete(target);
            }
            throw;
        }
        finally
        {
            // This cleanup runs on success and on failure; File.Delete ignores missing files, and
            // Directory.Delete succeeds only once staging is empty.
            foreach (string name in names)
            {
                File.Delete(Path.Combine(staging, name));
                File.Delete(Path.Combine(staging, name + ".prev"));
            }
            Directory.Delete(staging);
        }
    }
    internal static void Remove(string root, string desktop, string menu, string registry)
    {
        foreach (string name in Files) File.Delete(Path.Combine(root, name));
        foreach (string folder in new[] { desktop, menu })
            if (!string.IsNullOrEmpty(folder)) File.Delete(Path.Combine(folder, Shortcut));
        // The Run value is removed only when its path, with quotes trimmed, equals this install's
        // executable, so a value pointing at any other location stays.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            if (key != null && Convert.ToString(key.GetValue("Daftar")).Trim('"') == Path.Combine(root, "Daftar.exe"))
                key.DeleteValue("Daftar", false);
        Registry.CurrentUser.DeleteSubKey(registry, false);
        string uninstall = Path.Combine(root, "Uninstall.exe");
        if (File.Exists(uninstall))
        {
            // A running executable cannot be deleted but can be moved, so the uninstaller moves
            // itself to temp under a unique name.
            if (string.Equals(Application.ExecutablePath, uninstall, StringComparison.OrdinalIgnoreCase))
                File.Move(uninstall, Path.Combine(Path.GetTempPath(), "Daftar-uninstalled-" + Guid.NewGuid().ToString("N") + ".exe"));
            else File.Delete(uninstall);
        }
        // Root is kept if anything else still remains in it.
        if (Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root);
    }
    [STAThread] static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        bool uninstall = (args.Length == 1 && args[0] == "/uninstall") || Path.GetFileName(Application.ExecutablePath).Equals("Uninstall.exe", StringComparison.OrdinalIgnoreCase);
        bool firstSetup;
        // firstSetup is false when the name already exists in this session, and then neither mode
        // runs.
        using (Mutex mutex = new Mutex(true, @"Local\DaftarDesktop", out firstSetup))
        {
            if (!firstSetup)
            {
                MessageBox.Show("اخرج من دفتر من الأيقونة جنب الساعة الأول.", "دفتر");
                return;
            }
            try
            {
                if (!Environment.Is64BitOperatingSystem)
                {
                    MessageBox.Show("النسخة دي محتاجة ويندوز 64 بت.");
                    return;
                }
                string question = uninstall
                    ? "إزالة البرنامج والاختصارات؟ بياناتك هتفضل محفوظة على الجهاز."
                    : "تثبيت دفتر 1.0.1 لحسابك مع اختصار على سطح المكتب وفي ابدأ؟\n\n" + Root;
                if (MessageBox.Show(question, "دفتر 1.0.1", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                if (uninstall) Remove(Root, Desktop, Menu, Registration); else Install(Root, Desktop, Menu, Registration);
                MessageBox.Show(uninstall ? "تمت إزالة البرنامج." : "التثبيت اكتمل. افتح Daftar من سطح المكتب أو قائمة ابدأ.", "دفتر");
            }
            catch (Exception error) { MessageBox.Show(error.Message, "تعذّر إكمال العملية", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
