/*
 * Runs a tunnel probe about every five seconds and feeds each result to a tracker that counts
 * consecutive failures. It can enrich each snapshot with a block diagnosis, then hands the state
 * and snapshot to a caller callback. The tracker is created anew on each RunAsync call, so counts
 * never carry over between runs. Cancelling the token ends the loop without throwing.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoLio.Core;

public sealed record TunnelHealthSnapshot(TunnelHealthCheck Check, int ConsecutiveFailures, DateTimeOffset? LastSuccessAt, DateTimeOffset CheckedAt, BlockDiagnosis BlockDiagnosis = null);

public sealed class TunnelHealthTracker
{
    public TunnelHealthSnapshot Snapshot { get; private set; }
    public ConnectionState State { get; private set; } = ConnectionState.Unverified;

    public TunnelHealthSnapshot Record(TunnelHealthCheck check, DateTimeOffset now)
    {
        // Success resets the count to zero; otherwise the previous count plus one is summed as a
        // long and capped at int.MaxValue, so it cannot wrap negative.
        var failures = check.Success ? 0 : (int)Math.Min(int.MaxValue, (Snapshot?.ConsecutiveFailures ?? 0) + 1L);
        // State turns Degraded only from the third straight failure; after one or two failures it
        // keeps its previous value, Unverified or Healthy.
        if (check.Success)
            State = ConnectionState.Healthy;
        else if (failures >= 3)
            State = ConnectionState.Degraded;
        // On failure the last success time is carried over from the previous snapshot.
        return Snapshot = new TunnelHealthSnapshot(check, failures, check.Success ? now : Snapshot?.LastSuccessAt, now);
    }
}

public interface ITunnelHealthProbe
{
    Task<TunnelHealthCheck> CheckAsync(CancellationToken token);
}

/// <summary>
/// Attaches a block diagnosis to snapshots while the tunnel is Degraded. The diagnosis is read
/// once per degraded spell and reused until the state leaves Degraded; a failed read gives
/// BlockDiagnosis.Unavailable.
/// </summary>
public sealed class TunnelBlockDiagnosisTracker(Func<Task<BlockDiagnosis>> diagnose)
{
    private BlockDiagnosis? _diagnosis;

    public async Task<TunnelHealthSnapshot> EnrichAsync(ConnectionState state, TunnelHealthSnapshot snapshot)
    {
        if (state != ConnectionState.Degraded)
        {
            _diagnosis = null;
            return snapshot;
        }
        if (_diagnosis is null)
        {
            try { _diagnosis = await diagnose() ?? BlockDiagnosis.Unavailable; }
            catch (Exception) { _diagnosis = BlockDiagnosis.Unavailable; }
        }
        return snapshot with { BlockDiagnosis = _diagnosis };
    }
}

public sealed class TunnelHealthMonitor
{
    private readonly ITunnelHealthProbe _probe;
    private readonly Func<Task<BlockDiagnosis>> _diagnoseBlock;

    public TunnelHealthMonitor(ITunnelHealthProbe probe, Func<Task<BlockDiagnosis>> diagnoseBlock = null)
    {
        _probe = probe;
        _diagnoseBlock = diagnoseBlock;
    }

    public async Task RunAsync(Action<ConnectionState, TunnelHealthSnapshot> report, CancellationToken token)
    {
        var health = new TunnelHealthTracker();
        var diagnosis = _diagnoseBlock is null ? null : new TunnelBlockDiagnosisTracker(_diagnoseBlock);
        try
        {
            while (!token.IsCancellationRequested)
            {
                var clock = Stopwatch.StartNew();
                TunnelHealthCheck check;
                try
                {
                    check = await _probe.CheckAsync(token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Probe errors other than cancellation become a failed check, so they count
                    // toward degradation instead of ending the loop.
                    check = new TunnelHealthCheck(false, false, "TCP check unavailable: " + ex.Message,
                        "Route check unavailable: " + ex.Message, "Unknown");
                }
                // Checked again so that nothing is reported once cancellation has been requested.
                token.ThrowIfCancellationRequested();
                var snapshot = health.Record(check, DateTimeOffset.UtcNow);
                if (diagnosis is not null)
                    snapshot = await diagnosis.EnrichAsync(health.State, snapshot);
                token.ThrowIfCancellationRequested();
                report(health.State, snapshot);
                // Subtracts the time spent so cycles start about 5000 ms apart: a 1200 ms probe
                // leads to a 3800 ms wait, and a probe longer than five seconds leads to a 1 ms
                // wait.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1, 5000 - clock.ElapsedMilliseconds)), token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
}
