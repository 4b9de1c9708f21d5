/*
 * Exercises the connection-health side of the core with scripted fakes in place of real probes,
 * clocks, event logs and service commands. Time is always passed in explicitly, as DateTimeOffset
 * values or plain millisecond and second numbers, so each state change can be traced step by step.
 * The tracker, monitor and diagnosis tests follow one failure spell from Unverified to Degraded
 * and back. The scheduler and accumulator tests repeat polls over the same inputs to check what
 * carries over between calls, and the driver tests replay a queue of exit codes and check the
 * exact commands issued.
 */
using SyvoLio.Core;

namespace SyvoLio.Tests;

public class CoreHealthTests
{
    /// <summary>
    /// Fail differs from Pass only in its second flag and route detail, and the tracker counts it
    /// as a failed check.
    /// </summary>
    static readonly TunnelHealthCheck Pass = new(true, true, "tcp ok", "route ok", "Ethernet");
    static readonly TunnelHealthCheck Fail = new(true, false, "tcp ok", "route lost", "Ethernet");

    [Fact]
    public void TrackerDegradesOnlyFromTheThirdStraightFailure()
    {
        var tracker = new TunnelHealthTracker();
        var t = DateTimeOffset.UnixEpoch;
        // Failures come 5 s apart, and the first two are not enough to leave Unverified.
        tracker.Record(Fail, t);
        tracker.Record(Fail, t.AddSeconds(5));
        Assert.Equal(ConnectionState.Unverified, tracker.State);
        var third = tracker.Record(Fail, t.AddSeconds(10));
        // LastSuccessAt stays null because no passing check has been recorded yet.
        Assert.Equal((ConnectionState.Degraded, 3, (DateTimeOffset?)null), (tracker.State, third.ConsecutiveFailures, third.LastSuccessAt));

        // One pass resets the count to zero and moves straight to Healthy.
        var recovered = tracker.Record(Pass, t.AddSeconds(15));
        Assert.Equal((ConnectionState.Healthy, 0), (tracker.State, recovered.ConsecutiveFailures));
        // A lone failure after a pass does not demote Healthy, and the snapshot keeps the pass
        // time t+15 s as LastSuccessAt.
        var blip = tracker.Record(Fail, t.AddSeconds(20));
        Assert.Equal((ConnectionState.Healthy, 1, t.AddSeconds(15)), (tracker.State, blip.ConsecutiveFailures, blip.LastSuccessAt));
    }

    [Fact]
    public async Task MonitorCountsProbeErrorsAndAttachesBlockDiagnosisOnceDegraded()
    {
        // The 30 s timeout only bounds the test if three reports never arrive; normally the
        // callback cancels first.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var reports = new List<(ConnectionState State, TunnelHealthSnapshot Snapshot)>();
        var diagnoses = 0;
        // Every probe call throws, so each round is a failure; the counter records how often the
        // diagnosis delegate runs.
        var monitor = new TunnelHealthMonitor(new ThrowingProbe(), () =>
        {
            diagnoses++;
            return Task.FromResult(new BlockDiagnosis("Contoso Firewall", "ALE_AUTH_CONNECT"));
        });

        await monitor.RunAsync((state, snapshot) =>
        {
            reports.Add((state, snapshot));
            // Cancelling from inside the report callback is what ends RunAsync after the third
            // report.
            if (reports.Count == 3) stop.Cancel();
        }, stop.Token);

        // A thrown probe error counts as a failure just like a failed check, so the third one
        // degrades the tunnel.
        Assert.Equal([ConnectionState.Unverified, ConnectionState.Unverified, ConnectionState.Degraded], reports.Select(r => r.State));
        Assert.All(reports.Take(2), r => Assert.Null(r.Snapshot.BlockDiagnosis));
        var degraded = reports[2].Snapshot;
        // The diagnosis delegate ran once, at the Degraded report, and its blocker name was
        // attached to that snapshot.
        Assert.Equal((3, "Contoso Firewall", 1), (degraded.ConsecutiveFailures, degraded.BlockDiagnosis?.Blocker, diagnoses));
        // The probe's exception message is folded into the TCP detail behind a fixed prefix
        // instead of escaping RunAsync.
        Assert.StartsWith("TCP check unavailable: probe offline", degraded.Check.TcpDetail);
    }

    [Fact]
    public async Task BlockDiagnosisIsReadOncePerDegradedSpellAndFailedReadsAreUnavailable()
    {
        var reads = 0;
        // The reader throws every time; reads counts how often the tracker tries it.
        var tracker = new TunnelBlockDiagnosisTracker(() => { reads++; throw new IOException("no event log"); });
        // Three failures and no last success, reused for every call below.
        var snapshot = new TunnelHealthSnapshot(Fail, 3, null, DateTimeOffset.UnixEpoch);

        // A failed read does not throw out of EnrichAsync; it yields a diagnosis whose Reason is
        // "unavailable".
        Assert.Equal("unavailable", (await tracker.EnrichAsync(ConnectionState.Degraded, snapshot)).BlockDiagnosis?.Reason);
        // A second Degraded report in the same spell reuses that result, so the count stays at 1.
        await tracker.EnrichAsync(ConnectionState.Degraded, snapshot);
        Assert.Equal(1, reads);
        // A Healthy report returns no diagnosis and ends the spell, so the next Degraded report
        // reads again and the count reaches 2.
        Assert.Null((await tracker.EnrichAsync(ConnectionState.Healthy, snapshot)).BlockDiagnosis);
        await tracker.EnrichAsync(ConnectionState.Degraded, snapshot);
        Assert.Equal(2, reads);
    }

    [Fact]
    public void ClockGuardGradesAndPhrasesOffsets()
    {
        // Offsets are in milliseconds: 30000 behind warns without blocking, 30001 ahead blocks,
        // 9999 ahead does not even warn, and a missing reading never blocks.
        Assert.False(ClockGuard.Blocked(Clock(30000)));
        Assert.True(ClockGuard.Warning(Clock(30000)));
        Assert.True(ClockGuard.Blocked(Clock(-30001)));
        Assert.False(ClockGuard.Warning(Clock(-9999)));
        Assert.False(ClockGuard.Blocked(null));

        // Duration keeps at most two units: 5025000 ms is 83 min 45 s, shown as 1 h 23 min, and
        // 200 ms still shows as 1 s.
        Assert.Equal("1 h 23 min", ClockGuard.Duration(5025000));
        Assert.Equal("1 min 30 s", ClockGuard.Duration(90000));
        Assert.Equal("1 s", ClockGuard.Duration(200));
        // A positive offset reads as the PC being behind, a negative one as ahead.
        Assert.Equal("Your PC clock is 1 min 30 s behind", ClockGuard.Title(Clock(90000)));
        Assert.Equal("Your PC clock is 45 s ahead", ClockGuard.Title(Clock(-45000)));
        // The card text keeps only the largest unit, so 83 min 45 s becomes 1 h.
        Assert.Equal("PC clock is 1 h off", ClockGuard.CardError(Clock(5025000)));
    }

    [Fact]
    public void BestClockUsesTheFastestValidSampleAtMidTrip()
    {
        // The offset is the first number minus the second plus half the third: 10000 − (9900 +
        // 40/2) = 80. The last three samples are invalid: a zero first value, a NaN, and a
        // negative third value.
        ClockSample[] samples =
        [
            new(10000, 9800, 100), new(10000, 9900, 40),
            new(0, 9900, 1), new(10000, double.NaN, 1), new(10000, 9900, -1),
        ];
        // The sample with 40 beats the one with 100, which would have given 150, and 2 matches the
        // count of valid samples.
        Assert.Equal(new ClockEvidence(80, 40, 2), DiagnosticClocks.Best(samples));
        // Only invalid samples give no evidence at all.
        Assert.Null(DiagnosticClocks.Best(samples[2..]));
    }

    [Fact]
    public void DetectFindsRegularSpikesAndMarksThemEndedLater()
    {
        // 1 s samples at 40 ms with one 200 ms spike every 60 s, for ten minutes.
        var samples = Enumerable.Range(0, 601).Select(s => new DirectSample(s * 1000L, "icmp", s > 0 && s % 60 == 0 ? 200 : 40, true, "server:eu", "EU")).ToArray();

        // At 600000 ms one warning is found, and its id joins the samples' scope key with the 60 s
        // interval.
        var warning = Assert.Single(ConnectionWarnings.Detect(samples, 600_000));
        Assert.Equal(("server:eu:60", "EU path", 60d, 200d, false), (warning.Id, warning.Scope, warning.IntervalSeconds, warning.PeakMilliseconds, warning.Ended));
        Assert.True(warning.Confidence >= 90, $"confidence {warning.Confidence}");
        Assert.StartsWith("Regular spikes seem to repeat about every 60 s on EU path, up to 200 ms, about 1.0 s long;", warning.Summary);

        // The last spike is at 600 s, so 180001 ms later the same pattern is reported as Ended.
        var ended = Assert.Single(ConnectionWarnings.Detect(samples, 600_000 + 180_001));
        Assert.True(ended.Ended);
        Assert.StartsWith("Ended · ", ended.Summary);
        // Flat 40 ms latency yields no warning.
        Assert.Empty(ConnectionWarnings.Detect(samples.Select(s => s with { Latency = 40 }), 600_000));
    }

    [Fact]
    public void NoticeRaisesOnlyTheMostConfidentActiveWarningOnce()
    {
        // The notice keeps state and remembers what it has already raised.
        var notice = new ConnectionWarningNotice();
        var strong = Warning("a", 95, ended: false);
        // An ended warning is skipped however confident it is, and 89 is below the bar, so nothing
        // is raised.
        Assert.Null(notice.Take([Warning("b", 99, ended: true), Warning("c", 89, ended: false)]));
        // Of two active candidates, confidence 95 wins over 90.
        Assert.Same(strong, notice.Take([Warning("d", 90, ended: false), strong]));
        // The same warning offered again is not raised a second time.
        Assert.Null(notice.Take([strong]));
    }

    [Fact]
    public void SilentTunnelAlertsOnFreshZeroReportsAndClearsOnUploadStaleReportsOrReset()
    {
        // Observe's third and fourth arguments are a report time and the current time in seconds,
        // and its second is the upload amount whose zero marks a silent report.
        var silent = new SilentTunnel(0);
        silent.Observe(5000, 0, 100, 100);
        // One zero-upload report is not enough to alert.
        Assert.False(silent.Alert);
        silent.Observe(6000, 0, 110, 110);
        // A second zero-upload report 10 s later, with the first value 6000 past the starting
        // value 0, raises the alert.
        Assert.True(silent.Alert);
        // Any upload clears the alert and moves the baseline to 7000.
        silent.Observe(7000, 10, 115, 115);
        Assert.False(silent.Alert);
        silent.Observe(11000, 0, 120, 120);
        silent.Observe(11000, 0, 130, 130); // within 4096 bytes of the new baseline 7000
        Assert.False(silent.Alert);

        var stale = new SilentTunnel(0);
        stale.Observe(5000, 0, 100, 100);
        stale.Observe(6000, 0, 110, 121); // 11 s old with interval 5
        Assert.False(stale.Alert);

        var reset = new SilentTunnel(0);
        reset.Observe(5000, 0, 100, 100);
        reset.Observe(6000, 0, 110, 110);
        // A first value lower than the previous one is treated as a reset and clears the alert.
        reset.Observe(100, 0, 115, 115);
        Assert.False(reset.Alert);
        reset.Observe(9000, 0, 120, 120);
        Assert.False(reset.Alert); // the zero-report window restarted at 120
    }

    [Fact]
    public void SchedulerReportsEachResultOnceAndRestartsNoSoonerThanOneSecond()
    {
        // Poll takes the endpoints, the probe delegate and the current time in ms, and returns
        // only results that finished since the previous call.
        var scheduler = new ProbeScheduler();
        var starts = 0;
        var endpoint = new ProbeEndpoint("reference", "1.1.1.1", 443, "tcp");
        Task<TargetProbe> Probe(ProbeEndpoint e, CancellationToken token)
        {
            starts++;
            // Time is set to the start count so each result shows which run produced it.
            return Task.FromResult(new TargetProbe(starts, e.Target, e.Method, new ProbeResult(true, 12, "ok")));
        }

        // The probe starts at 0, but its result is collected on the next poll, not the same one.
        Assert.Empty(scheduler.Poll([endpoint], Probe, 0));
        Assert.Equal(1, Assert.Single(scheduler.Poll([endpoint], Probe, 400)).Time);
        // At 800 ms nothing is new and nothing restarts; at 1200 ms, more than a second after the
        // first start, the probe runs again.
        Assert.Empty(scheduler.Poll([endpoint], Probe, 800));
        Assert.Equal(1, starts);
        Assert.Empty(scheduler.Poll([endpoint], Probe, 1200));
        Assert.Equal(2, starts);
    }

    [Fact]
    public void SchedulerKeepsOneProbeInFlightCancelsDroppedTargetsAndRejectsBadLists()
    {
        var scheduler = new ProbeScheduler();
        var tokens = new List<CancellationToken>();
        Task<TargetProbe> Hang(ProbeEndpoint e, CancellationToken token)
        {
            tokens.Add(token);
            // A task that never completes keeps its probe in flight.
            return new TaskCompletionSource<TargetProbe>().Task;
        }
        var router = new ProbeEndpoint("router", "192.168.1.1", 0, "icmp");
        var reference = new ProbeEndpoint("reference", "1.1.1.1", 443, "tcp");

        scheduler.Poll([router, reference], Hang, 0);
        // Dropping reference cancels its token; router stays in flight and is not started again 5
        // s later, so only two tokens exist.
        scheduler.Poll([router], Hang, 5000);
        Assert.Equal(2, tokens.Count);
        Assert.Equal([false, true], tokens.Select(t => t.IsCancellationRequested));

        // Two endpoints with the same Target are rejected even when their addresses differ.
        Assert.Throws<ArgumentException>(() => scheduler.Poll([router, router with { Address = "192.168.1.2" }], Hang, 6000));
        // Thirteen endpoints are over the limit.
        Assert.Throws<ArgumentException>(() => scheduler.Poll(Enumerable.Range(0, 13).Select(i => router with { Target = "t" + i }).ToArray(), Hang, 6000));
        // Clear cancels whatever is still in flight, here the router probe.
        scheduler.Clear();
        Assert.True(tokens[0].IsCancellationRequested);
    }

    [Fact]
    public void AccumulatorAddsGrowthPerAppAndCountsResetCountersWhole()
    {
        var policy = CorePolicyTests.Policy(); // game: game.exe, Game: other.exe
        var traffic = new AppTrafficAccumulator();
        // c2's path matches no app and is ignored.
        traffic.Observe(policy, [new("c1", @"C:\Games\game.exe", 100, 1000), new("c2", @"C:\Games\unrelated.exe", 5, 5)]);
        // Path matching ignores case, and a repeated connection id counts once, so the second c3
        // row with 99 is not added.
        var second = traffic.Observe(policy, [new("c1", @"C:\Games\GAME.exe", 150, 1500), new("c3", @"C:\Games\other.exe", 10, 10), new("c3", @"C:\Games\other.exe", 99, 99)]);
        // Totals grow by each connection's increase, so game's upload goes from 100 to 150.
        Assert.Equal([new AppTraffic("game", 150, 1500, 1), new AppTraffic("Game", 10, 10, 1)], second);

        // Upload fell from 150 to 100, so it is taken as a reset counter and added whole (150 +
        // 100 = 250), while download adds only its growth of 100.
        var lower = traffic.Observe(policy, [new("c1", @"C:\Games\game.exe", 100, 1600)]);
        Assert.Equal(new AppTraffic("game", 250, 1600, 1), lower[0]);
        traffic.CoreRestarted();
        // After CoreRestarted, the 30/30 counters are added whole, giving 280 and 1630.
        var restarted = traffic.Observe(policy, [new("c1", @"C:\Games\game.exe", 30, 30)]);
        Assert.Equal((280UL, 1630UL), (restarted[0].Upload, restarted[0].Download));
    }

    [Fact]
    public async Task DriverInstallRemovesTheOldServiceThenRegistersAndStarts()
    {
        // Replies are used in order: 1062 (Win32 "service not started") from stop, a STOPPED
        // query, a successful delete, then 1060 (service does not exist), which confirms removal
        // before create and start.
        var (driver, calls) = Driver((1062, ""), (0, "STATE              : 1  STOPPED"), (0, ""), (1060, ""), (0, ""), (0, ""));
        var result = await driver.Install(@"C:\Program Files\SyvoLio\netfilter2.sys");
        Assert.False(result.RebootRequired);
        // The first argument of each recorded call is the subcommand.
        Assert.Equal(["stop", "query", "delete", "query", "create", "start"], calls.Select(c => c[0]));
        Assert.Contains(@"C:\Program Files\SyvoLio\netfilter2.sys", calls[4]);
    }

    [Theory]
    [InlineData(new[] { 1051, 0 }, true)]                        // stop failed: marked for deletion
    [InlineData(new[] { 1051, 5 }, null)]                        // ... and deletion refused
    [InlineData(new[] { 1060, 1060, 1072 }, true)]               // old entry still marked for deletion
    [InlineData(new[] { 1060, 1060, 0, 3010, 1060, 1060 }, true)] // start needs a restart: unregistered again
    [InlineData(new[] { 1060, 1060, 0, 1058, 1060, 1060 }, null)] // start failed: unregistered again, then throws
    public async Task DriverInstallFailuresAskForRestartOrThrow(int[] codes, bool? rebootRequired)
    {
        var (driver, calls) = Driver(codes.Select(c => (c, "")).ToArray());
        if (rebootRequired is null)
            await Assert.ThrowsAsync<IOException>(() => driver.Install("netfilter2.sys"));
        else
            Assert.True((await driver.Install("netfilter2.sys")).RebootRequired);
        // Every scripted reply is used and no more; an extra call would find the queue empty and
        // throw.
        Assert.Equal(codes.Length, calls.Count);
    }

    /// <summary>
    /// Only the offset varies, and the other two evidence fields are fixed.
    /// </summary>
    static ClockEvidence Clock(double offset) => new(offset, 20, 1);

    static ConnectionWarning Warning(string id, int confidence, bool ended)
        => new(id, "EU path", ["server:eu"], 60, 200, 1, confidence, 6, 0, 0, ended, "Try another SyvoLio location.");

    /// <summary>
    /// Gives NetFilterDriver a command runner that records each argument array and answers from the
    /// scripted replies in order.
    /// </summary>
    static (NetFilterDriver Driver, List<string[]> Calls) Driver(params (int Code, string Output)[] replies)
    {
        var queue = new Queue<(int Code, string Output)>(replies);
        var calls = new List<string[]>();
        return (new NetFilterDriver(args =>
        {
            calls.Add(args);
            var (code, output) = queue.Dequeue();
            return Task.FromResult(new DriverCommand(code, output));
        }), calls);
    }

    /// <summary>
    /// Throws synchronously from CheckAsync instead of returning a faulted task, and the monitor
    /// still turns that into a failed round.
    /// </summary>
    sealed class ThrowingProbe : ITunnelHealthProbe
    {
        public Task<TunnelHealthCheck> CheckAsync(CancellationToken token) => throw new IOException("probe offline");
    }
}
