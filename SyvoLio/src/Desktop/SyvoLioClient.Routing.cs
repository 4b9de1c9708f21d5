/*
 * Keeps the set of routed apps in step across the server, the networking session and local state,
 * and falls back to the normal connection when any step fails. ApplyWorker is the hub:
 * SyncRemovedApps, StopLease and the disconnect paths build live app and lease dictionaries and
 * hand them to it, and it disconnects, updates a running session or starts a new one. A background
 * lease loop, serialized by _gate, polls leases, retries fallbacks and turns bans, expired
 * sign-ins, required updates and unexpected failures into disconnects or fallback. Apps in
 * fallback carry a per-app error, and QueueReconnect schedules them for another try with capped
 * backoff. Traffic counters from session snapshots feed per-app rates, totals and history.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

internal sealed partial class SyvoLioClient : IAsyncDisposable
{
    /// <summary>
    /// Pushes _serverApps with PutApps when a sync is pending and due, checks that the server
    /// accepted exactly those game ids, applies the result to the worker and only then commits
    /// _liveApps and _leases. Bans, unauthorized responses and caller cancellation propagate;
    /// anything else, including the three-second deadline firing, reschedules the attempt with
    /// RetryBackoff on a growing failure count.
    /// </summary>
    private async Task SyncRemovedApps(CancellationToken token, DateTimeOffset now)
    {
        // A default _nextAppsSync means the sync is due at once.
        if (!_pendingAppsSync || now < _nextAppsSync) return;
        try
        {
            // Linked so that the three-second limit applies to this call while the caller's token
            // can still cancel it.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            var accepted = ReadApps(await PutApps(_serverApps, deadline.Token));
            // Both id lists are sorted before comparing, so order is ignored but any missing or
            // extra id fails; desired {a,b} against accepted {b,a} passes, accepted {a} throws.
            if (!accepted.Apps.Keys.OrderBy(x => x).SequenceEqual(
                _serverApps.Select(a => a!["game_id"]!.ToString()).OrderBy(x => x)))
                throw new IOException("The server returned a different desired app set.");
            // Applied before the fields are assigned, so if ApplyWorker throws the previous live
            // apps and leases stay and the sync is retried later.
            await ApplyWorker(accepted.Apps, accepted.Leases, _fallbackApps.Values);
            (_liveApps, _leases) = accepted;
            _pendingAppsSync = false;
            _syncFailures = 0;
        }
        catch (AccountBannedException) { throw; }
        catch (ApiException e) when (e.StatusCode == System.Net.HttpStatusCode.Unauthorized) { throw; }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (UpdateRequiredException e)
        {
            // A required update is handled and then retried with the same backoff as other
            // failures.
            await HandleUpdateRequired(e, token);
            _nextAppsSync = now + RetryBackoff(++_syncFailures);
        }
        catch { _nextAppsSync = now + RetryBackoff(++_syncFailures); }
    }
    /// <summary>
    /// Brings the session in line with the given apps and leases. An empty policy disconnects; a
    /// running session gets an update; otherwise counters are reset, capture is prepared, every
    /// lease is re-read and must be active and unexpired, and the session connects. Finally
    /// _silentTunnels is rebuilt per game id and lease id. Any failure throws, and the caller
    /// decides on fallback.
    /// </summary>
    private async Task ApplyWorker(
        Dictionary<string, LiveConnectionApp> apps,
        Dictionary<string, LiveConnectionLease> leases,
        IEnumerable<LiveConnectionApp> fallback,
        CancellationToken? cancellation = null,
        bool reconnect = false)
    {
        // Checked first so no session work starts for a banned account.
        RequireNotBanned();
        var operationToken = cancellation ?? _networkLife.Token;
        var policy = Policy(apps, leases);
        // With no apps the session is torn down and "disconnect" is recorded as the last update
        // path.
        if (policy.Apps.Count == 0)
        {
            await _session.DisconnectAsync();
            _silentTunnels.Clear();
            _lastUpdatePath = "disconnect";
            return;
        }
        Dictionary<string, long>? startupConfirmations = null;
        // A factory, so each call builds a fresh request with grants evaluated at that moment.
        var request = () => new TunStartRequest(
            policy, null, null, _referenceIp, Grants(leases, startupConfirmations));
        if (_session.HasSession)
        {
            _lastUpdatePath = await _session.UpdateAsync(request(), operationToken);
            // A "restart" result clears _silentTunnels so every app gets a new entry at the end of
            // this method.
            if (_lastUpdatePath == "restart")
                _silentTunnels.Clear();
            // Drops the recorded original lease of any app that is gone or whose lease id has
            // changed.
            foreach (var id in _diagnosticOriginalLeases.Keys.ToArray())
                if (!apps.TryGetValue(id, out var app) || app.LeaseId != _diagnosticOriginalLeases[id])
                    _diagnosticOriginalLeases.Remove(id);
            // Only apps never seen in a policy get their current lease recorded as original; apps
            // already seen keep what they have.
            foreach (var app in apps.Values)
                if (!_diagnosticSeenApps.Contains(app.GameId))
                    _diagnosticOriginalLeases[app.GameId] = app.LeaseId;
            // Marked seen after the step above, so apps new to this update are recorded exactly
            // once.
            foreach (var app in policy.Apps)
                _diagnosticSeenApps.Add(app.GameId);
        }
        else
        {
            // A new session starts traffic state from zero; a null _counterSource makes the next
            // SampleAppTraffic resample.
            _silentTunnels.Clear();
            _appTraffic.Clear();
            _trafficHistory.Clear();
            _counterSource = null;
            _lastStats = new TrafficStats(0, 0);
            Diagnostic?.Invoke("worker-start");
            if (reconnect)
                await _session.PrepareReconnectCaptureAsync(request(), operationToken);
            else
                await _session.PrepareCaptureAsync(request(), operationToken);
            Diagnostic?.Invoke("worker-prepared");
            startupConfirmations = new();
            foreach (var (id, lease) in leases)
            {
                // Example: a lease with expires 1000 when _captureTime() returns 1000 throws,
                // since expiry must be strictly later.
                var data = (await Api($"connections/{id}", cancellation: operationToken))["connection"]!
                    .AsObject();
                ValidateLeaseData(data);
                if (data["state"]?.ToString() != "active" || data["expires"]!.GetValue<long>()
                    <= _captureTime())
                    throw new IOException("Connection expired before routing started. Using normal connection.");
                // Fresh server data replaces the lease's data, so UpdateTotals and EarliestExpiry read
                // confirmed values.
                lease.Data = data;
                startupConfirmations[id] = _captureTime() + 20;
            }
            request = () => new TunStartRequest(
                policy, null, null, _referenceIp, Grants(leases, startupConfirmations));
            Diagnostic?.Invoke("startup-leases-confirmed");
            if (reconnect)
                await _session.ConnectReconnectAsync(request(), operationToken);
            else
                await _session.ConnectAsync(request(), operationToken);
            // After a fresh start every current app's lease counts as original and the seen set
            // holds only policy apps.
            _lastUpdatePath = "start";
            _diagnosticOriginalLeases.Clear();
            foreach (var app in apps.Values)
                _diagnosticOriginalLeases[app.GameId] = app.LeaseId;
            _diagnosticSeenApps.Clear();
            foreach (var app in policy.Apps)
                _diagnosticSeenApps.Add(app.GameId);
            Diagnostic?.Invoke("worker-active");
        }
        // Entries whose app is gone or whose lease changed are removed so the loop below recreates
        // them.
        foreach (var id in _silentTunnels.Keys.ToArray())
            if (!apps.TryGetValue(id, out var app) || app.LeaseId != _silentTunnels[id].LeaseId)
                _silentTunnels.Remove(id);
        foreach (var app in apps.Values)
        {
            if (!_silentTunnels.ContainsKey(app.GameId))
            {
                // A new entry starts from the snapshot's upload counter; without one it starts at
                // 0 if the app still holds its original lease and at null otherwise. Example:
                // original lease L1, current lease L2, no snapshot entry gives null.
                _silentTunnels[app.GameId] = (
                    app.LeaseId,
                    new SilentTunnel(_session.Snapshot.Apps?.FirstOrDefault(c => c.GameId == app.GameId)?.Upload
                        ?? (_diagnosticOriginalLeases.GetValueOrDefault(app.GameId) == app.LeaseId ? 0UL : default(ulong?))));
            }
        }
    }
    public Task DisconnectAll()
    {
        // The current lease poll is cancelled first, then DisconnectCore runs through Guard.
        CancelLeasePoll();
        return Guard(DisconnectCore);
    }
    public Task Disconnect() => DisconnectAll();
    /// <summary>
    /// Persisted at once, so no app stays enabled after a full disconnect.
    /// </summary>
    private void DisableAll()
    {
        Preferences.ConnectionApps = Preferences.ConnectionApps
            .Select(a => a with { Enabled = false }).ToList();
        SavePreferences();
    }
    /// <summary>
    /// Resets in-memory routing and reconnect state; only errors of apps that were in fallback are
    /// removed, so other apps keep theirs.
    /// </summary>
    private void ClearLive()
    {
        ClearReconnect();
        _pendingAppsSync = false;
        _syncFailures = 0;
        _silentTunnels.Clear();
        _liveApps.Clear();
        _leases.Clear();
        foreach (var id in _fallbackApps.Keys)
            _appErrors.Remove(id);
        _fallbackApps.Clear();
        _serverApps = new();
        _uploadSpeed = _downloadSpeed = 0;
    }
    /// <summary>
    /// The lease loop is cancelled and awaited, with its failure ignored, before any state is
    /// cleared, so it cannot act on half-cleared state.
    /// </summary>
    private async Task DisconnectCore()
    {
        CancelClockAction();
        _leaseLife?.Cancel();
        if (_leaseTask is not null)
        {
            try { await _leaseTask; }
            catch { }
            _leaseTask = null;
        }
        _leaseLife?.Dispose();
        _leaseLife = null;
        // Computed before ClearLive empties these collections.
        var hadApps = _liveApps.Count > 0 || _fallbackApps.Count > 0 || _pendingAppsSync;
        if (_session.HasSession)
            _lastStats = _session.Snapshot.Stats;
        await _session.DisconnectAsync();
        ClearLive();
        DisableAll();
        _localProbes.Clear();
        PruneProbeSamples();
        _ = FlushSupportReports();
        // If anything had been routed and the client is still signed in and alive, an immediate
        // sync pushes the now empty _serverApps to the server.
        if (hadApps && _token is not null && !_life.IsCancellationRequested)
        {
            _pendingAppsSync = true;
            _nextAppsSync = default;
            EnsureLeaseLoop();
        }
    }
    private void UpdateTotals()
    {
        // Sums upload and download across all lease data; a missing field counts as zero.
        _session.UpdateServerStats(_leases.Values.Aggregate(0UL, (n, l) => n + (l.Data["upload"]?.GetValue<ulong>() ?? 0)),
            _leases.Values.Aggregate(0UL, (n, l) => n + (l.Data["download"]?.GetValue<ulong>() ?? 0)));
    }
    /// <summary>
    /// Handles a lease the server ended. A ban reason goes straight to HandleBan; otherwise the
    /// lease's apps move to fallback with the reason, the lease and its apps leave _serverApps, and
    /// the worker is reapplied, with its failure wrapped in WorkerPolicyException.
    /// </summary>
    private async Task StopLease(string id, string reason,
        CancellationToken token = default)
    {
        if (reason == "account_banned")
        {
            await HandleBan(new AccountBannedException(
                "Sign in again to see the reason."));
            return;
        }
        var affected = _liveApps.Values.Where(a => a.LeaseId == id).ToArray();
        foreach (var app in affected)
        {
            // Example: reason "expired" yields "Using normal connection. expired."
            _appErrors[app.GameId] = "Using normal connection. "
                + (reason == "update_required" ? "Update required — Install update" : reason) + ".";
            _fallbackApps[app.GameId] = app;
            _liveApps.Remove(app.GameId);
            _reconnectApps.Remove(app.GameId);
        }
        // Only these two reasons queue an automatic reconnect; other reasons leave apps on the
        // normal connection.
        if (reason is "lease status unconfirmed" or "expired")
            QueueReconnect(affected.Select(a => a.GameId));
        _leases.Remove(id);
        // Deep clones give the new array its own nodes, since a JsonNode can have only one parent.
        _serverApps = new(_serverApps.Where(a => _liveApps.ContainsKey(a!["game_id"]!.ToString()))
            .Select(a => a!.DeepClone()).ToArray());
        try { await ApplyWorker(_liveApps, _leases, _fallbackApps.Values); }
        catch (Exception e) { throw new WorkerPolicyException(e); }
        SavePreferences();
        UpdateTotals();
        if (reason == "update_required")
            await HandleUpdateRequired(new UpdateRequiredException("Update required — Install update"), token);
    }
    private bool ReconnectPermitted
        => SignedIn && !Banned && !_updateRequired && !_updateLaunched && _session.AutomaticReconnectAllowed;
    /// <summary>
    /// Failures 1, 2 and 3 or more give 3, 6 and 10 seconds (12 capped); zero or less clamps to 3
    /// seconds.
    /// </summary>
    internal static TimeSpan ReconnectBackoff(int failures)
        => TimeSpan.FromSeconds(Math.Min(10, 3 * Math.Pow(2, Math.Clamp(failures - 1, 0, 2))));
    private void ClearReconnect()
    {
        _reconnectApps.Clear();
        _reconnectFailures = 0;
        _nextReconnect = default;
    }
    private void StopReconnect(string reason)
    {
        // Only queued apps still in fallback get the reason as their error.
        foreach (var id in _reconnectApps)
            if (_fallbackApps.ContainsKey(id))
                _appErrors[id] = "Using normal connection. " + reason;
        ClearReconnect();
    }
    /// <summary>
    /// Queues only apps in fallback that are enabled in preferences.
    /// </summary>
    private void QueueReconnect(IEnumerable<string> ids)
    {
        if (!ReconnectPermitted)
            return;
        // Taken before adding, so the backoff timer is set only when the queue was empty and later
        // additions do not push it out.
        var first = _reconnectApps.Count == 0;
        foreach (var id in ids)
            if (_fallbackApps.ContainsKey(id)
                && Preferences.ConnectionApps.Any(a => a.GameId == id && a.Enabled))
                _reconnectApps.Add(id);
        if (_reconnectApps.Count == 0)
            return;
        if (first)
        {
            _reconnectFailures = 0;
            _nextReconnect = DateTimeOffset.UtcNow + ReconnectBackoff(1);
        }
        EnsureLeaseLoop();
    }
    /// <summary>
    /// Clearing _nextReconnect lets a queued reconnect run on the next loop pass instead of waiting
    /// out its backoff.
    /// </summary>
    public Task NetworkChanged()
    {
        CancelLeasePoll();
        return Guard(() =>
        {
            if (ReconnectPermitted && _reconnectApps.Count > 0)
            {
                _nextReconnect = default;
                EnsureLeaseLoop();
            }
            return Task.CompletedTask;
        });
    }
    /// <summary>
    /// Credentials are deleted and sign-in cleared after the apps move to fallback, and the notice
    /// is left for display.
    /// </summary>
    private async Task SignInExpired()
    {
        await _session.DisconnectAsync();
        MoveToFallback("Your sign-in has expired. Please sign in again.");
        _remembered.Delete();
        ClearSignIn();
        _signInNotice = "Your sign-in has expired. Please sign in again.";
    }
    /// <summary>
    /// Each pass waits _leaseInterval, takes _gate and publishes a linked source in _leasePollLife
    /// so that pass alone can be cancelled while the loop goes on. Bans, unauthorized responses,
    /// outer cancellation and sign-out end the loop; other failures fault routing and the loop
    /// continues.
    /// </summary>
    private async Task LeaseLoopAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                await _leaseDelay(_leaseInterval, token);
                await _gate.WaitAsync(token);
                using var polling = CancellationTokenSource.CreateLinkedTokenSource(token);
                _leasePollLife = polling;
                try
                {
                    // A faulted session, or one whose capture the worker interrupted, is moved to
                    // fallback before polling.
                    if (_session.HasSession && _session.Snapshot.State is ConnectionState.Faulted or ConnectionState.Reconnecting)
                        await FaultRouting();
                    await PollLeases(polling.Token);
                    await RetryFallback(polling.Token);
                    // Returning here still runs the finally, which releases _gate.
                    if (!SignedIn)
                        return;
                }
                catch (AccountBannedException e)
                {
                    await HandleBan(e);
                    return;
                }
                catch (UpdateRequiredException e)
                {
                    await HandleUpdateRequired(e, polling.Token);
                }
                catch (ApiException e) when (e.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await SignInExpired();
                    return;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (OperationCanceledException) when (polling.IsCancellationRequested) { }
                catch (Exception e)
                {
                    // Only the exception type name is logged.
                    Diagnostic?.Invoke("lease-loop-interrupted type=" + e.GetType().Name);
                    await FaultRouting();
                }
                finally
                {
                    _leasePollLife = null;
                    _gate.Release();
                    Changed?.Invoke();
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
    /// <summary>FaultRouting's notice; ApplyDesired drops it once no app is left in fallback.</summary>
    private const string TunnelStoppedNotice = "Tunnel stopped. Using normal connection.";
    internal async Task FaultRouting()
    {
        // Does nothing once banned.
        if (Banned)
            return;
        _notice = TunnelStoppedNotice;
        await _session.FaultAsync(_notice);
        // Reconnect is requested, so live apps are queued to try again.
        MoveToFallback("Networking worker stopped.", reconnect: true);
        Changed?.Invoke();
        // Clearing the server-side app set gets at most three seconds, and its failure is ignored.
        using var cleanup = CancellationTokenSource.CreateLinkedTokenSource(_life.Token, _networkLife.Token);
        cleanup.CancelAfter(TimeSpan.FromSeconds(3));
        try { await PutApps(new JsonArray(), cleanup.Token, true); }
        catch { }
    }
    private void MoveToFallback(string reason, bool reconnect = false)
    {
        // Collected before ClearLive empties the live apps and the reconnect queue.
        var leased = reconnect
            ? _liveApps.Keys.Concat(_reconnectApps).ToArray()
            : [];
        var affected = _liveApps.Values.Concat(_fallbackApps.Values)
            .DistinctBy(a => a.GameId).ToArray();
        ClearLive();
        foreach (var app in affected)
        {
            // Apps no longer enabled are dropped instead of kept in fallback.
            if (Preferences.ConnectionApps.Any(a => a.GameId == app.GameId && a.Enabled))
            {
                _fallbackApps[app.GameId] = app;
                _appErrors[app.GameId] = "Using normal connection. " + reason;
            }
        }
        QueueReconnect(leased);
    }
    private void SampleAppTraffic()
    {
        var apps = _session.Snapshot.Apps;
        // Reference comparison: rates are recomputed only when the snapshot holds a new Apps
        // collection.
        if (apps == _counterSource)
            return;
        _counterSource = apps;
        var now = Stopwatch.GetTimestamp();
        foreach (var app in apps ?? [])
        {
            var previous = _appTraffic.GetValueOrDefault(app.GameId);
            // Rate is the counter change over elapsed seconds; a first sample or a counter that
            // went down gives 0. Example: upload 1,000 then 4,000 after 1.5 seconds gives 2,000
            // per second.
            var seconds = previous.Time == 0 ? 0 : (double)(now - previous.Time) / Stopwatch.Frequency;
            _appTraffic[app.GameId] = (app.Upload, app.Download, now,
                seconds > 0 && app.Upload >= previous.Upload ? (app.Upload - previous.Upload) / seconds : 0,
                seconds > 0 && app.Download >= previous.Download ? (app.Download - previous.Download) / seconds : 0);
        }
        // Totals include only live apps, not fallback ones.
        _uploadSpeed = _liveApps.Keys.Sum(id => _appTraffic.GetValueOrDefault(id).UploadRate);
        _downloadSpeed = _liveApps.Keys.Sum(id => _appTraffic.GetValueOrDefault(id).DownloadRate);
        // Entries for games no longer in preferences are dropped.
        foreach (var id in _appTraffic.Keys.Where(id =>
            !Preferences.ConnectionApps.Any(a => a.GameId == id)).ToArray())
            _appTraffic.Remove(id);
    }
    private void RecordAppTraffic()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var app in Preferences.ConnectionApps)
        {
            if (!_trafficHistory.TryGetValue(app.GameId, out var history))
                _trafficHistory[app.GameId] = history = new AppTrafficHistory();
            var traffic = _appTraffic.GetValueOrDefault(app.GameId);
            // A sample counts as routed only when the app is enabled, live and the session is
            // connected.
            history.Sample(traffic.Upload, traffic.Download,
                app.Enabled && _liveApps.ContainsKey(app.GameId) && Connected, now);
        }
        foreach (var id in _trafficHistory.Keys.Where(id =>
            !Preferences.ConnectionApps.Any(a => a.GameId == id)).ToArray())
            _trafficHistory.Remove(id);
    }
    private object[] ConnectionStates()
    {
        // Sampled first so the returned states use current rates.
        SampleAppTraffic();
        return Preferences.ConnectionApps.Select<ConnectionAppPreference, object>(ConnectionAppState).ToArray();
    }
    internal string ArtworkDirectory => _library.ArtworkDirectory;
    internal DateTimeOffset? NextLibraryRefresh => _librarySchedule.Next;
    private bool LoadLibrary()
    {
        var data = _library.Load();
        // On false the previous _games and _servers stay unchanged.
        if (data is null)
            return false;
        _games = data["games"]!.AsArray();
        _servers = data["servers"]!.AsArray();
        return true;
    }
    private SyvoLio.Core.ConnectionWarning[] CurrentConnectionWarnings()
        => !Banned && ProbeLabels().Any()
            ? _samples.Warnings(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            : [];
    internal SyvoLio.Core.ConnectionWarning? TakeConnectionWarningNotice()
        => _connectionWarningNotice.Take(CurrentConnectionWarnings());
    internal void ConnectionWarningNotified()
        => Diagnostic?.Invoke("connection-warning-notification");
    /// <summary>
    /// With several live apps the first in dictionary order is used.
    /// </summary>
    private JsonObject? LiveLocation => _liveApps.Values.FirstOrDefault()?.Location;
    private string? GameName => _liveApps.Values.FirstOrDefault()?.Name;
    /// <summary>
    /// Earliest expiry across leases; a missing field counts as 0, and no leases gives 0.
    /// </summary>
    private long EarliestExpiry => _leases.Values
        .Select(l => l.Data["expires"]?.GetValue<long>() ?? 0L)
        .DefaultIfEmpty()
        .Min();
    public DesktopPreferences Preferences { get; }
    public event Action? Changed;
    internal event Action<string>? Diagnostic;
    public bool CanDisconnect => !_busy;
    /// <summary>
    /// Connecting, Healthy (what a running session reports) and Degraded count as connected.
    /// </summary>
    public bool Connected => _session.HasSession
        && _session.Snapshot.State is ConnectionState.Connecting or ConnectionState.Connected or ConnectionState.Healthy or ConnectionState.Degraded;
    internal SessionSnapshot CaptureSnapshot => _session.Snapshot;
    public string TrayStatus
    {
        get
        {
            // Priority: reconnecting, then disconnected, then all apps in fallback, then connected
            // with the game name or an app count, plus a tunnel warning when degraded.
            if (_reconnectApps.Count > 0 && ReconnectPermitted)
                return "Reconnecting…";
            if (!Connected)
                return "Disconnected";
            if (_liveApps.Count == 0 && _fallbackApps.Count > 0)
                return "Using your normal connection";
            return "Connected · " + (_liveApps.Count == 1 ? GameName : _liveApps.Count + " apps")
                + (_session.Snapshot.State == ConnectionState.Degraded ? " · Check tunnel" : "");
        }
    }
    private string LocationText => LiveLocation is null
        ? "Choose a location"
        : LocationSelection.Text(ServerLabel(LiveLocation, null), LiveLocation["mode"]?.ToString() ?? "auto");
}
