/*
 * Runs Installer against a temporary folder and a registry key kept only for tests, under
 * HKEY_CURRENT_USER. Each test gets a new folder path, which is not created in advance. Teardown
 * deletes that folder and the whole Software\DaftarTests tree. Two tests instead call the real
 * Main through Dialogs, and the uninstall test installs into Installer's own Root under the system
 * Uninstall key.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;

public class SetupTests
{
    const string Key = @"Software\DaftarTests\Uninstall";
    const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Each of these must be installed with a non-zero length, and InstallThenRemove also expects
    /// no subfolders.
    /// </summary>
    static readonly string[] Files = { "Daftar.exe", "WebView2Loader.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "Guide.txt", "Tajawal.txt", "WebView2.txt", "WebView2-Notice.txt", "Uninstall.exe" };
    static readonly MethodInfo Main = typeof(Installer).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// Read from a private static field, so these tests check the installer's real target folder.
    /// </summary>
    static readonly string Root = (string)typeof(Installer).GetField("Root", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    string root;

    [SetUp] public void Folder() { root = Path.Combine(Path.GetTempPath(), "daftar-setup-" + Guid.NewGuid().ToString("N")); }
    /// <summary>
    /// Passing false makes the delete do nothing when the tree is missing.
    /// </summary>
    [TearDown] public void Clean() { if (Directory.Exists(root)) Directory.Delete(root, true); Registry.CurrentUser.DeleteSubKeyTree(@"Software\DaftarTests", false); }

    [Test] public void InstallThenRemove()
    {
        Installer.Install(root, "", "", Key);
        foreach (string name in Files) Assert.That(new FileInfo(Path.Combine(root, name)).Length, Is.GreaterThan(0), name);
        Assert.That(Directory.GetDirectories(root), Is.Empty);
        using (var key = Registry.CurrentUser.OpenSubKey(Key))
            Assert.That(key.GetValue("UninstallString"), Is.EqualTo("\"" + Path.Combine(root, "Uninstall.exe") + "\" /uninstall"));
        Installer.Remove(root, "", "", Key);
        Assert.That(Directory.Exists(root), Is.False);
        Assert.That(Registry.CurrentUser.OpenSubKey(Key), Is.Null);
    }

    [Test] public void FailureRollsBackSwappedFiles()
    {
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "Guide.txt"), "old");
        string blocked = Path.Combine(root, "desktop-is-a-file");
        File.WriteAllText(blocked, "");
        // An existing file at the second argument's path makes Install throw IOException partway
        // through.
        Assert.Throws<IOException>(() => Installer.Install(root, blocked, "", Key));
        Assert.That(File.ReadAllText(Path.Combine(root, "Guide.txt")), Is.EqualTo("old"));
        // After the failure, the old Guide.txt is back unchanged, and nothing else is left in the
        // folder.
        Assert.That(Directory.GetFileSystemEntries(root), Is.EquivalentTo(new[] { Path.Combine(root, "Guide.txt"), blocked }));
    }

    [Test] public void RunValueIsRemovedOnlyForThisInstall()
    {
        Directory.CreateDirectory(root);
        // A Run value pointing at another Daftar.exe must survive Remove.
        using (var key = Registry.CurrentUser.CreateSubKey(Run)) key.SetValue("Daftar", "\"/elsewhere/Daftar.exe\"");
        Installer.Remove(root, "", "", Key);
        // Remove deleted the folder, so it is created again before the second case.
        Directory.CreateDirectory(root);
        using (var key = Registry.CurrentUser.CreateSubKey(Run)) Assert.That(key.GetValue("Daftar"), Is.EqualTo("\"/elsewhere/Daftar.exe\""));
        // Only a Run value naming this root's Daftar.exe is removed.
        using (var key = Registry.CurrentUser.CreateSubKey(Run)) key.SetValue("Daftar", "\"" + Path.Combine(root, "Daftar.exe") + "\"");
        Installer.Remove(root, "", "", Key);
        using (var key = Registry.CurrentUser.CreateSubKey(Run)) Assert.That(key.GetValue("Daftar"), Is.Null);
    }

    [Test] public void UninstallCommandRemovesTheInstall()
    {
        Installer.Install(Root, "", "", @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Daftar");
        // Answered Yes, the uninstall run shows a box captioned "دفتر 1.0.1" and then one
        // captioned "دفتر", and Root is gone afterwards.
        Assert.That(Dialogs.Run(Main, DialogResult.Yes, new object[] { new[] { "/uninstall" } }), Is.EqualTo(new[] { "دفتر 1.0.1", "دفتر" }));
        Assert.That(Directory.Exists(Root), Is.False);
    }

    [Test] public void GuardsStopSetup()
    {
        // Answering No to the first box ends setup after that single box. With the mutex held,
        // only a "دفتر" box appears. In neither case is Root created.
        Assert.That(Dialogs.Run(Main, DialogResult.No, new object[] { new string[0] }), Is.EqualTo(new[] { "دفتر 1.0.1" }));
        Dialogs.WhileOpen(() => Assert.That(Dialogs.Run(Main, DialogResult.Yes, new object[] { new string[0] }), Is.EqualTo(new[] { "دفتر" })));
        Assert.That(Directory.Exists(Root), Is.False);
    }
}
