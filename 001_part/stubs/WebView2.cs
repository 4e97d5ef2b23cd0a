/*
 * Stand-in for the Microsoft.Web.WebView2 package on systems other than Windows, where its WinForms
 * control cannot run. It renders nothing and runs no script: it keeps only the members that
 * Program.cs and Elyasheet.cs call. Navigate raises NavigationStarting and, unless cancelled,
 * WebResourceRequested for a filtered address, so the app's own handlers answer it;
 * ExecuteScriptAsync and ShowPrintUI are recorded in Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Works as a WinForms control but draws nothing. Its only state is the CoreWebView2 that
    /// EnsureCoreWebView2Async creates.
    /// </summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The core is created only on the first call, so handlers attached to it stay attached
            // after later calls. The environment argument is never read.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            // Returns an already completed task, so code that awaits it carries on at once on the
            // same thread.
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PrintDialogKind { Browser, System }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// browserExecutableFolder is ignored. Only the user data folder is touched, and
        /// CreateDirectory leaves an existing folder as it is.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        /// <summary>
        /// Stores the arguments as given, without reading the stream. The headers stay one string,
        /// in the form the caller wrote them.
        /// </summary>
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public string Headers { get; internal set; }
    }

    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        /// <summary>
        /// A handler answers by setting this property. If it stays null, no handler answered, and
        /// the tests check for exactly that.
        /// </summary>
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        /// <summary>
        /// Navigate reads this after NavigationStarting returns, so any handler that sets it stops
        /// the request from being raised.
        /// </summary>
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2
    {
        /// <summary>
        /// Holds one anchored pattern per AddWebResourceRequestedFilter call. Navigate raises a
        /// request if any of them matches.
        /// </summary>
        private readonly List<Regex> filters = new List<Regex>();
        /// <summary>
        /// Keyed by name, so adding a second object under the same name replaces the first.
        /// </summary>
        private readonly Dictionary<string, object> hostObjects = new Dictionary<string, object>();
        /// <summary>
        /// Every script and print request, in call order. AppTests reads the last entry or searches
        /// the whole list.
        /// </summary>
        public readonly List<string> Log = new List<string>();
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool ContainsFullScreenElement { get; internal set; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        /// <summary>
        /// Nothing in this class raises the event. Because it is declared field-like,
        /// AppTests.Raise can fetch its backing delegate by reflection and call it.
        /// </summary>
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public void AddHostObjectToScript(string name, object rawObject) { hostObjects[name] = rawObject; }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
        {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
        }
        public void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, start);
            // Stops when a handler cancels or no filter matches the address. Whatever Response a
            // handler sets afterwards is dropped, because the args object is never read again.
            if (start.Cancel || !filters.Exists(f => f.IsMatch(uri))) return;
            WebResourceRequested?.Invoke(this, new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } });
        }
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Log.Add(javaScript);
            // "null" is the JSON text of a script that returns no value.
            return Task.FromResult("null");
        }
        /// <summary>
        /// The enum formats as its name, so Browser is logged as "ShowPrintUI(Browser)", which is
        /// the string PrintShowsThePrintDialog expects.
        /// </summary>
        public void ShowPrintUI(CoreWebView2PrintDialogKind kind) { Log.Add("ShowPrintUI(" + kind + ")"); }
    }
}
