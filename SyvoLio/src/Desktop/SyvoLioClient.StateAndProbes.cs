/*
 * Covers the client's signed-in operations, the live UI snapshot, latency probing and
 * support-report queueing. Public operations run one at a time through Guard, which holds _gate,
 * sets the busy flag and turns ban or update-required errors into their handlers. A 250 ms loop
 * calls PollProbes, which merges worker probe results with local direct probes into _samples under
 * the labels from ProbeLabels. RefreshGameLatency and ProbeGameDirect keep short per-game
 * histories of direct game-server latency, which GameLatencyState compares with the tunnel path.
 * Any change in state fires Changed so the interface can read State again.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

internal sealed partial class SyvoLioClient : IAsyncDisposable
{
    /// <summary>
    /// A game with no server_ids array supports every server; otherwise a server is kept when one
    /// entry's string form equals its Id.
    /// </summary>
    TunnelLocation[] Supported(JsonObject game)
        => Servers().Where(s => game["server_ids"] is not JsonArray ids
            || ids.Any(id => id?.ToString() == s.Id)).ToArray();
    public Task MeasureLocations(string? gameId = null)
        => Guard(async () => await RefreshCore(true));
    /// <summary>
    /// Lease polling is cancelled before waiting on the gate, so the poll stops even while another
    /// guarded operation is still running.
    /// </summary>
    public Task Logout() { CancelLeasePoll(); return Guard(LogoutCore); }
    async Task LogoutCore()
    {
        // Remembered credentials and the tunnel are cleared before the server call, so local
        // sign-out happens even if that call fails. Server errors are ignored, but a ban is
        // rethrown so Guard's ban handling still runs.
        _remembered.Delete(); await DisconnectCore();
        // The emptied app set reaches the server while the token is still valid, so its leases end
        // now, and the lease loop stops with the sign-in.
        if (_token != null) try { await SyncRemovedApps(_life.Token, DateTimeOffset.UtcNow); }
            catch (AccountBannedException) { throw; } catch { }
        _leaseLife?.Cancel();
        if (_token != null) try { await Api("session", HttpMethod.Delete, null); }
            catch (AccountBannedException) { throw; } catch { }
        ClearSignIn(); _signInNotice = null;
    }
    async Task Guard(Func<Task> action)
    {
        // Waiting uses the lifetime token, so disposal cancels queued operations. The busy flag
        // and Changed let the UI show work in progress. Exceptions other than ban and
        // update-required reach the caller, and finally always clears busy and releases the gate.
        await _gate.WaitAsync(_life.Token); _busy = true; Changed?.Invoke();
        try { await action(); }
        catch (AccountBannedException error) { await HandleBan(error); }
        catch (UpdateRequiredException error) { await HandleUpdateRequired(error); }
        finally { _busy = false; Changed?.Invoke(); _gate.Release(); }
    }

    void RequireLogin()
    {
        if (_token == null) throw new InvalidOperationException("Sign in to continue.");
    }

    public void SavePreferences()
    {
        // Writing to a temporary file and then replacing the real one means an interrupted write
        // leaves the previous preferences file whole.
        var temporary = _preferencesPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(Preferences));
        File.Move(temporary, _preferencesPath, overwrite: true);
        Changed?.Invoke();
    }
    public void TickTraffic()
    {
        // Stats are cached while a session exists, so State can still show the totals after a
        // disconnect.
        if (_session.HasSession) _lastStats = _session.Snapshot.Stats;
        SampleAppTraffic();
        RecordAppTraffic();
    }
    public object State()
    {
        var labels = ProbeLabels();
        // Samples are limited to targets that still have a label, so targets from disabled apps
        // disappear from the UI.
        var samples = _samples.Snapshot(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).Where(s => labels.ContainsKey(s.Target)).ToArray();
        var snapshot = _session.Snapshot;
        var stats = _session.HasSession ? snapshot.Stats : _lastStats;
        var current = new JsonArray([.. Servers().Select(s =>
        {
            // The stored server JSON is deep-cloned before it gets latency fields, so _servers is
            // not changed and each node can belong to the new array.
            var node = _servers.First(v => v["id"]!.ToString() == s.Id).DeepClone()!.AsObject();
            node["latency"] = _latencies.Get(s); node["latencyMeasured"] = _latencies.Measured(s); return node;
        })]);
        return new
        {
            libraryRefreshing = _libraryRefreshing,
            update = UpdateState(),
            signedIn = SignedIn, banReason = _banReason, signInNotice = _signInNotice, email = _email, displayName = _displayName, games = _games, servers = current,
            latencyOrder = _latencies.Rank(Servers()).Select(s => s.Id).ToArray(), preferences = Preferences,
            troubleshoot = TroubleshootState(), clock = ClockState(), connections = ConnectionStates(), maxApps = _maxApps,
            lastUpdatePath = _lastUpdatePath,
            connection = new
            {
                state = snapshot.State.ToString().ToLowerInvariant(), detail = snapshot.Detail,
                connected = _session.HasSession,
                game = GameName, startedAt = snapshot.StartedAt?.ToUnixTimeMilliseconds(), uploadBytes = stats.Upload,
                downloadBytes = stats.Download,
                uploadSpeed = _uploadSpeed,
                downloadSpeed = _downloadSpeed,
                expires = EarliestExpiry, working = _busy, notice = ServerMessage,
                location = LiveLocation, locationText = LiveLocation == null ? null : LocationText,
                health = snapshot.Health, mode = TunRuntime.CorePath
            },
            latencySamples = labels.Select(p => new { id = p.Key, label = p.Value }), appLatencySamples = samples,
            warnings = CurrentConnectionWarnings(), physicalNotice = _session.WorkerNotice ?? _notice, appVersion = "0.0.18"
        };
    }

    /// <summary>
    /// Accepts "router", "reference" or "server:" followed by 1 to 64 letters, digits, '_' or '-'.
    /// The length check runs before the regex, and \z rejects a trailing newline. For example,
    /// "server:eu-1" passes, while "server:" and "server:a b" fail.
    /// </summary>
    internal static bool ValidProbeTarget(string? target)
        => target is "router" or "reference"
            || (target is not null && target.Length <= "server:".Length + 64
                && Regex.IsMatch(target, @"^server:[A-Za-z0-9_-]{1,64}\z"));

    Dictionary<string, string> ProbeLabels()
    {
        // The result is empty when banned, or when no app is enabled and no troubleshoot check is
        // running, which also blocks probing and removes stored samples.
        if (Banned) return [];
        if (!Preferences.ConnectionApps.Any(a => a.Enabled) && !_troubleshootRunning) return [];
        var result = new Dictionary<string, string> { ["router"] = "Router", ["reference"] = "Reference · " + _referenceName };
        foreach (var app in ProbeApps())
            result["server:" + app.ServerId] = "SyvoLio · " + ServerLabel(app.Location, app.ServerId);
        return result;
    }
    /// <summary>
    /// A live app is used before a fallback entry for the same game id; games with neither are
    /// dropped.
    /// </summary>
    LiveConnectionApp[] ProbeApps() => [.. Preferences.ConnectionApps.Where(a => a.Enabled)
        .Select(a => _liveApps.GetValueOrDefault(a.GameId) ?? _fallbackApps.GetValueOrDefault(a.GameId))
        .OfType<LiveConnectionApp>()];
    void PruneProbeSamples()
    {
        _samples.RetainTargets(ProbeLabels().Keys.ToHashSet());
    }
    /// <summary>
    /// Uses the same gating as ProbeLabels. The router is probed by ICMP at the gateway (an empty
    /// string when unknown), the reference host on port 443, and each server only once even when
    /// several apps use it.
    /// </summary>
    internal ProbeEndpoint[] DesktopProbeTargets(string? gateway, string method)
        => Banned ? [] : !Preferences.ConnectionApps.Any(a => a.Enabled) && !_troubleshootRunning ? [] : [
        new("router", gateway ?? "", 0, "icmp"),
        new("reference", _referenceIp, 443, method),
        .. ProbeApps().DistinctBy(a => a.ServerId).Select(a => new ProbeEndpoint("server:" + a.ServerId, a.Host, a.Port, method))];

    internal void PollProbes(long now)
    {
        if (Banned) return;
        // The worker's probe results are used for connected targets.
        // The desktop still probes targets the worker has not reported recently.
        var method = _troubleshootRunning ? "tcp" : Preferences.Method;
        var results = new List<TargetProbe>();
        // These are the targets the worker can report: enabled servers of live apps plus router
        // and reference.
        var workerTargets = _liveApps.Values.Select(a => "server:" + a.ServerId).Append("router").Append("reference").ToHashSet();
        if (_workerProbes?.IsCompleted == true)
        {
            // A finished worker batch is used only if the connection, method and session start
            // still match those it was launched with; otherwise it is thrown away.
            if (_workerProbes.IsCompletedSuccessfully && Connected && _workerProbeMethod == method
                && _workerProbeSession == _session.Snapshot.StartedAt)
                foreach (var probe in _workerProbes.Result ?? [])
                    if (workerTargets.Contains(probe.Target)) { results.Add(probe); _workerProbeSeen[probe.Target] = now; }
            // Reading Exception marks a faulted task as observed, so its error is not raised later
            // as unobserved.
            _ = _workerProbes.Exception; _workerProbes = null;
        }
        // After a disconnect, a method change or a new session, the record of worker reports is
        // cleared, so the desktop probes every target again.
        if (!Connected || _workerProbeMethod != method || _workerProbeSession != _session.Snapshot.StartedAt) _workerProbeSeen.Clear();
        // Only one worker batch runs at a time; a new one starts on the first poll after the last
        // one is collected.
        if (_workerProbes is null && Connected && Preferences.ConnectionApps.Any(a => a.Enabled))
        {
            _workerProbeMethod = method; _workerProbeSession = _session.Snapshot.StartedAt;
            _workerProbes = _session.DirectProbesAsync(method, _networkLife.Token);
        }
        PhysicalPath? physical = null;
        // The physical path is looked up only when no probe override is set. If the lookup fails,
        // there is no source address, and the local probes return failures.
        try { if (_directProbe is null) physical = PhysicalAdapter.FindPath(); } catch (Exception error)
            when (error is NetworkInformationException or IOException) { }
        var adapter = physical?.Adapter;
        // A gateway of IPAddress.Any counts as no gateway.
        var gateway = physical?.Gateway is { } path && !path.Equals(IPAddress.Any) ? path.ToString() : "";
        var source = adapter?.GetIPProperties().UnicastAddresses
            .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address;
        var index = adapter?.GetIPProperties().GetIPv4Properties()?.Index;
        // When connected, the desktop skips a worker-covered target that was reported less than
        // 2500 ms ago. For example, with a report at 10000, a poll at 12000 skips the target and a
        // poll at 12600 probes it.
        var targets = DesktopProbeTargets(gateway, method)
            .Where(e => !Connected || !workerTargets.Contains(e.Target) || !_workerProbeSeen.TryGetValue(e.Target, out var seen) || now - seen >= 2500)
            .ToArray();
        results.AddRange(_localProbes.Poll(targets, _directProbe
            ?? ((endpoint, token) => ProbeDisconnected(endpoint, source, index, token)), now, _networkLife.Token));
        var names = ProbeLabels();
        // Results for targets whose label disappeared during the poll are dropped, not stored.
        foreach (var probe in results)
            if (names.TryGetValue(probe.Target, out var label))
                _samples.Add(new DirectSample(probe.Time, probe.Method, probe.Result.Milliseconds, probe.Result.Success, probe.Target, label, probe.PhysicalInterfaceIndex));
        if (results.Count > 0) Changed?.Invoke();
    }
    async Task ProbeLoopAsync()
    {
        try
        {
            while (!_life.IsCancellationRequested)
            {
                // TickCount64 is monotonic, so the 2500 ms freshness check is not affected by
                // changes to the wall clock.
                PollProbes(Environment.TickCount64);
                await Task.Delay(250, _life.Token);
            }
        }
        catch (OperationCanceledException) when (_life.IsCancellationRequested) { }
        finally { _localProbes.Clear(); }
    }
    /// <summary>
    /// Failures from ping, socket or cancellation become a result with Success false and no
    /// latency, and are never thrown. Nothing is attempted unless a source address, an interface
    /// index and an IP-literal target are all present.
    /// </summary>
    async Task<TargetProbe> ProbeDisconnected(ProbeEndpoint endpoint, IPAddress? source, int? index, CancellationToken token)
    {
        var watch = Stopwatch.StartNew();
        double? latency = null;
        try
        {
            if (source is not null && index is { } i && IPAddress.TryParse(endpoint.Address, out var target))
                if (endpoint.Method == "icmp")
                {
                    using var ping = new Ping();
                    // The ICMP probe waits up to 2 seconds and reports the reply's round-trip
                    // time.
                    var reply = await ping.SendPingAsync(target, TimeSpan.FromSeconds(2), null, null, token);
                    if (reply.Status == IPStatus.Success) latency = reply.RoundtripTime;
                }
                else
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                    timeout.CancelAfter(2000);
                    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // Binding to the adapter's source address and setting UnicastInterface (index
                    // in network byte order) keeps the TCP probe on the physical interface. The
                    // measured time covers socket setup plus the connect, with a 2-second limit.
                    socket.Bind(new IPEndPoint(source, 0));
                    socket.SetSocketOption(SocketOptionLevel.IP, UnicastInterface, IPAddress.HostToNetworkOrder(i));
                    await socket.ConnectAsync(new IPEndPoint(target, endpoint.Port), timeout.Token);
                    latency = watch.Elapsed.TotalMilliseconds;
                }
        }
        catch (Exception error) when (error is PingException or SocketException or OperationCanceledException) { }
        return new(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), endpoint.Target, endpoint.Method,
            new(latency.HasValue, latency, "Direct probe."), index);
    }
    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the loops and guarded waiters. Then taking the gate without a
        // token waits for any running operation before teardown.
        _life.Cancel();
        if (_libraryLoop is not null) await _libraryLoop;
        await _gate.WaitAsync();
        try
        {
            await DisconnectCore();
            // The server session is deleted only when sign-in is not remembered, so a remembered
            // token stays valid for the next launch.
            if (!_remember && _token != null) try { await Api("session", HttpMethod.Delete, null); } catch { }
            if (_probes != null) await _probes;
            await _session.DisposeAsync();
            if (_updateLoop != null) await _updateLoop;
            if (_hintUpdateCheck != null) await _hintUpdateCheck;
            // Taking and releasing this gate waits for any update check already in progress.
            await _updateCheckGate.WaitAsync(); _updateCheckGate.Release();
            if (_reportLoop != null) await _reportLoop;
            if (_clockLoop != null) await _clockLoop;
        }
        finally { _gate.Release(); _api.Dispose(); _life.Dispose(); _networkLife.Dispose(); _heldInstaller?.Dispose(); }
    }

    /// <summary>
    /// The key contains the lease and every target field, so a change to any of them starts a new
    /// sample history.
    /// </summary>
    static string GameTargetKey(string lease, GameServerTarget target)
        => $"{lease}/{target.Address}/{target.Port}/{target.Protocol}/{target.DirectMethod}/{target.ProbePort}";

    static GameServerTarget? ReadGameTarget(JsonNode? raw)
    {
        if (raw is null) return null;
        try
        {
            // A missing field or a field of the wrong type is caught below and gives null, just
            // like a target that fails Valid.
            var value = new GameServerTarget(raw["address"]!.GetValue<string>(),
                raw["port"]!.GetValue<int>(), raw["protocol"]!.GetValue<string>(),
                raw["method"]!.GetValue<string>(), raw["probe_port"]!.GetValue<int>(),
                raw["latency_ms"]!.GetValue<double>(), raw["observed_at"]!.GetValue<long>());
            return value.Valid(DateTimeOffset.UtcNow.ToUnixTimeSeconds()) ? value : null;
        }
        catch (Exception error)
            when (error is InvalidOperationException or FormatException or NullReferenceException or KeyNotFoundException)
        { return null; }
    }

    GameServerTarget? GameTarget(LiveConnectionApp app)
        => ReadGameTarget(_leases.GetValueOrDefault(app.LeaseId)?.Data["game_latency"]?[app.GameId]);

    void RefreshGameLatency()
    {
        var active = _liveApps.Values.ToArray();
        // Direct samples and probe tasks for games that are no longer live are removed; the task
        // keys are copied to an array before removal.
        foreach (var game in _gameDirect.Keys.Where(id => !active.Any(a => a.GameId == id)))
            _gameDirect.TryRemove(game, out _);
        foreach (var game in _gameProbeTasks.Keys.Where(id => !active.Any(a => a.GameId == id)).ToArray())
            _gameProbeTasks.Remove(game);
        foreach (var app in active)
        {
            var target = GameTarget(app);
            if (target is null) { _gameDirect.TryRemove(app.GameId, out _); continue; }
            var key = GameTargetKey(app.LeaseId, target);
            // A probe is not restarted while one is running or within 15 s of the last start. For
            // example, a probe started at 100000 is skipped at 110000 and restarted at 115000.
            if (_gameProbeTasks.TryGetValue(app.GameId, out var probe)
                && (!probe.Task.IsCompleted || Environment.TickCount64 - probe.StartedAt < 15_000)) continue;
            _gameProbeTasks[app.GameId] = (ProbeGameDirect(app.GameId, key, target, _networkLife.Token), Environment.TickCount64);
        }
    }

    async Task ProbeGameDirect(string game, string key, GameServerTarget target, CancellationToken token)
    {
        try
        {
            // The slot semaphore limits how many game-server probes run at once.
            await _gameProbeSlots.WaitAsync(token);
            try
            {
                var sample = await GameServerLatency.Probe(target, token);
            if (sample is null || token.IsCancellationRequested) return;
            // Earlier samples are kept only when they were taken for the same target key.
            var previous = _gameDirect.TryGetValue(game, out var old) && old.Key == key ? old.Samples : [];
            // Keeps samples whose time is within 30 of the new sample, adds the new one and caps
            // the list at the newest five.
            _gameDirect[game] = (key, [.. previous.Where(s => sample.Time - s.Time <= 30).Append(sample).TakeLast(5)]);
            Changed?.Invoke();
            }
            finally { _gameProbeSlots.Release(); }
        }
        catch (OperationCanceledException) { }
    }

    GameLatencyView GameLatencyState(LiveConnectionApp? app)
    {
        if (app is null || !Connected) return new("Game server not detected");
        var target = GameTarget(app);
        GameDirectSample? direct = null;
        if (target is not null && _gameDirect.TryGetValue(app.GameId, out var hop) && hop.Key == GameTargetKey(app.LeaseId, target) && hop.Samples.Length > 0)
        {
            var samples = hop.Samples.Select(s => s.Milliseconds).Order().ToArray();
            // With an even count this averages the two middle values, for example [10,20,30,40]
            // gives 25; with an odd count both indices are the middle, for example [10,20,30]
            // gives 20.
            var median = (samples[(samples.Length - 1) / 2] + samples[samples.Length / 2]) / 2;
            // The newest sample is reported, but with the median latency in place of its own.
            direct = hop.Samples[^1] with { Milliseconds = median };
        }
        var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var node = GameServerLatency.StablePlayerToNode(_samples.Snapshot(time), "server:" + app.ServerId, Preferences.Method, time);
        return GameServerLatency.Compare(target, node, direct, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    static string QueuedStatus(TroubleshootReport report)
        => report.Result?.TurnedOff == true
            ? "SyvoLio turned off · report will send when you're back online" : "Queued — sends when online";

    void ReportStatus(string id, string owner, string status)
    {
        // The status is set only if the report is still current and belongs to the signed-in
        // account; Changed fires either way.
        if (_troubleshootReport?.Id == id && _reportOwner == owner && _email == owner) _reportStatus = status;
        Changed?.Invoke();
    }

    async Task CompleteSupportReport()
    {
        var report = _troubleshootReport;
        var owner = _email;
        // Only reports whose primary verdict is not "ok" are queued, and only for the signed-in
        // account that ran the check, while not banned.
        if (report is null || report.Verdict.Primary.Code == "ok" || _token is null || owner is null || owner != _reportOwner || Banned) return;
        try { await QueueSupportReport(report, owner); }
        catch (IOException error) { ReportStatus(report.Id, owner, error.Message); }
    }

    public async Task SendSupportReport()
    {
        RequireLogin();
        if (_troubleshootReport is null || _troubleshootRunning) throw new InvalidOperationException("Run a check first.");
        if (_email != _reportOwner) throw new InvalidOperationException("Run a new check for this account.");
        // A report already marked sent is not queued again.
        if (_reportStatus == "Report sent") return;
        _supportQueue.Retry(_email, _troubleshootReport.Id);
        await QueueSupportReport(_troubleshootReport, _email);
    }

    async Task QueueSupportReport(TroubleshootReport report, string owner)
    {
        // The report is queued and marked queued before the send attempt, so it stays pending if
        // sending cannot happen yet.
        _supportQueue.Add(owner, report);
        ReportStatus(report.Id, owner, QueuedStatus(report));
        await FlushSupportReports();
    }
}
