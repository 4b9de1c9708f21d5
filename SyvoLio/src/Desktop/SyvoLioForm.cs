/*
 * The main window: a borderless form that shows the web interface (web/index.html) in WebView2 and
 * keeps the client running behind it. Page messages go to PageCommands, and the client's state is
 * posted back through StatePoster after every Changed and every one-second traffic tick. The frame
 * is drawn by the page: WM_NCHITTEST answers through WindowFrameGeometry in the resize band the
 * form keeps around the page, and the page's title bar asks to be dragged. Closing hides the window
 * in the tray, whose menu opens it again or exits; exit and a started update installer leave
 * through the client's DisposeAsync. The three VM test modes (Program.cs) run from
 * SyvoLioForm.TestModes.cs instead of the normal start.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

internal sealed partial class SyvoLioForm : Form, IPageWindow
{
    const int WmNcHitTest = 0x84, WmNcLButtonDown = 0xA1, HtClient = 1, HtCaption = 2;

    /// <summary>The VM test mode's arguments, kept for the modes themselves.</summary>
    readonly string? _testOutput;
    readonly int _soakSeconds;
    readonly bool _routeSmoke;
    readonly SyvoLioClient _client;
    readonly PageCommands _commands;
    readonly StatePoster _poster;
    readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    readonly NotifyIcon _tray;
    readonly System.Windows.Forms.Timer _traffic = new() { Interval = 1000 };
    /// <summary>
    /// _hidden holds --tray until the first show is refused; _exiting is set when exit starts and
    /// _exited once the client is disposed, when the form may really close.
    /// </summary>
    bool _hidden, _started, _exiting, _exited, _backdrop;
    volatile bool _startWithWindows;

    public int TestExitCode { get; private set; }

    public SyvoLioForm(string? testOutput, int soakSeconds, bool tray, bool routeSmoke)
    {
        (_testOutput, _soakSeconds, _routeSmoke, _hidden) = (testOutput, soakSeconds, routeSmoke, tray);
        _client = new SyvoLioClient(SyvoLioClient.ApiClient(), null, RoutingBackend.RequireAvailable);
        _commands = new PageCommands(_client, this, new RouteOptimizer());
        _poster = new StatePoster(action => BeginInvoke(() => Safely(action)), PostState, _commands.StateMessage);
        // An unreadable Run key only means the setting shows off.
        try { _startWithWindows = WindowsStartup.Current.Enabled; } catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }

        Text = "SyvoLio";
        Icon = SystemIcons.Application;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1180, 760);
        MinimumSize = new Size(860, 560);
        BackColor = Color.FromArgb(0x12, 0x15, 0x1b);
        Padding = new Padding(Band);
        Controls.Add(_web);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open SyvoLio", null, (_, _) => RestoreWindow());
        menu.Items.Add("Exit", null, (_, _) => Exit());
        _tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "SyvoLio", ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => RestoreWindow();
        _traffic.Tick += (_, _) => Safely(() => { _client.TickTraffic(); _poster.Request(); });
    }

    /// <summary>Shows the window from the tray or the taskbar and brings it to the front.</summary>
    public void RestoreWindow()
    {
        if (_exiting) return;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>With --tray the first show is refused, so the window starts hidden with its handle made.</summary>
    protected override void SetVisibleCore(bool value)
    {
        if (_hidden)
        {
            _hidden = false;
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// Starts the client once the window can take posts: its loops and the saved sign-in run on the
    /// thread pool, the network watch and the traffic tick begin, and the page loads.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (_started) return;
        _started = true;
        _client.Changed += _poster.Request;
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        _traffic.Start();
        _ = _commands.Run("restoreSession", () =>
        {
            _client.StartMonitoring();
            _client.StartUpdates();
            return _client.RestoreSession();
        });
        _ = StartPage();
    }

    void OnNetworkChanged(object? sender, EventArgs e) => _ = _commands.Run("networkChanged", _client.NetworkChanged);

    async Task StartPage()
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyvoLio", "WebView2"));
            await _web.EnsureCoreWebView2Async(environment);
            var page = _web.CoreWebView2;
            page.Settings.AreDevToolsEnabled = false;
            page.Settings.AreDefaultContextMenusEnabled = false;
            page.Settings.IsStatusBarEnabled = false;
            page.SetVirtualHostNameToFolderMapping(PageCommands.PageHost, Path.Combine(AppContext.BaseDirectory, "web"), CoreWebView2HostResourceAccessKind.Allow);
            page.SetVirtualHostNameToFolderMapping(PageCommands.ArtworkHost, _client.ArtworkDirectory, CoreWebView2HostResourceAccessKind.Allow);
            page.WebMessageReceived += (_, message) => _ = _commands.Receive(message.WebMessageAsJson);
            // The page asks for the state with a "ready" call once it has loaded.
            page.Navigate(PageCommands.PageAddress);
        }
        catch (Exception error) when (!_exiting)
        {
            MessageBox.Show("SyvoLio needs the Microsoft Edge WebView2 Runtime to show its window.\n\n" + error.Message,
                "SyvoLio", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Exit();
        }
    }

    /// <summary>
    /// Sends the state to the page, then brings the tray up to date: its tooltip and the one-time
    /// notices for a new update and a connection warning.
    /// </summary>
    void PostState(string state)
    {
        Send(state);
        var status = "SyvoLio · " + _client.TrayStatus;
        _tray.Text = status.Length > 63 ? status[..63] : status;
        if (_client.TakeUpdateNotice() is { } version)
            _tray.ShowBalloonTip(8000, "SyvoLio update", $"Version {version} is ready. Open SyvoLio to install it.", ToolTipIcon.Info);
        if (_client.TakeConnectionWarningNotice() is { } warning)
        {
            _tray.ShowBalloonTip(8000, "Connection warning", warning.Summary, ToolTipIcon.Warning);
            _client.ConnectionWarningNotified();
        }
    }

    void Send(string json)
    {
        if (!_exiting) _web.CoreWebView2?.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Runs work from a post or a tick on the UI thread; a failure goes to the page instead of
    /// ending the program. A state read that fails is simply retried by the next tick.
    /// </summary>
    void Safely(Action action)
    {
        try { action(); }
        catch (Exception error) when (!_exiting)
        {
            try { Send(System.Text.Json.JsonSerializer.Serialize(new { type = "error", message = ApiFailure.Final(error) })); } catch { }
        }
    }

    /// <summary>Runs on the UI thread and returns its failure to the calling thread.</summary>
    void OnUi(Action action)
    {
        if (InvokeRequired) Invoke(action); else action();
    }

    void IPageWindow.Post(string json)
    {
        try { BeginInvoke(() => Send(json)); } catch (InvalidOperationException) { }
    }

    void IPageWindow.Refresh() => _poster.Request();

    void IPageWindow.Copy(string text) => OnUi(() => Clipboard.SetText(text));

    bool IPageWindow.StartWithWindows
    {
        get => _startWithWindows;
        set { WindowsStartup.Current.Enabled = value; _startWithWindows = value; }
    }

    /// <summary>
    /// Minimize, maximize (a toggle) and close act on the window; an open backdrop stops the caption
    /// drag. The page shows its buttons' focus itself, so focus commands change nothing here.
    /// </summary>
    void IPageWindow.Frame(WindowFrameCommand command) => OnUi(() =>
    {
        switch (command)
        {
            case WindowFrameCommand.Minimize: WindowState = FormWindowState.Minimized; break;
            case WindowFrameCommand.Maximize: ToggleMaximized(); break;
            case WindowFrameCommand.Close: Close(); break;
            case WindowFrameCommand.BackdropOpen: _backdrop = true; break;
            case WindowFrameCommand.BackdropClosed: _backdrop = false; break;
        }
    });

    /// <summary>
    /// The page asks while its mouse button is down on the title bar; the window is moved as for a
    /// click on a caption, where HitCode gives one for the pointer.
    /// </summary>
    void IPageWindow.Drag() => OnUi(() =>
    {
        if (HitCode(PointToClient(Cursor.Position)) != HtCaption) return;
        ReleaseCapture();
        SendMessage(Handle, WmNcLButtonDown, HtCaption, 0);
    });

    public void Exit() => OnUi(ExitCore);

    /// <summary>
    /// Hides everything, stops the page calls and the route test, then disposes the client (which
    /// disconnects and ends its loops) before the form closes for good. A failure while disposing
    /// does not keep the program open.
    /// </summary>
    async void ExitCore()
    {
        if (_exiting) return;
        _exiting = true;
        Hide();
        _traffic.Stop();
        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        _client.Changed -= _poster.Request;
        _commands.Dispose();
        try { await _client.DisposeAsync(); } catch { }
        _tray.Visible = false;
        _exited = true;
        Close();
    }

    /// <summary>
    /// The user's close hides the window in the tray, with a one-time notice saying so; any other
    /// close (Windows shutting down, the tray's Exit) waits for the client to be disposed.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_exited)
        {
            e.Cancel = true;
            if (e.CloseReason == CloseReason.UserClosing && !_exiting) HideToTray(); else ExitCore();
        }
        base.OnFormClosing(e);
    }

    void HideToTray()
    {
        Hide();
        if (_client.Preferences.TrayNoticeShown) return;
        _client.Preferences.TrayNoticeShown = true;
        try { _client.SavePreferences(); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        _tray.ShowBalloonTip(8000, "SyvoLio is still running", "Your apps stay connected. Open SyvoLio or exit from this icon.", ToolTipIcon.Info);
    }

    void ToggleMaximized()
    {
        if (WindowState == FormWindowState.Maximized) { WindowState = FormWindowState.Normal; return; }
        // A borderless window would cover the taskbar; the bounds are the monitor's work area,
        // relative to the monitor.
        var screen = Screen.FromHandle(Handle);
        MaximizedBounds = new Rectangle(screen.WorkingArea.X - screen.Bounds.X, screen.WorkingArea.Y - screen.Bounds.Y,
            screen.WorkingArea.Width, screen.WorkingArea.Height);
        WindowState = FormWindowState.Maximized;
    }

    /// <summary>The resize band kept free around the page: 6 pixels at 96 DPI, none when maximized.</summary>
    int Band => WindowState == FormWindowState.Maximized ? 0 : (int)Math.Round(6 * DeviceDpi / 96.0);

    WindowFrameGeometry Geometry => new(ClientSize.Width, ClientSize.Height, DeviceDpi, Band, Band, WindowState == FormWindowState.Maximized);

    /// <summary>
    /// The frame's hit test: resize bands, then the caption buttons, then the caption strip (the
    /// page's title bar, one button high below the band) unless a backdrop is open; elsewhere client.
    /// </summary>
    int HitCode(Point point)
    {
        var geometry = Geometry;
        var hit = geometry.HitTest(point);
        if (hit != HtClient) return hit;
        var button = geometry.CaptionButton(point);
        if (button != 0) return button;
        return !_backdrop && point.Y < geometry.ResizeY + geometry.ButtonHeight ? HtCaption : HtClient;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Padding = new Padding(Band);
    }

    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        Padding = new Padding(Band);
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmNcHitTest)
        {
            // The point comes in screen coordinates, each a signed 16-bit half of lParam.
            var position = m.LParam.ToInt64();
            m.Result = HitCode(PointToClient(new Point((short)(position & 0xFFFF), (short)((position >> 16) & 0xFFFF))));
            return;
        }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _tray.Dispose();
            _traffic.Dispose();
        }
        base.Dispose(disposing);
    }

    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);
}
