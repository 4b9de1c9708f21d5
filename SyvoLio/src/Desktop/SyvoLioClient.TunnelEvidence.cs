/*
 * Runs the client's diagnostic and maintenance steps. Environment, firewall and core-log findings
 * are recorded through CheckResult. Apps are added to the connection list and enabled, and a
 * verified update is downloaded, sealed and launched. Tunnel evidence is built per lease by
 * comparing client app counters with server lease reports. The nested window holds two server
 * reports (First, Last) and three client snapshots (Before, Cutoff, After). The caller fills these
 * before asking for Evidence on each lease group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

internal sealed partial class SyvoLioClient : IAsyncDisposable
{
    /// <summary>
    /// The environment check passes only when the reader returned no notes. Otherwise it is
    /// reported as skipped, with the notes joined into the detail. The environment is returned
    /// either way so later checks can use it.
    /// </summary>
    private async Task<DiagnosticEnvironment> CheckWindowsEnvironmentAsync()
    {
        var environment = await WindowsDiagnosticEnvironment.ReadAsync();
        CheckResult(new DiagnosticCheck("environment", "Environment", environment.Notes.Length == 0 ? "pass" : "skipped",
            $"{environment.PhysicalAdapter}; {(environment.Notes.Length == 0 ? "Read-only details collected." : string.Join(" ", environment.Notes))}", []));
        return environment;
    }

    private async Task RunCheckAsync(string id, Func<CancellationToken, Task<string>> run, CancellationToken token)
    {
        // The title is looked up by id in _diagnosticChecks, and First throws when no check has
        // that id, so the id must be a registered check.
        var result = await RetryCheck(id, _diagnosticChecks.First(c => c.Id == id).Title, run, token);
        CheckResult(result);
    }

    private async Task DiagnoseBlockAsync(bool connected)
    {
        // Without a connection both checks are reported as skipped rather than failed, because
        // there is no tunnel traffic to examine.
        if (!connected)
        {
            CheckResult(SkippedCheck("firewall", "Firewall block evidence", "Turn on an app to test the tunnel"));
            CheckResult(SkippedCheck("core-log", "sing-box log summary", "Turn on an app to test the tunnel"));
            return;
        }
        var block = await _session.DiagnoseBlockAsync();
        // There are three outcomes. A named blocker fails and reports the drop count. No blocker
        // with reason "unavailable" is skipped. Anything else passes, and the wording says the
        // absence of drops does not exclude blocking.
        CheckResult(new("firewall", "Firewall block evidence", block.Blocker is null ? block.Reason == "unavailable" ? "skipped" : "pass" : "fail", block.Blocker is null ? block.Reason == "unavailable" ? "Drop evidence is unavailable; this does not rule out blocking." : "No matching recent drops recorded; this does not rule out blocking." : $"Windows recorded {block.Count} drop(s) from {block.Blocker}.", []));
        var log = await _session.CoreLogSummaryAsync();
        // The summary passes only when Reason is null, and a truncated tail adds a note that older
        // bytes were left out.
        CheckResult(new("core-log", "sing-box log summary", log.Reason is null ? "pass" : "skipped", log.Reason is null ? $"Bounded current-run tail: {log.AttributionRejects} attribution rejects, {log.DialTimeouts} timeouts, {log.RefusedOrReset} refused/reset, {log.Others} other warnings/errors." + (log.Truncated ? " Older log bytes omitted." : "") : "Current core log unavailable.", []));
    }

    /// <summary>
    /// A sample counts only if it was taken at or after the start, in Unix milliseconds. Because
    /// &amp;&amp; binds tighter than ||, any tcp sample qualifies, while icmp qualifies only when
    /// its target is the router.
    /// </summary>
    private static bool IsDirectRouteSample(DirectSample sample, DateTimeOffset started) =>
        sample.Time >= started.ToUnixTimeMilliseconds() && (sample.Method == "tcp" || sample.Target == "router" && sample.Method == "icmp");

    /// <summary>
    /// Returns null when the report, its "leases" array or a lease whose id string matches is
    /// missing.
    /// </summary>
    private static JsonNode? FindLease(JsonObject? report, string id) =>
        report?["leases"]?.AsArray().FirstOrDefault(l => l?["id"]?.ToString() == id);

    private async Task AddAndEnableAppAsync(string gameId)
    {
        CatalogGame(gameId);
        // An app is inserted only once and the limit is checked before anything changes. New
        // entries start with the flag false and are saved before enabling. An app that is already
        // listed is still enabled below.
        if (!Preferences.ConnectionApps.Any(a => a.GameId == gameId))
        {
            if (Preferences.ConnectionApps.Count >= _maxApps) throw new InvalidOperationException($"Up to {_maxApps} apps can be added.");
            Preferences.ConnectionApps.Add(new ConnectionAppPreference(gameId, false));
            SavePreferences();
        }
        await EnableCore(gameId, true);
    }

    /// <summary>
    /// Refuses while a session exists or after an installer was already launched. Returns true only
    /// when the installer was launched.
    /// </summary>
    private async Task<bool> InstallUpdateAsync()
    {
        var launched = false;
        if (_session.HasSession || _updateLaunched) throw new InvalidOperationException("Disconnect first to update.");
        var update = _availableUpdate ?? throw new InvalidOperationException("No verified update is available.");
        _installing = true;
        _updateError = null;
        _updateProgress = null;
        // Changed is raised so listeners see the installing state and cleared progress before the
        // download starts.
        Changed?.Invoke();
        try
        {
            // The linked source stops the download when the client lifetime ends, when the network
            // lifetime ends, or after 20 minutes.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_life.Token, _networkLife.Token);
            timeout.CancelAfter(TimeSpan.FromMinutes(20));
            var path = await _updates.Download(update, _updatesDirectory, timeout.Token, progress =>
            {
                _updateProgress = progress;
                Changed?.Invoke();
            });
            // Any earlier held installer is released before the downloaded file is sealed against
            // the update's SHA-256. Sealing runs on the thread pool, and launching happens only
            // after it succeeds.
            _heldInstaller?.Dispose();
            _heldInstaller = await Task.Run(() => UpdateService.Seal(path, update.Sha256));
            _launchUpdate(path);
            _updateLaunched = launched = true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // This error code is treated as the user declining the launch. A notice is set,
            // nothing is rethrown, and the method returns false.
            _heldInstaller?.Dispose();
            _heldInstaller = null;
            _notice = "Update cancelled. SyvoLio is still running; install later.";
        }
        catch (Exception ex)
        {
            _heldInstaller?.Dispose();
            _heldInstaller = null;
            // Cancellation and timeout show a retry-to-resume message, while other failures show
            // their own message. The exception is then rethrown to the caller.
            _updateError = ex is OperationCanceledException ? "Download stopped. Retry to resume." : ex.Message;
            throw;
        }
        finally
        {
            _installing = false;
        }
        return launched;
    }

    /// <summary>
    /// requiredReportAt and interval are the freshness bounds handed to
    /// DiagnosticTunnelWindow.Ready for every lease it checks.
    /// </summary>
    private sealed class TunnelEvidenceWindow(SyvoLioClient client, LiveConnectionApp[] apps, long requiredReportAt, int interval)
    {
        public JsonObject? First { get; set; }
        public JsonObject? Last { get; set; }
        public SessionSnapshot Cutoff { get; set; }
        public SessionSnapshot Before { get; set; }
        public SessionSnapshot After { get; set; }
        public bool Measured { get; set; }
        public long? ServerAt { get; set; }
        public DateTimeOffset BaselineAt { get; set; }
        public DateTimeOffset FinalAt { get; set; }

        /// <summary>
        /// True only when every distinct lease among the apps is ready. A missing observed_at is
        /// passed as 0.
        /// </summary>
        public bool ReportsReady(JsonObject? result) => apps.Select(a => a.LeaseId).Distinct().All(id =>
        {
            var lease = FindLease(result, id);
            return DiagnosticTunnelWindow.Ready(lease?["created"]?.GetValue<long>(), result?["observed_at"]?.GetValue<long>() ?? 0,
                lease?["stats_reported_at"]?.GetValue<long>(), requiredReportAt, interval);
        });

        public TunnelEvidence Evidence(IGrouping<string, LiveConnectionApp> group)
        {
            var firstLease = FindLease(First, group.Key);
            var lastLease = FindLease(Last, group.Key);
            // Upload is read from the Cutoff snapshot but download from After, so the two
            // directions are measured at different moments.
            var clientUpload = ClientBytes(group, Cutoff, true);
            var clientUploadBefore = ClientBytes(group, Before, true);
            var clientDownload = ClientBytes(group, After, false);
            var clientDownloadBefore = ClientBytes(group, Before, false);
            var serverUpload = lastLease?["upload"]?.GetValue<ulong>() ?? 0;
            var serverDownload = lastLease?["download"]?.GetValue<ulong>() ?? 0;
            var serverUploadBefore = firstLease?["upload"]?.GetValue<ulong>() ?? 0;
            var serverDownloadBefore = firstLease?["download"]?.GetValue<ulong>() ?? 0;
            var firstReportAt = firstLease?["stats_reported_at"]?.GetValue<long>();
            var lastReportAt = lastLease?["stats_reported_at"]?.GetValue<long>();
            // Original means every app in the group is still on the lease recorded when the
            // diagnostic began.
            var originalLease = group.All(a => client._diagnosticOriginalLeases.GetValueOrDefault(a.GameId) == a.LeaseId);
            var ready = DiagnosticTunnelWindow.Ready(lastLease?["created"]?.GetValue<long>(), Last?["observed_at"]?.GetValue<long>() ?? 0,
                lastReportAt, requiredReportAt, interval);
            // Every condition must hold. A new lease needs its first server report within interval
            // + 5 of ServerAt, so with interval 10 it may lag at most 15. A null ServerAt makes
            // that comparison false, so only original leases can pass.
            var comparable = Measured && ready
                && (originalLease || firstReportAt.HasValue && ServerAt - firstReportAt <= interval + 5)
                && Before.AppCountersAt >= BaselineAt && After.AppCountersAt >= FinalAt
                && Before.StartedAt == After.StartedAt && client._session.HasSession
                && clientUpload >= clientUploadBefore && clientDownload >= clientDownloadBefore
                && serverUpload >= serverUploadBefore && serverDownload >= serverDownloadBefore
                && group.All(StillLive);
            // A new lease whose nonzero download counter never moved has no fresh client data, so
            // it is marked not comparable.
            if (!originalLease && clientDownload > 0 && clientDownload == clientDownloadBefore) comparable = false;
            var detail = !comparable
                ? $"Not enough data yet: missing/stale samples, no fresh client counters, or the connection changed. Waited for server data; node reports normally arrive every {interval} seconds."
                : (originalLease ? "Compared cumulative counters for the original uninterrupted lease, including traffic before this test." : "Compared client counters across 6 seconds with later node reports.")
                  + $" Node reports normally arrive every {interval} seconds. Client counters estimate observed flows; node totals include selected-app DNS and tunnel health probes, so byte counts do not match individual packets.";
            // Original leases report cumulative totals, while others report deltas clamped at
            // zero. For example, before 1000 and after 1500 gives 500, but after 800 gives 0.
            return new TunnelEvidence(
                group.Key,
                group.Select(a => a.GameId).ToArray(),
                WindowsDiagnosticEnvironment.Safe(client.ServerLabel(group.First().Location, null), 320),
                originalLease ? clientUpload : clientUpload >= clientUploadBefore ? clientUpload - clientUploadBefore : 0,
                originalLease ? clientDownload : clientDownload >= clientDownloadBefore ? clientDownload - clientDownloadBefore : 0,
                originalLease ? serverUpload : serverUpload >= serverUploadBefore ? serverUpload - serverUploadBefore : 0,
                originalLease ? serverDownload : serverDownload >= serverDownloadBefore ? serverDownload - serverDownloadBefore : 0,
                firstReportAt,
                lastReportAt,
                comparable,
                detail,
                null);
        }

        /// <summary>
        /// An app is still live when its current live lease matches and it appears in both the
        /// Before and After snapshots.
        /// </summary>
        private bool StillLive(LiveConnectionApp app) =>
            client._liveApps.GetValueOrDefault(app.GameId)?.LeaseId == app.LeaseId
            && (Before.Apps?.Any(c => c.GameId == app.GameId) ?? false)
            && (After.Apps?.Any(c => c.GameId == app.GameId) ?? false);

        /// <summary>
        /// Sums one direction across the group, and apps absent from the snapshot add 0.
        /// </summary>
        private static ulong ClientBytes(IEnumerable<LiveConnectionApp> group, SessionSnapshot snapshot, bool upload) =>
            group.Aggregate(0UL, (sum, app) =>
            {
                var traffic = snapshot.Apps?.FirstOrDefault(c => c.GameId == app.GameId);
                return sum + (traffic is not null ? upload ? traffic.Upload : traffic.Download : 0);
            });
    }
}
