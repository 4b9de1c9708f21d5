/*
 * OUT OF THE BUILD (SyvoLio.csproj compiles src/Desktop only). The older troubleshooter, moved here
 * whole and unchanged from src/Desktop/SyvoLioClient.Checks.cs: RunLegacyTroubleshoot and the tunnel
 * window it alone used (ReadTunnelWindow). No job reaches them: RunTroubleshoot runs the current
 * engine, RunDiagnosticAsync (SyvoLioClient.Troubleshoot.cs). They need more than small mends to compile:
 * TunnelEvidence has no RateBefore/RateAfter/AppBaselinePairs/NodePairs/RateVerdict and there is no
 * RateVerdict type (both would belong to SyvoLio.Core), LiveConnectionApp has no ServerName, and
 * ReadEnvironment, PhysicalChecks, SafeBlockDiagnosis, SafeCoreLog, LeaseEvidence, ReportArrived,
 * ApiKey and ReadError exist nowhere (the nearest current helpers are CheckWindowsEnvironmentAsync
 * for ReadEnvironment and RunDiagnosticChecks for PhysicalChecks).
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

internal sealed partial class SyvoLioClient : IAsyncDisposable
{
    private async Task RunLegacyTroubleshoot()
    {
        RequireNotBanned();
        // A second call while a run is active returns at once instead of starting overlapping
        // probes.
        if (_troubleshootRunning) return;
        _troubleshootRunning = true;
        _troubleshootReport = null;
        _reportStatus = "";
        // The account that starts the run is recorded so the result can be discarded if the
        // account changes before it finishes.
        _reportOwner = _email;
        var connected = _session.HasSession;
        var apps = _liveApps.Values.ToArray();
        var started = DateTimeOffset.UtcNow;
        // Every fixed check starts as running so the whole list is visible immediately and each
        // probe only has to replace its own entry.
        _diagnosticChecks =
        [
            PendingCheck("normal-api-dns", "System DNS · SyvoLio API"),
            PendingCheck("normal-public-dns", "System DNS · example.com"),
            PendingCheck("normal-reference", "Normal-app TCP · " + _referenceIp + ":443"),
            PendingCheck("normal-api", "Normal-app HTTPS · SyvoLio API"),
            PendingCheck("clock", "PC clock"),
            PendingCheck("physical-router", "Physical path · Router ICMP"),
            PendingCheck("physical-reference", "Physical path · Reference TCP"),
            PendingCheck("tunnel", "App tunnel traffic"),
            PendingCheck("capture-health", "App capture health"),
            PendingCheck("firewall", "Firewall block evidence"),
            PendingCheck("environment", "Environment"),
            PendingCheck("core-log", "sing-box log summary")
        ];
        // Capture health is read once at the start; it is read again at the end and compared.
        CheckResult(ReadCaptureHealth(connected, started.ToUnixTimeMilliseconds()));
        // One check per distinct server, marked "pending" rather than "running", so the end-of-run
        // sweep that skips running checks leaves these as they are.
        _diagnosticChecks = _diagnosticChecks.Concat(
            apps.DistinctBy(a => a.ServerId).Select(app => new DiagnosticCheck("physical-exit:" + app.ServerId, "Physical path · " + app.ServerName, "pending",
                connected ? "Checking the outside address through this app's tunnel..." : "Turn this app on to test its tunnel."))).ToArray();
        Changed?.Invoke();
        StartMonitoring();
        // The run stops when the app shuts down, when the network lifetime ends, or after 42
        // seconds, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_life.Token, _networkLife!.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(42));
        var token = deadline.Token;
        BlockDiagnosis? block = null;
        CoreLogSummary? log = null;
        ClockEvidence? clock = null;
        TunnelEvidence[] tunnels = [];
        var environment = new DiagnosticEnvironment(Environment.OSVersion.VersionString,
            "Unavailable", [], [], [], [], "Unavailable", "Unavailable", []);
        // Local functions write their results into the outer locals, so Task.WhenAll can mix
        // result types and values that arrived before a timeout are kept.
        async Task ReadClockEvidence() => clock = await ReadClock(token);
        async Task ReadEnvironmentEvidence() => environment = await ReadEnvironment();
        // The block diagnosis runs first, then the core log is read.
        async Task ReadBlockAndLog()
        {
            block = await SafeBlockDiagnosis();
            log = await SafeCoreLog();
        }
        try
        {
            // All probes run at once; whatever any of them throws is swallowed below, and the
            // finally block builds the report from the results gathered so far.
            await Task.WhenAll(
                RetryCheck("normal-api-dns", "System DNS · SyvoLio API", _ => Task.Run(() =>
                {
                    var addresses = Dns.GetHostAddressesAsync(Server.Host).GetAwaiter().GetResult();
                    if (addresses.Length == 0) throw new IOException("No DNS addresses returned.");
                    return "Resolved " + addresses.Length + " address(es): " + string.Join(", ", addresses.Take(8).Select(ip => ip.ToString()));
                }), token),
                RetryCheck("normal-public-dns", "System DNS · example.com", ct => DiagnosticDns("example.com", ct), token),
                RetryCheck("normal-reference", "Normal-app TCP · " + _referenceIp + ":443", async _ =>
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(IPAddress.Parse(_referenceIp), 443);
                    return "TCP handshake completed";
                }, token),
                RetryCheck("normal-api", "Normal-app HTTPS · SyvoLio API", async ct =>
                {
                    // The client's own two-second timeout matches the per-attempt limit set by
                    // RetryCheck.
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
                    http.DefaultRequestHeaders.TryAddWithoutValidation("X-SyvoLio-Key", ApiKey.Current);
                    using var response = await http.GetAsync(new Uri(Server, "api/download"), HttpCompletionOption.ResponseHeadersRead, ct);
                    // 204 No Content is the expected answer; any other status goes to ReadError,
                    // and if that returns, the check passes and reports that status.
                    if (response.StatusCode != HttpStatusCode.NoContent) await ReadError(response);
                    return "HTTP " + (int)response.StatusCode;
                }, token),
                PhysicalChecks(started, token), ReadClockEvidence(), ReadEnvironmentEvidence(), ReadBlockAndLog(),
                ReadTunnelWindow(apps, connected, token, complete => tunnels = complete));
        }
        catch (OperationCanceledException) { }
        catch { }
        finally
        {
            // A banned account gets no report, but the running flag is still cleared and listeners
            // are notified.
            if (!Banned)
            {
                var health = ReadCaptureHealth(connected, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                var fixture = _diagnosticChecks.First(c => c.Id == "capture-health");
                // The final reading replaces the first unless the first was a fail or warning and
                // the final one is not, so a problem seen at the start is not hidden. For example,
                // "warning" at the start and "pass" at the end keeps the warning.
                if (health.State is "fail" or "warning" || fixture.State is not ("fail" or "warning"))
                    CheckResult(health);
                // Checks that never finished before the deadline are turned into skipped entries
                // with a hint to run again.
                _diagnosticChecks = _diagnosticChecks.Select(c => c.State is { } state && state == "running"
                    ? c with { State = "skipped", Detail = "Unavailable within the time limit. Run troubleshoot again." }
                    : c).ToArray();
                // Each tunnel's rate verdict is worked out here from its before and after rates
                // and its baseline and node pairs.
                tunnels = tunnels.Select(e => e with { RateVerdict = RateVerdict.Check(e.RateBefore, e.RateAfter, e.AppBaselinePairs, e.NodePairs) }).ToArray();
                _diagnosticChecks = _diagnosticChecks.Concat(ConnectionWarningChecks()).ToArray();
                // The verdict is evaluated before the API log summary is appended, so that summary
                // does not feed into it.
                var verdict = TroubleshootVerdicts.Evaluate(connected, _diagnosticChecks, tunnels, block, log, environment.SecurityProducts, clock);
                _diagnosticChecks = _diagnosticChecks.Append(_apiLog.Summary()).ToArray();
                _troubleshootReport = new TroubleshootReport(1, Guid.NewGuid().ToString("N"), started.ToUnixTimeSeconds(), "0.0.18", connected, _diagnosticChecks, tunnels, environment, block, log, verdict, clock, null);
                // If the signed-in email changed during the run, both the report and the check
                // list are dropped.
                if (_reportOwner != _email) { _troubleshootReport = null; _diagnosticChecks = []; }
            }
            _troubleshootRunning = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Reads what a tunnel connection actually did rather than what the app claims.
    /// </summary>
    private async Task ReadTunnelWindow(LiveConnectionApp[] apps, bool connected, CancellationToken token, Action<TunnelEvidence[]> complete)
    {
        // Without a session or any active app, the tunnel check is marked skipped at once.
        if (!connected || apps.Length == 0)
        {
            CheckResult(SkippedCheck("tunnel", "App tunnel traffic", "Turn on an app to test the tunnel"));
            return;
        }
        // Server lease data taken before any waiting is the baseline for the traffic window.
        var first = await DiagnosticLeases(token);
        var baselineAt = DateTimeOffset.UtcNow;
        var clock = Stopwatch.StartNew();
        var before = _session.Snapshot;
        var cutoff = before;
        var after = before;
        var requiredReportAt = long.MaxValue;
        var finalAt = baselineAt;
        var measured = false;
        // The server's report interval falls back to 5 and is clamped to 1–30 seconds; a reported
        // 60 becomes 30.
        var interval = Math.Clamp(first?["report_interval_seconds"]?.GetValue<int>() ?? 5, 1, 30);
        var serverAt = first?["observed_at"]?.GetValue<long>();
        JsonObject? last = null;
        try
        {
            CheckResult(new DiagnosticCheck("tunnel", "App tunnel traffic", "running", DiagnosticTunnelWindow.WaitingDetail(interval + 5), []));
            // A 1.2-second settle gives the "before" snapshot, and a further 6-second traffic
            // window gives the cutoff snapshot.
            await Task.Delay(1200, token);
            before = _session.Snapshot;
            await Task.Delay(6000, token);
            cutoff = _session.Snapshot;
            measured = true;
            // The target server time is the baseline observed_at plus the elapsed seconds rounded
            // up plus one; observed_at 1000 after 7.3 s gives 1009. Without a server time the base
            // is long.MaxValue minus 100, so the sum stays below long.MaxValue.
            requiredReportAt = (serverAt ?? long.MaxValue - 100) + (long)Math.Ceiling(clock.Elapsed.TotalSeconds) + 1;
            // Leases are polled once a second for up to interval plus 5 more seconds, stopping
            // early once ReportArrived accepts the latest reply.
            var waitUntil = clock.Elapsed.TotalSeconds + interval + 5;
            while (clock.Elapsed.TotalSeconds < waitUntil)
            {
                CheckResult(new DiagnosticCheck("tunnel", "App tunnel traffic", "running",
                    DiagnosticTunnelWindow.WaitingDetail((int)Math.Ceiling(waitUntil - clock.Elapsed.TotalSeconds)), []));
                await Task.Delay(1000, token);
                last = await DiagnosticLeases(token);
                if (ReportArrived(last, requiredReportAt)) break;
            }
            finalAt = DateTimeOffset.UtcNow;
            // The last snapshot is taken 1.2 seconds after polling stops.
            await Task.Delay(1200, token);
            after = _session.Snapshot;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // On the deadline, a final snapshot is still taken and the window is marked
            // unmeasured, so evidence is built either way.
            after = _session.Snapshot;
            measured = false;
        }
        // Evidence is built once per lease, grouping every app that shares a lease id.
        var evidence = apps
            .GroupBy(app => app.LeaseId)
            .Select(lease => LeaseEvidence(lease, first, last, before, cutoff, after, baselineAt, finalAt, measured, interval))
            .ToArray();
        complete(evidence);
        // A verdict over the tunnel evidence alone decides this check; three primary codes count
        // as a failure of the tunnel path.
        var verdict = TroubleshootVerdicts.Evaluate(true, [], evidence, null, null, null, null);
        var failed = verdict.Primary.Code is "tunnel-not-reaching" or "server-no-replies" or "tunnel-no-replies";
        // Passing needs every lease window complete with traffic counted in both directions at
        // both client and node.
        var flowing = evidence.All(e => e.WindowComplete && e.ClientUpload > 0 && e.ClientDownload > 0 && e.NodeUpload > 0 && e.NodeDownload != 0);
        CheckResult(new DiagnosticCheck("tunnel", "App tunnel traffic",
            failed ? "fail" : flowing ? "pass" : "skipped",
            failed ? verdict.Primary.Title
                : flowing ? "Client and node upload/download are flowing."
                : "Not enough data yet. Use the connected app and retry; node reports arrive every 5 seconds.", []));
    }
}
