/*
 * Carries the web interface's messages to the client and the client's state back to the page.
 * PageCommands reads each page message: an object with exactly one "command" member is a window
 * command (WindowFrameCommands.Read), any other names a call in Calls, whose members are checked by
 * name and type before anything runs, so a malformed message is refused without effect. A call runs
 * on the thread pool and its failure is posted to the page as an error message. It also runs the
 * route optimizer and keeps its progress and result for the state message. StatePoster coalesces
 * state posts, so at most one waits on the UI thread. No WinForms type appears here: the window
 * side comes in through IPageWindow, which SyvoLioForm implements.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SyvoLio.Desktop;

/// <summary>The window-side operations the page reaches; every member may be called from any thread.</summary>
internal interface IPageWindow
{
    /// <summary>Sends one JSON message to the page.</summary>
    void Post(string json);
    /// <summary>Asks for the state message to be posted again.</summary>
    void Refresh();
    void Frame(WindowFrameCommand command);
    /// <summary>Starts moving the window when the pointer is on the caption strip.</summary>
    void Drag();
    void Copy(string text);
    bool StartWithWindows { get; set; }
    /// <summary>Leaves the application through the client's DisposeAsync.</summary>
    void Exit();
}

internal sealed class PageCommands(SyvoLioClient client, IPageWindow window, RouteOptimizer optimizer) : IDisposable
{
    readonly SyvoLioClient _client = client;
    readonly IPageWindow _window = window;
    readonly RouteOptimizer _optimizer = optimizer;
    internal const string PageHost = "syvolio.invalid", ArtworkHost = "artwork.syvolio.invalid";
    internal const string PageAddress = "https://" + PageHost + "/index.html", ArtworkBase = "https://" + ArtworkHost + "/";

    /// <summary>Web defaults give camelCase names; a NaN or infinite rate is written as a string, not refused.</summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>
    /// Each call lists its members besides "call" as name:type (string, bool, number for an integer,
    /// strings for an array of strings); a message must carry exactly those.
    /// </summary>
    static readonly Dictionary<string, (string Members, Func<PageCommands, JsonObject, Task> Run)> Calls = new()
    {
        ["ready"] = ("", (p, _) => Done(p._window.Refresh)),
        ["drag"] = ("", (p, _) => Done(p._window.Drag)),
        ["login"] = ("email:string password:string remember:bool", (p, m) => p._client.Login(Text(m, "email"), Text(m, "password"), Flag(m, "remember"))),
        ["restoreSession"] = ("", (p, _) => p._client.RestoreSession()),
        ["logout"] = ("", (p, _) => p._client.Logout()),
        ["refresh"] = ("", (p, _) => p._client.Refresh()),
        ["measureLocations"] = ("", (p, _) => p._client.MeasureLocations()),
        ["addApp"] = ("gameId:string", (p, m) => p._client.AddApp(Text(m, "gameId"))),
        ["setAppEnabled"] = ("gameId:string enabled:bool", (p, m) => p._client.SetAppEnabled(Text(m, "gameId"), Flag(m, "enabled"))),
        ["removeApp"] = ("gameId:string", (p, m) => p._client.RemoveApp(Text(m, "gameId"))),
        ["chooseLocation"] = ("gameId:string location:string", (p, m) => p._client.ChooseLocation(Text(m, "gameId"), Text(m, "location"))),
        ["disconnectAll"] = ("", (p, _) => p._client.DisconnectAll()),
        ["favorite"] = ("gameId:string favorite:bool", (p, m) => Done(() => p.Favorite(Text(m, "gameId"), Flag(m, "favorite")))),
        ["monitor"] = ("method:string minutes:number hidden:strings", (p, m) => Done(() => p.Monitor(m))),
        ["checkClockAgain"] = ("", (p, _) => p._client.CheckClockAgain()),
        ["cancelClockAction"] = ("", (p, _) => Done(p._client.CancelClockAction)),
        ["refreshClock"] = ("", (p, _) => p._client.RefreshClock()),
        ["troubleshoot"] = ("", (p, _) => p._client.RunTroubleshoot()),
        ["sendReport"] = ("", (p, _) => p._client.SendSupportReport()),
        ["copyReport"] = ("", (p, _) => Done(() => p.Copy(p._client.CopySupportReport(), "Report copied."))),
        ["checkUpdates"] = ("", (p, _) => p._client.ManualCheckUpdates()),
        ["installUpdate"] = ("", (p, _) => p.InstallUpdate()),
        ["startup"] = ("enabled:bool", (p, m) => Done(() => { p._window.StartWithWindows = Flag(m, "enabled"); p._window.Refresh(); })),
        ["routeCounts"] = ("", (p, _) => p.RouteCounts()),
        ["routeSettings"] = ("regions:strings accuracy:string protocol:string", (p, m) => Done(() => p.RouteSettings(m))),
        ["routeRun"] = ("regions:strings accuracy:string protocol:string", (p, m) => p.RunRoute(m)),
        ["routeCancel"] = ("", (p, _) => Done(p.CancelRoute)),
        ["routeCopy"] = ("", (p, _) => Done(() => p.Copy(RouteOptimizer.CopyText(p._routeResult
            ?? throw new InvalidOperationException("Run a route test first.")), "Result copied."))),
    };

    volatile bool _closed;
    CancellationTokenSource? _routeRun;
    volatile RouteProgress? _routeProgress;
    volatile RouteResult? _routeResult;
    volatile IReadOnlyDictionary<string, int>? _routeCounts;

    /// <summary>
    /// Handles one message from the page. A refused message is reported at once; an accepted call
    /// runs on the thread pool, and the returned task ends when it has finished or been reported.
    /// </summary>
    internal Task Receive(string json)
    {
        string? name = null;
        try
        {
            var message = JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("Invalid page message.");
            if (message.ContainsKey("command")) { _window.Frame(WindowFrameCommands.Read(message)); return Task.CompletedTask; }
            name = message["call"] is JsonValue value && value.TryGetValue<string>(out var called) ? called : null;
            if (name is null || !Calls.TryGetValue(name, out var call)) throw new ArgumentException("Unknown page call.");
            var members = call.Members.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(m => m.Split(':')).ToArray();
            // The call member plus exactly the listed ones, each of its type: extra or missing
            // members are refused alike.
            if (message.Count != members.Length + 1 || members.Any(m => !Fits(message[m[0]], m[1])))
                throw new ArgumentException("Invalid page message.");
            return Run(name, () => call.Run(this, message));
        }
        catch (Exception error) when (error is ArgumentException or JsonException or InvalidOperationException)
        {
            Fail(name, error);
            return Task.CompletedTask;
        }
    }

    /// <summary>Runs a call on the thread pool and posts its failure to the page; after Dispose failures are dropped.</summary>
    internal Task Run(string name, Func<Task> call) => Task.Run(async () =>
    {
        try { await call(); }
        catch (Exception error) { if (!_closed) Fail(name, error); }
    });

    /// <summary>The page's whole view: the client's State, the route optimizer's and the window's settings.</summary>
    internal string StateMessage() => JsonSerializer.Serialize(new
    {
        type = "state", artworkBase = ArtworkBase, startWithWindows = _window.StartWithWindows,
        route = new
        {
            running = _routeRun is not null,
            progress = _routeProgress is { } p ? new { p.Completed, p.Total, p.Round, p.Rounds, p.Current } : null,
            result = _routeResult, counts = _routeCounts
        },
        state = _client.State()
    }, Json);

    /// <summary>Connection and API failures get the fixed sentences of ApiFailure; the rest keep their own text.</summary>
    void Fail(string? name, Exception error) => _window.Post(JsonSerializer.Serialize(new
    {
        type = "error", call = name,
        message = error is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException
            ? error.Message : ApiFailure.Final(error)
    }, Json));

    static Task Done(Action action) { action(); return Task.CompletedTask; }
    static string Text(JsonObject m, string name) => m[name]!.GetValue<string>();
    static bool Flag(JsonObject m, string name) => m[name]!.GetValue<bool>();
    static bool Fits(JsonNode? node, string type) => type switch
    {
        "string" => node is JsonValue s && s.TryGetValue<string>(out _),
        "bool" => node is JsonValue b && b.TryGetValue<bool>(out _),
        "number" => node is JsonValue n && n.TryGetValue<int>(out _),
        "strings" => node is JsonArray a && a.All(e => e is JsonValue v && v.TryGetValue<string>(out _)),
        _ => false
    };

    void Copy(string text, string notice)
    {
        _window.Copy(text);
        _window.Post(JsonSerializer.Serialize(new { type = "notice", message = notice }, Json));
    }

    /// <summary>Favorites are game ids; each edit replaces the list, so a save in progress never sees it change.</summary>
    void Favorite(string gameId, bool favorite)
    {
        if (gameId.Length is < 1 or > 64) throw new ArgumentException("Unknown game.");
        var favorites = (_client.Preferences.Favorites ?? []).Where(id => id != gameId);
        _client.Preferences.Favorites = [.. favorite ? favorites.Append(gameId) : favorites];
        _client.SavePreferences();
    }

    /// <summary>The latency monitor's settings, checked as the client checks them when it loads preferences.</summary>
    void Monitor(JsonObject m)
    {
        var method = Text(m, "method");
        var minutes = m["minutes"]!.GetValue<int>();
        var hidden = m["hidden"]!.AsArray().Select(t => t!.GetValue<string>()).Distinct().ToList();
        if (!SyvoLioClient.MonitorMethods.Contains(method) || !SyvoLioClient.MonitorMinutes.Contains(minutes)
            || hidden.Count > 128 || !hidden.All(SyvoLioClient.ValidProbeTarget))
            throw new ArgumentException("Choose a supported monitor setting.");
        var preferences = _client.Preferences;
        (preferences.Method, preferences.Minutes, preferences.HiddenProbeTargets) = (method, minutes, hidden);
        _client.SavePreferences();
    }

    void RouteSettings(JsonObject m)
    {
        var regions = RouteOptimizer.ReadRegions(m["regions"]);
        var accuracy = RouteOptimizer.ReadAccuracy(m["accuracy"]);
        var protocol = RouteOptimizer.ReadProtocol(m["protocol"]);
        var preferences = _client.Preferences;
        (preferences.RouteRegions, preferences.RouteAccuracy, preferences.RouteProtocol) = ([.. regions], accuracy, protocol);
        _client.SavePreferences();
    }

    async Task RouteCounts()
    {
        _routeCounts = await _client.RouteTargetCounts();
        _window.Refresh();
    }

    /// <summary>
    /// Saves the settings the page shows and runs with them, one run at a time. Progress and the
    /// result go out with the state; a cancelled run keeps the previous result.
    /// </summary>
    async Task RunRoute(JsonObject m)
    {
        RouteSettings(m);
        var run = new CancellationTokenSource();
        if (Interlocked.CompareExchange(ref _routeRun, run, null) is not null)
        {
            run.Dispose();
            throw new InvalidOperationException("A route test is already running.");
        }
        _window.Refresh();
        try
        {
            var preferences = _client.Preferences;
            _routeResult = await _client.MeasureRoute(_optimizer, preferences.RouteRegions!, run.Token,
                progress => { _routeProgress = progress; _window.Refresh(); },
                preferences.RouteAccuracy!, preferences.RouteProtocol!);
        }
        catch (OperationCanceledException) when (run.IsCancellationRequested) { }
        finally
        {
            _routeProgress = null;
            Volatile.Write(ref _routeRun, null);
            run.Dispose();
            _window.Refresh();
        }
    }

    void CancelRoute()
    {
        // The run may end and dispose its source between the read and the cancel.
        try { Volatile.Read(ref _routeRun)?.Cancel(); } catch (ObjectDisposedException) { }
    }

    async Task InstallUpdate()
    {
        // The installer has started and will replace this program, so the window leaves.
        if (await _client.InstallUpdate()) _window.Exit();
    }

    /// <summary>Stops a running route test; failures of calls still running are no longer shown.</summary>
    public void Dispose()
    {
        _closed = true;
        CancelRoute();
    }
}

/// <summary>
/// Posts the state after changes with at most one post pending: requests while one waits are
/// absorbed by it, and the state is read only when the post runs, so it is the latest.
/// </summary>
internal sealed class StatePoster(Action<Action> marshal, Action<string> post, Func<string> state)
{
    int _pending;

    /// <summary>Safe from any thread. A post that cannot be marshalled (no window yet, or gone) is dropped.</summary>
    internal void Request()
    {
        if (Interlocked.Exchange(ref _pending, 1) == 1) return;
        try { marshal(Send); }
        catch (InvalidOperationException) { Volatile.Write(ref _pending, 0); }
    }

    void Send()
    {
        // Cleared before the state is read, so a change during the read asks for another post.
        Volatile.Write(ref _pending, 0);
        post(state());
    }
}
