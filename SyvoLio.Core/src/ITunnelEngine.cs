/*
 * Declares the traffic and session snapshot records and the contract a tunnel session implements.
 * Many members have default bodies: the reconnect steps fall back to the ordinary prepare and
 * connect calls, and diagnostics return Unavailable, null or a completed task, so an
 * implementation overrides only what differs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoLio.Core;

public sealed record TrafficStats(ulong Upload, ulong Download);

/// <summary>
/// The session's state; the desktop shows it as ToString().ToLowerInvariant().
/// </summary>
public enum ConnectionState
{
    Disconnected, Starting, Connecting, Connected, Unverified, Healthy, Degraded, Reconnecting, Stopping, Faulted
}

/// <summary>
/// Fields after StartedAt are optional and default to null when not supplied.
/// </summary>
public sealed record SessionSnapshot(ConnectionState State, string Detail, TrafficStats Stats,
    DateTimeOffset? StartedAt = null, TunnelHealthSnapshot Health = null, AppTraffic[] Apps = null,
    DateTimeOffset? AppCountersAt = null, CaptureCounters Capture = null, int? WorkerPid = null,
    int? CorePid = null, CaptureHealthStatus[] CaptureHealth = null);

public interface ITunnelSession : IAsyncDisposable
{
    bool HasSession { get; }
    SessionSnapshot Snapshot { get; }
    event Action<SessionSnapshot> Changed;
    /// <summary>
    /// The default accessors ignore subscribers, so handlers only receive messages when an
    /// implementation overrides the event.
    /// </summary>
    event Action<string> WorkerDiagnostic { add { } remove { } }
    Task PrepareAsync(CancellationToken token = default) => Task.CompletedTask;
    Task PrepareCaptureAsync(TunStartRequest request, CancellationToken token = default) => Task.CompletedTask;
    /// <summary>
    /// The reconnect defaults chain to PrepareAsync, PrepareCaptureAsync and ConnectAsync.
    /// </summary>
    Task PrepareReconnectAsync(CancellationToken token = default) => PrepareAsync(token);
    Task PrepareReconnectCaptureAsync(TunStartRequest request, CancellationToken token = default) => PrepareCaptureAsync(request, token);
    Task ConnectReconnectAsync(TunStartRequest request, CancellationToken token = default) => ConnectAsync(request, token);
    Task ConnectAsync(TunStartRequest request, CancellationToken token = default);
    Task<string> UpdateAsync(TunStartRequest request, CancellationToken token = default);
    Task DisconnectAsync();
    Task FaultAsync(string detail);
    Task<TargetProbe[]> DirectProbesAsync(string method, CancellationToken token);
    string WorkerNotice => null;
    /// <summary>
    /// Defaults to allowing automatic reconnects.
    /// </summary>
    bool AutomaticReconnectAllowed => true;
    Task<BlockDiagnosis> DiagnoseBlockAsync() => Task.FromResult(BlockDiagnosis.Unavailable);
    Task<CoreLogSummary> CoreLogSummaryAsync() => Task.FromResult(CoreLogSummary.Unavailable);
    /// <summary>
    /// The default yields a null job, so callers must handle null.
    /// </summary>
    Task<DiagnosticJob> DiagnosticAsync(string operation, CancellationToken token) => Task.FromResult<DiagnosticJob>(null);
    Task ConfirmDiagnosticAsync(TunStartRequest request, CancellationToken token) => Task.CompletedTask;
    void UpdateServerStats(ulong upload, ulong download);
}
