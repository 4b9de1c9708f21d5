// The desktop assembly is marked Windows-only; these paths run on Linux as well.
#pragma warning disable CA1416
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyvoLio.Core;
using SyvoLio.Desktop;

namespace SyvoLio.Tests;

/// <summary>
/// The control-server stand-in (stubs/ControlServer) on a free loopback port, one per test class:
/// ready once GET /api/health answers, killed afterwards; --listen-endpoints false.
/// </summary>
public class ControlServerFixture : IAsyncLifetime
{
    Process? _process;
    readonly ConcurrentQueue<string> _output = new();
    public Uri Url { get; private set; } = null!;
    public HttpClient Http { get; } = new(new SocketsHttpHandler { UseProxy = false });
    protected virtual string[] Options => [];

    public async Task InitializeAsync()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SyvoLio.sln")))
            root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root)) ?? throw new InvalidOperationException("SyvoLio.sln not found above the tests.");
        var configuration = typeof(ControlServerFixture).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var program = Path.Combine(root, "stubs", "ControlServer", "bin", configuration, "net10.0", "SyvoLio.ControlServer.StandIn.dll");
        if (!File.Exists(program)) throw new InvalidOperationException($"Build the control-server stand-in first: dotnet build -c {configuration} stubs/ControlServer");
        int port;
        using (var free = new TcpListener(IPAddress.Loopback, 0)) { free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; }
        Url = new Uri($"http://127.0.0.1:{port}");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in new[] { program, "--urls", Url.ToString().TrimEnd('/'), "--listen-endpoints", "false" }.Concat(Options))
            start.ArgumentList.Add(argument);
        _process = Process.Start(start)!;
        DataReceivedEventHandler keep = (_, e) => { if (e.Data is not null) _output.Enqueue(e.Data); };
        _process.OutputDataReceived += keep;
        _process.ErrorDataReceived += keep;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        await ClientRig.Eventually(async () =>
        {
            if (_process.HasExited) throw new InvalidOperationException("The stand-in stopped:\n" + string.Join("\n", _output));
            try { return (await Http.GetAsync(new Uri(Url, "/api/health"))).IsSuccessStatusCode; } catch (HttpRequestException) { return false; }
        }, 30, () => string.Join("\n", _output));
    }

    public Task DisposeAsync()
    {
        if (_process is { HasExited: false }) { _process.Kill(entireProcessTree: true); _process.WaitForExit(10_000); }
        _process?.Dispose();
        Http.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>A call with this bearer token (none for the /stand-in/ hooks): status and JSON body.</summary>
    public async Task<(HttpStatusCode Status, JsonObject Body)> Call(HttpMethod method, string path, string? token = null, JsonObject? body = null)
    {
        using var request = new HttpRequestMessage(method, new Uri(Url, path));
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? new JsonObject() : JsonNode.Parse(text)!.AsObject());
    }

    /// <summary>The stand-in's leases (GET /stand-in/state) made for one device.</summary>
    public async Task<JsonObject[]> Leases(string device) =>
        [.. (await Call(HttpMethod.Get, "/stand-in/state")).Body["leases"]!.AsArray().OfType<JsonObject>().Where(l => l["device_id"]!.ToString() == device)];
}

/// <summary>A stand-in whose clock runs two minutes ahead of this PC.</summary>
public sealed class SkewedControlServerFixture : ControlServerFixture
{
    public const long OffsetMs = 120_000;
    protected override string[] Options => ["--clock-offset-ms", OffsetMs.ToString()];
}

/// <summary>A stand-in that takes one support report per token every three seconds.</summary>
public sealed class ReportLimitedControlServerFixture : ControlServerFixture
{
    protected override string[] Options => ["--report-limit", "1", "--report-window-seconds", "3"];
}

/// <summary>
/// A fact that runs only where its path can. LoopbackOnly: only loopback is up, so nothing leaves
/// the machine (the troubleshooter dials fixed public addresses; run under `unshare -n`). Windows:
/// the path stores data through DPAPI (ProtectedData, absent from the runtime off Windows) or reads
/// the registry. Local: the fixed addresses the path dials are this machine's own.
/// </summary>
public sealed class ClientFactAttribute : FactAttribute
{
    public bool LoopbackOnly
    {
        get;
        set
        {
            field = value;
            if (value && NetworkInterface.GetAllNetworkInterfaces().Any(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                Skip ??= "A network interface besides loopback is up; run under `unshare -n`.";
        }
    }
    public bool Windows { get; set { field = value; if (value && !OperatingSystem.IsWindows()) Skip ??= "DPAPI (ProtectedData) storage or the registry: Windows only."; } }
    /// <summary>Each of these addresses is one of this machine's own, so nothing sent to it leaves the machine.</summary>
    public string[]? Local
    {
        get;
        set
        {
            field = value;
            var own = NetworkInterface.GetAllNetworkInterfaces().SelectMany(a => a.GetIPProperties().UnicastAddresses).Select(u => u.Address.ToString()).ToHashSet();
            if (value?.All(own.Contains) == false) Skip ??= "Needs these addresses on this machine: " + string.Join(", ", value) + ".";
        }
    }
}

/// <summary>
/// One thread with its own SynchronizationContext, like the window's UI thread: the client's calls
/// and the continuations of its background loops all run on it, one at a time.
/// </summary>
public sealed class UiThread : SynchronizationContext, IDisposable
{
    readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();
    public readonly ConcurrentQueue<Exception> Crashes = new();

    public UiThread()
    {
        new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable())
                try { callback(state); } catch (Exception e) { Crashes.Enqueue(e); }
        }) { IsBackground = true, Name = "client UI" }.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) { try { _queue.Add((d, state)); } catch (InvalidOperationException) { } }
    public override void Send(SendOrPostCallback d, object? state) => throw new NotSupportedException();

    public Task<T> Run<T>(Func<Task<T>> action)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async _ => { try { done.SetResult(await action()); } catch (Exception e) { done.SetException(e); } }, null);
        return done.Task;
    }

    public void Dispose() => _queue.CompleteAdding();
}

/// <summary>
/// The client's handler: sends everything to the stand-in (artwork addresses are built on
/// SyvoLioClient.Server), remembers the bearer token, and lets a test change (or fail) a request
/// before it goes and a reply before the client reads it.
/// </summary>
public sealed class StandInHandler(Uri server) : DelegatingHandler(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false })
{
    public volatile string? Bearer;
    public volatile Func<HttpRequestMessage, Task>? Before;
    public volatile Func<HttpRequestMessage, HttpResponseMessage, Task>? After;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        if (request.RequestUri!.Host == SyvoLioClient.Server.Host) request.RequestUri = new Uri(server, request.RequestUri.PathAndQuery);
        if (request.Headers.Authorization?.Parameter is { } bearer) Bearer = bearer;
        if (Before is { } before) await before(request);
        var response = await base.SendAsync(request, token);
        if (After is { } after) await after(request, response);
        return response;
    }

    public static bool Is(HttpRequestMessage request, HttpMethod method, string path) =>
        request.Method == method && request.RequestUri!.AbsolutePath.StartsWith(path, StringComparison.Ordinal);

    /// <summary>Replaces a JSON reply's body with an edited copy.</summary>
    public static async Task Edit(HttpResponseMessage response, Action<JsonObject> edit)
    {
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
        edit(json);
        response.Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json");
    }
}

/// <summary>
/// A networking session that records its calls, captures every app of the last policy it got and
/// passes the tunnel check of each of its outbounds.
/// </summary>
internal sealed class FakeSession : ITunnelSession
{
    public readonly ConcurrentQueue<(string Call, TunStartRequest? Request)> Calls = new();
    volatile TunStartRequest? _active;
    DateTimeOffset? _started;

    public bool HasSession => _active is not null;
    public SessionSnapshot Snapshot => _active is { } active
        ? new(ConnectionState.Healthy, "Routing.", new(0, 0), _started, Apps: [.. active.Policy.Apps.Select(a => new AppTraffic(a.GameId, 0, 0, 1))])
        : new(ConnectionState.Disconnected, "", new(0, 0));
    public event Action<SessionSnapshot>? Changed;

    public Task PrepareCaptureAsync(TunStartRequest request, CancellationToken token = default) { Calls.Enqueue(("prepare", request)); return Task.CompletedTask; }
    public Task ConnectAsync(TunStartRequest request, CancellationToken token = default)
    {
        Calls.Enqueue(("connect", request)); _started = DateTimeOffset.UtcNow; _active = request; Changed?.Invoke(Snapshot);
        return Task.CompletedTask;
    }
    public Task<string> UpdateAsync(TunStartRequest request, CancellationToken token = default) { Calls.Enqueue(("update", request)); _active = request; return Task.FromResult("rules"); }
    public Task DisconnectAsync() { Calls.Enqueue(("disconnect", null)); _active = null; return Task.CompletedTask; }
    public Task FaultAsync(string detail) => Task.CompletedTask;
    /// <summary>The worker's active check: a passing tunnel-tcp row for each outbound of the live policy.</summary>
    public Task<DiagnosticJob> DiagnosticAsync(string operation, CancellationToken token) => Task.FromResult(new DiagnosticJob("job-1", "done",
        [.. (_active?.Policy.Outbounds ?? []).Select(o => new ActiveLeaseCheck(o.Tag, 1, [new("tunnel-tcp", "Tunnel TCP", "pass", "Test tunnel.")]))]));
    public Task<TargetProbe[]> DirectProbesAsync(string method, CancellationToken token) => Task.FromResult<TargetProbe[]>([]);
    public void UpdateServerStats(ulong upload, ulong download) { }
    public ValueTask DisposeAsync() => default;

    public int Count(string call) => Calls.Count(c => c.Call == call);
    public TunStartRequest? Last(string call) => Calls.LastOrDefault(c => c.Call == call).Request;
}

/// <summary>
/// A SyvoLioClient built through its internal constructor as the window builds it, except: the API
/// client aims at the stand-in, preferences live in a temporary folder, routing preflight does
/// nothing, the device id is unique per rig, location latency (fra 20 ms, ams 30 ms, others none)
/// and direct probes are answered here, the lease loop polls every 100 ms, a busy server is retried
/// for 10 s, the capture clock can be moved (CaptureShiftSeconds), and the networking session is
/// the recording FakeSession unless one is handed in.
/// </summary>
internal sealed class ClientRig : IAsyncDisposable
{
    static int _devices;
    public readonly UiThread Ui = new();
    public readonly FakeSession Session = new();
    public readonly StandInHandler Handler;
    public readonly string Folder;
    readonly bool _ownsFolder;
    public readonly string Device = "test-device-" + Interlocked.Increment(ref _devices);
    public long CaptureShiftSeconds;
    public SyvoLioClient Client { get; }

    /// <summary>A new temporary folder, or a given one that stays unless ownsFolder.</summary>
    public ClientRig(ControlServerFixture server, string? folder = null, bool ownsFolder = false, UpdateService? updates = null, Action<string>? launchUpdate = null, ITunnelSession? session = null)
    {
        _ownsFolder = folder is null || ownsFolder;
        Folder = folder ?? Directory.CreateTempSubdirectory("syvolio-client-").FullName;
        Handler = new StandInHandler(server.Url);
        var latency = new LocationLatency((location, _) => Task.FromResult<double?>(location.Id switch { "fra" => 20, "ams" => 30, _ => null }));
        Client = new SyvoLioClient(new HttpClient(Handler) { BaseAddress = server.Url, Timeout = TimeSpan.FromSeconds(30) }, Folder, () => { },
            updates, launchUpdate ?? (_ => throw new InvalidOperationException("No installer may start in a test.")), session ?? Session, latency, () => Device,
            leaseInterval: TimeSpan.FromMilliseconds(100), actionRetryWindow: TimeSpan.FromSeconds(10),
            directProbe: (endpoint, _) => Task.FromResult(new TargetProbe(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), endpoint.Target, endpoint.Method, new(false, null, "Test probe."))),
            captureTime: () => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Interlocked.Read(ref CaptureShiftSeconds));
    }

    public Task Do(Func<SyvoLioClient, Task> action) => Ui.Run(async () => { await action(Client); return true; });
    public Task<T> Get<T>(Func<SyvoLioClient, T> read) => Ui.Run(() => Task.FromResult(read(Client)));
    public Task SignIn(string email = "player@example.com", string password = "correct-horse-42") => Do(c => c.Login(email, password));

    /// <summary>State() as the window receives it: serialized to JSON.</summary>
    public Task<JsonNode> State() => Get(c => JsonSerializer.SerializeToNode(c.State())!);

    /// <summary>Polls State() until the condition holds, and returns that state.</summary>
    public async Task<JsonNode> Until(Func<JsonNode, bool> condition, double seconds = 10)
    {
        JsonNode state = null!;
        await Eventually(async () => condition(state = await State()), seconds, () => state.ToJsonString());
        return state;
    }

    public static async Task Eventually(Func<Task<bool>> condition, double seconds = 10, Func<string>? last = null)
    {
        var watch = Stopwatch.StartNew();
        while (!await condition())
        {
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Never came true. Last seen:\n" + last?.Invoke());
            await Task.Delay(50);
        }
    }

    public static JsonNode? App(JsonNode state, string id) => state["connections"]!.AsArray().FirstOrDefault(a => a!["id"]!.ToString() == id);

    public async ValueTask DisposeAsync()
    {
        try { await Ui.Run(async () => { await Client.DisposeAsync(); return true; }); }
        finally
        {
            Ui.Dispose();
            if (_ownsFolder) try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
        Assert.Empty(Ui.Crashes);
    }
}
