/*
 * Runs the troubleshooter and supplies the update-check status text. RunLegacyTroubleshoot seeds a
 * list of checks, then runs DNS, TCP, HTTPS, clock, physical-path, environment, firewall/log and
 * tunnel-window probes in parallel under one 42-second deadline. Each probe publishes its result
 * through CheckResult, which swaps in the entry with the same id and raises Changed. When the run
 * ends, checks still running become skipped, connection warnings and an API log summary are added,
 * and a verdict and report are built unless the signed-in email changed meanwhile.
 * CopySupportReport turns that report into text, and SupportReportLoop retries queued support
 * reports every 30 seconds. RunLegacyTroubleshoot and its tunnel window now sit out of the build in
 * src/Legacy; the current run is RunDiagnosticAsync (SyvoLioClient.Troubleshoot.cs), which reuses the helpers
 * here.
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
    /// <summary>True while an update check is running.</summary>
    internal bool CheckingUpdates => _checkingUpdates;
    /// <summary>When the last update check finished; null before the first one.</summary>
    internal DateTimeOffset? LastUpdateCheck => _lastUpdateCheck;
    /// <summary>Empty until the first update check has finished.</summary>
    internal string UpdateCheckMessage => _checkingUpdates ? "Checking…" : _updateCheckError ?? (_lastUpdateCheck is null ? "" : _availableUpdate is null ? "Up to date" : "v" + _availableUpdate.Version + " available");
    /// <summary>Set while a newer version is on offer; null when banned.</summary>
    internal string? AvailableUpdateVersion => Banned ? null : _availableUpdate?.Version;

    /// <summary>
    /// Only a cancellation seen after _life is cancelled is swallowed; any other exception from
    /// FlushSupportReports or the delay ends the loop and faults the returned task.
    /// </summary>
    private async Task SupportReportLoop()
    {
        try
        {
            while (!_life.IsCancellationRequested)
            {
                await FlushSupportReports();
                await Task.Delay(TimeSpan.FromSeconds(30), _life.Token);
            }
        }
        catch (OperationCanceledException) when (_life.IsCancellationRequested) { }
    }

    /// <summary>
    /// reportSending is true only when the report being sent is the current one, so a send of an
    /// older report does not show as in progress for a new run.
    /// </summary>
    private object TroubleshootState() => new
    {
        running = _troubleshootRunning,
        stage = _troubleshootStage,
        checks = _diagnosticChecks,
        report = _troubleshootReport,
        reportStatus = _reportStatus,
        reportSending = _sendingReport && _sendingReportId == _troubleshootReport?.Id
    };

    private void CheckResult(DiagnosticCheck check)
    {
        // A new array is built rather than mutating the old one, so anything still holding the
        // previous array sees a consistent list. An existing id is replaced in place, keeping its
        // position; a new id is appended at the end. Changed is raised after the lock is released.
        lock (_diagnosticLock)
            _diagnosticChecks = _diagnosticChecks.Any(c => c.Id == check.Id)
                ? _diagnosticChecks.Select(c => c.Id == check.Id ? check : c).ToArray()
                : [.. _diagnosticChecks, check];
        Changed?.Invoke();
    }

    /// <summary>
    /// The "running" state matters: when a run ends, every check still in this state is turned into
    /// a skipped one.
    /// </summary>
    private static DiagnosticCheck PendingCheck(string id, string title) => new(id, title, "running", "Checking…", []);
    private static DiagnosticCheck SkippedCheck(string id, string title, string detail) => new(id, title, "skipped", detail, []);

    /// <summary>
    /// The summary check warns if any pattern is still active, passes if all have ended and is
    /// skipped when none exist. For example, two patterns with one ended give a summary of
    /// "warning" and "2 recurring pattern(s)", followed by one pass and one warning entry, each id
    /// prefixed with "recurring-latency:".
    /// </summary>
    private DiagnosticCheck[] ConnectionWarningChecks()
    {
        var warnings = CurrentConnectionWarnings();
        return [
            new DiagnosticCheck(
                "connection-warnings", "Connection warnings",
                warnings.Any(w => !w.Ended) ? "warning" : warnings.Length > 0 ? "pass" : "skipped",
                warnings.Length == 0
                    ? "No recurring pattern found. At least five minutes of samples are needed; probe gaps are not failures."
                    : $"{warnings.Length} recurring pattern(s); details below. Timing and location are estimates.", []),
            .. warnings.Select(w => new DiagnosticCheck(
                "recurring-latency:" + w.Id, "Connection warning · " + w.Scope,
                w.Ended ? "pass" : "warning",
                w.Summary + $" First event {w.FirstAt}; last event {w.LastAt} (UTC milliseconds).", []))
        ];
    }

    private DiagnosticCheck ReadCaptureHealth(bool connected, long now)
    {
        return TroubleshootVerdicts.CaptureHealthCheck(connected, _session.Snapshot.CaptureHealth, now);
    }

    /// <summary>Resolves a name and reports the first addresses it returns.
    /// An empty answer is a failure, not success.</summary>
    private static async Task<string> DiagnosticDns(string host, CancellationToken token)
    {
        // A name that resolves to zero addresses is raised as an IOException so RetryCheck records
        // it as a failed attempt.
        var addresses = await Dns.GetHostAddressesAsync(host, token);
        if (addresses.Length == 0) throw new IOException("No DNS addresses returned.");
        // The count covers every address, but only the first eight are listed; 12 addresses read
        // as "Resolved 12 address(es)" followed by eight of them.
        return "Resolved " + addresses.Length + " address(es): " + string.Join(", ", addresses.Take(8).Select(ip => ip.ToString()));
    }

    /// <summary>
    /// Makes up to three attempts and passes on the first success, keeping the failed attempts
    /// before it in the result; only after three failures does it report "fail".
    /// </summary>
    private static async Task<DiagnosticCheck> RetryCheck(string id, string title, Func<CancellationToken, Task<string>> run, CancellationToken token)
    {
        var attempts = new List<DiagnosticAttempt>();
        for (var index = 0; index < 3; index++)
        {
            // Each attempt gets a fresh two-second timeout linked to the caller's token, so one
            // attempt timing out never cancels the next.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromSeconds(2));
            var watch = Stopwatch.StartNew();
            try
            {
                // The probe's text is passed through WindowsDiagnosticEnvironment.Safe with a
                // limit of 320 before it is stored or shown.
                var detail = WindowsDiagnosticEnvironment.Safe(await run(timeout.Token), 320);
                attempts.Add(new(true, watch.Elapsed.TotalMilliseconds, detail));
                return new(id, title, "pass", $"{detail} · attempt {index + 1}, {watch.Elapsed.TotalMilliseconds:F0} ms", [.. attempts]);
            }
            catch (Exception ex) when (ex is SocketException or HttpRequestException or OperationCanceledException or IOException)
            {
                // If the outer deadline fired, the whole check aborts instead of recording a
                // timeout; it stays "running" and the caller later marks it skipped. Exception
                // types not listed in the filter are not caught here.
                token.ThrowIfCancellationRequested();
                // Attempt detail comes from the first matching case: an attempt timeout gives
                // "Timed out", a socket error gives its code name such as "ConnectionRefused", an
                // HTTP error with a status gives "HTTP 503", and anything else gives the exception
                // type name.
                var detail = ex is OperationCanceledException ? "Timed out" : ex is SocketException socket ? socket.SocketErrorCode.ToString()
                    : ex is HttpRequestException http && http.StatusCode is { } code ? "HTTP " + (int)code : ex.GetType().Name;
                attempts.Add(new(false, watch.Elapsed.TotalMilliseconds, detail));
            }
        }
        // The failure text lists every attempt with its time, such as "Timed out (2001 ms)".
        return new(id, title, "fail", "Failed on 3 fresh attempts: " + string.Join(", ", attempts.Select(a => $"{a.Detail} ({a.Milliseconds:F0} ms)")), [.. attempts]);
    }

    private async Task<ClockEvidence?> ReadClock(CancellationToken token)
    {
        var clock = await _clock.Measure(true, token);
        var attempts = _clock.Attempts;
        // Changed is raised once measuring finishes so listeners can pick up the updated attempts
        // before the check itself is stored.
        Changed?.Invoke();
        // No measurement gives "skipped"; otherwise Blocked gives "fail", Warning gives "warning",
        // and anything else "pass". The server-minus-PC offset and best round trip are appended in
        // every measured case.
        CheckResult(clock is null
            ? new("clock", "PC clock", "skipped", "Server time unavailable through the normal path.", [.. attempts])
            : new("clock", "PC clock",
                  ClockGuard.Blocked(clock) ? "fail" : ClockGuard.Warning(clock) ? "warning" : "pass",
                  (ClockGuard.Warning(clock) ? ClockGuard.Title(clock) + (ClockGuard.Blocked(clock) ? ". SyvoLio can't connect until it's synced." : ". Sync it before it reaches 30 s.")
                       : "In sync with the SyvoLio server (" + ClockGuard.Duration(clock.OffsetMilliseconds) + " difference).")
                  + $" Server − PC: {clock.OffsetMilliseconds:F0} ms; best RTT {clock.RoundTripMilliseconds:F0} ms.", [.. attempts]));
        return clock;
    }

    /// <summary>
    /// Returns null when there is no session token. An own timeout after 2.5 seconds or any other
    /// failure also gives null, while cancellation by the caller's token is rethrown.
    /// </summary>
    private async Task<JsonObject?> DiagnosticLeases(CancellationToken token)
    {
        if (_token is null) return null;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(2500);
        try
        {
            return await Api("diagnostics/leases", null, null, timeout.Token, true);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { return null; }
    }

    public string CopySupportReport()
    {
        // Without a finished run there is nothing to copy, so this throws.
        var report = _troubleshootReport ?? throw new InvalidOperationException("Run troubleshoot first.");
        var text = new StringBuilder()
            .AppendLine("SyvoLio " + report.Version + " · " + DateTimeOffset.FromUnixTimeSeconds(report.CreatedAt).ToString("u"));
        text.AppendLine(report.Verdict.Primary.Title).AppendLine(report.Verdict.Primary.Explanation).AppendLine(report.Verdict.Primary.Action);
        foreach (var finding in report.Verdict.Secondary)
            text.AppendLine(finding.Title + ": " + finding.Explanation);
        foreach (var check in report.Checks)
            text.AppendLine(check.State + " · " + check.Title + ": " + check.Detail);
        // The clock line repeats the measured offset and round trip to one decimal place, or
        // states that the offset was unavailable.
        if (report.Clock is { } clock)
            text.AppendLine($"Clock server − PC: {clock.OffsetMilliseconds:F1} ms; RTT {clock.RoundTripMilliseconds:F1} ms; {clock.Samples} sample(s).");
        else
            text.AppendLine("Clock offset: unavailable.");
        foreach (var tunnel in report.Tunnels)
        {
            text.AppendLine(string.Join(", ", tunnel.Apps) + " · " + tunnel.Location
                + $": client ↑{tunnel.ClientUpload} ↓{tunnel.ClientDownload}; node ↑{tunnel.NodeUpload} ↓{tunnel.NodeDownload}. " + tunnel.Detail);
            // Each tunnel's direct TCP result is printed as its state and detail, or
            // "unavailable".
            text.AppendLine("Lease direct TCP: " + (tunnel.DirectTcp is { } direct ? direct.State + " · " + direct.Detail : "unavailable"));
        }
        var environment = report.Environment;
        text.AppendLine("OS: " + environment.Os).AppendLine("Physical adapter: " + environment.PhysicalAdapter);
        text.AppendLine("DNS: " + string.Join(", ", environment.Dns)).AppendLine("Gateways: " + string.Join(", ", environment.Gateways));
        text.AppendLine("Other up adapters: " + string.Join(", ", environment.OtherAdapters));
        foreach (var product in environment.SecurityProducts)
            text.AppendLine(product.Kind + ": " + product.Name + " · " + product.State);
        text.AppendLine("WinINET proxy: " + environment.WinInetProxy).AppendLine("WinHTTP proxy: " + environment.WinHttpProxy);
        foreach (var note in environment.Notes)
            text.AppendLine(note);
        // Core log lines, when present, are added last, after the environment details.
        if (report.CoreLog is { } coreLog)
            foreach (var line in coreLog.Lines)
                text.AppendLine(line);
        return text.ToString();
    }
}
