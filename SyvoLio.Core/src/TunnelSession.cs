/*
 * Runs one traffic-routing session against a separate worker through a request/reply client:
 * prepare the worker, optionally prepare capture, connect, push updates, then disconnect or fault.
 * Every call that sends to the worker or replaces the client holds the one-slot gate, so worker
 * requests never interleave. The snapshot has its own lock, so readers never wait on worker I/O.
 * The epoch counter rises whenever a session starts, is interrupted or is withdrawn, and an update
 * that sees it change does nothing. A failed worker request leads to RecoverWorker, which drops
 * the client and tries once to start a new worker.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace SyvoLio.Core;

public sealed partial class TunnelSession : ITunnelSession, IAsyncDisposable
{
    /// <summary>
    /// Created with count 1 and maximum 1, so Release without a matching wait throws; each
    /// WaitAsync is therefore paired with a Release in a finally.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Produces a worker client for a cancellation token; the public constructor binds it to
    /// TunWorkerClient.LaunchAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<ITunWorkerClient>> launch;
    /// <summary>
    /// Runs synchronously at the start of every connect, before the gate is taken, so a failing
    /// check throws before any session state changes.
    /// </summary>
    private readonly Action preflight;
    /// <summary>
    /// Guards only reads and writes of snapshot; it is never held across an await or while events
    /// are raised.
    /// </summary>
    private readonly object stateLock = new();
    private readonly TimeSpan pollInterval;
    /// <summary>
    /// Cancelled only by DisposeAsync; it ends the monitor loop and the worker restart in
    /// RecoverWorker.
    /// </summary>
    private readonly CancellationTokenSource life = new();
    private ITunWorkerClient? client;
    private Task? monitor;
    private bool disposed;
    private bool launched;
    private bool prepared;
    /// <summary>
    /// Volatile because AutomaticReconnectAllowed reads it without the gate; set when a recovery
    /// restart fails and cleared only by a manual PrepareAsync.
    /// </summary>
    private volatile bool automaticReconnectBlocked;
    private long sessionEpoch;
    /// <summary>
    /// 1 from the moment a connect sends its request until a withdraw or dispose, 0 otherwise; read
    /// through HasSession without the gate.
    /// </summary>
    private int hasSession;
    /// <summary>
    /// Tick count of the first failed check in the current failure streak, null while checks pass.
    /// </summary>
    private long? checkFailedAt;
    /// <summary>
    /// Tick count of the last failure diagnostic written, used to space out repeat messages.
    /// </summary>
    private long? checkLoggedAt;
    private int checkFailures;
    public bool AutomaticReconnectAllowed => !automaticReconnectBlocked;
    public string? WorkerNotice { get; private set; }
    /// <summary>
    /// Returned by UpdateAsync in place of an update path when the update did not apply to a live
    /// session.
    /// </summary>
    public const string InterruptedUpdatePath = "interrupted";

    /// <summary>
    /// Uses a one-second poll interval and a preflight that calls
    /// RoutingBackend.RequireInstallation(false).
    /// </summary>
    public TunnelSession()
        : this(async token => await TunWorkerClient.LaunchAsync(token).ConfigureAwait(false),
            () => RoutingBackend.RequireInstallation(false), TimeSpan.FromSeconds(1))
    {
    }

    internal TunnelSession(Func<CancellationToken, Task<ITunWorkerClient>> launch,
        Action preflight, TimeSpan pollInterval)
    {
        this.launch = launch;
        this.preflight = preflight;
        this.pollInterval = pollInterval;
    }

    public Task PrepareAsync(CancellationToken token = default)
    {
        return PrepareWorkerAsync(automatic: false, token);
    }

    public Task PrepareReconnectAsync(CancellationToken token = default)
    {
        return PrepareWorkerAsync(automatic: true, token);
    }
    /// <summary>
    /// A manual call clears the recovery block so an explicit user action re-enables automatic
    /// reconnects; an automatic call leaves the block as it is.
    /// </summary>
    private async Task PrepareWorkerAsync(bool automatic, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (!automatic)
            {
                automaticReconnectBlocked = false;
            }
            await EnsureWorker(token, automatic).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public bool HasSession => Volatile.Read(ref hasSession) != 0;

    public SessionSnapshot Snapshot
    {
        get
        {
            lock (stateLock)
            {
                return snapshot;
            }
        }
    }

    public event Action<SessionSnapshot>? Changed;
    public event Action<string>? Log;
    public event Action<string>? WorkerDiagnostic;
    /// <summary>
    /// Starts as Disconnected with setup guidance and zero traffic until the first Set replaces
    /// State and Detail.
    /// </summary>
    private SessionSnapshot snapshot = new(ConnectionState.Disconnected,
        "Networking is unavailable. Run the matching SyvoLio Setup on a supported PC, then retry. No tunnel was started.",
        new TrafficStats(0, 0));

    /// <summary>
    /// Reports a failed worker request with up to four exception type names, outermost first (for
    /// example IOException&gt;SocketException), and the milliseconds since startedAt. Handler
    /// exceptions are swallowed so a diagnostic can never replace the failure being handled.
    /// </summary>
    private void Diagnose(string command, Exception error, long startedAt)
    {
        var chain = new List<string>();
        for (var current = error; current != null && chain.Count < 4; current = current.InnerException)
            chain.Add(current.GetType().Name);
        try
        {
            WorkerDiagnostic?.Invoke($"{DateTimeOffset.UtcNow:O} worker-ipc-failed " +
                $"command={command} type={string.Join(">", chain)} " +
                $"elapsedMs={Environment.TickCount64 - startedAt} hresult={error.HResult} " +
                $"workerPid={Snapshot.WorkerPid} state={Snapshot.State}");
        }
        catch
        {
        }
    }

    public Task ConnectAsync(TunnelConfiguration config, CancellationToken token = default) =>
        ConnectAsync(new TunStartRequest(config), token);

    public Task PrepareCaptureAsync(TunStartRequest request,
        CancellationToken token = default) => PrepareCaptureCore(request, false, token);

    public Task PrepareReconnectCaptureAsync(TunStartRequest request,
        CancellationToken token = default) => PrepareCaptureCore(request, true, token);

    /// <summary>
    /// Validates the policy before waiting on the gate so an invalid policy throws without
    /// queueing. The epoch rises, state goes to Starting and prepared is set before the request is
    /// sent. If the request throws or the reply is not "prepared", prepared stays true, so a later
    /// withdrawal still sends a disconnect and another prepare is refused until then.
    /// </summary>
    private async Task PrepareCaptureCore(TunStartRequest request,
        bool automatic, CancellationToken token)
    {
        request.Policy.Validate();
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (HasSession || prepared)
            {
                throw new InvalidOperationException("Disconnect the previous routing session first.");
            }
            await EnsureWorker(token, automatic).ConfigureAwait(false);
            Interlocked.Increment(ref sessionEpoch);
            Set(ConnectionState.Starting, "Preparing the tunnel. Apps use your normal connection.");
            prepared = true;
            var reply = await client!.RequestAsync("prepare-capture",
                request with { Policy = request.Policy.Clone() }, token).ConfigureAwait(false);
            if (reply.State != "prepared")
            {
                throw new IOException(reply.Detail);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public Task ConnectAsync(TunStartRequest request, CancellationToken token = default) =>
        ConnectCore(request, false, token);

    public Task ConnectReconnectAsync(TunStartRequest request, CancellationToken token = default) =>
        ConnectCore(request, true, token);

    /// <summary>
    /// Cancellation, preflight and policy validation run before the gate. A cancelled gate wait
    /// throws before the try, so it neither releases the gate nor changes state.
    /// </summary>
    private async Task ConnectCore(TunStartRequest request, bool automatic, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        preflight();
        request.Policy.Validate();
        await gate.WaitAsync(token).ConfigureAwait(false);
        // Refused before the try, so the live session keeps its state.
        if (HasSession)
        {
            gate.Release();
            throw new InvalidOperationException("Disconnect the current routing session first.");
        }
        try
        {
            await EnsureWorker(token, automatic).ConfigureAwait(false);
            Interlocked.Increment(ref sessionEpoch);
            Set(ConnectionState.Starting, "Starting the tunnel.");
            // Set before the request so that, if it fails, the catch below reports Reconnecting
            // with the normal-connection message rather than Disconnected.
            Volatile.Write(ref hasSession, 1);
            // Held in a local so the recorded WorkerPid belongs to the worker that answered this
            // request.
            var worker = client!;
            var reply = await worker.RequestAsync("connect",
                request with { Policy = request.Policy.Clone() }, token).ConfigureAwait(false);
            if (reply.State != "active")
            {
                throw new IOException(reply.Detail);
            }
            // prepared is cleared only on success, so a successful connect consumes any earlier
            // capture preparation.
            prepared = false;
            WorkerNotice = null;
            // A failure streak still open from the previous session is closed with its count and
            // duration; failedAt 10_000 and now 70_000 log failedForMs=60000.
            if (checkFailedAt is { } failedAt)
            {
                Diagnostic($"tunnel-check-ended-by-new-session failures={checkFailures} " +
                    $"failedForMs={Environment.TickCount64 - failedAt}");
            }
            checkFailedAt = checkLoggedAt = null;
            checkFailures = 0;
            // Health is reset to null so the first monitor poll of this session counts failures
            // from zero.
            lock (stateLock)
            {
                snapshot = snapshot with
                {
                    StartedAt = DateTimeOffset.Now,
                    Stats = new(0, 0),
                    Health = null,
                    Capture = reply.Capture,
                    WorkerPid = worker.WorkerPid,
                    CorePid = reply.CorePid,
                    CaptureHealth = reply.CaptureHealth
                };
            }
            Set(ConnectionState.Healthy, reply.Detail);
        }
        catch
        {
            Set(HasSession ? ConnectionState.Reconnecting : ConnectionState.Disconnected,
                WorkerNotice ?? (HasSession
                    ? "Using your normal connection. The tunnel did not start."
                    : "Connection cancelled or unavailable."));
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The epoch is read before waiting on the gate. If a connect, interruption or withdrawal ran
    /// while this call waited, the epoch differs and the call returns InterruptedUpdatePath without
    /// sending anything.
    /// </summary>
    public async Task<string> UpdateAsync(TunStartRequest request, CancellationToken token = default)
    {
        var epoch = Volatile.Read(ref sessionEpoch);
        request.Policy.Validate();
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (epoch != sessionEpoch || Snapshot.State == ConnectionState.Faulted)
            {
                return InterruptedUpdatePath;
            }
            if (client == null || !HasSession)
            {
                throw new InvalidOperationException("No routing session exists.");
            }
            var updateStarted = Environment.TickCount64;
            try
            {
                var reply = await client.RequestAsync("update",
                        request with { Policy = request.Policy.Clone() }, token)
                    .ConfigureAwait(false);
                if (reply.State == "active")
                {
                    // The worker's own path is returned when present, otherwise "rules".
                    return reply.UpdatePath ?? "rules";
                }
                // A non-active reply interrupts capture, then disconnects with the lifetime token
                // so the caller's cancellation cannot abandon the cleanup. A reply other than
                // "disconnected" throws an IOException that the general catch below turns into
                // worker recovery.
                InterruptCapture(reply.Detail);
                var cleanup = await client.RequestAsync("disconnect", cancellation: life.Token)
                    .ConfigureAwait(false);
                if (cleanup.State != "disconnected")
                {
                    throw new IOException(cleanup.Detail);
                }
                return InterruptedUpdatePath;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                Diagnose("update", error, updateStarted);
                await RecoverWorker().ConfigureAwait(false);
                return InterruptedUpdatePath;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Raises the epoch so queued updates return InterruptedUpdatePath, and clears per-capture
    /// fields while keeping StartedAt, Stats and WorkerPid. hasSession is left unchanged, so an
    /// existing session moves to Reconnecting.
    /// </summary>
    private void InterruptCapture(string detail)
    {
        Interlocked.Increment(ref sessionEpoch);
        lock (stateLock)
        {
            snapshot = snapshot with
            {
                CorePid = null,
                Capture = null,
                Apps = null,
                Health = null,
                AppCountersAt = null,
                CaptureHealth = null
            };
        }
        Set(HasSession ? ConnectionState.Reconnecting : ConnectionState.Disconnected, detail);
    }

    /// <summary>
    /// Runs while the caller holds the gate. Launches a worker when none is connected, records
    /// its pid and starts the status monitor once. An automatic call does not launch while a
    /// failed restart blocks automatic reconnects, so only a user action asks for permission again.
    /// </summary>
    private async Task EnsureWorker(CancellationToken token, bool automatic)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (client != null)
        {
            return;
        }
        if (automatic && automaticReconnectBlocked)
        {
            throw new IOException(WorkerNotice ?? "Automatic reconnect is paused.");
        }
        client = await launch(token).ConfigureAwait(false);
        launched = true;
        lock (stateLock)
        {
            snapshot = snapshot with { WorkerPid = client.WorkerPid };
        }
        monitor ??= Monitor();
    }

    /// <summary>
    /// Runs while the caller holds the gate. WorkerNotice is set before InterruptCapture so the
    /// interruption publishes it. The client field is cleared before disposal, so callers that read
    /// it without the gate get null rather than a disposed worker. Once the lifetime token is
    /// cancelled, no restart is attempted.
    /// </summary>
    private async Task RecoverWorker()
    {
        prepared = false;
        WorkerNotice = "The networking worker stopped. Windows may ask for administrator permission again to restart it.";
        InterruptCapture(WorkerNotice);
        var failed = client;
        client = null;
        lock (stateLock)
        {
            snapshot = snapshot with { WorkerPid = null };
        }
        if (failed != null)
        {
            await failed.DisposeAsync().ConfigureAwait(false);
        }
        if (life.IsCancellationRequested)
        {
            return;
        }
        try
        {
            await EnsureWorker(life.Token, automatic: false).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (life.IsCancellationRequested)
        {
        }
        catch (Exception cause)
        {
            // A failed restart blocks automatic reconnects. A cancelled permission prompt keeps
            // the earlier notice; any other failure replaces it. Set then republishes the current
            // state with that notice.
            automaticReconnectBlocked = true;
            if (cause is not AdministratorPermissionCancelledException)
            {
                WorkerNotice = "The networking worker could not restart. Turn an app on to retry administrator permission.";
            }
            Set(Snapshot.State, WorkerNotice);
        }
    }

    /// <summary>
    /// Each pass waits one interval, takes the gate and requests "status". A request failure
    /// recovers the worker. A reply is ignored when no session exists or the session is Faulted,
    /// and a non-active reply interrupts capture; otherwise health and state are updated. The loop
    /// ends only when the lifetime token is cancelled.
    /// </summary>
    private async Task Monitor()
    {
        var token = life.Token;
        try
        {
            while (true)
            {
                await Task.Delay(pollInterval, token).ConfigureAwait(false);
                await gate.WaitAsync(token).ConfigureAwait(false);
                try
                {
                    if (client == null)
                    {
                        // continue still runs the finally, so the gate is released on every pass.
                        continue;
                    }
                    var statusStarted = Environment.TickCount64;
                    TunReply reply;
                    try
                    {
                        reply = await client.RequestAsync("status").ConfigureAwait(false);
                    }
                    catch (Exception error)
                    {
                        Diagnose("status", error, statusStarted);
                        await RecoverWorker().ConfigureAwait(false);
                        continue;
                    }
                    if (!HasSession || Snapshot.State == ConnectionState.Faulted)
                    {
                        continue;
                    }
                    if (reply.State != "active")
                    {
                        InterruptCapture(reply.Detail);
                        continue;
                    }
                    // Apps being null counts as ready because the comparison is "!= true"; one
                    // uncaptured app makes the check fail.
                    var ready = reply.State == "active" && reply.Apps?.Any(a => !a.Captured) != true;
                    RecordCheck(ready, reply);
                    var check = new TunnelHealthCheck(ready, ready,
                        ready
                            ? "Core, authentication and encrypted tunnel checks passed."
                            : "Tunnel checks failed; affected apps use your normal connection.",
                        ready ? "Selected process capture is armed; Windows routes stay native."
                            : "Capture withdrawn for affected apps.", "Windows native routes");
                    lock (stateLock)
                    {
                        snapshot = snapshot with
                        {
                            Apps = reply.Apps, AppCountersAt = DateTimeOffset.UtcNow,
                            Capture = reply.Capture, CorePid = reply.CorePid,
                            CaptureHealth = reply.CaptureHealth,
                            Health = new(check, ready ? 0 : (snapshot.Health?.ConsecutiveFailures ?? 0) + 1,
                                ready ? DateTimeOffset.UtcNow : snapshot.Health?.LastSuccessAt,
                                DateTimeOffset.UtcNow)
                        };
                    }
                    // Any uncaptured app yields Degraded; otherwise the state is Healthy.
                    Set(reply.State != "active" ? ConnectionState.Reconnecting
                        : reply.Apps?.Any(a => !a.Captured) == true ? ConnectionState.Degraded
                        : ConnectionState.Healthy, reply.Detail);
                }
                finally
                {
                    gate.Release();
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// The first failure logs at once. Later failures log only when at least 300_000 ms have passed
    /// since the last failure message: failures at 0 and 299_000 ms produce one message, and one at
    /// 300_000 ms produces a "still-failed" message. A ready check after a streak logs once and
    /// resets the counters.
    /// </summary>
    private void RecordCheck(bool ready, TunReply reply)
    {
        // Local function, so the evidence string is built only when a message is actually written.
        string evidence() => "detail=\"" + reply.Detail + "\" apps=" +
            string.Join(",", (reply.Apps ?? []).Select(s =>
                $"{s.GameId}:captured={s.Captured}:active={s.Active}")) +
            " health=" + string.Join(",", (reply.CaptureHealth ?? []).Select(
                h => $"{h.OutboundTag}:withdrawn={h.Withdrawn}")) +
            $" workerPid={Snapshot.WorkerPid} corePid={reply.CorePid}";
        var now = Environment.TickCount64;
        if (ready)
        {
            if (checkFailedAt is { } failedAt)
            {
                Diagnostic($"tunnel-check-recovered failures={checkFailures} failedForMs={now - failedAt}");
            }
            checkFailedAt = checkLoggedAt = null;
            checkFailures = 0;
            return;
        }
        checkFailures++;
        if (checkFailedAt == null)
        {
            checkFailedAt = checkLoggedAt = now;
            Diagnostic("tunnel-check-failed " + evidence());
            return;
        }
        // checkLoggedAt is always set together with checkFailedAt, so it is non-null here.
        if (now - checkLoggedAt >= 300_000)
        {
            checkLoggedAt = now;
            Diagnostic($"tunnel-check-still-failed failures={checkFailures} " +
                $"failedForMs={now - checkFailedAt} " + evidence());
        }
    }
    /// <summary>
    /// Prefixes an ISO 8601 round-trip UTC timestamp and swallows handler exceptions.
    /// </summary>
    private void Diagnostic(string text)
    {
        try
        {
            WorkerDiagnostic?.Invoke($"{DateTimeOffset.UtcNow:O} {text}");
        }
        catch
        {
        }
    }
    /// <summary>
    /// Replaces the totals instead of adding to them and does not take the gate. Changed receives a
    /// snapshot read after the lock is released.
    /// </summary>
    public void UpdateServerStats(ulong upload, ulong download)
    {
        lock (stateLock)
        {
            snapshot = snapshot with { Stats = new(upload, download) };
        }
        Changed?.Invoke(Snapshot);
    }

    /// <summary>
    /// Returns null when no session exists. It returns an empty array when the session has no
    /// worker, is in a transitional state, or the request fails, so callers can tell "no session"
    /// from "no data".
    /// </summary>
    public async Task<TargetProbe[]?> DirectProbesAsync(string method, CancellationToken token)
    {
        // Read once without the gate, so a concurrent recovery that clears the field cannot swap
        // the worker during this call.
        var worker = client;
        if (!HasSession)
        {
            return null;
        }
        if (worker == null || Snapshot.State is ConnectionState.Starting or
            ConnectionState.Stopping or ConnectionState.Reconnecting)
        {
            return [];
        }
        var started = Environment.TickCount64;
        try
        {
            var reply = await worker.RequestAsync("direct-probes",
                method: method, cancellation: token).ConfigureAwait(false);
            return reply.Probes ?? [];
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception error)
        {
            Diagnose("direct-probes", error, started);
            return [];
        }
    }

    /// <summary>
    /// Runs without the gate or a cancellation token; any failure or missing answer yields
    /// BlockDiagnosis.Unavailable.
    /// </summary>
    public async Task<BlockDiagnosis> DiagnoseBlockAsync()
    {
        var worker = client;
        if (worker == null)
        {
            return BlockDiagnosis.Unavailable;
        }
        var started = Environment.TickCount64;
        try
        {
            var reply = await worker.RequestAsync("diagnose-block").ConfigureAwait(false);
            return reply.BlockDiagnosis ?? BlockDiagnosis.Unavailable;
        }
        catch (Exception error)
        {
            Diagnose("diagnose-block", error, started);
            return BlockDiagnosis.Unavailable;
        }
    }

    /// <summary>
    /// Same pattern as DiagnoseBlockAsync: any failure or missing summary yields
    /// CoreLogSummary.Unavailable.
    /// </summary>
    public async Task<CoreLogSummary> CoreLogSummaryAsync()
    {
        var worker = client;
        if (worker == null)
        {
            return CoreLogSummary.Unavailable;
        }
        var started = Environment.TickCount64;
        try
        {
            var reply = await worker.RequestAsync("core-log-summary").ConfigureAwait(false);
            return reply.CoreLog ?? CoreLogSummary.Unavailable;
        }
        catch (Exception error)
        {
            Diagnose("core-log-summary", error, started);
            return CoreLogSummary.Unavailable;
        }
    }
    /// <summary>
    /// The operation is checked against four names before the worker is touched and becomes the
    /// command "diagnostic-" plus the name. Null means no worker exists; request exceptions
    /// propagate to the caller.
    /// </summary>
    public async Task<DiagnosticJob?> DiagnosticAsync(string operation, CancellationToken token)
    {
        if (operation is not ("start" or "preflight" or "poll" or "cancel"))
        {
            throw new ArgumentException("Invalid diagnostic operation.");
        }
        var worker = client;
        return worker == null ? null : (await worker.RequestAsync("diagnostic-" + operation,
            cancellation: token).ConfigureAwait(false)).Diagnostic;
    }
    /// <summary>
    /// Throws IOException when no worker exists or the reply state is not "prepared".
    /// </summary>
    public async Task ConfirmDiagnosticAsync(TunStartRequest request, CancellationToken token)
    {
        var reply = await (client ?? throw new IOException("Networking worker unavailable."))
            .RequestAsync("diagnostic-confirm", request, token).ConfigureAwait(false);
        if (reply.State != "prepared")
        {
            throw new IOException(reply.Detail);
        }
    }
    public Task FaultAsync(string detail) => WithdrawAsync(detail, ConnectionState.Faulted);

    public Task DisconnectAsync() => WithdrawAsync("Disconnected.", ConnectionState.Disconnected);

    /// <summary>
    /// Takes no cancellation token, so a withdrawal always runs to completion. The epoch rises
    /// first so pending updates return InterruptedUpdatePath. A disconnect is sent only when a
    /// session or preparation exists and a client is present; a failed or unexpected reply drops
    /// and disposes the client instead of throwing. Session fields are then cleared regardless,
    /// while WorkerPid and Stats are kept.
    /// </summary>
    private async Task WithdrawAsync(string detail, ConnectionState state)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Interlocked.Increment(ref sessionEpoch);
            if (HasSession || prepared)
            {
                if (client != null)
                {
                    Set(ConnectionState.Stopping, "Restoring networking.");
                    try
                    {
                        var reply = await client.RequestAsync("disconnect").ConfigureAwait(false);
                        if (reply.State != "disconnected")
                        {
                            throw new IOException(reply.Detail);
                        }
                    }
                    catch
                    {
                        // Cleared before disposal, as in RecoverWorker, so the next connect
                        // launches a new worker.
                        var failed = client;
                        client = null;
                        await failed.DisposeAsync().ConfigureAwait(false);
                    }
                }
            }
            Volatile.Write(ref hasSession, 0);
            prepared = false;
            lock (stateLock)
            {
                snapshot = snapshot with
                {
                    StartedAt = null, Health = null, Apps = null,
                    AppCountersAt = null, Capture = null, CorePid = null,
                    CaptureHealth = null
                };
            }
            Set(state, detail);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Both events are raised after the lock is released, so handlers never run while stateLock is
    /// held. Changed receives a fresh read of the snapshot.
    /// </summary>
    private void Set(ConnectionState state, string detail)
    {
        lock (stateLock)
        {
            snapshot = snapshot with { State = state, Detail = detail };
        }
        Log?.Invoke(detail);
        Changed?.Invoke(Snapshot);
    }

    /// <summary>
    /// Cancels the lifetime token first, so the monitor loop and any restart stop, and awaits the
    /// monitor before taking the gate because the monitor may hold it. The disposed flag makes a
    /// second call return without acting. The worker client is disposed without a disconnect
    /// request.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        life.Cancel();
        if (monitor != null)
        {
            await monitor.ConfigureAwait(false);
        }
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (client != null)
            {
                await client.DisposeAsync().ConfigureAwait(false);
                client = null;
            }
            Volatile.Write(ref hasSession, 0);
        }
        finally
        {
            gate.Release();
        }
    }
}
