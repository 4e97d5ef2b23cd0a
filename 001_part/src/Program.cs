/*
 * Hosts the notebook's page in a WebView2 control, with a tray icon, a small always-on-top timer
 * window and a one-second timer. The page's state comes back through UpdateClock, and the
 * one-second timer uses that state to raise the daily reminder. Native actions reach the page as
 * nativeCommand script calls. A user close is cancelled first: the window either hides to the tray
 * or tells the page to quit, then reissues Close with canExit set. Main allows one running copy
 * through a named mutex.
 */
using Microsoft.Win32;

using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class DesktopApp : Form
{
    private const string Origin = "https://daftar.local/";
    private readonly WebView2 web = new WebView2();
    private readonly NotifyIcon tray = new NotifyIcon();
    private readonly Form mini = new Form();
    private readonly Button timerButton = new Button();
    private readonly System.Windows.Forms.Timer pulse = new System.Windows.Forms.Timer();
    private readonly string root;
    internal readonly Vault Store;
    /// <summary>
    /// keepOpen, running and review mirror the page's state from UpdateClock. closing is set only
    /// by the tray's exit item so that a close skips hiding to the tray. canExit lets the next
    /// close pass without being cancelled.
    /// </summary>
    private bool keepOpen, closing, canExit, running, review;
    /// <summary>
    /// reminder holds an "HH:mm" time. lastAlert holds the short date of the last reminder shown,
    /// so the reminder is shown at most once a day.
    /// </summary>
    private string reminder = "", lastAlert = "";
    private FormWindowState oldState;

    public DesktopApp(string dataPath)
    {
        root = dataPath;
        Store = new Vault(root);
        Text = "دفتر 5.1";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1160, 880);
        MinimumSize = new Size(370, 480);
        web.Dock = DockStyle.Fill;
        Controls.Add(web);

        tray.Text = "دفتر 5.1"; tray.Icon = Icon; tray.Visible = true;
        var menu = new ContextMenuStrip();
        menu.Items.Add("فتح دفتر", null, (s,e)=>Restore());
        menu.Items.Add("المؤقّت المصغّر", null, (s,e)=>ToggleMini());
        menu.Items.Add("خروج", null, (s,e)=>{closing = true; Close();});
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (s,e)=>Restore();
        tray.BalloonTipClicked += (s,e)=>Restore();

        mini.Text = "دفتر | اضغط للبدء أو الإيقاف"; mini.Icon = Icon; mini.TopMost = true; mini.ShowInTaskbar = false;
        mini.Size = new Size(245, 130); mini.FormBorderStyle = FormBorderStyle.FixedToolWindow;
        timerButton.Dock = DockStyle.Fill; timerButton.Text = "دفتر";
        timerButton.Font = new Font("Segoe UI", 24, FontStyle.Bold);
        timerButton.BackColor = Color.FromArgb(203,185,246);
        timerButton.Click += (s,e)=>{if(review)Restore(); else Command("toggle");};
        mini.Controls.Add(timerButton);
        // Unless the app is exiting, a user closing the mini window only hides it and brings the
        // main window back; a logoff or shutdown goes through.
        mini.FormClosing += (s,e)=>{if(!canExit && e.CloseReason==CloseReason.UserClosing){e.Cancel=true;mini.Hide();Restore();}};

        pulse.Interval=1000; pulse.Tick += (s,e)=>{
            // The page's tick functions are called from here only while the main window is hidden.
            if(!Visible && web.CoreWebView2!=null) web.CoreWebView2.ExecuteScriptAsync("tick();nativeTick()");
            // Example: with reminder "07:30", every tick during 07:30 matches, but Alert records
            // today's date on the first one, so the other 59 ticks skip.
            if(!running && !review && reminder==DateTime.Now.ToString("HH:mm") && lastAlert!=DateTime.Today.ToShortDateString()) Alert("ميعاد المذاكرة. ابدأ بخمس دقايق!");
        };
        SystemEvents.PowerModeChanged += PowerChanged;
        Shown += async (s,e)=>await Initialize();
    }

    /// <summary>
    /// BeginInvoke runs the command on the form's thread. The handle check is needed because
    /// BeginInvoke throws if no handle exists yet.
    /// </summary>
    private void PowerChanged(object sender, PowerModeChangedEventArgs e){if(e.Mode==PowerModes.Suspend && IsHandleCreated)BeginInvoke(new Action(()=>Command("sleep")));}

    private async Task Initialize()
    {
        try{
            // The browser profile is kept under the data folder, beside the Vault data.
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "Profile"));
            await web.EnsureCoreWebView2Async(env);
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled=false; core.Settings.AreDefaultContextMenusEnabled=false; core.Settings.IsStatusBarEnabled=false;
            core.Settings.IsPasswordAutosaveEnabled=false; core.Settings.IsGeneralAutofillEnabled=false;
            core.AddHostObjectToScript("daftar", new Bridge(this));
            // Every request passes through the handler below. Only the exact Origin is served,
            // from the "index" manifest resource. Three exact addresses get no response set, so
            // they go to the network. Any other http or https request gets a 404, and other
            // schemes are left alone.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (s,e)=>{
                if(e.Request.Uri==Origin){
                    var html=Assembly.GetExecutingAssembly().GetManifestResourceStream("index");
                    e.Response=env.CreateWebResourceResponse(html,200,"OK","Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; connect-src https://daftar.example; font-src data:; img-src data:; frame-src 'none'; base-uri 'none'; form-action 'none'");
                }else if(e.Request.Uri=="https://daftar.example/api/sync"||e.Request.Uri=="https://daftar.example/version.json"||e.Request.Uri=="https://daftar.example/download/Daftar-Setup.exe"){
                    return; // pass sync, update check and installer downloads to the network
                }else if(e.Request.Uri.StartsWith("http",StringComparison.OrdinalIgnoreCase)){
                    e.Response=env.CreateWebResourceResponse(null,404,"Not found","");
                }
            };
            // Navigation is allowed only to Origin itself or to blob URLs under it.
            core.NavigationStarting += (s,e)=>{ if(e.Uri!=Origin && !e.Uri.StartsWith("blob:"+Origin)) e.Cancel=true; };
            core.NewWindowRequested += (s,e)=>e.Handled=true;
            core.ContainsFullScreenElementChanged += (s,e)=>{
                // The state is set to Normal before the border is removed, so that the following
                // Maximized covers the whole screen with no frame. The saved oldState is restored
                // on exit.
                if(core.ContainsFullScreenElement){oldState=WindowState;WindowState=FormWindowState.Normal;FormBorderStyle=FormBorderStyle.None;WindowState=FormWindowState.Maximized;}
                else{FormBorderStyle=FormBorderStyle.Sizable;WindowState=oldState;}
            };
            core.Navigate(Origin);
            pulse.Start();
        }catch(Exception ex){MessageBox.Show("تعذّر فتح النافذة. تأكّد من وجود Microsoft Edge WebView2 Runtime أو استخدم index.html.\n" + ex.Message, Text); canExit=true; Close();}
    }

    /// <summary>
    /// Requires Initialize to have finished. Otherwise CoreWebView2 is null.
    /// </summary>
    public void PrintPage() { web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser); }

    public void UpdateClock(string time, bool keep, bool active, bool awaiting, string alarm)
    {
        // While a finished session awaits review, the button shows the end text instead of the
        // time, and clicking it opens the main window.
        keepOpen=keep; running=active; review=awaiting; reminder=alarm; timerButton.Text=awaiting?"انتهت الجلسة":time; tray.Text="دفتر · "+time;
    }
    public void Alert(string message)
    {
        // Only messages with the reminder's prefix are limited to once a day. Other messages
        // always show.
        if(message.StartsWith("ميعاد")){if(lastAlert==DateTime.Today.ToShortDateString())return;lastAlert=DateTime.Today.ToShortDateString();}
        tray.ShowBalloonTip(6500,"دفتر",message,ToolTipIcon.Info);
    }
    private void Restore(){mini.Hide();Show();WindowState=FormWindowState.Normal;Activate();}
    public void ToggleMini(){if(mini.Visible)Restore();else{mini.Show();Hide();}}
    /// <summary>
    /// The command is placed inside quotes in the script, so it must not contain a quote. Callers
    /// pass fixed words.
    /// </summary>
    private async void Command(string command)
    {
        if(web.CoreWebView2==null)return;
        await web.CoreWebView2.ExecuteScriptAsync("nativeCommand('"+command+"')");
    }
    protected override async void OnFormClosing(FormClosingEventArgs e)
    {
        if(!canExit && web.CoreWebView2!=null && e.CloseReason==CloseReason.UserClosing){
            e.Cancel=true;
            if(keepOpen&&!closing){Command("hide");Hide();Alert("دفتر شغّال جنب الساعة.");return;}
            // A stopped pulse means a quit is already under way or setup never finished, so
            // repeated close requests are ignored.
            if(!pulse.Enabled)return;
            pulse.Stop();
            try{await web.CoreWebView2.ExecuteScriptAsync("nativeCommand('quit')");}
            finally{canExit=true;BeginInvoke(new Action(Close));}
            return;
        }
        // Final close: cleans up the tray and mini window and unhooks the static power event,
        // which would otherwise keep a reference to this form.
        canExit=true; pulse.Stop(); tray.Visible=false; tray.Dispose(); mini.Dispose();
        SystemEvents.PowerModeChanged -= PowerChanged;
        base.OnFormClosing(e);
    }

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // first is false when another copy already owns the mutex. The using block holds the mutex
        // until the app exits.
        bool first; using(new System.Threading.Mutex(true,@"Local\DaftarDesktop",out first)){
            if(!first){MessageBox.Show(@"دفتر مفتوح بالفعل. افتحه من الأيقونة جنب الساعة.","دفتر");return;}
            try{
                var local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var data=Path.Combine(local,"Daftar","Data");
                // Store is disposed only after Run returns, that is, after the window has closed.
                using(var app=new DesktopApp(data)){Application.Run(app);app.Store.Dispose();}
            }catch(Exception ex){MessageBox.Show(ex.Message,"دفتر");}
        }
    }
}
