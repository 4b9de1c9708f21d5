/*
 * Turns the desired apps into routed ones and keeps their leases confirmed. ApplyDesired sends the
 * enabled apps to the server (PUT apps), applies the granted leases to the worker and only then
 * commits them. PollLeases is one pass of the lease loop: it pushes a pending apps sync, reads each
 * due lease (GET connections/{id}), stops the ones the server ended and renews the worker's capture
 * grants; RetryFallback brings queued fallback apps back with backoff. Grants builds those capture
 * grants. After sign-in, RefreshLoginUpdateNotice loads the library and saves a remembered
 * session. The rest joins the troubleshoot run in SyvoLioClient.Troubleshoot.cs to DiagnosticRun
 * (SyvoLioClient.DiagnosticRun.cs): the run in progress carries the check's lifetime and lease maps, and
 * CheckNetwork, CheckApi and CheckNormalPath record their rows through it.
 */
using System.Net;
using System.Text.Json.Nodes;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

internal sealed partial class SyvoLioClient : IAsyncDisposable
{
    /// <summary>
    /// The troubleshoot run in progress (or the last one); set by RunDiagnosticAsync.
    /// </summary>
    DiagnosticRun? _diagnosticRun;

    /// <summary>
    /// Names a live location for the refreshed tunnel rows of a troubleshoot run; null while nothing
    /// is live, so the rows read "Current location". The argument is a server id, or null for the
    /// first live app's location.
    /// </summary>
    Func<string?, string>? LiveLocationLabel => LiveLocation is null ? null : serverId => ServerLabel(LiveLocation, serverId);

    /// <summary>
    /// Sends the desired apps to the server and routes what it grants. DesiredRequest builds the
    /// list (retry and reconnect bring apps back from fallback), the PC clock must pass, and PutApps
    /// runs through RetryServerAction; the lease loop passes its cancellation and tries once, since
    /// it has its own backoff. The reply must hold exactly the requested games, and ApplyWorker
    /// brings the session in line before _liveApps, _leases and _serverApps change (automatic uses
    /// the worker's reconnect path). Apps live again leave fallback with their errors, and with the
    /// last of them the notice that the tunnel stopped goes. If the worker step fails or the reply
    /// is refused, the server already holds the new set, so a sync of the previous one is queued.
    /// </summary>
    async Task ApplyDesired(string? retry = null, bool reconnect = false, bool automatic = false, CancellationToken? cancellation = null)
    {
        var apps = await DesiredRequest(retry, reconnect, cancellation);
        await RequireClock(cancellation ?? default);
        var reply = cancellation is { } token ? await PutApps(apps, token) : await RetryServerAction(t => PutApps(apps, t));
        Dictionary<string, LiveConnectionApp> live; Dictionary<string, LiveConnectionLease> leases;
        try
        {
            (live, leases) = ReadApps(reply);
            if (!live.Keys.Order().SequenceEqual(apps.Select(a => a!["game_id"]!.ToString()).Order()))
                throw new IOException("The server returned a different desired app set.");
            await ApplyWorker(live, leases, _fallbackApps.Values.Where(a => !live.ContainsKey(a.GameId)), cancellation, automatic);
        }
        catch { _pendingAppsSync = true; _nextAppsSync = default; EnsureLeaseLoop(); throw; }
        _liveApps = live; _leases = leases; _serverApps = apps;
        _pendingAppsSync = false; _syncFailures = 0;
        foreach (var id in live.Keys)
        {
            if (_fallbackApps.Remove(id)) _appErrors.Remove(id);
            _reconnectApps.Remove(id);
        }
        if (_fallbackApps.Count == 0 && _notice == TunnelStoppedNotice) _notice = null;
        PruneProbeSamples(); EnsureLeaseLoop(); UpdateTotals();
    }

    /// <summary>
    /// One grant per lease, valid until the lease expires and confirmed for 20 seconds past its
    /// recorded confirmation, or past now when none is recorded (the caller has just had the leases
    /// from the server). The worker refuses grants confirmed more than 30 seconds ahead.
    /// </summary>
    CaptureGrant[] Grants(Dictionary<string, LiveConnectionLease> leases, Dictionary<string, long>? confirmations)
        => [.. leases.Select(l =>
        {
            var expires = l.Value.Data["expires"]!.GetValue<long>();
            return new CaptureGrant(l.Value.Outbound.Tag, expires,
                Math.Min(expires, confirmations?.GetValueOrDefault(l.Key) ?? _captureTime() + 20));
        })];

    /// <summary>
    /// One pass of the lease loop. A pending apps sync goes first. Each due lease is read again: an
    /// active one takes the fresh data (counters, expiry, game server) and feeds its apps' silent
    /// tunnel checks; one the server ended or no longer knows stops with the server's reason; a
    /// failed read counts in Failures and waits RetryBackoff, and once the last known expiry has
    /// passed the lease stops as "lease status unconfirmed". Only when every lease was confirmed in
    /// this pass does the session get fresh capture grants through UpdateAsync.
    /// Bans, unauthorized replies, required updates, invalid lease data and cancellation reach
    /// LeaseLoopAsync.
    /// </summary>
    async Task PollLeases(CancellationToken token)
    {
        var now = DateTimeOffset.UtcNow;
        await SyncRemovedApps(token, now);
        var confirmed = _leases.Count > 0;
        foreach (var (id, lease) in _leases.ToArray())
        {
            if (now < lease.NextCheck) { confirmed = false; continue; }
            JsonObject data;
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(TimeSpan.FromSeconds(3));
                data = (await Api($"connections/{id}", cancellation: deadline.Token))["connection"]!.AsObject();
                ValidateLeaseData(data);
            }
            catch (ApiException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                confirmed = false; await StopLease(id, "expired", token); continue;
            }
            catch (Exception e) when (ServerUnavailable(e) && !token.IsCancellationRequested)
            {
                confirmed = false; lease.NextCheck = now + RetryBackoff(++lease.Failures);
                if ((lease.Data["expires"]?.GetValue<long>() ?? 0) <= _captureTime()) await StopLease(id, "lease status unconfirmed", token);
                continue;
            }
            if (data["state"]!.GetValue<string>() != "active")
            {
                confirmed = false;
                await StopLease(id, WindowsDiagnosticEnvironment.Safe(data["reason"] is JsonValue r && r.TryGetValue<string>(out var reason) ? reason : data["state"]!.GetValue<string>(), 64), token);
                continue;
            }
            lease.Data = data; lease.Failures = 0; lease.NextCheck = default;
            // The node's upload for the lease is compared with each app's client upload.
            foreach (var app in _liveApps.Values.Where(a => a.LeaseId == id))
                if (_silentTunnels.TryGetValue(app.GameId, out var silent) && silent.LeaseId == id
                    && _session.Snapshot.Apps?.FirstOrDefault(c => c.GameId == app.GameId) is { } traffic)
                    silent.Tunnel.Observe(traffic.Upload, data["upload"]?.GetValue<ulong>() ?? 0, data["stats_reported_at"]?.GetValue<long>(), _captureTime());
        }
        UpdateTotals(); RefreshGameLatency();
        // The policy is unchanged, so the worker only swaps in the renewed grants.
        if (confirmed && _session.HasSession && _liveApps.Count > 0)
            await _session.UpdateAsync(new TunStartRequest(Policy(_liveApps, _leases), null, null, _referenceIp, Grants(_leases, null)), token);
    }

    /// <summary>
    /// Reconnects the queued fallback apps once their backoff has passed, through ApplyDesired with
    /// reconnect set and the worker's automatic path. Success empties the queue. A declined
    /// administrator prompt stops reconnecting; any other failure except a ban, sign-out, required
    /// update or cancellation waits ReconnectBackoff on a growing count, and the apps stay on the
    /// normal connection.
    /// </summary>
    async Task RetryFallback(CancellationToken token)
    {
        if (_reconnectApps.Count == 0 || !ReconnectPermitted || DateTimeOffset.UtcNow < _nextReconnect) return;
        try { await ApplyDesired(null, true, true, token); ClearReconnect(); }
        catch (AdministratorPermissionCancelledException)
        {
            StopReconnect("Administrator permission was cancelled. Turn the app off and on to retry.");
        }
        catch (Exception e) when (e is not (AccountBannedException or UpdateRequiredException or OperationCanceledException)
            && e is not ApiException { StatusCode: HttpStatusCode.Unauthorized })
        {
            _nextReconnect = DateTimeOffset.UtcNow + ReconnectBackoff(++_reconnectFailures);
            Diagnostic?.Invoke("reconnect-failed type=" + e.GetType().Name);
        }
    }

    /// <summary>
    /// Runs after a successful sign-in: loads the library, then acts on "remember me" by saving the
    /// session for RestoreSession (30 days), and shows a required update again, since Login cleared
    /// the notices. A failed refresh propagates, and nothing is saved.
    /// </summary>
    async Task RefreshLoginUpdateNotice()
    {
        await RefreshCore(false);
        if (_remember && _token is not null && _email is not null)
            _remembered.Save(new RememberedSession(_token, _email, DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds()));
        if (_updateRequired) _notice = "Update required to turn on apps — Install update";
    }

    /// <summary>One troubleshoot row: pending first, then the outcome of up to three attempts.</summary>
    Task CheckNetwork(string id, string title, Func<CancellationToken, Task<string>> action)
        => _diagnosticRun!.CheckAsync(id, title, action);

    /// <summary>An HTTPS row that passes on any 2xx status from the target.</summary>
    Task CheckApi(string id, string title, Uri target) => _diagnosticRun!.HttpsCheckAsync(id, title, target);

    /// <summary>
    /// The worker's active test (preflight for the temporary capture, otherwise a full start), its
    /// normal-path row named id and one row set per lease.
    /// </summary>
    Task CheckNormalPath(string id, bool preflight) => _diagnosticRun!.ActiveChecksAsync(id, preflight);

    /// <summary>
    /// The state of one troubleshoot run. leaseTags maps outbound tags to lease ids, which end the
    /// ids of per-lease rows; leaseLabels names each lease for the report's paths.
    /// </summary>
    private sealed partial class DiagnosticRun
    {
        public SyvoLioClient owner = null!;
        public CancellationTokenSource life = null!;
        public Dictionary<string, string> leaseTags = [];
        public Dictionary<string, string> leaseLabels = [];
        public bool connected, turnedOff;
        public ClockEvidence? clock;
        public DiagnosticEnvironment? environment;

        /// <summary>A TCP row to host:port, optionally bound to the physical adapter.</summary>
        internal Task PortCheckAsync(string id, string title, string host, int port, bool physical)
            => owner.DiagnosticConnect(id, title, host, port, physical);
    }
}
