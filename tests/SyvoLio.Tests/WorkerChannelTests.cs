using System.Collections.Concurrent;
using System.IO.Pipes;
using SyvoLio.Core;
using Worker = SyvoLio.Networking.Program;

namespace SyvoLio.Tests;

/// <summary>
/// The desktop's TunnelSession and TunWorkerClient against the worker's request loop, over a real
/// named pipe on this machine. The worker session is a stand-in, because the real one starts the
/// routing core and arms capture through Windows.
/// </summary>
public class WorkerChannelTests
{
    internal sealed class Session : Worker.IWorkerSession
    {
        public readonly ConcurrentQueue<string> Calls = new();
        public int Heartbeats, StatusCalls;
        public Exception? StartFailure, DisconnectFailure;
        volatile string _state = "disconnected";
        /// <summary>Capture stops as when the routing core ends: status answers "faulted".</summary>
        public void StopCapture() => _state = "faulted";

        public void Heartbeat() => Interlocked.Increment(ref Heartbeats);
        public Task Prepare(TunStartRequest request, CancellationToken token) { Calls.Enqueue("prepare"); _state = "prepared"; return Task.CompletedTask; }
        public Task Start(TunStartRequest request, CancellationToken token)
        {
            Calls.Enqueue("start");
            if (StartFailure is not null) throw StartFailure;
            _state = "active";
            return Task.CompletedTask;
        }
        public Task<string> Update(TunStartRequest desired, CancellationToken token) { Calls.Enqueue("update"); return Task.FromResult("rules"); }
        public Task<TunReply> Status(string id, CancellationToken token)
        {
            Interlocked.Increment(ref StatusCalls);
            var active = _state == "active";
            return Task.FromResult(new TunReply(7, id, _state, "stand-in", active ? 4242 : null,
                Capture: active ? new(3, 1, 0) : null, CaptureHealth: active ? [new("srv-a", false, null)] : null));
        }
        public Task Disconnect(CancellationToken token)
        {
            Calls.Enqueue("disconnect");
            if (DisconnectFailure is not null) throw DisconnectFailure;
            _state = "disconnected";
            return Task.CompletedTask;
        }
        public TargetProbe[] DirectProbes(string method) => [];
        public CoreLogSummary ReadCoreLog() => CoreLogSummary.Unavailable;
        public DiagnosticJob? Diagnostic(string command) => null;
        public void ConfirmDiagnostic(TunStartRequest request) { }
        public void Dispose() => Calls.Enqueue("dispose");
    }

    static TunStartRequest Request() => new(new ConnectionsPolicy
    {
        Outbounds = [new("srv-a", "203.0.113.10", 8388, "aes-256-gcm", "pw")],
        Apps = [new("game", "srv-a", new(["game.exe"]))],
    });

    /// <summary>
    /// Hosts the desktop's pipe and connects the worker's loop to it, as the launched worker would.
    /// </summary>
    internal static Task<ITunWorkerClient> Launch(Session session, Action<Task> served, CancellationToken token) =>
        TunWorkerClient.HostAsync(name =>
        {
            served(Task.Run(async () =>
            {
                await using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(token);
                await Worker.Serve(pipe, session, "", CancellationToken.None);
            }));
            return null;
        }, token);

    [Fact]
    public async Task TunnelSessionPreparesConnectsUpdatesAndDisconnectsThroughTheWorker()
    {
        var worker = new Session();
        Task? served = null;
        var tunnel = new TunnelSession(token => Launch(worker, t => served = t, token), () => { }, TimeSpan.FromMilliseconds(50));

        await tunnel.PrepareCaptureAsync(Request());
        await tunnel.ConnectAsync(Request());
        Assert.Equal((ConnectionState.Healthy, 4242, 3L), (tunnel.Snapshot.State, tunnel.Snapshot.CorePid, tunnel.Snapshot.Capture!.Tcp));
        // The monitor's status polls reach the worker too.
        var polled = Environment.TickCount64;
        while (Volatile.Read(ref worker.StatusCalls) < 3 && Environment.TickCount64 - polled < 10_000) await Task.Delay(20);
        Assert.Equal("rules", await tunnel.UpdateAsync(Request()));
        await tunnel.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, tunnel.Snapshot.State);

        // Closing the desktop's end disconnects and disposes the worker's session.
        await tunnel.DisposeAsync();
        await served!.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["prepare", "start", "update", "disconnect", "disconnect", "dispose"], worker.Calls);
        Assert.True(worker.StatusCalls >= 3);
        // Each request was a heartbeat: four commands plus every status poll, connect's own status
        // call aside.
        Assert.Equal(4 + worker.StatusCalls - 1, worker.Heartbeats);
    }

    [Fact]
    public async Task FailedRequestsBecomeFailedRepliesAndTheWorkerKeepsAnswering()
    {
        var worker = new Session { StartFailure = new IOException("Lease status is unconfirmed. Using your normal connection.") };
        Task? served = null;
        await using (var client = await Launch(worker, t => served = t, default))
        {
            var refused = await client.RequestAsync("connect", Request());
            Assert.Equal(("failed", "Lease status is unconfirmed. Using your normal connection."), (refused.State, refused.Detail));
            Assert.Equal(("failed", "The request carries no routing policy."), ((await client.RequestAsync("connect")).State, (await client.RequestAsync("update")).Detail));
            Assert.Equal("Unknown networking worker command.", (await client.RequestAsync("reboot")).Detail);
            // A failure whose message was not written for the user is not passed on.
            worker.StartFailure = new InvalidOperationException("Collection was modified.");
            var hidden = await client.RequestAsync("connect", Request());
            Assert.Equal("failed", hidden.State);
            Assert.DoesNotContain("Collection", hidden.Detail);
            Assert.Equal("disconnected", (await client.RequestAsync("status")).State);
        }
        await served!.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(6, worker.Heartbeats);
        Assert.Equal(["start", "start", "disconnect", "dispose"], worker.Calls);
    }

    [Fact]
    public async Task AFailedDisconnectDropsTheWorkerAndTheNextConnectStartsANewOne()
    {
        var worker = new Session();
        var served = new List<Task>();
        await using var tunnel = new TunnelSession(token => Launch(worker, served.Add, token), () => { }, TimeSpan.FromHours(1));
        await tunnel.ConnectAsync(Request());

        worker.DisconnectFailure = new IOException("Capture could not be released.");
        await tunnel.DisconnectAsync();
        Assert.Equal(ConnectionState.Disconnected, tunnel.Snapshot.State);
        // The refused worker is let go: its loop ends (on the same failure) before the next connect.
        await Task.WhenAny(served[0], Task.Delay(10_000));
        worker.DisconnectFailure = null;

        await tunnel.ConnectAsync(Request());
        Assert.Equal((ConnectionState.Healthy, 2), (tunnel.Snapshot.State, served.Count));
    }
}
