/*
 * Handles troubleshooting, PC clock checks, retries during server outages, app changes (add,
 * enable, remove, choose location) and the parsing of the server's apps and leases reply. An app
 * change goes through ChangeApp and Guard into ChangeAppCore, which runs an action such as
 * ApplyDesired or EnableCore and turns failures into per-app card errors in _appErrors. When the
 * clock check blocks an action, ChangeAppCore keeps that action in _pendingClockAction so
 * CheckClockAgain can replay it. RetryServerAction sets _serverWaiting while it retries, and
 * ServerMessage reports that state. Most state changes raise Changed so the UI can refresh.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SyvoLio.Core;
namespace SyvoLio.Desktop;
internal sealed partial class SyvoLioClient:IAsyncDisposable
{
    readonly ClockMeasurement _clock;
    Task? _clockLoop;
    /// <summary>
    /// The app change that a clock block deferred, with its app id; CheckClockAgain replays it and
    /// CancelClockAction clears it.
    /// </summary>
    Func<Task>? _pendingClockAction;
    string? _pendingClockApp;
    bool _clockPopup;
    int _reconnectFailures;
    DateTimeOffset _nextReconnect;
    AppTraffic[]? _counterSource;
    readonly Func<string> _deviceId;
    readonly TimeSpan _leaseInterval;
    readonly Func<TimeSpan,CancellationToken,Task> _leaseDelay;
    readonly Func<long> _captureTime;
    string? _lastUpdatePath;
    /// <summary>
    /// _serverWaiting is true only while RetryServerAction is waiting between attempts;
    /// RemoveLocally sets _pendingAppsSync and resets _nextAppsSync to its default so a sync is due
    /// right away.
    /// </summary>
    int _syncFailures;bool _pendingAppsSync,_serverWaiting;DateTimeOffset _nextAppsSync;
    /// <summary>
    /// Caps the total time RetryServerAction keeps retrying one action.
    /// </summary>
    readonly TimeSpan _actionRetryWindow;
    CancellationTokenSource? _leasePollLife;
    const string ServerBusyMessage="Server busy. Retrying; apps stay connected.";
    readonly HttpClient _api;
    readonly Action _routingPreflight;
    CancellationTokenSource _networkLife;
    readonly ITunnelSession _session;
    readonly string _preferencesPath;
    readonly RememberedSessionStore _remembered;
    readonly ClientApiLog _apiLog;
    readonly LibraryCache _library;
    readonly LibraryRefreshSchedule _librarySchedule;
    readonly TimeProvider _libraryClock;
    Task? _libraryLoop;
    bool _libraryRefreshing;
    string? _banReason;
    string? _signInNotice;
    readonly Func<ProbeEndpoint,CancellationToken,Task<TargetProbe>> _directProbe;
    Task<TargetProbe[]>? _workerProbes;
    string? _workerProbeMethod;
    DateTimeOffset? _workerProbeSession;
    string? _token;
    string? _email;
    string? _notice;
    string? _displayName;
    readonly LocationLatency _latencies;
    Task? _probes;
    Task? _leaseTask;
    CancellationTokenSource? _leaseLife;
    bool _busy,_restoring,_remember,_networkingPrepared;
    double _uploadSpeed,_downloadSpeed;
    public const string RouteTargetsError="Couldn't load locations. Check your connection and retry.";
    string? _sendingReportId;
    SupportReportQueue _supportQueue;
    Task? _reportLoop;
    bool _troubleshootRunning;
    TroubleshootReport _troubleshootReport;
    string? _reportOwner;
    bool _sendingReport;
    UpdateService _updates;
    readonly Action<string> _launchUpdate;
    VerifiedUpdate _availableUpdate;
    bool _updateRequired,_installing,_updateLaunched;
    Task? _updateLoop;
    UpdateProgress _updateProgress;
    string? _updateError;
    FileStream? _heldInstaller;
    ReleaseVersion _latestUpdateHint;
    Task? _hintUpdateCheck;
    bool _checkingUpdates;
    TaskCompletionSource? _updateCheckCompletion;
    DateTimeOffset? _lastUpdateCheck;
    DateTimeOffset? _lastManualUpdateCheck;
    string? _updateCheckError;
    /// <summary>
    /// Sets the running flag and drops any previous report before work starts, so the UI never
    /// shows a stale report during the run.
    /// </summary>
    public async Task RunTroubleshoot()
    {
        // RunDiagnosticAsync (SyvoLioClient.Troubleshoot.cs) sets and clears the running flag itself and
        // takes _gate only for its temporary connection, so it does not run inside Guard.
        try{await RunDiagnosticAsync();}
        catch(AccountBannedException){_troubleshootReport=null;}
    }
    /// <summary>
    /// Snapshot for the UI: title is empty without evidence, and canRetry is true only while an
    /// action is waiting on the clock.
    /// </summary>
    object ClockState()=>new{blocked=ClockGuard.Blocked(_clock.Evidence),warning=ClockGuard.Warning(_clock.Evidence),offset=_clock.Evidence?.OffsetMilliseconds,title=_clock.Evidence is null?"" : ClockGuard.Title(_clock.Evidence),popup=_clockPopup,canRetry=_pendingClockAction is not null};
    async Task CheckClock(bool force=false,CancellationToken cancellation=default)
    {
        if(Banned)return;
        // The linked token cancels the measurement when the client shuts down, networking restarts
        // or the caller cancels.
        using var checking=CancellationTokenSource.CreateLinkedTokenSource(_life.Token,_networkLife.Token,cancellation);
        // A cancellation caused by a ban is swallowed; any other cancellation propagates.
        try{await _clock.Measure(force,checking.Token);}catch(OperationCanceledException) when(Banned){return;}
        // Only card errors that come from the clock are revisited; ToArray copies the keys because
        // the loop edits _appErrors.
        foreach(var id in _appErrors.Where(e=>e.Value.StartsWith("PC clock is ",StringComparison.Ordinal)).Select(e=>e.Key).ToArray())
        {
            // While the clock is still blocked, the card text is refreshed with the current
            // evidence; otherwise the error is cleared.
            if(ClockGuard.Blocked(_clock.Evidence))_appErrors[id]=ClockGuard.CardError(_clock.Evidence!);else _appErrors.Remove(id);
        }
        Changed?.Invoke();
    }
    async Task RequireClock(CancellationToken cancellation=default)
    {
        // A non-forced check; ChangeAppCore catches the ClockSkewException thrown below and keeps
        // the action for CheckClockAgain.
        await CheckClock(false,cancellation);
        if(ClockGuard.Blocked(_clock.Evidence))throw new ClockSkewException(_clock.Evidence!);
    }
    public Task CheckClockAgain()=>Guard(async()=>
    {
        await CheckClock(true);
        // If the clock is still blocked, the pending action stays so the popup can offer another
        // retry.
        if(ClockGuard.Blocked(_clock.Evidence))return;
        var action=_pendingClockAction;var id=_pendingClockApp;
        // The pending action is cleared before replay, so a new skew during replay can store it
        // again.
        CancelClockAction();
        // The replay calls ChangeAppCore directly with localOnly false, so a login is required
        // even when the action was a local change.
        if(action is not null && id is not null){RequireLogin();await ChangeAppCore(id,action,false);}
    });
    public void CancelClockAction(){_clockPopup=false;_pendingClockAction=null;_pendingClockApp=null;Changed?.Invoke();}
    public Task RefreshClock()=>Guard(()=>CheckClock(true));
    async Task ClockLoop()
    {
        try
        {
            await CheckClock();
            while(!_life.IsCancellationRequested)
            {
                // After the first check, the clock is measured again with force every 10 minutes,
                // but only while a session exists.
                await Task.Delay(TimeSpan.FromMinutes(10),_life.Token);
                if(_session.HasSession)await CheckClock(true);
            }
        }
        catch(OperationCanceledException) when(_life.IsCancellationRequested){}
    }
    /// <summary>
    /// A message from an active retry takes priority over the generic busy message.
    /// </summary>
    string? ServerMessage=>_serverWaiting?_serverWaitMessage:
        _syncFailures>0 || _leases.Values.Any(l=>l.Failures>0)?ServerBusyMessage:null;
    /// <summary>
    /// Backoff doubles from 5 s: 1 failure gives 5 s, 2 give 10 s, 3 give 20 s, 4 or more would
    /// give 40 s but are capped at 30 s; 0 failures gives 2.5 s.
    /// </summary>
    static TimeSpan RetryBackoff(int failures)=>TimeSpan.FromSeconds(Math.Min(30,5*Math.Pow(2,Math.Min(3,failures-1))));
    /// <summary>
    /// Transport errors, timeouts, cancellations and any 5xx status count as the server being
    /// unavailable.
    /// </summary>
    static bool ServerUnavailable(Exception error)=>error is HttpRequestException or TimeoutException or OperationCanceledException ||
        error is ApiException api && (int)api.StatusCode>=500;
    /// <summary>
    /// Retries the action every 3 s until it succeeds, fails with a non-server error or the retry
    /// window runs out.
    /// </summary>
    async Task<JsonObject> RetryServerAction(Func<CancellationToken,Task<JsonObject>> action)
    {
        using var deadline=CancellationTokenSource.CreateLinkedTokenSource(_life.Token,_networkLife.Token);
        deadline.CancelAfter(_actionRetryWindow);Exception? lastFailure=null;
        try
        {
        while(true)
        {
            try{return await action(deadline.Token);}
            catch(Exception error) when(ServerUnavailable(error) && !_life.IsCancellationRequested)
            {
                // Once the deadline cancels an attempt after an earlier failure, this rethrow
                // reaches the outer catch, which reports the earlier failure rather than the
                // cancellation.
                if(error is OperationCanceledException && deadline.IsCancellationRequested && lastFailure!=null)throw;
                lastFailure=error;_serverWaitMessage=ApiFailure.Message(error);_serverWaiting=true;Changed?.Invoke();
                await Task.Delay(TimeSpan.FromSeconds(3),deadline.Token);
            }
        }
        }
        catch(OperationCanceledException) when(!_life.IsCancellationRequested)
        {
            // Capacity errors keep their ApiException so callers can act on the code; anything
            // else is wrapped in an IOException, with TimeoutException used if no attempt ever
            // failed.
            if(lastFailure is ApiException{Code:"server_full" or "server_unavailable"})throw lastFailure;
            throw new IOException(ApiFailure.Final(lastFailure??new TimeoutException()),lastFailure);
        }
        finally
        {
            // The waiting flag is cleared on success, failure and shutdown alike.
            _serverWaiting=false;Changed?.Invoke();
        }
    }
    /// <summary>
    /// An app whose "enabled" flag is missing counts as enabled; a missing or disabled app throws.
    /// </summary>
    JsonObject CatalogGame(string id)=>_games.OfType<JsonObject>().FirstOrDefault(g=>g["id"]!.ToString()==id && (g["enabled"]?.GetValue<bool>()??true)) ??
        throw new ArgumentException("This app is no longer available. Refresh your library.");
    public Task Connect(string? gameId)=>AddApp(gameId ?? "");
    public Task AddApp(string gameId)=>ChangeApp(gameId,()=>AddAndEnableAppAsync(gameId));
    public Task SetAppEnabled(string gameId,bool enabled)=>ChangeApp(gameId,()=>EnableCore(gameId,enabled),!enabled);
    /// <summary>
    /// Removal runs locally; the server learns of it through the pending apps sync.
    /// </summary>
    public Task RemoveApp(string gameId)=>ChangeApp(gameId,()=>RemoveAppPreference(gameId),true);
    /// <summary>
    /// The choice lives in Preferences.Locations: "auto" (also for a null choice) or a location id
    /// the game supports.
    /// </summary>
    public Task ChooseLocation(string gameId,string? choice)=>ChangeApp(gameId,()=>SelectLocation(gameId,choice??"auto"));
    void CancelLeasePoll()
    {
        // The poll source may already be disposed, so that exception is ignored.
        try{_leasePollLife?.Cancel();}catch(ObjectDisposedException){}
    }
    Task ChangeApp(string id,Func<Task> action,bool localOnly=false)
    {
        // Local-only changes (disable, remove) cancel a pending lease poll before Guard runs.
        if(localOnly)CancelLeasePoll();
        return Guard(()=>ChangeAppCore(id,action,localOnly));
    }
    async Task ChangeAppCore(string id,Func<Task> action,bool localOnly=false)
    {
        if(!localOnly)RequireLogin();CancelClockAction();
        try
        {
            await action();
            // An app running on fallback keeps its error text after success.
            if(!_fallbackApps.ContainsKey(id))_appErrors.Remove(id);
        }
        catch(AccountBannedException){throw;}
        catch(AdministratorPermissionCancelledException)
        {
            StopReconnect("Administrator permission was cancelled. Turn the app off and on to retry.");
            throw;
        }
        catch(ClockSkewException error)
        {
            // A clock skew is not rethrown: the action is kept, the popup is shown and the card
            // shows the clock error.
            _pendingClockAction=action;_pendingClockApp=id;_clockPopup=true;
            _appErrors[id]=ClockGuard.CardError(error.Clock);SavePreferences();
        }
        catch(UpdateRequiredException error)
        {
            if(!_fallbackApps.ContainsKey(id))_appErrors.Remove(id);
            await HandleUpdateRequired(error);
        }
        catch(Exception error)
        {
            // The server's app limit is clamped to 0..10, e.g. 15 becomes 10 and -1 becomes 0.
            if(error is ApiException{MaxApps:int configured})_maxApps=Math.Clamp(configured,0,10);
            // The error goes on the app the server names, which can differ from the app being
            // changed.
            var targetId=(error is ApiException{GameId:string failedId} ? failedId : id);
            if(!_fallbackApps.ContainsKey(targetId))_appErrors[targetId]=error.Message;
            SavePreferences();throw;
        }
    }
    async Task EnableCore(string gameId,bool enabled)
    {
        var index=Preferences.ConnectionApps.FindIndex(a=>a.GameId==gameId);
        if(index<0)throw new ArgumentException("Add this app from the library first.");
        var before=Preferences.ConnectionApps[index];
        // Enabling checks the catalog before preferences change, so a withdrawn app fails without
        // any edit.
        if(enabled)CatalogGame(gameId);
        Preferences.ConnectionApps[index]=before with{Enabled=enabled};
        try
        {
            // Disabling only removes the app locally; the server learns of it through the pending
            // apps sync.
            if(enabled)await ApplyDesired(gameId);else await RemoveLocally(gameId);
            SavePreferences();
        }
        catch{if(!Banned)Preferences.ConnectionApps[index]=before;throw;}
    }
    async Task<JsonArray> DesiredRequest(string? retry=null,bool reconnect=false,CancellationToken? cancellation=null)
    {
        // Fallback apps are left out unless this call retries that app or reconnects an app in
        // _reconnectApps.
        var desired=Preferences.ConnectionApps.Where(a=>a.Enabled && (!_fallbackApps.ContainsKey(a.GameId) || a.GameId==retry || reconnect && _reconnectApps.Contains(a.GameId))).ToArray();
        // With _maxApps at 0, any enabled app is rejected here.
        if(desired.Length>_maxApps)throw new InvalidOperationException($"Up to {_maxApps} apps can run at once.");
        var apps=new JsonArray();
        foreach(var app in desired)
        {
            var supported=Supported(CatalogGame(app.GameId));
            var choice=LocationSelection.Choice(Preferences.Locations,app.GameId,supported.Select(s=>s.Id));
            // Auto mode measures latency first and then sends the ranked server order; manual mode
            // sends only server_id.
            if(choice=="auto")await _latencies.Measure(supported,false,cancellation??_networkLife.Token);
            apps.Add(new JsonObject{
                ["game_id"]=app.GameId,["mode"]=choice=="auto"?"auto":"manual",
                ["server_id"]=choice=="auto"?null:choice,
                ["server_order"]=choice=="auto"?new JsonArray(_latencies.Rank(supported).Select(s=>JsonValue.Create(s.Id)).ToArray()):null});
        }
        return apps;
    }
    Task<JsonObject> PutApps(JsonArray apps,CancellationToken token=default,bool clientTime=true)=>
        Api("apps",HttpMethod.Put,new{device_id=_deviceId(),preset="shadowsocks-2022",apps},token,clientTime);
    static void ValidateLeaseData(JsonObject data)
    {
        // The lease state must be 1 to 64 characters and expires must be positive and at most the
        // shown bound.
        if(data["state"]?.GetValue<string>() is not {Length:>0 and <=64} ||
           data["expires"]?.GetValue<long>() is not ( >0 and <=253402300799))
            throw new IOException("The server returned an invalid lease.");
        // These reads fail if a present field has the wrong type; the values themselves are
        // discarded.
        data["upload"]?.GetValue<ulong>();data["download"]?.GetValue<ulong>();data["stats_reported_at"]?.GetValue<long>();
    }
    /// <summary>
    /// Leases are read first and keyed by connection id; apps then refer to them by lease_id, and
    /// any mismatch throws an IOException.
    /// </summary>
    static (Dictionary<string,LiveConnectionApp> Apps,Dictionary<string,LiveConnectionLease> Leases) ReadApps(JsonObject result)
    {
        var leases=new Dictionary<string,LiveConnectionLease>();
        var apps=new Dictionary<string,LiveConnectionApp>();
        var leaseItems=result["leases"]!.AsArray();var appItems=result["apps"]!.AsArray();
        // The server may return at most 10 apps and 10 leases.
        if(leaseItems.Count>10 || appItems.Count>10)
            throw new IOException("The server returned too many apps or leases.");
        foreach(var item in leaseItems)
        {
            ValidateLeaseData(item!["connection"]!.AsObject());
            var config=item["configuration"]!;var location=item["location"]!;
            if(config["engine"]!.ToString()!="sing-box" || config["protocol"]!.ToString()!="shadowsocks")
                throw new IOException("This connection profile requires an updated SyvoLio client.");
            // The outbound tag comes from the location id, e.g. location "fra" becomes tag
            // "srv-fra".
            var tag="srv-"+location["id"]!;
            leases.Add(item["connection"]!["id"]!.ToString(),new LiveConnectionLease(item["connection"]!.DeepClone().AsObject(),
                new TunnelOutbound(tag,config["host"]!.ToString(),config["port"]!.GetValue<int>(),config["method"]!.ToString(),config["password"]!.ToString())));
        }
        foreach(var item in appItems)
        {
            var gameId=item["game_id"]!.ToString();
            var leaseId=item["lease_id"]!.ToString();
            // An app naming an unknown lease throws here.
            var lease=leases[leaseId];
            var selected=leaseItems.Single(l=>l!["connection"]!["id"]!.ToString()==leaseId)["location"]!.DeepClone().AsObject();
            selected["host"]=lease.Outbound.Host;
            selected["mode"]=item["mode"]!.ToString();
            // The app's server_id must equal the location of its lease.
            if(item["server_id"]!.ToString()!=selected["id"]!.ToString())
                throw new IOException("The server returned inconsistent app locations.");
            var rule=item["routing_rules"]!;
            // Only process-name and folder-name rules are understood; any other mode asks for an
            // update.
            var rules=rule["mode"]!.ToString() switch
            {
                "process-names"=>new AppRoutingRules(rule["process_names"]!.AsArray().Select(n=>n!.ToString()).ToArray()),
                "folder-name"=>new AppRoutingRules(Array.Empty<string>(),rule["folder_name"]!.ToString()),
                _=>throw new IOException("This app requires an updated routing rule.")
            };
            apps.Add(gameId,new LiveConnectionApp(gameId,item["name"]!.ToString(),leaseId,selected["id"]!.ToString(),selected,rules,lease.Outbound.Host,lease.Outbound.Port));
        }
        // Every lease must be used by at least one app.
        if(leases.Keys.Any(id=>!apps.Values.Any(a=>a.LeaseId==id)))
            throw new IOException("The server returned an unused lease.");
        // The combined outbound and app policy is validated only when apps exist.
        if(apps.Count>0)Policy(apps,leases).Validate();
        return (apps,leases);
    }
    static ConnectionsPolicy Policy(Dictionary<string,LiveConnectionApp> apps,Dictionary<string,LiveConnectionLease> leases)=>new()
    {
        Outbounds=[.. leases.Values.Select(l=>l.Outbound)],
        Apps=[.. apps.Values.Select(a=>new TunnelApp(a.GameId,leases[a.LeaseId].Outbound.Tag,a.Rules))]
    };
    void EnsureLeaseLoop()
    {
        if(_life.IsCancellationRequested)return;
        // A new loop starts only when none exists or the previous one has finished; the old token
        // source is disposed first.
        if(_leaseTask is null || _leaseTask.IsCompleted)
        {
            _leaseLife?.Dispose();_leaseLife=CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            _leaseTask=LeaseLoopAsync(_leaseLife.Token);
        }
    }
    async Task RemoveLocally(string gameId)
    {
        // New collections are built without the app, keeping only leases that remaining apps still
        // use.
        var apps=_liveApps.Where(a=>a.Key!=gameId).ToDictionary(a=>a.Key,a=>a.Value);
        var leases=_leases.Where(l=>apps.Values.Any(a=>a.LeaseId==l.Key)).ToDictionary(l=>l.Key,l=>l.Value);
        var fallback=_fallbackApps.Values.Where(a=>a.GameId!=gameId).ToArray();
        // The worker is updated before the fields are replaced, so a failure here leaves the live
        // state unchanged.
        await ApplyWorker(apps,leases,fallback);
        _liveApps=apps;_leases=leases;
        _fallbackApps.Remove(gameId);_appErrors.Remove(gameId);_reconnectApps.Remove(gameId);
        PruneProbeSamples();
        // The server's app list is trimmed to the remaining apps.
        _serverApps=new JsonArray([.. _serverApps.Where(a=>apps.ContainsKey(a!["game_id"]!.ToString())).Select(a=>a!.DeepClone())]);
        _pendingAppsSync=true;_nextAppsSync=default;_syncFailures=0;
        EnsureLeaseLoop();UpdateTotals();
    }
}
