/*
 * Runs the networking worker. Main dispatches on command-line flags: helper and layout modes skip
 * the installation checks, and guard-status and watchdog modes run before the exclusive owner lock
 * is taken. WorkerSession owns one tunnel session and arms per-app capture only after every
 * outbound has a confirmed grant and its endpoint answers. Its supervisor polls every 100 ms and
 * withdraws capture when the core exits, the relay fails, the desktop heartbeat goes stale or a
 * grant lapses. Update, Status, probes and diagnostics share this state through _healthLock and
 * _healthEpoch, which together discard results that belong to a replaced session.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using SyvoLio.Core;
namespace SyvoLio.Networking;
static partial class Program
{
    /// <summary>
    /// With SetLastError, the Win32 error behind a false return can still be read through
    /// Marshal.GetLastWin32Error; the CloseHandle import does not set this flag.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("kernel32.dll")][return:MarshalAs(UnmanagedType.Bool)] static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Appends one line to worker.log under the state path, prefixed with a UTC round-trip
    /// timestamp, and passes DiagnosticLogs.Append a 1 MiB bound. Only IO and access failures are
    /// swallowed, so logging cannot stop the caller over a locked or protected file.
    /// </summary>
    static void Log(string text) {
        try { var path = Path.Combine(TunRuntime.StatePath, "worker.log"); DiagnosticLogs.Append(path, $"{DateTimeOffset.UtcNow:O} {text}{Environment.NewLine}", DiagnosticLogs.WorkerLogLimit); }
        catch (Exception logFailure) when (logFailure is IOException or UnauthorizedAccessException) { }
    }

    static async Task<int> Main(string[] args)
    {
        // The private log is written only once the protected installation is verified;
        // before that, a failure reports only its exception kind.
        var privateDiagnosticsAuthorized = false;
        try
        {
            // The child started by RunHelper passes exactly this one argument and returns here, so
            // it never waits on owner.lock, which the parent session keeps open with
            // FileShare.None.
            if (args.SequenceEqual(["--diagnostic-helper"])) return await DiagnosticTraffic.Helper();
            // Layout report for packaging; runs before any installation or networking check.
            if (args.SequenceEqual(["--inspect-abi"]))
            {
                // Prints one JSON object with Guard and Job members and exits 0, without touching
                // state or the network.
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    Guard = LegacyEgressCleanup.InspectLayout(),
                    Job = OwnedProcessJob.InspectCreationLayout()
                }));
                return 0;
            }
            // The order matters: everything from here up to the path check must pass before
            // privateDiagnosticsAuthorized turns true, so a failure in an unverified copy reaches
            // only stderr, as an exception type name.
            TunRuntime.RequireNetworkingMachine(true);
            // A worker launched at Idle or BelowNormal priority is raised to Normal, which keeps
            // the supervisor's 100 ms cadence and stall thresholds meaningful; any other priority
            // class is left unchanged.
            using (var self = Process.GetCurrentProcess())
                if (self.PriorityClass is ProcessPriorityClass.Idle or ProcessPriorityClass.BelowNormal)
                    self.PriorityClass = ProcessPriorityClass.Normal;
            // Set on this process before any child is started, so child processes launched later
            // inherit it through the default environment copy.
            Environment.SetEnvironmentVariable("GOMAXPROCS", "1");
            TunRuntime.RequireInstalled(false);
            TunRuntime.RequirePrivateState();
            // Compares the full path of the running executable with WorkerPath, ignoring case; a
            // copy at any other location throws before the private log is enabled.
            if (!Path.GetFullPath(Environment.ProcessPath!).Equals(TunRuntime.WorkerPath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Run only the protected installation.");
            privateDiagnosticsAuthorized = true;
            // Reports {"active":bool} and exits 0 when active or 2 otherwise. It returns before
            // the owner lock, so it can be queried while a session holds that lock.
            if (args.SequenceEqual(["--guard-status"]))
            {
                var active = LegacyEgressCleanup.IsActive();
                Console.WriteLine(JsonSerializer.Serialize(new { active }));
                return active ? 0 : 2;
            }
            if (args.FirstOrDefault() == "--watch-capture") return await CaptureWatchdog.Run(args);
            // The lock file stays open, unshared, until Main returns; a second worker blocks in
            // AcquireOwnership until this one exits.
            using var ownership = await AcquireOwnership();
            // A fresh WorkerSession has no supervisor, so its WaitForCleanup finishes as soon as
            // the 12 s deadline allows. The legacy artifacts and the recovery hint are then
            // removed; File.Delete does not throw when the hint is already missing.
            if (TunRuntime.IsRelease && args.SequenceEqual(["--recover"]))
            {
                using var cleanup = new WorkerSession();
                using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                await cleanup.WaitForCleanup(deadline.Token);
                LegacyEgressCleanup.Remove();
                File.Delete(TunRuntime.RecoveryHintPath);
                Console.WriteLine("Legacy SyvoLio networking artifacts removed.");
                return 0;
            }
            return await Run(args);
        }
        catch (Exception failure)
        {
            // The log write has its own empty catch, so a second failure here still leads to the
            // stderr line and exit code 1.
            try { if (privateDiagnosticsAuthorized) Log($"worker-failed {failure.GetType().Name} {failure.HResult} {failure.StackTrace}"); }
            catch { }
            Console.Error.WriteLine("Networking worker failed; inspect the protected diagnostic log. " + failure.GetType().Name);
            return 1;
        }
    }
    /// <summary>
    /// Retries every 100 ms while another process holds the file: attempts 0 through 69 swallow the
    /// IOException, so the wait lasts about 7 s, and the IOException from attempt 70 propagates to
    /// Main's handler.
    /// </summary>
    static async Task<FileStream> AcquireOwnership() { for (var attempt = 0;; attempt++)
    {
        try { return new(Path.Combine(TunRuntime.StatePath, "owner.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) when (attempt < 70) { await Task.Delay(100); }
    } }

    /// <summary>
    /// Ends the worker's lifetime token once the parent process stops, through
    /// WorkerParentIdentity.
    /// </summary>
    static async Task WatchParent(Process parent, CancellationTokenSource lifetime)
    {
        await WorkerParentIdentity.ExitWhenParentStops(parent, lifetime.Token);
        lifetime.Cancel();
    }

    sealed partial class WorkerSession(int desktopPid = 0) : IDisposable
    {
        /// <summary>
        /// Job object for the core process; Stop and a supervisor failure both dispose it.
        /// </summary>
        OwnedProcessJob? _job;
        Process? _core;
        PerAppCapture? _capture;
        CaptureWatchdog? _watchdog;
        /// <summary>
        /// _life cancels the supervisor loop; _probeLife cancels direct probes still queued in
        /// _probes. Start creates both.
        /// </summary>
        CancellationTokenSource? _life, _probeLife;
        /// <summary>
        /// The running supervisor task, which WaitForCleanup awaits and then clears.
        /// </summary>
        Task? _supervisor;
        /// <summary>
        /// The last accepted request. It is stored with a cloned policy and a copied grant array,
        /// so later changes to the caller's objects cannot alter it. Null means no session, which
        /// Status reports as disconnected.
        /// </summary>
        TunStartRequest? _request;
        // Installed policy; updates that it cannot retain restart the session.
        ConnectionsPolicy? _installed;
        /// <summary>
        /// One SOCKS endpoint per outbound tag; _health and grants are keyed by the same tags.
        /// </summary>
        SocksEndpoint[] _endpoints = [];
        int _controllerPort;
        int _physicalIndex;
        string _secret = "";
        string? _coreLogPath;
        string? _configurationPath;
        string? _gateway;
        /// <summary>
        /// Physical IPv4 source for direct probes. DirectProbes refreshes it, together with
        /// _physicalIndex and _gateway, on every call.
        /// </summary>
        IPAddress? _physicalAddress;
        /// <summary>
        /// _prepared is true between capture preparation and a successful Start; _started is true
        /// from the capture startup callback until Stop or a supervisor failure.
        /// </summary>
        bool _started, _prepared;
        readonly int _desktopPid = desktopPid;
        Stopwatch? _startClock;
        string _detail = "Using your normal connection.";
        /// <summary>
        /// Environment.TickCount64 of the last desktop heartbeat. Supervise fails the session once
        /// it is more than 4000 ms old.
        /// </summary>
        long _lastHeartbeat = Environment.TickCount64;
        /// <summary>
        /// Logs milliseconds since _startClock; the number is empty when no clock is set.
        /// </summary>
        void Stage(string name) =>
            Log($"start-stage {name} {_startClock?.ElapsedMilliseconds}ms");

        /// <summary>
        /// Interlocked write, paired with Interlocked.Read in Supervise, so the 64-bit tick value
        /// is never read half-written.
        /// </summary>
        public void Heartbeat() => Interlocked.Exchange(ref _lastHeartbeat, Environment.TickCount64);

        /// <summary>
        /// Binds loopback port 0 so the OS picks a free port, records that port, then releases the
        /// listener.
        /// </summary>
        static int ReservePort() { var l=new TcpListener(IPAddress.Loopback,0); l.Start(); var p=((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }
        /// <summary>
        /// 24 random bytes rendered as 48 uppercase hex characters.
        /// </summary>
        static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

        /// <summary>
        /// Checks the parts of a request that do not depend on time. A diagnostic-only request may
        /// route apps only to "normal", and a tunnel resolver must be an IPv4 literal with a port
        /// from 1 to 65535, so "::1" or port 0 is rejected.
        /// </summary>
        static void ValidateConfiguration(TunStartRequest request)
        {
            request.Policy.Validate();
            PublicIPv4.Require(request.ReferenceIp);
            if (request.DiagnosticOnly && request.Policy.Apps.Any(a => a.OutboundTag != "normal")) throw new IOException("Diagnostic preparation cannot select catalog applications.");
            if (request.TunnelDns is { } dns && (!IPAddress.TryParse(dns.Address, out var resolver) || resolver.AddressFamily != AddressFamily.InterNetwork || dns.Port is < 1 or > 65535)) throw new ArgumentException("Invalid tunnel health resolver.");
        }
        /// <summary>
        /// Adds the lease checks against the current Unix time: at most 10 grants, no repeated tag,
        /// and a confirmed grant for every outbound. Grants for tags without an outbound are
        /// allowed; grants A, A for outbounds A and B fail because 1 distinct tag differs from 2
        /// grants.
        /// </summary>
        static void Validate(TunStartRequest request)
        {
            ValidateConfiguration(request);
            // Every outbound needs its own distinct, currently confirmed grant.
            if (request.Grants is null || request.Grants.Length > 10 || request.Grants.Select(g => g.OutboundTag).Distinct().Count() != request.Grants.Length
                || request.Policy.Outbounds.Any(o => !request.Grants.Any(g => g.OutboundTag == o.Tag && CapturePolicy.Confirmed(g, DateTimeOffset.UtcNow.ToUnixTimeSeconds())))) throw new IOException("Lease status is unconfirmed. Using your normal connection.");
        }
        /// <summary>
        /// Arms capture for a prepared session. An unprepared session is validated and prepared
        /// first. Any failure calls Stop and rethrows, which tears down whatever preparation built.
        /// </summary>
        public async Task Start(TunStartRequest request, CancellationToken token)
        {
            if (_started) throw new IOException("A session already exists.");
            if (!_prepared) { Validate(request); await PrepareCapture(request, token); }
            try
            {
                // The serialized policy, resolver and reference IP must match what was prepared;
                // otherwise capture would run rules the core was not configured for.
                if (_request is null || JsonSerializer.Serialize(request.Policy) != JsonSerializer.Serialize(_request.Policy) || request.TunnelDns != _request.TunnelDns || request.ReferenceIp != _request.ReferenceIp) throw new IOException("Prepared policy changed. Reconnect to prepare it again.");
                // Validated again because grant confirmations depend on the clock and may have
                // lapsed while preparation ran.
                Validate(request);
                if (_diagnosticPreparation.Any(c => c.State == "fail")) throw new IOException("Diagnostic capture preparation failed.");
                if (_core is null || _core.HasExited) throw new IOException("The prepared core stopped. Using your normal connection.");
                using (var ready = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    ready.CancelAfter(TimeSpan.FromMilliseconds(1500));
                    await Task.WhenAll(_endpoints.Select(e => SocksRelay.CheckReady(e, request.TunnelDns ?? new TunDnsEndpoint("1.1.1.1", 53), ready.Token)));
                    _request = request with { Policy = request.Policy.Clone(), Grants = (CaptureGrant[])request.Grants!.Clone() };
                    // The worker, the core and the desktop process are excluded from capture; the
                    // desktop pid is 0 when none was given. The failure callback only sets
                    // _failed, which the supervisor checks on its next iteration.
                    var capture = new PerAppCapture(request.Policy, _endpoints, [Environment.ProcessId, _core.Id, _desktopPid], () => Interlocked.Exchange(ref _failed, 1));
                    _capture = capture;
                    _life = new();
                    _probeLife = new();
                    // The third callback is the only place that sets _started and clears _failed;
                    // the fourth starts capture for every endpoint tag.
                    CaptureStartup.Start(
                        () => { },
                        () => { Validate(request); Heartbeat(); },
                        () => { _watchdog = new(); _watchdog.Start(); Stage("watchdog"); _started = true; Interlocked.Exchange(ref _failed, 0); },
                        () => { capture.Start(_endpoints.Select(e => e.OutboundTag)); Stage("capture"); },
                        token);
                    // Incrementing the epoch makes CheckHealth calls from an earlier session drop
                    // their results, and each endpoint starts with a fresh tracker.
                    lock (_healthLock)
                    {
                        _health.Clear();
                        _healthEpoch++;
                        foreach (var endpoint in _endpoints) _health[endpoint.OutboundTag] = new CaptureHealthTracker();
                    }
                    _detail = "Per-app capture active; IPv6 and shared Windows DNS use your normal connection.";
                    _prepared = false;
                    // Runs on _life, so Stop ends it silently through cancellation.
                    _supervisor = Supervise(_life.Token);
                    Log("capture-ready pid=" + _core.Id + " kernel-process-rules=true");
                }
            }
            catch (Exception failure) { Stage("failed " + failure.GetType().Name); Stop(); throw; }
        }
        /// <summary>
        /// Polls every 100 ms until cancelled or until a dependency fails. At most one core
        /// liveness check and one batch of endpoint health checks are in flight at a time, and each
        /// is awaited only once it has completed, so slow network checks never delay the loop.
        /// </summary>
        async Task Supervise(CancellationToken token)
        {
            // A separate linked source lets the finally block cancel outstanding checks even when
            // the loop ended through failure rather than cancellation.
            using var checksLife = CancellationTokenSource.CreateLinkedTokenSource(token);
            System.Threading.Tasks.Task? healthChecks = null; System.Threading.Tasks.Task<bool>? coreCheck = null;
            var coreHealth = new LocalCoreHealthTracker();
            try
            {
                try
                {
                    var iterationStart = Environment.TickCount64;
                    while (!token.IsCancellationRequested)
                    {
                        // The loop should wake about 100 ms after the previous iteration ends; a
                        // gap above 700 ms is logged as a stall.
                        var wake = Environment.TickCount64; if (wake - iterationStart > 700) SuperviseStall("wake", wake - iterationStart);
                        var heartbeatAge = Environment.TickCount64 - Interlocked.Read(ref _lastHeartbeat);
                        if (_core is null || _core.HasExited) throw new IOException("Capture dependency interrupted: core exited" + (_core is { HasExited: true } ? " code=" + _core.ExitCode : "") + ".");
                        if (Volatile.Read(ref _failed) != 0) throw new IOException("Capture dependency interrupted: capture relay failed.");
                        if (heartbeatAge > 4000) throw new IOException("Capture dependency interrupted: desktop heartbeat " + heartbeatAge + " ms old.");
                        var lockStart = Environment.TickCount64;
                        // Runs under _healthLock, so Update cannot swap _request while grants are
                        // being read.
                        lock (_healthLock)
                        {
                            var withdrawStart = Environment.TickCount64;
                            if (withdrawStart - lockStart > 500) SuperviseStall("health-lock-wait", withdrawStart - lockStart);
                            // A lapsed grant withdraws its capture until the desktop confirms it again.
                            foreach (var endpoint in _endpoints)
                            {
                                var tag = endpoint.OutboundTag;
                                // Renewal is only logged here; withdrawal happens on every
                                // iteration a grant stays lapsed, while the lapse log is written
                                // once per lapse because _grantLapsed.Add returns false for a tag
                                // already in the set.
                                if (Granted(tag)) { if (_grantLapsed.Remove(tag)) Log("grant-renewed tag=" + tag); }
                                else
                                {
                                    _capture?.Withdraw(tag);
                                    if (_request?.Policy.Apps.Any(a => a.OutboundTag == tag) == true && _grantLapsed.Add(tag))
                                    {
                                        var grant = _request.Grants?.FirstOrDefault(g => g.OutboundTag == tag);
                                        Log("grant-lapsed tag=" + tag + " now=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                                            + (grant is null ? " grant=missing" : " expires=" + grant.Expires + " confirmedUntil=" + grant.ConfirmedUntil)
                                            + " heartbeatAgeMs=" + heartbeatAge + "; capture withdrawn until the desktop confirms the lease again");
                                    }
                                }
                            }
                            if (Environment.TickCount64 - withdrawStart > 500) SuperviseStall("withdraw", Environment.TickCount64 - withdrawStart);
                        }
                        var pulseStart = Environment.TickCount64;
                        _watchdog?.Pulse();
                        if (Environment.TickCount64 - pulseStart > 500) SuperviseStall("pulse-write", Environment.TickCount64 - pulseStart);

                        // Record returning true means the core has failed often enough to stop
                        // capture; a single failed check only moves NextCheckAt.
                        if (coreCheck?.IsCompleted == true)
                        {
                            if (coreHealth.Record(await coreCheck, Environment.TickCount64)) throw new IOException("Capture dependency interrupted: local core API did not answer.");
                            coreCheck = null;
                        }
                        if (coreCheck is null && Environment.TickCount64 >= coreHealth.NextCheckAt) coreCheck = CheckCoreLiveness(checksLife.Token);
                        if (healthChecks?.IsCompleted == true) { await healthChecks; healthChecks = null; }
                        if (healthChecks is null)
                        {
                            lock (_healthLock)
                            {
                                var epoch = _healthEpoch;
                                // The epoch is captured inside the lock, so a batch that finishes
                                // after Start, Stop or a policy update has bumped the epoch
                                // discards its results.
                                var checks = _endpoints.Where(e => Granted(e.OutboundTag) && _health[e.OutboundTag].NextCheckAt <= Environment.TickCount64).ToArray();
                                if (checks.Length != 0) healthChecks = Task.WhenAll(checks.Select(endpoint => CheckHealth(endpoint, epoch, checksLife.Token)));
                            }
                        }
                        if (Environment.TickCount64 - wake > 700) SuperviseStall("iteration", Environment.TickCount64 - wake);
                        iterationStart = Environment.TickCount64;
                        await Task.Delay(100, token);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                catch (Exception dependencyFailure)
                {
                    // Carriage returns and line feeds are replaced so the message stays on one log
                    // line.
                    Log($"capture-withdrawn {dependencyFailure.GetType().Name} {dependencyFailure.HResult} reason={dependencyFailure.Message.Replace('\r', ' ').Replace('\n', ' ')} {dependencyFailure.StackTrace}");
                    _detail = "Capture stopped. Using your normal connection.";
                    BeginCaptureCleanup();
                    _capture?.Dispose();
                    _watchdog?.Dispose();
                    _job?.Dispose();
                    // Fields are not cleared here; the next Status call sees _started false,
                    // reports faulted and calls Stop.
                    _started = false;
                }
            }
            finally
            {
                // Cancels the checks still in flight and waits for them; cancellation exceptions
                // from that token are ignored.
                checksLife.Cancel();
                try { await Task.WhenAll(healthChecks ?? Task.CompletedTask, coreCheck ?? Task.CompletedTask); }
                catch (OperationCanceledException) when (checksLife.IsCancellationRequested) { }
            }
        }
        /// <summary>
        /// Logs thread-pool load, priority and GC counts. The static snapshot gives deltas since
        /// the previous stall; the first stall has none because _stallCpuMs starts at -1. busy is
        /// max minus available worker threads, so 32767 max and 32760 available logs busy=7.
        /// </summary>
        static void SuperviseStall(string stage, long ms)
        {
            ThreadPool.GetAvailableThreads(out var avail, out _);
            ThreadPool.GetMaxThreads(out var max, out _);
            using var proc = Process.GetCurrentProcess();
            var cpu = (long)proc.TotalProcessorTime.TotalMilliseconds;
            var gc = (long)GC.GetTotalPauseDuration().TotalMilliseconds;
            var now = Environment.TickCount64;
            var delta = _stallCpuMs < 0 ? "" : " wallSinceMs=" + (now - _stallAt) + " cpuSinceMs=" + (cpu - _stallCpuMs) + " gcPauseSinceMs=" + (gc - _stallGcMs);
            _stallCpuMs = cpu; _stallGcMs = gc; _stallAt = now;
            Log("supervise-stall stage=" + stage + " ms=" + ms + " threads=" + ThreadPool.ThreadCount + " busy=" + (max - avail)
                + " queued=" + ThreadPool.PendingWorkItemCount + " priority=" + proc.PriorityClass + " cpus=" + Environment.ProcessorCount
                + " gen2=" + GC.CollectionCount(2) + delta);
        }
        /// <summary>
        /// Dereferences _request, so callers use it only while a request is stored.
        /// </summary>
        bool Granted(string tag) => CapturePolicy.Granted(_request!, tag, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        /// <summary>
        /// The probe runs outside the lock. The result is recorded only if the token is live, the
        /// epoch is unchanged and the grant is still confirmed. Cancellation by the token returns
        /// without recording anything.
        /// </summary>
        async Task CheckHealth(SocksEndpoint endpoint, int epoch, CancellationToken token)
        {
            Exception? failure = null;
            try { await SocksRelay.CheckReady(endpoint, _request!.TunnelDns ?? new TunDnsEndpoint("1.1.1.1", 53), token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception communicationFailure) { failure = communicationFailure; }
            var lockStart = Environment.TickCount64;
            lock (_healthLock)
            {
                if (Environment.TickCount64 - lockStart > 500) SuperviseStall("check-health-lock-wait", Environment.TickCount64 - lockStart);
                // Declared with using var, so the timer covers the rest of the locked block and
                // logs when recording takes more than 500 ms.
                using var _ = new StallTimer("check-health-record");
                if (token.IsCancellationRequested || epoch != _healthEpoch || !Granted(endpoint.OutboundTag)) return;
                var decision = _health[endpoint.OutboundTag].Record(failure is null, Environment.TickCount64, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // Withdrawn sets the tag not ready and Rearmed sets it ready; no transition leaves
                // capture untouched.
                if (decision.Transition != CaptureHealthTransition.None) _capture?.SetHealthReady(endpoint.OutboundTag, decision.Transition == CaptureHealthTransition.Rearmed);
                if (decision.Log) Log((decision.Transition == CaptureHealthTransition.Withdrawn ? "health-withdrawn" : "health-rearmed") + " tag=" + endpoint.OutboundTag + (failure is null ? "" : " reason=" + failure.Message.Replace('\r', ' ').Replace('\n', ' ')));
            }
        }

        async Task CheckController(CancellationToken token)
        {
            // Direct connection with no proxy and a 1.5 s connect limit; HttpClient's own timeout
            // is disabled, so after connecting the token bounds the request.
            using var handler = new SocketsHttpHandler { UseProxy = false, ConnectTimeout = TimeSpan.FromMilliseconds(1500) };
            using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
            await CoreController.Check(http, _controllerPort, _secret, token);
        }

        /// <summary>
        /// Returns false for transport failures and for cancellation that did not come from the
        /// token, such as an internal timeout. Cancellation by the token and any other exception
        /// propagate to the awaiting supervisor.
        /// </summary>
        async Task<bool> CheckCoreLiveness(CancellationToken token)
        {
            try { await CheckController(token); return true; }
            catch (Exception controllerFailure) when (controllerFailure is HttpRequestException or IOException or SocketException
                || (controllerFailure is OperationCanceledException && !token.IsCancellationRequested)) { return false; }
        }
        /// <summary>
        /// Applies a desired request in one of three ways. If the policy is unchanged, only grants
        /// are refreshed. If the installed policy can keep its outbounds, the rules are updated in
        /// place. Otherwise the session restarts. Failure on either in-place path calls Stop before
        /// rethrowing.
        /// </summary>
        public async Task<string> Update(TunStartRequest desired, CancellationToken token)
        {
            if (!_started) throw new IOException("Capture stopped. Reconnect to check the tunnel again.");
            if (_request is not null && JsonSerializer.Serialize(desired.Policy) == JsonSerializer.Serialize(_request.Policy))
            {
                try
                {
                    // The first Validate fails fast outside the lock; the one inside repeats it
                    // because grant confirmation depends on the current time.
                    Validate(desired);
                    lock (_healthLock)
                    {
                        Validate(desired);
                        // When every outbound is already granted under the old request, the new
                        // grants are swapped in with no network check.
                        if (desired.Policy.Outbounds.All(o => Granted(o.Tag))) { _request = desired with { Policy = desired.Policy.Clone(), Grants = (CaptureGrant[])desired.Grants!.Clone() }; return "rules"; }
                    }
                    using var preflight = CancellationTokenSource.CreateLinkedTokenSource(token);
                    preflight.CancelAfter(TimeSpan.FromMilliseconds(1500));
                    var tags = desired.Policy.Outbounds.Select(o => o.Tag).ToHashSet();
                    // Some outbound is not currently granted, so its endpoint must answer within
                    // 1.5 s before the renewed lease re-arms it.
                    await Task.WhenAll(_endpoints.Where(e => tags.Contains(e.OutboundTag)).Select(e => SocksRelay.CheckReady(e, desired.TunnelDns ?? new TunDnsEndpoint("1.1.1.1", 53), preflight.Token)));
                    lock (_healthLock)
                    {
                        Validate(desired);
                        // Computed before _request is replaced, so it lists tags that were lapsed
                        // under the old grants. Those not withdrawn by health checks are set ready
                        // again.
                        var lapsed = desired.Policy.Outbounds.Where(o => !Granted(o.Tag)).Select(o => o.Tag).ToArray();
                        _request = desired with { Policy = desired.Policy.Clone(), Grants = (CaptureGrant[])desired.Grants!.Clone() };
                        foreach (var tag in lapsed.Where(t => !_health[t].Withdrawn)) _capture!.SetHealthReady(tag, true);
                    }
                    return "rules";
                }
                catch { Stop(); throw; }
            }
            // _installed is only read and cleared in this file; while it is null this path is
            // skipped and a policy change restarts the session.
            if (_request is not null && _installed is not null && !PolicyUpdate.RequiresRestart(_installed, desired.Policy))
            {
                try
                {
                    Validate(desired);
                    var effective = PolicyUpdate.RetainOutbounds(_installed, desired.Policy);
                    lock (_healthLock)
                    {
                        // The epoch bump discards health results from the old rules. The first
                        // capture Update installs the new rules with no tag marked ready.
                        _healthEpoch++;
                        _capture!.Update(effective, []);
                        _request = desired with { Policy = desired.Policy.Clone(), Grants = (CaptureGrant[])desired.Grants!.Clone() };
                    }
                    // Only tags selected by apps, not "normal", are preflighted. After the 1.5 s
                    // check, only those still granted and not health-withdrawn are marked ready.
                    var tags = desired.Policy.Apps.Where(a => a.OutboundTag != "normal").Select(a => a.OutboundTag).Distinct().ToHashSet();
                    using (var preflight = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        preflight.CancelAfter(TimeSpan.FromMilliseconds(1500));
                        await Task.WhenAll(_endpoints.Where(e => tags.Contains(e.OutboundTag)).Select(e => SocksRelay.CheckReady(e, desired.TunnelDns ?? new TunDnsEndpoint("1.1.1.1", 53), preflight.Token)));
                        lock (_healthLock) _capture!.Update(effective, tags.Where(t => Granted(t) && !_health[t].Withdrawn));
                        return "rules";
                    }
                }
                catch { Stop(); throw; }
            }
            // Full restart: WaitForCleanup waits for the old supervisor, and Stop has cleared
            // _prepared, so Start prepares again.
            Stop();
            await WaitForCleanup(token);
            Validate(desired);
            await Start(desired, token);
            return "restart";
        }
        /// <summary>
        /// Every reply carries the same leading TunWorkerClient.Version. States are checked in
        /// order: disconnected, prepared, faulted, active. The faulted branch calls Stop, so a
        /// capture the supervisor withdrew is fully torn down by the next status poll.
        /// </summary>
        public Task<TunReply> Status(string id, CancellationToken token)
        {
            if (_request is null && !_started) return Task.FromResult(new TunReply(TunWorkerClient.Version, id, "disconnected", "Networking ready. Using your normal connection."));
            if (_prepared && _core is { HasExited: false }) return Task.FromResult(new TunReply(TunWorkerClient.Version, id, "prepared", "Tunnel prepared; capture is off pending fresh lease confirmation."));
            if (_core is not { HasExited: false } || !_started) { Stop(); return Task.FromResult(new TunReply(TunWorkerClient.Version, id, "faulted", "Using your normal connection. Capture stopped.")); }
            lock (_healthLock)
            {
                // Adds traffic banked from earlier capture instances, so per-game counters keep
                // growing across restarts; for example, banked (100, 200) plus live (10, 20)
                // reports (110, 220).
                var applications = _capture?.Traffic()
                    .Select(c => { var banked = _banked.GetValueOrDefault(c.GameId); return c with { Upload = c.Upload + banked.Upload, Download = c.Download + banked.Download }; }).ToArray();
                var health = _health.Where(h => _request?.Policy.Apps.Any(a => a.OutboundTag == h.Key) == true).Select(h => new CaptureHealthStatus(h.Key, h.Value.Withdrawn, h.Value.LastWithdrawnAt)).ToArray();
                // The detail text has a priority order: a lapsed grant for an app-selected tag
                // comes first, then any withdrawn endpoint health, then the stored _detail.
                var detail = _endpoints.Any(e => _request?.Policy.Apps.Any(a => a.OutboundTag == e.OutboundTag) == true && !Granted(e.OutboundTag)) ? "Lease status expired or unconfirmed. Using your normal connection."
                    : health.Any(h => h.Withdrawn) ? "Tunnel interrupted. Affected apps are using your normal connection; retrying…" : _detail;
                return Task.FromResult(new TunReply(TunWorkerClient.Version, id, "active", detail, _core.Id,
                    null, null, applications, null, null, null, _capture?.Counters(), health, null));
            }
        }
        public CoreLogSummary ReadCoreLog()
        {
            if (_coreLogPath is null) return CoreLogSummary.Unavailable;
            // The log path must pass the protection check before it is read.
            TunRuntime.RequireProtectedPath(_coreLogPath, false);
            return CoreLogSummaries.Read(_coreLogPath);
        }
        public TargetProbe[] DirectProbes(string method)
        {
            // Returns no probes unless capture is started and both a physical address and a probe
            // lifetime exist.
            if (!_started || _request is null || _physicalAddress is null || _probeLife is null) return [];
            var physical = PhysicalAdapter.FindPath();
            if (physical is null) return [];
            RecordPhysical(physical);
            var endpoints = ProbeTargets.Resolve(_request, _gateway, method);
            // Probing goes through _probes, which receives the current tick and _probeLife's
            // token; Stop clears the scheduler.
            return _probes.Poll(endpoints, (endpoint, token) => Probe(endpoint, _physicalIndex, _physicalAddress, token), Environment.TickCount64, _probeLife.Token);
        }
        /// <summary>
        /// Measures one target over the physical adapter, either by ICMP or by a TCP connect
        /// bounded to 2 s. Socket, cancellation, IO and disposal failures turn into an unsuccessful
        /// result instead of throwing.
        /// </summary>
        static async Task<TargetProbe> Probe(ProbeEndpoint endpoint, int index, IPAddress source, CancellationToken token)
        {
            ProbeResult result;
            try
            {
                // An address that does not parse, such as a gateway target left empty, fails with
                // a fixed message and no network traffic.
                if (!IPAddress.TryParse(endpoint.Address, out var address)) result = new(false, null, "No physical gateway.");
                else if (endpoint.Method == "icmp") result = await PhysicalIcmp.Probe(index, source, address, token);
                else
                {
                    using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token); bounded.CancelAfter(2000);
                    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // The socket is bound to the physical source address and has UnicastInterface set to
                    // the interface index in network byte order; the value read back from it is
                    // turned back into host order and reported with the result.
                    socket.Bind(new IPEndPoint(source, 0));
                    socket.SetSocketOption(SocketOptionLevel.IP, PhysicalIcmp.UnicastInterface, IPAddress.HostToNetworkOrder(index));
                    var watch = Stopwatch.StartNew(); await socket.ConnectAsync(new IPEndPoint(address, endpoint.Port), bounded.Token);
                    result = new(true, watch.Elapsed.TotalMilliseconds, "Physical TCP connect.", IPAddress.NetworkToHostOrder((int)socket.GetSocketOption(SocketOptionLevel.IP, PhysicalIcmp.UnicastInterface)!));
                }
            }
            catch (Exception failure) when (failure is SocketException or OperationCanceledException or IOException or ObjectDisposedException) { result = new(false, null, "Physical probe unavailable."); }
            return new(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), endpoint.Target, endpoint.Method, result, result.PhysicalInterfaceIndex);
        }

        /// <summary>
        /// Tears down in a fixed order, and calling it again only finds cleared fields. Diagnostics
        /// and their helper jobs go first, then the supervisor is cancelled and the epoch bumped,
        /// then live traffic is banked before capture is disposed. Stop does not wait for the
        /// supervisor; WaitForCleanup does.
        /// </summary>
        public void Stop()
        {
            _diagnosticLife?.Cancel();
            foreach (var helper in _diagnosticHelpers.Values) helper.Dispose();
            _life?.Cancel();
            lock (_healthLock) _healthEpoch++;
            if (_capture is not null)
            {
                BeginCaptureCleanup();
                // Adds each game's current counters to its banked totals before the capture
                // instance holding them is disposed.
                foreach (var item in _capture.Traffic()) { var banked = _banked.GetValueOrDefault(item.GameId); _banked[item.GameId] = (banked.Upload + item.Upload, banked.Download + item.Download); }
                _capture.Dispose(); _capture = null; }
            _watchdog?.Dispose(); _watchdog = null;
            _probeLife?.Cancel(); _probeLife = null; _probes.Clear();
            _job?.Dispose(); _job = null; _core?.Dispose(); _core = null; _prepared = _started = false;
            if (_configurationPath is not null) { File.Delete(_configurationPath); _configurationPath = null; }
        }
        void BeginCaptureCleanup()
        {
            // The watchdog may already be gone; a closed one must not stop the rest of the cleanup.
            try { _watchdog?.BeginCleanup(); }
            catch (IOException) { }
        }

        // Drain only the live supervisor.
        public async Task WaitForCleanup(CancellationToken token)
        {
            // If the token is cancelled, WaitAsync throws and _supervisor stays set, so a later
            // call can wait again.
            if (_supervisor is not null) { await _supervisor.WaitAsync(token); _supervisor = null; }
        }

        /// <summary>
        /// Unlike Stop, this also forgets the request, endpoints, health, banked traffic, secret
        /// and physical path, so Status reports disconnected afterwards.
        /// </summary>
        public async Task Disconnect(CancellationToken token)
        {
            Stop();
            await WaitForCleanup(token);
            lock (_healthLock)
            {
                _request = null; _installed = null; _endpoints = []; _health.Clear(); _banked.Clear();
                _secret = ""; _controllerPort = 0; _coreLogPath = null; _physicalAddress = null; _gateway = null;
            }
        }
        /// <summary>
        /// Same as Stop; it does not wait for the supervisor.
        /// </summary>
        public void Dispose() => Stop();
        /// <summary>
        /// Static, so the stall snapshot is shared by all sessions in the process; -1 means no
        /// stall has been logged yet.
        /// </summary>
        static long _stallCpuMs = -1, _stallGcMs, _stallAt;
        readonly object _healthLock = new();
        readonly Dictionary<string, CaptureHealthTracker> _health = [];
        readonly HashSet<string> _grantLapsed = [];
        /// <summary>
        /// Incremented by Start, Stop and in-place policy updates; health checks and diagnostics
        /// carry the value they started with and compare it later.
        /// </summary>
        int _healthEpoch;
        readonly ProbeScheduler _probes = new();
        /// <summary>
        /// Per-game totals from disposed capture instances, keyed by GameId; only Disconnect clears
        /// them.
        /// </summary>
        readonly Dictionary<string, (ulong Upload, ulong Download)> _banked = [];
        int _failed; // set by the capture failure callback, read by the supervisor loop

        /// <summary>
        /// Accepts fresh grants for a prepared, diagnostic-only session whose policy has not
        /// changed, without starting capture.
        /// </summary>
        internal void ConfirmDiagnostic(TunStartRequest request)
        {
            Validate(request);
            if (!_prepared || !request.DiagnosticOnly || _request is null || JsonSerializer.Serialize(_request.Policy) != JsonSerializer.Serialize(request.Policy)) throw new IOException("Diagnostic policy changed.");
            _request = request with { Policy = request.Policy.Clone(), Grants = (CaptureGrant[])request.Grants!.Clone() };
        }

        /// <summary>
        /// A readonly struct used with using so stall timing adds no allocation inside the lock.
        /// </summary>
        readonly struct StallTimer : IDisposable
        {
            readonly string _stage;
            readonly long _start;
            public StallTimer(string stage) { _stage = stage; _start = Environment.TickCount64; }
            public void Dispose() { if (Environment.TickCount64 - _start > 500) SuperviseStall(_stage, Environment.TickCount64 - _start); }
        }

        /// <summary>
        /// Runs this worker executable as a helper child in a contained job. The child reads one
        /// line, "captured" or "normal", from stdin and writes a JSON array of checks. Captured
        /// mode routes the child through the given outbound; normal mode refuses to run if the
        /// installed rules would select the worker executable. Any failure becomes a single skipped
        /// row.
        /// </summary>
        async Task<DiagnosticCheck[]> RunHelper(PerAppCapture? capture, string? outbound, CancellationToken token)
        {
            if (outbound != null && capture is null) return [new("capture-helper", "App capture", "skipped", "Capture has not been armed; tunnel probes are independent.")];
            using var process = new Process { StartInfo = new ProcessStartInfo(TunRuntime.WorkerPath, "--diagnostic-helper") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
            using var containment = new OwnedProcessJob();
            AppTraffic? traffic = null; DiagnosticCheck[] rows = [];
            var registered = false; var both = false; var captured = outbound is not null;
            int used = 0;
            try
            {
                token.ThrowIfCancellationRequested();
                TunRuntime.RequireInstalled(false);
                // Registered in _diagnosticHelpers right away, so Stop can dispose the helper's
                // job while it is still running.
                process.Start(); containment.Add(process); _diagnosticHelpers[process.Id] = containment; token.ThrowIfCancellationRequested();
                if (captured) { if (capture is null) throw new IOException("Capture unavailable."); capture.AddDiagnostic(process, outbound!); registered = true; }
                else if (_installed is not null && CapturePolicy.Select(_installed, TunRuntime.WorkerPath) is not null) throw new IOException("Ordinary helper is selected by current catalog rules.");
                await process.StandardInput.WriteLineAsync((captured ? "captured" : "normal").AsMemory(), token);
                process.StandardInput.Close();
                var buffer = new char[8193];
                // Reads at most 8193 characters. Filling all of them means the output is larger
                // than the 8192 allowed, so exactly 8192 followed by EOF passes while 8193 throws.
                while (used < buffer.Length) { var n = await process.StandardOutput.ReadAsync(buffer.AsMemory(used), token); if (n == 0) break; used += n; }
                if (used > 8192) throw new IOException("Helper response exceeds bound.");
                await process.WaitForExitAsync(token);
                if (process.ExitCode != 0) throw new IOException("Helper stopped.");
                rows = JsonSerializer.Deserialize<DiagnosticCheck[]>(new string(buffer, 0, used)) ?? [];
            }
            catch (Exception failure) when (failure is IOException or OperationCanceledException or JsonException) { rows = [new("helper-unavailable", "Diagnostic helper", "skipped", "Helper unavailable: " + failure.GetType().Name)]; }
            finally
            {
                used = 0;
                // Capture registration is removed first, returning the helper's traffic and
                // whether both directions were seen. Then the job is disposed, and a helper still
                // running is killed with its process tree and waited on for up to 2 s.
                try { if (registered) (traffic, both) = capture!.RemoveDiagnostic(process.Id); }
                finally { try { _diagnosticHelpers.TryRemove(process.Id, out _); } catch (InvalidOperationException) { } containment.Dispose(); try { if (!process.HasExited) { process.Kill(entireProcessTree: true); await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(2)); } } catch (Exception cleanupFailure) when (cleanupFailure is InvalidOperationException or TimeoutException) { } }
            }
            var ordinary = rows.Where(c => c.Id != "helper-ipv6").ToArray();
            // Success needs exactly four rows other than helper-ipv6, all passing; in normal mode
            // helper-udp may fail. Captured mode also needs both directions confirmed, upload
            // above zero and nonzero download.
            var success = ordinary.Length == 4 && ordinary.Where(c => captured || c.Id != "helper-udp").All(c => c.State == "pass");
            if (captured) success &= both && traffic is not null && traffic.Upload > 0 && traffic.Download != 0;
            var skipped = ordinary.Any(c => c.State == "skipped");
            // Both independent helper categories failing is a real failure even for normal apps.
            var bothCategoriesFailed = rows.Where(c => c.Id is "helper-api" or "helper-independent").Count(c => c.State == "fail") == 2;
            // A normal-mode failure is reported only when both helper-api and helper-independent
            // failed; for example, api failing and independent passing gives "skipped". Any
            // skipped row also makes the summary skipped.
            List<DiagnosticCheck> output = [new(captured ? "capture-helper" : "normal-helper", captured ? "App capture" : "Normal apps",
                !skipped && (captured || success || bothCategoriesFailed) ? (success ? "pass" : "fail") : "skipped",
                (captured ? $"Pinned helper TCP/UDP replies {(both ? "delivered through the exact lease." : "not both confirmed through capture.")}" : "Unselected helper DNS + HTTPS on two independent targets.") + " "
                + string.Join("; ", rows.Select(c => c.Title + ": " + c.State + " " + c.Detail)))];
            output.AddRange(rows.Select(c => c with { Id = (captured ? "capture-" : "ordinary-") + c.Id }));
            return [.. output];
        }

        /// <summary>
        /// "diagnostic-cancel" cancels the current job. Only start or preflight may begin a new
        /// job, and only when none is running. Other commands return the current snapshot, with
        /// each non-normal lease whose epoch or grant has changed since collection shown as
        /// skipped.
        /// </summary>
        internal DiagnosticJob? Diagnostic(string command)
        {
            if (command == "diagnostic-cancel") { _diagnosticLife?.Cancel(); return _diagnostic; }
            // Only a new explicit check may replace a diagnostic, and never one still running.
            if ((command != "diagnostic-start" && command != "diagnostic-preflight") || _diagnosticTask is { IsCompleted: false })
            {
                var current = _diagnostic;
                return current is null ? null : current with { Leases = current.Leases.Select(lease => lease.OutboundTag == "normal" || (lease.Generation == _healthEpoch && Granted(lease.OutboundTag)) ? lease : lease with { Checks = [.. lease.Checks.Select(c => c with { State = "skipped", Detail = "Session or confirmation changed after collection." })] }).ToArray() };
            }
            _diagnosticLife?.Dispose();
            // The 25 s lifetime bounds the whole job, and each new job disposes the previous
            // source.
            var jobLife = _diagnosticLife = new(TimeSpan.FromSeconds(25));
            var preflight = command == "diagnostic-preflight";
            // The job records the worker's pid together with its process start time in Unix
            // milliseconds.
            using var self = Process.GetCurrentProcess(); DiagnosticJob job = new(Guid.NewGuid().ToString("N"), "running", [], Environment.ProcessId, new DateTimeOffset(self.StartTime.ToUniversalTime()).ToUnixTimeMilliseconds());
            _diagnostic = job;
            // A snapshot taken before the background task starts; comparing it afterwards reveals
            // a session change during the checks.
            var endpoints = _endpoints.ToArray(); var generation = _healthEpoch; var capture = _capture;
            _diagnosticTask = Task.Run(async () => {
            var results = new System.Collections.Concurrent.ConcurrentBag<ActiveLeaseCheck>(); var token = jobLife.Token;
            try {
                // Preflight skips both helper runs. _diagnostic is replaced with a fresh snapshot
                // after each lease, so readers see progress.
                if (!preflight) { var normal = await RunHelper(null, null, token); results.Add(new("normal", generation, normal)); _diagnostic = job with { Leases = results.ToArray() }; }
                // At most two leases are diagnosed at once; entered makes sure a slot is released
                // only if it was acquired.
                using var slots = new SemaphoreSlim(2);
                // Independently diagnose every active outbound.
                await Task.WhenAll(endpoints.Select(async endpoint => {
                    var entered = false;
                    try { await slots.WaitAsync(token); entered = true;
                    if (!Granted(endpoint.OutboundTag)) throw new OperationCanceledException("Lease no longer confirmed.");
                    var resolver = _request?.TunnelDns ?? new TunDnsEndpoint("1.1.1.1", 53);
                    var rows = (await Task.WhenAll(
                        DiagnosticTraffic.Measure("tunnel-tcp", "Tunnel TCP", ct => ExerciseTunnelDns(resolver, (target, c) => SocksRelay.CheckTcp(endpoint, target, c), ct), token),
                        DiagnosticTraffic.Measure("tunnel-udp", "Tunnel UDP", ct => ExerciseTunnelDns(resolver, (target, c) => SocksRelay.CheckUdp(endpoint, target, c), ct), token),
                        DiagnosticTraffic.Measure("tunnel-https", "Tunnel HTTPS nonce", ct => DiagnosticTraffic.Https(endpoint, true, ct), token),
                        DiagnosticTraffic.Measure("tunnel-independent", "Tunnel independent HTTPS", ct => DiagnosticTraffic.Https(endpoint, false, ct), token)))
                        .ToArray();
                    DiagnosticCheck[] helper = preflight ? [] : await RunHelper(capture, endpoint.OutboundTag, token);
                    // Every lease's rows include the capture preparation checks.
                    rows = [.. rows.Concat(helper).Concat(_diagnosticPreparation)];
                    // ReferenceEquals detects a capture instance replaced during the checks, even
                    // when the epoch and grant still match.
                    if (generation != _healthEpoch || !Granted(endpoint.OutboundTag) || !ReferenceEquals(capture, _capture)) rows = [.. rows.Select(r => r with { State = "skipped", Detail = "Session or grant changed during the check." })];
                    results.Add(new(endpoint.OutboundTag, generation, rows)); _diagnostic = job with { Leases = results.ToArray() };
                    } catch (Exception leaseFailure) when (leaseFailure is OperationCanceledException or IOException) { results.Add(new(endpoint.OutboundTag, generation, [new("capture-helper", "App capture", "skipped", "Lease untested: deadline, cancellation or confirmation change.")])); }
                    finally { if (entered) slots.Release(); }
                }));
                // Any exception other than a per-lease cancellation or IO failure marks the whole
                // job "unavailable" but keeps the leases collected so far.
                _diagnostic = job with { State = "complete", Leases = results.ToArray() };
            }
            catch (Exception)
            {
                _diagnostic = job with { State = "unavailable", Leases = results.ToArray() };
            }
            });
            return job;
        }
        CancellationTokenSource? _diagnosticLife;
        Task? _diagnosticTask;
        DiagnosticJob? _diagnostic;
        DiagnosticCheck[] _diagnosticPreparation = [];
        readonly System.Collections.Concurrent.ConcurrentDictionary<int, OwnedProcessJob> _diagnosticHelpers = new();
        // Either the configured resolver or an independent one must answer through the tunnel.
        static async Task ExerciseTunnelDns(TunDnsEndpoint resolver, Func<TunDnsEndpoint, CancellationToken, Task> probe, CancellationToken ct)
        {
            using var probesLife = CancellationTokenSource.CreateLinkedTokenSource(ct);
            async Task<string?> Try(TunDnsEndpoint target)
            {
                try { await probe(target, probesLife.Token); return null; }
                catch (Exception probeFailure) when (probeFailure is IOException or SocketException or OperationCanceledException)
                { return target.Address + ": " + (probeFailure is TunnelProbeException failure ? failure.Message : probeFailure is OperationCanceledException ? "timed out" : probeFailure.GetType().Name); }
            }
            var all = new[] { Try(resolver), Try(new(resolver.Address == "8.8.8.8" ? "1.1.1.1" : "8.8.8.8", 53)) };
            var pending = all.ToList();
            // Try returns a message instead of throwing on cancellation, so waiting for both tasks
            // after cancelling probesLife completes without an exception.
            while (pending.Count > 0) { var finished = await Task.WhenAny(pending); pending.Remove(finished); if (await finished is null) { probesLife.Cancel(); await Task.WhenAll(all); return; } }
            ct.ThrowIfCancellationRequested();
            var failures = await Task.WhenAll(all); throw new TunnelProbeException(string.Join("; ", failures));
        }
    }
}
