/*
 * Unit tests for the core diagnostics logic, with no client or server involved. Short "id=state"
 * strings become check lists, and these feed the active and troubleshoot evaluators. The tests
 * then assert which primary cause wins, which secondary findings remain and how the result chain
 * marks each stage. Other tests cover the core log parser and its tail reader, the bounded summary
 * that lets callers share one slow read, and report bounding, which shortens evidence until the
 * report fits the size limit. The helpers at the end build checks, clock evidence and a one-check
 * report, so each test spells out only what differs.
 */
using System.Text;
using System.Text.Json;
using SyvoLio.Core;

namespace SyvoLio.Tests;

public class CoreDiagnosticsTests
{
    /// <summary>
    /// Every id in ActiveDiagnostics.Required set to pass, plus adapter and physical-router. The
    /// first test treats this as the complete connected run, so an id added to Required joins this
    /// baseline automatically.
    /// </summary>
    static readonly string AllRequiredPass = string.Join(",", ActiveDiagnostics.Required.Select(id => id + "=pass")) + ",adapter=pass,physical-router=pass";
    /// <summary>
    /// Passing baseline for TroubleshootVerdicts. Tests swap one entry, such as normal-api=pass for
    /// normal-api=fail, or add tunnel evidence to isolate one cause.
    /// </summary>
    const string CorePass = "normal-api-dns=pass,normal-public-dns=pass,normal-reference=pass,normal-api=pass,physical-reference=pass";

    [Fact]
    public void ActiveEvaluateGivesAllClearOnlyForACompleteConnectedRun()
    {
        var checks = Checks(AllRequiredPass);
        // The first argument is the connected flag. With every required check passing, the primary
        // is ok and there are no secondary findings.
        var verdict = ActiveDiagnostics.Evaluate(true, checks);
        Assert.Equal(("ok", 0), (verdict.Primary.Code, verdict.Secondary.Length));
        var result = ActiveDiagnostics.Result(checks, verdict, false, 1000);
        Assert.Equal("confirmed", result.Confidence);
        Assert.All(result.Chain.Append(result.NormalApps), c => Assert.Equal("pass", c.State));

        // The same passing checks give check-unavailable when not connected, when one required id
        // (tunnel-https) is missing, or when one extra check is still running. So ok needs a
        // finished, complete, connected run.
        Assert.Equal("check-unavailable", ActiveDiagnostics.Evaluate(false, checks).Primary.Code);
        Assert.Equal("check-unavailable", ActiveDiagnostics.Evaluate(true, checks.Where(c => c.Id != "tunnel-https").ToArray()).Primary.Code);
        Assert.Equal("check-unavailable", ActiveDiagnostics.Evaluate(true, Checks(AllRequiredPass + ",tunnel-tcp:eu=running")).Primary.Code);
    }

    /// <summary>
    /// Each row is a small check set for one cause, and pairs of rows show priority. The first two
    /// rows differ only by normal-after=pass, which turns normal-path-failed into
    /// normal-interrupted. Adapter pass versus fail separates internet-down from no-network. A UDP
    /// failure with TCP passing on the same suffix eu gives tunnel-udp-failed, but with TCP passing
    /// only on us it gives possible-filtering.
    /// </summary>
    [Theory]
    [InlineData("normal-helper=fail,normal-before=pass,normal-after=pass,physical-reference=pass", "normal-interrupted")]
    [InlineData("normal-helper=fail,physical-reference=pass,normal-before=pass", "normal-path-failed")]
    [InlineData("adapter=fail,normal-reference=fail,normal-reference-secondary=fail,physical-reference=fail,physical-secondary=fail", "no-network")]
    [InlineData("adapter=pass,normal-reference=fail,normal-reference-secondary=fail,physical-reference=fail,physical-secondary=fail", "internet-down")]
    [InlineData("normal-api-dns=fail,normal-public-dns=fail,normal-reference=pass", "dns-failed")]
    [InlineData("capture-health=fail,tunnel-tcp=fail,node-port=pass", "capture-withdrawn")]
    [InlineData("capture-helper:eu=fail,tunnel-tcp:eu=pass,tunnel-udp:eu=pass", "capture-not-working")]
    [InlineData("node-port=fail,normal-independent=pass", "node-unreachable")]
    [InlineData("tunnel-udp:eu=fail,tunnel-tcp:eu=pass,node-port=pass", "tunnel-udp-failed")]
    [InlineData("tunnel-udp:eu=fail,tunnel-tcp:us=pass,node-port=pass", "possible-filtering")]
    [InlineData("tunnel-udp2=fail,node-port=pass", "check-unavailable")]
    [InlineData("normal-ipv6=warning", "normal-ipv6-failed")]
    public void ActiveEvaluatePicksThePrimaryCauseByPriority(string checks, string primary)
        => Assert.Equal(primary, ActiveDiagnostics.Evaluate(true, Checks(checks)).Primary.Code);

    [Fact]
    public void ActiveEvaluateClockSkewOutranksFilteringAndSecondaryCodesAreUnique()
    {
        // Clock(-45000) is reported as "45 s off". It outranks the possible-filtering cause that
        // tunnel-tcp failing with node-port passing would give, and filtering is not kept as a
        // secondary finding.
        var skew = ActiveDiagnostics.Evaluate(true, Checks("tunnel-tcp=fail,node-port=pass"), Clock(-45000));
        Assert.Equal("clock-skew", skew.Primary.Code);
        Assert.Contains("45 s off", skew.Primary.Explanation);
        Assert.DoesNotContain(skew.Secondary, f => f.Code == "possible-filtering");

        // A 30000 ms offset does not outrank node-unreachable but still shows as clock-warning.
        // The two recurring-latency warnings with different suffixes yield a single secondary
        // code.
        var edge = ActiveDiagnostics.Evaluate(true, Checks("node-port=fail,normal-independent=pass,recurring-latency:a=warning,recurring-latency:b=warning"), Clock(30000));
        Assert.Equal("node-unreachable", edge.Primary.Code);
        Assert.Equal(["clock-warning", "recurring-latency"], edge.Secondary.Select(f => f.Code));
    }

    [Fact]
    public void ActiveResultDowngradesStagesAfterTheProvenFault()
    {
        // Adapter up but every reference failing is internet-down, as in the theory above.
        var checks = Checks("adapter=pass,normal-reference=fail,normal-reference-secondary=fail,physical-reference=fail,physical-secondary=fail,node-port=fail,tunnel-https=fail");
        var result = ActiveDiagnostics.Result(checks, ActiveDiagnostics.Evaluate(true, checks), false, 1000);
        Assert.Equal("observed failure", result.Confidence);
        // The proven fault is stage index 2; every other stage of the six-stage chain reads
        // unavailable rather than pass or fail.
        Assert.Equal(["unavailable", "unavailable", "fail", "unavailable", "unavailable", "unavailable"], result.Chain.Select(c => c.State));

        var filtering = Checks("tunnel-tcp=fail,node-port=pass,capture-health=warning");
        // Passing true as the third argument yields "suspected". Stage 4 carries the tunnel
        // failure, and stage 0 reports the capture-health warning as its only evidence id.
        var suspected = ActiveDiagnostics.Result(filtering, ActiveDiagnostics.Evaluate(true, filtering), true, 1000);
        Assert.Equal("suspected", suspected.Confidence);
        Assert.Equal(("fail", "Tunnel failed"), (suspected.Chain[4].State, suspected.Chain[4].Detail));
        Assert.Equal(("unavailable", "App needs attention"), (suspected.Chain[0].State, suspected.Chain[0].Detail));
        Assert.Equal(["capture-health"], suspected.Chain[0].EvidenceIds);
    }

    [Fact]
    public void CaptureHealthCheckTriesRulesInOrder()
    {
        CaptureHealthStatus Status(bool withdrawn, long? at) => new("srv-eu", withdrawn, at);
        // Arguments are connected, statuses and a current time of 1_000_000.
        string State(bool connected, CaptureHealthStatus[]? health) => TroubleshootVerdicts.CaptureHealthCheck(connected, health!, 1_000_000).State;
        Assert.Equal("skipped", State(false, [Status(true, null)]));
        Assert.Equal("skipped", State(true, null));
        // Rules apply in order: skipped if not connected or the list is null; fail if any status
        // is withdrawn, even beside a fresh one; warning if a time is at 400_000 or later (within
        // 600_000 of now); pass if it is older, or if the list is empty.
        Assert.Equal("fail", State(true, [Status(false, 999_000), Status(true, null)]));
        Assert.Equal("warning", State(true, [Status(false, 400_000)]));
        Assert.Equal("pass", State(true, [Status(false, 399_999)]));
        Assert.Equal("pass", State(true, []));
    }

    [Theory]
    [InlineData(500UL, 0UL, 0UL, 0UL, true, "tunnel-not-reaching")]
    [InlineData(500UL, 800UL, 0UL, 0UL, true, "server-no-replies")]
    [InlineData(500UL, 800UL, 900UL, 0UL, true, "tunnel-no-replies")]
    [InlineData(500UL, 800UL, 900UL, 700UL, true, "ok")]
    [InlineData(500UL, 0UL, 0UL, 0UL, false, "incomplete")]
    public void TroubleshootJudgesEachCompleteTunnelWindow(ulong clientUp, ulong nodeUp, ulong nodeDown, ulong clientDown, bool complete, string primary)
    {
        // The constructor takes clientUp, clientDown, nodeUp, nodeDown, an order unlike the
        // theory's parameters. Traffic that stops at client up gives tunnel-not-reaching, at node
        // up gives server-no-replies, and at node down gives tunnel-no-replies. All four counters
        // give ok, and an incomplete window gives incomplete.
        var tunnel = new TunnelEvidence("lease", ["Game"], "EU", clientUp, clientDown, nodeUp, nodeDown, 1, 2, complete, "");
        var verdict = TroubleshootVerdicts.Evaluate(true, Checks(CorePass), [tunnel]);
        Assert.Equal(primary, verdict.Primary.Code);
        Assert.Empty(verdict.Secondary);
    }

    [Fact]
    public void TroubleshootClockFindingIsSevereOnlyAboveThirtySeconds()
    {
        TunnelEvidence[] silent = [new("lease", ["Game"], "EU", 500, 0, 0, 0, 1, 2, true, "")];
        // A silent tunnel plus a 31000 ms offset makes clock-skew the primary, titled as the PC
        // being 31 s behind. The tunnel finding becomes the single secondary.
        var severe = TroubleshootVerdicts.Evaluate(true, Checks(CorePass), silent, clock: Clock(31000));
        Assert.Equal(("clock-skew", "Your PC clock is 31 s behind"), (severe.Primary.Code, severe.Primary.Title));
        Assert.Contains("Confirmed evidence", severe.Primary.Explanation);
        Assert.Contains("The clock check found an offset", Assert.Single(severe.Secondary).Explanation);

        // Offsets of 30000 and -12000 stay clock-warning, so the severe case begins strictly above
        // 30 s.
        Assert.Equal("clock-warning", TroubleshootVerdicts.Evaluate(true, Checks(CorePass), [], clock: Clock(30000)).Primary.Code);
        Assert.Equal("clock-warning", TroubleshootVerdicts.Evaluate(true, Checks(CorePass), [], clock: Clock(-12000)).Primary.Code);
    }

    [Fact]
    public void TroubleshootNormalFailuresCollectEvidenceWhenConnected()
    {
        var checks = Checks(CorePass.Replace("normal-api=pass", "normal-api=fail"));
        var log = new CoreLogSummary(0, 2, 0, 0, [], false);
        SecurityProduct[] products = [new("Contoso AV", "antivirus", "on"), new("Contoso AV", "firewall", "on")];
        // Connected, normal-api failing, no tunnels, a firewall block, a log with two dial
        // timeouts and two product entries sharing one name. The explanation gathers all of this
        // evidence, and the block also becomes the firewall-drop secondary.
        var verdict = TroubleshootVerdicts.Evaluate(true, checks, [], new BlockDiagnosis("Contoso Firewall", "ALE_AUTH_CONNECT"), log, products);

        Assert.Equal("normal-interrupted", verdict.Primary.Code);
        Assert.Contains("normal-api: detail of normal-api Windows recorded a drop affecting SyvoLio from Contoso Firewall.", verdict.Primary.Explanation);
        Assert.Contains("dial timeouts. Installed security products: Contoso AV;", verdict.Primary.Explanation);
        Assert.Equal("firewall-drop", Assert.Single(verdict.Secondary).Code);

        Assert.Equal("normal-failed", TroubleshootVerdicts.Evaluate(false, checks, []).Primary.Code);
        // Disconnected with all passing plus a skipped capture-health check is reported as
        // incomplete, not as a failure.
        var baseline = TroubleshootVerdicts.Evaluate(false, [.. Checks(CorePass), TroubleshootVerdicts.CaptureHealthCheck(false, [], 0)], []);
        Assert.Equal(("incomplete", "Baseline checks finished"), (baseline.Primary.Code, baseline.Primary.Title));
    }

    [Fact]
    public void LogParseClassifiesLevelLinesAndKeepsOnlySafeOnes()
    {
        // The lowercase "warning:" line and the INFO lines count nowhere. The trailing \r is
        // expected to be stripped from the kept dial-timeout line.
        var text = string.Join("\n",
            "INFO started", "warning: not a level word",
            "WARN process not found, timed out",
            "ERROR dial tcp 1.2.3.4:443: i/o timeout\r",
            "ERROR read: connection reset by peer",
            "FATAL engine stopped",
            "ERROR pass\u200Bword rejected",
            "ERROR bad config {",
            "ERROR key QUJDREVGR0hJSktMTU5PUFFSU1RVVg==");
        var summary = CoreLogSummaries.Parse(text);

        // The WARN "process not found" line counts as an attribution reject. FATAL and the last
        // three ERROR lines count as Others, but only FATAL is kept in Lines.
        Assert.Equal((1, 1, 1, 4, false), (summary.AttributionRejects, summary.DialTimeouts, summary.RefusedOrReset, summary.Others, summary.Truncated));
        Assert.Equal(["WARN process not found, timed out", "ERROR dial tcp 1.2.3.4:443: i/o timeout", "ERROR read: connection reset by peer", "FATAL engine stopped"], summary.Lines);

        // 25 long ERROR lines are all counted, but only the last 20 are kept (starting at n5),
        // each cut to 320 characters.
        var many = CoreLogSummaries.Parse(string.Join("\n", Enumerable.Range(0, 25).Select(i => $"ERROR n{i} " + string.Concat(Enumerable.Repeat("abc ", 100)))));
        Assert.Equal((25, 20, 320), (many.Others, many.Lines.Length, many.Lines.Max(l => l.Length)));
        Assert.StartsWith("ERROR n5 ", many.Lines[0]);
    }

    [Fact]
    public void LogReadTakesTheLast128KilobytesFromALineStart()
    {
        var folder = Directory.CreateTempSubdirectory("corelog-");
        var path = Path.Combine(folder.FullName, "core-1.log");
        const string straddle = "x ERROR connection refused\n"; // the window starts two bytes into this line
        const string last = "ERROR connection reset\n";
        // Sized so the last MaximumBytes bytes are exactly 25 bytes of straddle, then filler
        // (MaximumBytes - 48), then last (23). The reader must skip the partial first line, so its
        // "connection refused" is not counted.
        var filler = "INFO " + new string('.', CoreLogSummaries.MaximumBytes - (straddle.Length - 2) - last.Length - 6) + "\n";
        File.WriteAllText(path, "INFO head\n" + straddle + filler + last);

        var summary = CoreLogSummaries.Read(path);
        folder.Delete(true);
        Assert.Equal((true, 1), (summary.Truncated, summary.RefusedOrReset));
        Assert.Equal(["ERROR connection reset"], summary.Lines);
    }

    [Fact]
    public async Task BoundedSummaryTimesOutSharesOneReadAndMapsFailures()
    {
        var reads = 0;
        using var release = new ManualResetEventSlim();
        var bounded = new BoundedCoreLogSummary(() =>
        {
            Interlocked.Increment(ref reads);
            release.Wait(TimeSpan.FromSeconds(10));
            return CoreLogSummaries.Parse("ERROR connection refused");
        });
        // A 50 ms wait against a blocked read reports unavailable.
        Assert.Equal("unavailable", (await bounded.ReadAsync(TimeSpan.FromMilliseconds(50))).Reason);
        // A second call joins the read that is still running rather than starting one, so reads
        // stays 1. A call made after that read completes starts a fresh one.
        var joined = bounded.ReadAsync(TimeSpan.FromSeconds(10));
        release.Set();
        Assert.Equal(1, (await joined).RefusedOrReset);
        Assert.Equal(1, reads);
        await bounded.ReadAsync();
        Assert.Equal(2, reads);

        // A reader that throws is also mapped to unavailable.
        Assert.Equal("unavailable", (await new BoundedCoreLogSummary(() => throw new IOException("locked")).ReadAsync()).Reason);
    }

    [Fact]
    public void BoundLeavesSmallReportsShortensLargeOnesLogFirstAndFailsClosed()
    {
        var small = Report("fine");
        // A report that already fits is returned as the same instance.
        Assert.Same(small, DiagnosticReports.Bound(small));

        // Log lines go first, while their counters and the Truncated flag stay. Then each check
        // and attempt detail is cut to 512 characters plus a marker, and the shortening note is
        // put before the existing note.
        var bounded = DiagnosticReports.Bound(Report(new string('a', 100_000)));
        Assert.True(JsonSerializer.SerializeToUtf8Bytes(bounded, new JsonSerializerOptions(JsonSerializerDefaults.Web)).Length <= DiagnosticReports.MaximumBytes);
        Assert.Equal((0, true, 1), (bounded.CoreLog.Lines.Length, bounded.CoreLog.Truncated, bounded.CoreLog.DialTimeouts));
        Assert.Equal(new string('a', 512) + " [truncated]", bounded.Checks[0].Detail);
        Assert.Equal(new string('a', 512) + " [truncated]", bounded.Checks[0].Attempts[0].Detail);
        Assert.Equal(["Optional evidence shortened to fit the 64 KB report limit.", "note"], bounded.Environment.Notes);

        // A 70_000-character id cannot be shortened, so Bound throws rather than return an
        // oversized report.
        Assert.Throws<IOException>(() => DiagnosticReports.Bound(Report("fine", id: new string('i', 70_000))));
    }

    [Fact]
    public void BoundAddsTheShorteningNoteOnceAcrossPasses()
    {
        // 150 checks of 1000 characters: the 512 pass is still too large, the 160 pass fits.
        var report = Report("fine");
        report = report with { Checks = Enumerable.Range(0, 150).Select(i => new DiagnosticCheck($"c{i}", "t", "fail", new string('a', 1000))).ToArray() };
        var bounded = DiagnosticReports.Bound(report);
        // Two shortening passes ran, yet the note appears only once.
        Assert.Equal(new string('a', 160) + " [truncated]", bounded.Checks[0].Detail);
        Assert.Equal(["Optional evidence shortened to fit the 64 KB report limit.", "note"], bounded.Environment.Notes);
    }

    /// <summary>Checks from "id=state,id=state"; each Detail is "detail of id".</summary>
    static DiagnosticCheck[] Checks(string spec)
        => spec.Split(',').Select(p => p.Split('=')).Select(p => new DiagnosticCheck(p[0], p[0], p[1], "detail of " + p[0])).ToArray();

    /// <summary>
    /// The offset is in milliseconds; -45000 reads as 45 s. The other two values are fixed.
    /// </summary>
    static ClockEvidence Clock(double offset) => new(offset, 20, 1);

    /// <summary>
    /// Format 1 with one failing normal-api check whose detail and single attempt detail are the
    /// given text, a one-line dial-timeout log and one environment note. Bound tests can then
    /// inflate only the detail or the id.
    /// </summary>
    static TroubleshootReport Report(string detail, string id = "r1") => new(
        1, id, 0, "1.0", true,
        [new DiagnosticCheck("normal-api", "API", "fail", detail, [new DiagnosticAttempt(false, 5, detail)])],
        [],
        new DiagnosticEnvironment("Windows", "Ethernet", [], [], [], [], "", "", ["note"]),
        BlockDiagnosis.Unavailable,
        new CoreLogSummary(0, 1, 0, 0, ["ERROR dial timeout"], false),
        new DiagnosticVerdict(new DiagnosticFinding("ok", "success", "Checks passed", "", ""), []));
}
