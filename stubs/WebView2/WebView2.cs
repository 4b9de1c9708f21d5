/*
 * STAND-IN for the Microsoft.Web.WebView2 package (see WebView2.csproj): it is not WebView2.
 * WebView2's browser runtime can't be had where SyvoLio runs under Wine, so this hands the page to
 * a real browser instead: EnsureCoreWebView2Async starts a small HTTP server on 127.0.0.1 (a free
 * port, printed to standard output), the mapped folders are served under /<hostName>/, and the
 * page's window.chrome.webview messages travel both ways over loopback (LoopbackPage.cs).
 * Only the members SyvoLioForm uses exist, with the package's names and namespaces.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>Stand-in for the WebView2 control: a plain control that shows where the page is served.</summary>
    public class WebView2 : Control
    {
        private readonly Label _label = new()
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.FromArgb(24, 26, 32),    // set here, so the window's own colours can't hide it
            ForeColor = Color.Gainsboro,
            Font = new Font(FontFamily.GenericSansSerif, 11f),
            Text = "WebView2 stand-in: not started",
        };

        public WebView2() => Controls.Add(_label);

        /// <summary>Null until EnsureCoreWebView2Async ran, as with the real control.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 is null)
            {
                CoreWebView2 = new CoreWebView2(this);
                _label.Text = "WebView2 stand-in: this window's page is served to a browser at\r\n" + CoreWebView2.Page.Address;
                Console.WriteLine($"WebView2 stand-in: open {CoreWebView2.Page.Address} in a browser");
            }
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Page.Dispose();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    /// <summary>Stand-in: holds nothing; the browser is whatever opens the printed address.</summary>
    public class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    /// <summary>Stand-in: only AreDefaultContextMenusEnabled has an effect (the shim blocks the menu when false).</summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

        /// <summary>The JSON text the page's chrome.webview.postMessage sent.</summary>
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        private readonly Control _owner;
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;

        internal CoreWebView2(Control owner)
        {
            _owner = owner;
            Page = new LoopbackPage(Received, () => Settings.AreDefaultContextMenusEnabled);
        }

        internal LoopbackPage Page { get; }

        public CoreWebView2Settings Settings { get; } = new();

        /// <summary>Raised on the control's UI thread for each message the page posts.</summary>
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        /// <summary>Serves folderPath at http://127.0.0.1:port/hostName/ (the access kind makes no difference here).</summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => Page.Map(hostName, folderPath);

        /// <summary>The server's root redirects to uri (a mapped https://hostName/ becomes its loopback path);
        /// pages already open are sent there.</summary>
        public void Navigate(string uri) => Page.Navigate(uri);

        /// <summary>Delivers the JSON to the open page(s) as a 'message' event, after rewriting each mapped
        /// https://hostName/ origin in it to its loopback address. Kept until a page connects if none is open.</summary>
        public void PostWebMessageAsJson(string webMessageAsJson) => Page.Post(webMessageAsJson);

        private void Received(string json)
        {
            void Raise() => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
            try
            {
                if (_owner.IsHandleCreated && !_owner.IsDisposed) _owner.BeginInvoke(Raise);
                else if (_context is not null) _context.Post(_ => Raise(), null);
                else Raise();
            }
            catch (InvalidOperationException)
            {
                // The control's window is gone (the program is closing): the message has nowhere to go.
            }
        }
    }
}
