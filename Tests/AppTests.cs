/*
 * Tests DesktopApp through its private fields, reached by reflection. Each AppTests case builds
 * the window over a fresh temporary data folder, waits until its pulse timer runs, and then takes
 * the CoreWebView2 from the web field and wraps the window in a Bridge. Events on the core are
 * raised by calling their backing delegates directly, and what the page would receive is read from
 * the scripts recorded in core.Log. StartTests run the real Main through Dialogs, on a thread of
 * its own, while a timer answers each message box and closes the main window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NUnit.Framework;

[assembly: Apartment(ApartmentState.STA)]

/// <summary>
/// Runs a program's Main on its own thread, as a new process would, while a timer gives answer to
/// every message box and closes the main window; returns the message boxes' captions.
/// </summary>
static class Dialogs
{
    /// <summary>
    /// Runs Main on a new thread and blocks the caller at Join until Main returns. Captions are
    /// added on that thread and are read only after Join, so they arrive in the order the boxes
    /// were seen.
    /// </summary>
    public static List<string> Run(MethodInfo main, DialogResult answer, params object[] args)
    {
        var captions = new List<string>();
        var thread = new Thread(() => {
            // The timer is built on the new thread, so its ticks are handled by the message loop
            // that Main runs there. It is disposed once Main returns.
            using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
            {
                timer.Tick += (s, e) => {
                    // Copies OpenForms first, because closing a form changes that collection while
                    // the loop walks it. Message boxes are found by runtime type name. Setting
                    // DialogResult ends a modal box with the chosen answer.
                    foreach (Form form in new ArrayList(Application.OpenForms))
                        if (form.GetType().Name == "MessageBoxForm") { captions.Add(form.Text); form.DialogResult = answer; }
                        else if (form is DesktopApp) form.Close();
                };
                timer.Start();
                // args are Main's parameters. For Main(string[]), the string array must itself be
                // wrapped in an object array, as SetupTests does with new object[] { new[] {
                // "/uninstall" } }.
                main.Invoke(null, args);
            }
        });
        // Must be set before Start, because a thread's apartment cannot be changed once it runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return captions;
    }

    /// <summary>Holds the programs' mutex while action runs, as an open copy of Daftar does.</summary>
    public static void WhileOpen(Action action)
    {
        // Asks for ownership when the mutex is created. While action runs, the named mutex is
        // held, and the start and setup tests expect Main to show only one box captioned "دفتر".
        // If action throws, ReleaseMutex is skipped and Dispose closes the handle.
        using (var mutex = new Mutex(true, @"Local\DaftarDesktop")) { action(); mutex.ReleaseMutex(); }
    }
}

public class AppTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    string data;
    DesktopApp app;
    Bridge bridge;
    CoreWebView2 core;

    /// <summary>
    /// Looks the field up on the runtime type, so private fields declared in a base class are not
    /// found. A wrong name gives a NullReferenceException.
    /// </summary>
    static T Get<T>(object target, string name) { return (T)target.GetType().GetField(name, Any).GetValue(target); }
    /// <summary>
    /// A field-like event keeps its delegate in a private field with the event's name. Invoking
    /// that delegate runs every handler the app attached. If no handler is attached the field is
    /// null, and the call throws.
    /// </summary>
    void Raise(string name, EventArgs args) { ((Delegate)typeof(CoreWebView2).GetField(name, Any).GetValue(core)).DynamicInvoke(core, args); }
    /// <summary>
    /// Calls the protected OnTick directly, so the pulse handler runs now, whatever the interval or
    /// Enabled state.
    /// </summary>
    void Tick() { typeof(System.Windows.Forms.Timer).GetMethod("OnTick", Any).Invoke(Get<System.Windows.Forms.Timer>(app, "pulse"), new object[] { EventArgs.Empty }); }
    /// <summary>
    /// Throws if nothing has been logged yet.
    /// </summary>
    string LastScript { get { return core.Log[core.Log.Count - 1]; } }
    /// <summary>
    /// Twenty rounds of DoEvents, about 10 ms apart, let queued messages such as balloon tips and
    /// posted calls be handled before asserting.
    /// </summary>
    static void Pump() { for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(10); } }

    [SetUp] public void Open()
    {
        // A GUID in "N" format gives 32 hex digits without hyphens, so no two tests share a
        // folder.
        data = Path.Combine(Path.GetTempPath(), "daftar-" + Guid.NewGuid().ToString("N"));
        app = new DesktopApp(data);
        app.Show();
        // Ends as soon as pulse is enabled, or after 200 rounds. The core is read only after this
        // wait.
        for (int i = 0; i < 200 && !Get<System.Windows.Forms.Timer>(app, "pulse").Enabled; i++) { Application.DoEvents(); Thread.Sleep(10); }
        core = Get<WebView2>(app, "web").CoreWebView2;
        bridge = new Bridge(app);
    }
    [TearDown] public void Close()
    {
        // The window is already disposed after TrayExitQuitsEvenWithKeepInTray. Store is disposed
        // in every case, including after NotebookSurvivesReopening has disposed it once already,
        // and this must happen before the folder can be deleted.
        if (!app.IsDisposed) { Get<NotifyIcon>(app, "tray").Visible = false; app.Dispose(); }
        app.Store.Dispose();
        Directory.Delete(data, true);
    }

    CoreWebView2WebResourceResponse Request(string uri)
    {
        // The app's handler answers by setting Response. A null result means the request was left
        // unanswered.
        var args = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
        Raise("WebResourceRequested", args);
        return args.Response;
    }

    [Test] public void ServesThePageWithItsPolicy()
    {
        Assert.That(Directory.Exists(Path.Combine(data, "Profile")));
        var page = Request("https://daftar.local/");
        Assert.That(page.StatusCode, Is.EqualTo(200));
        StringAssert.Contains("Content-Security-Policy: default-src 'none'", page.Headers);
        StringAssert.Contains("function nativeCommand", new StreamReader(page.Content).ReadToEnd());
    }

    [Test] public void RequestAndNavigationRules()
    {
        // Remote sync, version and download addresses are left unanswered. Any other remote path
        // gets 404, and so does an upper-case scheme, because the address check is case-sensitive.
        Assert.That(Request("https://daftar.example/api/sync"), Is.Null);
        Assert.That(Request("https://daftar.example/version.json"), Is.Null);
        Assert.That(Request("https://daftar.example/download/Daftar-Setup.exe"), Is.Null);
        Assert.That(Request("https://daftar.example/other").StatusCode, Is.EqualTo(404));
        Assert.That(Request("HTTP://daftar.local/x").StatusCode, Is.EqualTo(404));
        Assert.That(Request("data:text/plain,x"), Is.Null);
        foreach (var uri in new[] { "https://daftar.local/", "blob:https://daftar.local/1", "https://daftar.local/x" })
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            Raise("NavigationStarting", start);
            Assert.That(start.Cancel, Is.EqualTo(!uri.EndsWith("local/") && !uri.StartsWith("blob:")), uri);
        }
        var window = new CoreWebView2NewWindowRequestedEventArgs { Uri = "https://example.com/" };
        Raise("NewWindowRequested", window);
        // Handled set to true means the WebView opens no window of its own.
        Assert.That(window.Handled);
    }

    [Test] public void NotebookSurvivesReopening()
    {
        Assert.That(bridge.Load(), Is.EqualTo(""));
        bridge.Save("{\"text\":\"ملاحظات الفصل الأول\"}");
        bridge.Save("{\"text\":\"ملاحظات الفصل الثاني\"}");
        app.Store.Dispose();
        // A new Vault over the same folder sees only the second save, so saves persist and each
        // one replaces the one before.
        using (var again = new Vault(data)) Assert.That(again.Load(), Is.EqualTo("{\"text\":\"ملاحظات الفصل الثاني\"}"));
    }

    [Test] public void BackupsKeepTheTenNewest()
    {
        // Eleven backups go in. The list comes back newest first, and the oldest, number 1, is
        // dropped, so list[9] holds backup 2.
        for (int i = 1; i <= 11; i++) bridge.Backup("نسخة " + i, "محتوى " + i);
        var list = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(bridge.Backups());
        Assert.That(list.Count, Is.EqualTo(10));
        Assert.That(list[0]["reason"], Is.EqualTo("نسخة 11"));
        Assert.That(list[9]["content"], Is.EqualTo("محتوى 2"));
        // 1600000000000 is in milliseconds since 1970, so the time must be in milliseconds, not
        // seconds.
        Assert.That(Convert.ToInt64(list[0]["time"]), Is.GreaterThan(1600000000000L));
    }

    [Test] public void StatusReachesTrayAndMiniButton()
    {
        bridge.Status("24:59", false, true, false, "");
        Assert.That(Get<NotifyIcon>(app, "tray").Text, Is.EqualTo("دفتر · 24:59"));
        Assert.That(Get<Button>(app, "timerButton").Text, Is.EqualTo("24:59"));
        bridge.Status("00:00", false, false, true, "");
        // With the fourth argument true and "00:00", the button shows this label instead of the
        // time.
        Assert.That(Get<Button>(app, "timerButton").Text, Is.EqualTo("انتهت الجلسة"));
    }

    [Test] public void ReminderShowsOnceADayAndNotDuringASession()
    {
        int balloons = 0;
        Get<NotifyIcon>(app, "tray").BalloonTipShown += (s, e) => balloons++;
        // The last argument is the current "HH:mm". While the third argument is true, a tick
        // leaves lastAlert empty.
        bridge.Status("25:00", false, true, false, DateTime.Now.ToString("HH:mm"));
        Tick();
        Assert.That(Get<string>(app, "lastAlert"), Is.EqualTo(""));
        bridge.Status("25:00", false, false, false, DateTime.Now.ToString("HH:mm"));
        // Two ticks on the same day give one balloon, because lastAlert now holds today's date and
        // the second tick skips the reminder.
        Tick(); Tick(); Pump();
        Assert.That(Get<string>(app, "lastAlert"), Is.EqualTo(DateTime.Today.ToShortDateString()));
        Assert.That(balloons, Is.EqualTo(1));
    }

    [Test] public void AlertsFromThePageAlwaysShow()
    {
        int balloons = 0;
        Get<NotifyIcon>(app, "tray").BalloonTipShown += (s, e) => balloons++;
        // Alerts are not limited to one a day, so two identical alerts give two balloons.
        bridge.Alert("انتهت الجلسة"); bridge.Alert("انتهت الجلسة"); Pump();
        Assert.That(balloons, Is.EqualTo(2));
    }

    [Test] public void MiniWindowTogglesTheTimerOrRestores()
    {
        var mini = Get<Form>(app, "mini");
        bridge.Mini(); Pump();
        Assert.That(mini.Visible && !app.Visible);
        // With a session running, the mini button sends toggle to the page. After the ended state
        // from Status, the same button restores the main window instead.
        Get<Button>(app, "timerButton").PerformClick(); Pump();
        Assert.That(LastScript, Is.EqualTo("nativeCommand('toggle')"));
        bridge.Status("00:00", false, false, true, "");
        Get<Button>(app, "timerButton").PerformClick();
        Assert.That(app.Visible && !mini.Visible);
        bridge.Mini(); Pump();
        var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        // Calls OnFormClosing directly so the close reason can be WindowsShutDown. The mini window
        // must then close without bringing the main window back.
        typeof(Form).GetMethod("OnFormClosing", Any).Invoke(mini, new object[] { shutdown });
        Assert.That(!shutdown.Cancel && !app.Visible);
    }

    [Test] public void PrintShowsThePrintDialog()
    {
        bridge.Print(); Pump();
        Assert.That(LastScript, Is.EqualTo("ShowPrintUI(Browser)"));
    }

    [Test] public void StartupSetsAndRemovesTheRunValue()
    {
        const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        bridge.Startup(true);
        using (var key = Registry.CurrentUser.OpenSubKey(run)) Assert.That(key.GetValue("Daftar"), Is.EqualTo("\"" + Application.ExecutablePath + "\""));
        bridge.Startup(false);
        using (var key = Registry.CurrentUser.OpenSubKey(run)) Assert.That(key.GetValue("Daftar"), Is.Null);
    }

    [Test] public void CloseWithKeepInTrayHides()
    {
        // A true second argument makes closing the window hide it and send 'hide', not quit.
        bridge.Status("25:00", true, false, false, "");
        app.Close(); Pump();
        Assert.That(!app.Visible && !app.IsDisposed);
        Assert.That(core.Log, Has.Member("nativeCommand('hide')"));
    }

    [Test] public void TrayExitQuitsEvenWithKeepInTray()
    {
        bridge.Status("25:00", true, false, false, "");
        // The tray menu item at index 2 quits even with keep-in-tray set. It sends 'quit' but
        // never 'hide', and disposes the window.
        Get<NotifyIcon>(app, "tray").ContextMenuStrip.Items[2].PerformClick(); Pump();
        Assert.That(core.Log, Has.Member("nativeCommand('quit')"));
        Assert.That(core.Log, Has.No.Member("nativeCommand('hide')"));
        Assert.That(app.IsDisposed);
    }

    [Test] public void SuspendSendsSleep()
    {
        var powerChanged = typeof(DesktopApp).GetMethod("PowerChanged", Any);
        powerChanged.Invoke(app, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Resume) });
        powerChanged.Invoke(app, new object[] { null, new PowerModeChangedEventArgs(PowerModes.Suspend) });
        Pump();
        // Resume adds nothing, so the log holds exactly the one sleep command.
        Assert.That(core.Log, Is.EqualTo(new[] { "nativeCommand('sleep')" }));
    }

    [Test] public void WindowFollowsFullScreen()
    {
        // Without a window manager, Xvfb reports every window state as Normal, so the frame shows
        // the change.
        core.ContainsFullScreenElement = true; Raise("ContainsFullScreenElementChanged", EventArgs.Empty);
        Assert.That(app.FormBorderStyle, Is.EqualTo(FormBorderStyle.None));
        core.ContainsFullScreenElement = false; Raise("ContainsFullScreenElementChanged", EventArgs.Empty);
        Assert.That(app.FormBorderStyle, Is.EqualTo(FormBorderStyle.Sizable));
        Assert.That(app.WindowState, Is.EqualTo(FormWindowState.Normal));
    }

    [Test] public void PulseTicksThePageOnlyWhileHidden()
    {
        // While the window is visible, the pulse sends nothing. Once hidden, each tick runs both
        // page functions in one script.
        Tick();
        Assert.That(core.Log, Is.Empty);
        app.Hide(); Tick();
        Assert.That(LastScript, Is.EqualTo("tick();nativeTick()"));
    }
}

public class StartTests
{
    static readonly MethodInfo Main = typeof(DesktopApp).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
    /// <summary>
    /// The real per-user data folder, not a temporary one. These tests leave it in place.
    /// </summary>
    static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Daftar", "Data");

    [Test] public void StartsWithItsDataAndQuitsOnClose()
    {
        // A first copy shows no message box, and Main returns once the timer closes its window.
        Assert.That(Dialogs.Run(Main, DialogResult.OK), Is.Empty);
        Assert.That(File.Exists(Path.Combine(Data, "Daftar.sqlite")) && Directory.Exists(Path.Combine(Data, "Profile")));
    }

    [Test] public void SecondCopyOnlyShowsAMessage()
    {
        Dialogs.WhileOpen(() => Assert.That(Dialogs.Run(Main, DialogResult.OK), Is.EqualTo(new[] { "دفتر" })));
    }
}
