/*
 * Runs the worker's side of the desktop channel. Run connects to the pipe the desktop named,
 * refuses a pipe served by any process other than that desktop, and ends the worker's lifetime
 * when the desktop exits. Serve works over any stream: it reads one request frame at a time,
 * counts it as the desktop's heartbeat and answers it with one reply frame carrying the same id.
 * A failed request becomes a "failed" reply with a user-facing detail, so the channel stays open.
 * Once the stream ends or the lifetime is cancelled, the session is disconnected and disposed.
 */
using System.Diagnostics;
using System.IO.Pipes;
using SyvoLio.Core;

namespace SyvoLio.Networking;

static partial class Program
{
    /// <summary>
    /// The session operations Serve dispatches to. WorkerSession is the only implementation in the
    /// worker; tests hand Serve their own, because the real one starts the core and arms capture.
    /// </summary>
    internal interface IWorkerSession : IDisposable
    {
        void Heartbeat();
        /// <summary>
        /// Checks the time-independent parts of the request, then prepares capture.
        /// </summary>
        Task Prepare(TunStartRequest request, CancellationToken token);
        Task Start(TunStartRequest request, CancellationToken token);
        Task<string> Update(TunStartRequest desired, CancellationToken token);
        Task<TunReply> Status(string id, CancellationToken token);
        Task Disconnect(CancellationToken token);
        TargetProbe[] DirectProbes(string method);
        CoreLogSummary ReadCoreLog();
        DiagnosticJob? Diagnostic(string command);
        void ConfirmDiagnostic(TunStartRequest request);
    }

    sealed partial class WorkerSession : IWorkerSession
    {
        Task IWorkerSession.Prepare(TunStartRequest request, CancellationToken token) { ValidateConfiguration(request); return PrepareCapture(request, token); }
        DiagnosticJob? IWorkerSession.Diagnostic(string command) => Diagnostic(command);
        void IWorkerSession.ConfirmDiagnostic(TunStartRequest request) => ConfirmDiagnostic(request);
    }

    /// <summary>
    /// Expects exactly --pipe NAME --desktop PID, as TunWorkerClient.LaunchAsync passes them. The
    /// pipe's server, as Windows records it, must be the process with that pid.
    /// </summary>
    static async Task<int> Run(string[] args)
    {
        if (args.Length != 4 || args[0] != "--pipe" || args[2] != "--desktop" || !int.TryParse(args[3], out var desktopPid) || desktopPid <= 0)
            throw new ArgumentException("Invalid networking worker arguments.");
        Log("worker-start desktop=" + desktopPid);
        using var desktop = Process.GetProcessById(desktopPid);
        using var lifetime = new CancellationTokenSource();
        await using var pipe = new NamedPipeClientStream(".", args[1], PipeDirection.InOut, PipeOptions.Asynchronous);
        // The desktop waits 30 s for the connection; 10 s of it are spent here at most.
        await pipe.ConnectAsync(10_000, lifetime.Token);
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var server) || server != (uint)desktopPid)
            throw new UnauthorizedAccessException("The worker pipe is not served by the desktop that started it.");
        Log("worker-connected desktop=" + desktopPid);
        var watch = WatchParent(desktop, lifetime);
        await Serve(pipe, new WorkerSession(desktopPid), desktop.MainModule?.FileName ?? TunRuntime.DesktopPath, lifetime.Token);
        lifetime.Cancel();
        await watch;
        Log("worker-end desktop=" + desktopPid);
        return 0;
    }

    /// <summary>
    /// Answers requests one at a time until the stream ends cleanly or token is cancelled, then
    /// disconnects and disposes the session, waiting at most 12 s for its supervisor as --recover
    /// does. A broken or malformed frame ends the loop by throwing, after the same cleanup.
    /// </summary>
    internal static async Task Serve(Stream pipe, IWorkerSession session, string desktop, CancellationToken token)
    {
        // Shared across requests, so a hung log read is never started twice.
        var coreLog = new BoundedCoreLogSummary(session.ReadCoreLog);
        try
        {
            while (await TunWorkerClient.ReadFrame<TunRequest>(pipe, token) is { } request)
            {
                session.Heartbeat();
                // Status and probe polls arrive several times a second, so only other commands are
                // logged; failures of any command still are.
                if (request.Command is not ("status" or "direct-probes")) Log("request " + request.Command);
                TunReply reply;
                try { reply = await Answer(request, session, coreLog, desktop, token); }
                catch (Exception failure) when (!token.IsCancellationRequested)
                {
                    Log($"request-failed {request.Command} {failure.GetType().Name} {failure.HResult} reason={failure.Message.Replace('\r', ' ').Replace('\n', ' ')}");
                    // Only these exception types carry messages written for the user.
                    reply = new(TunWorkerClient.Version, request.Id, "failed", failure is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException
                        ? failure.Message : "The networking worker could not complete the request. Using your normal connection.");
                }
                await TunWorkerClient.WriteFrame(pipe, reply, token);
            }
            Log("channel-closed");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { Log("desktop-exited"); }
        finally
        {
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            try { await session.Disconnect(deadline.Token); }
            finally { session.Dispose(); }
        }
    }

    /// <summary>
    /// Maps one command to its session call. Replies that only carry data use the state "ok",
    /// which the desktop does not read.
    /// </summary>
    static async Task<TunReply> Answer(TunRequest request, IWorkerSession session, BoundedCoreLogSummary coreLog, string desktop, CancellationToken token)
    {
        const int version = TunWorkerClient.Version;
        if (request.Version != version) throw new IOException("The networking worker does not match this SyvoLio version. Run SyvoLio Setup again.");
        var id = request.Id;
        TunStartRequest Start() => request.Start ?? throw new ArgumentException("The request carries no routing policy.");
        switch (request.Command)
        {
            case "prepare-capture":
                await session.Prepare(Start(), token);
                return new(version, id, "prepared", "Tunnel prepared; capture is off pending fresh lease confirmation.");
            case "connect":
                // Status reports the armed session with its core pid, counters and health.
                await session.Start(Start(), token);
                return await session.Status(id, token);
            case "update":
                return new(version, id, "active", "Routing updated.", UpdatePath: await session.Update(Start(), token));
            case "status":
                return await session.Status(id, token);
            case "disconnect":
                await session.Disconnect(token);
                return new(version, id, "disconnected", "Networking ready. Using your normal connection.");
            case "direct-probes":
                return new(version, id, "ok", "", Probes: session.DirectProbes(request.ProbeMethod ?? ""));
            case "diagnose-block":
                return new(version, id, "ok", "", BlockDiagnosis: WfpBlockDiagnostics.Read(desktop));
            case "core-log-summary":
                return new(version, id, "ok", "", CoreLog: await coreLog.ReadAsync());
            case "diagnostic-start" or "diagnostic-preflight" or "diagnostic-poll" or "diagnostic-cancel":
                return new(version, id, "ok", "", Diagnostic: session.Diagnostic(request.Command));
            case "diagnostic-confirm":
                session.ConfirmDiagnostic(Start());
                return new(version, id, "prepared", "Diagnostic lease confirmed; capture is off.");
            default:
                throw new ArgumentException("Unknown networking worker command.");
        }
    }
}
