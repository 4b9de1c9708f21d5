using SyvoLio.Core;
using SyvoLio.Networking;

namespace SyvoLio.Tests;

/// <summary>
/// The worker's decisions that need no Windows call: when capture is withdrawn and re-armed, when
/// the core is given up, which heartbeat stamps the watchdog trusts, and which WFP drop is blamed.
/// </summary>
public class WorkerHealthTests
{
    [Fact]
    public void CaptureHealthWithdrawsAfterTwoFailuresInARowAndRearmsAfterTwoPasses()
    {
        var health = new CaptureHealthTracker();
        // A single lost probe moves nothing; it is only retried sooner.
        Assert.Equal(CaptureHealthTransition.None, health.Record(false, 1000, 50_000).Transition);
        Assert.Equal(2000, health.NextCheckAt);
        Assert.Equal(CaptureHealthTransition.None, health.Record(true, 2000, 51_000).Transition);
        Assert.Equal(7000, health.NextCheckAt);
        health.Record(false, 7000, 56_000);
        Assert.Equal(new CaptureHealthDecision(CaptureHealthTransition.Withdrawn, true), health.Record(false, 8000, 57_000));
        Assert.Equal((true, 57_000L, 10_000L), (health.Withdrawn, health.LastWithdrawnAt, health.NextCheckAt));
        // While withdrawn, each failure doubles the wait up to 30 s and logs nothing.
        var waits = new List<long>();
        for (var now = 10_000L; waits.Count < 5; now += 1000) { Assert.False(health.Record(false, now, 0).Log); waits.Add(health.NextCheckAt - now); }
        Assert.Equal([4000L, 8000, 16_000, 30_000, 30_000], waits);
        // One pass is not enough; the second re-arms and keeps the withdrawal time for status.
        Assert.Equal(CaptureHealthTransition.None, health.Record(true, 100_000, 0).Transition);
        Assert.Equal((true, 101_000L), (health.Withdrawn, health.NextCheckAt));
        Assert.Equal(new CaptureHealthDecision(CaptureHealthTransition.Rearmed, true), health.Record(true, 101_000, 0));
        Assert.Equal((false, 57_000L, 106_000L), (health.Withdrawn, health.LastWithdrawnAt, health.NextCheckAt));
    }

    [Fact]
    public void CoreHealthStopsCaptureOnlyAfterThreeFailedChecksInARow()
    {
        var core = new LocalCoreHealthTracker();
        Assert.False(core.Record(false, 0));
        Assert.False(core.Record(false, 500));
        Assert.Equal(1000, core.NextCheckAt);
        Assert.False(core.Record(true, 1000));
        Assert.Equal(3000, core.NextCheckAt);
        Assert.False(core.Record(false, 3000));
        Assert.False(core.Record(false, 3500));
        Assert.True(core.Record(false, 4000));
    }

    [Fact]
    public void HeartbeatStampsRoundTripAndTheWatchdogTrustsOnlyFreshOnes()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("heartbeat-").FullName, "watch.txt");
        CaptureHeartbeat.Write(path, 123_456_789);
        CaptureHeartbeat.Write(path, 10_000);
        Assert.Equal(10_000, CaptureHeartbeat.Read(path));
        foreach (var torn in new[] { "", "10 0", "-5", "99999999999999999999" })
        {
            File.WriteAllText(path, torn);
            Assert.Null(CaptureHeartbeat.Read(path));
        }
        // Last trusted stamp 9000, clock 12100: a fresh stamp is taken, one older than the last
        // trusted, one ahead of the clock (another boot) or none keeps the last.
        Assert.Equal(10_000, CaptureWatchdog.Newest(9000, 10_000, 12_100));
        Assert.Equal(9000, CaptureWatchdog.Newest(9000, 8000, 12_100));
        Assert.Equal(9000, CaptureWatchdog.Newest(9000, 20_000, 12_100));
        Assert.Equal(9000, CaptureWatchdog.Newest(9000, null, 12_100));
    }

    [Fact]
    public void BlockDiagnosisBlamesTheFilterWithTheMostDropsInTheLastMinute()
    {
        var now = DateTimeOffset.UtcNow;
        WfpBlockEvidence Drop(ulong filter, string? provider, string? name, string direction, int secondsAgo) =>
            new(filter, null, Guid.Empty, name, provider, direction, now.AddSeconds(-secondsAgo));
        var contoso = new[] { Drop(1, "Contoso Firewall", "Block games", "outbound", 5), Drop(1, "Contoso Firewall", "Block games", "inbound", 2) };
        // Filter 2 has more drops in all, but only one of them in the last 60 s.
        var other = new[] { Drop(2, null, "Other filter", "outbound", 1), Drop(2, null, "Other filter", "outbound", 61), Drop(2, null, "Other filter", "outbound", 90) };
        Assert.Equal(new BlockDiagnosis("Contoso Firewall", "inbound", "Block games", "Contoso Firewall", 2, now.AddSeconds(-2)),
            BlockDiagnosisNames.Select([.. other, .. contoso], now));
        // Equal counts go to the latest drop; without a provider the filter's name is the blocker.
        Assert.Equal("Other filter", BlockDiagnosisNames.Select([contoso[0], other[0]], now).Blocker);
        // No drop blames nobody, which the desktop tells apart from an unavailable diagnosis.
        var none = BlockDiagnosisNames.Select([], now);
        Assert.Equal((null, 0), (none.Blocker, none.Count));
        Assert.NotEqual(BlockDiagnosis.Unavailable.Reason, none.Reason);
    }
}
