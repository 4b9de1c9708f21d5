/*
 * Intercepts the TCP connections and UDP flows of selected processes through the NetFilter driver,
 * relays them over each route's SOCKS endpoint and keeps per-app byte counters. TcpConnect stores
 * a Pending entry under the client's local port and rewrites the destination to a loopback
 * listener; Accept finds that entry by the accepted socket's remote port, and Relay opens a SOCKS
 * connect to the original target. UdpSend queues each flow's datagrams, RelayUdp forwards them
 * through a SOCKS UDP association, and ReceiveUdp injects the replies. Start must come first, and
 * Dispose sets _stopped before it frees the driver.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using SyvoLio.Core;

namespace SyvoLio.Networking;

internal sealed class PerAppCapture : IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, char[] name, ref uint size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Each listener binds to an ephemeral loopback port, and TcpConnect redirects captured
    /// connections there.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly TcpListener _listener6 = new(IPAddress.IPv6Loopback, 0);
    private readonly CancellationTokenSource _life = new();
    /// <summary>
    /// Connections redirected but not yet accepted, keyed by the client's local port. The
    /// redirected socket keeps that source port, so Accept can match on it.
    /// </summary>
    private readonly ConcurrentDictionary<int, Pending> _pending = new();
    /// <summary>
    /// Live UDP flows, keyed by the driver's flow id.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, UdpFlow> _udp = new();
    /// <summary>
    /// Per-app counters keyed by GameId. Diagnostic helpers get entries named "diagnostic-" plus
    /// the pid.
    /// </summary>
    private readonly ConcurrentDictionary<string, Counter> _counters = new();
    /// <summary>
    /// Used as a set of outbound tags whose routes can currently be used; the byte value is
    /// ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _healthy = new();
    /// <summary>
    /// Running TCP relays keyed by connection id, so Withdraw and Update can cancel the relays of
    /// an app.
    /// </summary>
    private readonly ConcurrentDictionary<ulong, (string Game, CancellationTokenSource Life)> _tcp = new();
    /// <summary>
    /// Guards _diagnostic and serialises rule submission to the driver.
    /// </summary>
    private readonly object _ruleLock = new();
    private readonly Dictionary<int, (Process Process, long StartTicks, Selection Selection)> _diagnostic = new();
    private ConnectionsPolicy _policy;
    private readonly SocksEndpoint[] _endpoints;
    private readonly int[] _bypassPids;
    private NetFilterApi.Events _events;
    private IntPtr _eventTable;
    private bool _initialized;
    /// <summary>
    /// Set to 1 once by Dispose; callbacks and rule refreshes check it and back off.
    /// </summary>
    private int _stopped;
    private readonly Action _failure;
    internal long UnexpectedCallbacks;
    private long _tcpCount, _udpCount, _unselectedPackets;

    /// <summary>
    /// Registers a running helper process for capture, after checking that it still runs the worker
    /// image. _diagnostic.Add throws on a duplicate pid, and Single throws unless exactly one
    /// endpoint has the tag.
    /// </summary>
    internal void AddDiagnostic(Process process, string outbound)
    {
        lock (_ruleLock)
        {
            if (process.HasExited || !string.Equals(process.MainModule?.FileName, TunRuntime.WorkerPath, StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected diagnostic helper image.");
            var app = new TunnelApp("diagnostic-" + process.Id, outbound, new AppRoutingRules([], null));
            // Drops counters of earlier helpers that have no live relays and are no longer
            // registered, so helper entries don't pile up.
            foreach (var stale in _counters)
                if (stale.Key.StartsWith("diagnostic-")
                    && stale.Value.Active == 0 && !_diagnostic.Values.Any(d => d.Selection.App.GameId == stale.Key))
                    _counters.TryRemove(stale.Key, out _);
            // A fresh counter replaces any left behind by an earlier process with the same pid.
            _counters[app.GameId] = new();
            // The start time is stored so Select can tell this process from a later one that
            // reuses the pid.
            _diagnostic.Add(process.Id, (process, process.StartTime.ToUniversalTime().Ticks, new(app, _endpoints.Single(e => e.OutboundTag == outbound), _counters[app.GameId])));
            RefreshRulesLocked();
        }
    }

    /// <summary>
    /// Unregisters a helper and returns a snapshot of its traffic. BothSeen is true only when both
    /// TCP and UDP delivered downstream data. The counter stays in _counters until a later
    /// AddDiagnostic prunes it.
    /// </summary>
    internal (AppTraffic? Traffic, bool BothSeen) RemoveDiagnostic(int pid)
    {
        lock (_ruleLock)
        {
            _diagnostic.Remove(pid);
            RefreshRulesLocked();
            var id = "diagnostic-" + pid;
            if (!_counters.TryGetValue(id, out var counter)) return (null, false);
            // Negative values are clamped to zero before the unsigned cast.
            return (new(id, (ulong)Math.Max(0, Interlocked.Read(ref counter.Up)),
                (ulong)Math.Max(0, Interlocked.Read(ref counter.Down)), counter.Active, true),
                Interlocked.Read(ref counter.Tcp) > 0 && Interlocked.Read(ref counter.Udp) > 0);
        }
    }

    internal CaptureCounters Counters() => new(Interlocked.Read(ref _tcpCount), Interlocked.Read(ref _udpCount), Interlocked.Read(ref _unselectedPackets));

    internal PerAppCapture(ConnectionsPolicy policy, SocksEndpoint[] endpoints, int[] bypassPids, Action failure)
    {
        // The policy is cloned so later changes to the caller's object can't alter the rules.
        _policy = policy.Clone(); _endpoints = endpoints; _bypassPids = bypassPids; _failure = failure;
        foreach (var app in policy.Apps) _counters[app.GameId] = new();
    }

    internal static void PrepareLibrary()
    {
        NetFilterPackage.Verify(TunRuntime.DirectoryPath);
        NativeLibrary.Load(Path.Combine(TunRuntime.DirectoryPath, "nfapi.dll"));
    }

    /// <summary>
    /// Starts the listeners, registers the callback table with the driver and installs the first
    /// rules. Any failure after init goes through Dispose, which undoes the driver setup.
    /// </summary>
    internal void Start(IEnumerable<string> healthy)
    {
        foreach (var tag in healthy) _healthy[tag] = 0;
        _listener.Start(512);
        // Turning DualMode off keeps the IPv6 listener to IPv6 only, so IPv4 redirects reach
        // _listener alone.
        _listener6.Server.DualMode = false;
        _listener6.Start(512);
        _events = new()
        {
            Start = () => { }, End = () => { },
            TcpConnect = TcpConnect, TcpConnected = (_, _) => { }, TcpClosed = TcpClosed,
            TcpReceive = (id, data, length) => NetFilterApi.nf_tcpPostReceive(id, data, length),
            TcpSend = (id, data, length) => NetFilterApi.nf_tcpPostSend(id, data, length),
            TcpCanReceive = _ => { }, TcpCanSend = _ => { },
            UdpCreated = UdpCreated, UdpConnect = (_, _) => { }, UdpClosed = UdpClosed,
            UdpReceive = (id, address, data, length, options) => NetFilterApi.UdpReceive(id, address, data, length, options),
            UdpSend = UdpSend, UdpCanReceive = _ => { }, UdpCanSend = _ => { }
        };
        NetFilterApi.nf_setOptions(2, 15);
        // The event table is copied into unmanaged memory that stays allocated until Dispose,
        // because the driver keeps the pointer.
        _eventTable = Marshal.AllocHGlobal(Marshal.SizeOf<NetFilterApi.Events>());
        Marshal.StructureToPtr(_events, _eventTable, false);
        NetFilterApi.Check(NetFilterApi.nf_init("netfilter2", _eventTable));
        _initialized = true;
        try { RefreshRules(); Accept(_listener); Accept(_listener6); }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Takes a route out of use: later rules leave its apps out, redirects not yet accepted are
    /// forgotten, and its open TCP relays and UDP flows are torn down.
    /// </summary>
    internal void Withdraw(string tag)
    {
        _healthy.TryRemove(tag, out _);
        RefreshRules();
        foreach (var pending in _pending.Where(p => p.Value.Selection.App.OutboundTag == tag)) _pending.TryRemove(pending.Key, out _);
        var games = Volatile.Read(ref _policy).Apps.Where(a => a.OutboundTag == tag).Select(a => a.GameId).ToHashSet();
        foreach (var relay in _tcp.Values.Where(t => games.Contains(t.Game))) Cancel(relay.Life);
        foreach (var flow in _udp.Where(f => f.Value.Selection.App.OutboundTag == tag))
        {
            NetFilterApi.nf_udpDisableFiltering(flow.Key);
            if (_udp.TryRemove(flow.Key, out var removed)) removed.Dispose();
        }
    }

    internal void SetHealthReady(string tag, bool ready)
    {
        lock (_ruleLock)
        {
            if (Volatile.Read(ref _stopped) != 0) return;
            if (ready) _healthy[tag] = 0;
            else _healthy.TryRemove(tag, out _);
            RefreshRulesLocked();
        }
    }

    internal void Update(ConnectionsPolicy desired, IEnumerable<string> ready)
    {
        var current = Volatile.Read(ref _policy);
        // When exclusions are unchanged, only apps that PolicyUpdate reports as changed are reset.
        // Otherwise every app in the old or new policy is treated as changed.
        var changed = current.Exclusions.SequenceEqual(desired.Exclusions) ? PolicyUpdate.ChangedApps(current, desired).Select(a => a.GameId).ToHashSet()
            : current.Apps.Concat(desired.Apps).Select(a => a.GameId).ToHashSet();
        foreach (var app in desired.Apps)
        {
            // Once 10 or more counters exist and a new id arrives, counters of apps absent from
            // the desired policy are pruned first. Helper counters are left to AddDiagnostic.
            if (_counters.Count >= 10 && !_counters.ContainsKey(app.GameId))
            {
                foreach (var stale in _counters.Keys.Where(k => !k.StartsWith("diagnostic-", StringComparison.Ordinal) && !desired.Apps.Any(a => a.GameId == k))) _counters.TryRemove(stale, out _);
            }
            _counters.TryAdd(app.GameId, new());
        }
        Volatile.Write(ref _policy, desired.Clone());
        foreach (var tag in ready) _healthy[tag] = 0;
        // Tags that no desired app uses are dropped from the healthy set.
        foreach (var tag in _healthy.Keys.Where(t => !desired.Apps.Any(a => a.OutboundTag == t))) _healthy.TryRemove(tag, out _);
        RefreshRules();
        // Pending redirects, TCP relays and UDP flows of changed apps are dropped, so their next
        // connection is matched under the new rules.
        foreach (var pending in _pending.Where(p => changed.Contains(p.Value.Selection.App.GameId))) _pending.TryRemove(pending.Key, out _);
        foreach (var relay in _tcp.Values.Where(t => changed.Contains(t.Game))) Cancel(relay.Life);
        foreach (var flow in _udp.Where(f => changed.Contains(f.Value.Selection.App.GameId)))
        {
            NetFilterApi.nf_udpDisableFiltering(flow.Key);
            if (_udp.TryRemove(flow.Key, out var removed)) removed.Dispose();
        }
    }

    /// <summary>
    /// A relay may dispose its source between the snapshot and this call, so
    /// ObjectDisposedException is ignored.
    /// </summary>
    private static void Cancel(CancellationTokenSource life)
    {
        try { life.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void RefreshRules()
    {
        lock (_ruleLock) RefreshRulesLocked();
    }

    /// <summary>
    /// Rebuilds the whole rule list from the policy, the health set, the bypass pids and the live
    /// helpers, and replaces the driver's rules with it. It does nothing before init or after
    /// Dispose.
    /// </summary>
    private void RefreshRulesLocked()
    {
        if (!_initialized || Volatile.Read(ref _stopped) != 0) return;
        var active = _policy.Clone();
        // Apps whose tag is not healthy are passed to CapturePolicy with the tag "normal" instead
        // of their own.
        active.Apps = active.Apps.Select(a => _healthy.ContainsKey(a.OutboundTag) ? a : a with { OutboundTag = "normal" }).ToList();
        var rules = new List<NetFilterApi.Rule>();
        // Each bypass pid gets one rule with the default family and one with family 23, the value
        // NativeAddress writes for IPv6. These rules are added before all others.
        foreach (var pid in _bypassPids.Where(p => p > 0))
        {
            rules.Add(NetFilterApi.Rule.Create(0, 0, "", (uint)pid));
            var rule = NetFilterApi.Rule.Create(0, 0, "", (uint)pid);
            rule.Family = 23; rules.Add(rule);
        }
        var loopback = NetFilterApi.Rule.Create(0, 0, "", 0);
        loopback.Addresses[32] = 127;
        loopback.Addresses[48] = 0xff;
        rules.Add(loopback);
        // Helpers get rules only while they run and their route is healthy.
        foreach (var diagnostic in _diagnostic.Where(d => !d.Value.Process.HasExited && _healthy.ContainsKey(d.Value.Selection.App.OutboundTag)))
        {
            rules.Add(NetFilterApi.Rule.Create(6, 16, "", (uint)diagnostic.Key));
            rules.Add(NetFilterApi.Rule.Create(17, 2, "", (uint)diagnostic.Key));
        }
        foreach (var entry in CapturePolicy.Rules(active, NetFilterApi.DevicePath))
        {
            rules.Add(NetFilterApi.Rule.Create(6, (uint)(entry.Capture
                ? 16 : 0), entry.ProcessMask, 0));
            rules.Add(NetFilterApi.Rule.Create(17, (uint)(entry.Capture ? 2 : 0),
                entry.ProcessMask, 0));
            // Each policy entry also gets an IPv6 copy, once with protocol 6 and once with
            // protocol 17.
            var ipv6 = NetFilterApi.Rule.Create(6, (uint)(entry.Capture
                ? 16 : 0), entry.ProcessMask, 0);
            ipv6.Family = 23; ipv6.Addresses[42] = 255; ipv6.Addresses[43] = 255; Array.Fill(ipv6.Addresses, (byte)255, 48, 12); rules.Add(ipv6);
            ipv6.Protocol = 17;
            ipv6.Flags = (uint)(entry.Capture ? 2 : 0);
            rules.Add(ipv6);
        }
        NetFilterApi.Check(NetFilterApi.nf_setRulesEx([.. rules], rules.Count));
    }

    /// <summary>
    /// Decides which app, if any, owns a process. A null result makes the caller stop filtering
    /// that flow. Any exception, for example from a process that can't be inspected, also yields
    /// null.
    /// </summary>
    private Selection? Select(uint pid)
    {
        if (Volatile.Read(ref _stopped) != 0 || _bypassPids.Contains((int)pid)) return null;
        try
        {
            lock (_ruleLock)
            {
                // A registered helper counts only while it runs, its start time matches the stored
                // one, its route is healthy and its image is still the worker. This rejects a
                // reused pid.
                if (_diagnostic.TryGetValue((int)pid, out var diagnostic))
                    return diagnostic.Process.HasExited || diagnostic.Process.StartTime.ToUniversalTime().Ticks != diagnostic.StartTicks
                        || !_healthy.ContainsKey(diagnostic.Selection.App.OutboundTag)
                        || !string.Equals(ImagePath(pid), TunRuntime.WorkerPath, StringComparison.OrdinalIgnoreCase) ? null : diagnostic.Selection;
            }
            var app = CapturePolicy.Select(_policy, ImagePath(pid));
            return app is not null && _healthy.ContainsKey(app.OutboundTag)
                ? new(app, _endpoints.Single(e => e.OutboundTag == app.OutboundTag), _counters.GetOrAdd(app.GameId, _ => new Counter())) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the full image path of a process, or null when it can't be opened or queried. The
    /// call writes the path length into size, which bounds the string built from the
    /// 32768-character buffer.
    /// </summary>
    internal static string? ImagePath(uint pid)
    {
        var process = OpenProcess(0x1000, false, pid);
        if (process == IntPtr.Zero) return null;
        try
        {
            var name = new char[32768];
            var size = (uint)name.Length;
            return QueryFullProcessImageNameW(process, 0, name, ref size) ? new string(name, 0, (int)size) : null;
        }
        finally { CloseHandle(process); }
    }

    /// <summary>
    /// Driver callback for a new outgoing TCP connection. A selected connection gets a Pending
    /// entry, and the target address in info is overwritten with the matching loopback listener.
    /// Loopback and native IPv6 targets, and unselected processes, are left unfiltered.
    /// </summary>
    private void TcpConnect(ulong id, IntPtr info)
    {
        try
        {
            // The pid is read at offset 4; the local address is at 11 and the target at 39, each
            // 28 bytes.
            var selection = Select((uint)Marshal.ReadInt32(info, 4));
            if (selection is null) { Interlocked.Increment(ref UnexpectedCallbacks); NetFilterApi.nf_tcpDisableFiltering(id); return; }
            var local = Sockaddr(Copy(info + 11, 28));
            var target = Sockaddr(Copy(info + 39, 28));
            if (IPAddress.IsLoopback(target.Address.IsIPv4MappedToIPv6 ? target.Address.MapToIPv4() : target.Address))
            { NetFilterApi.nf_tcpDisableFiltering(id); return; }
            if (target.AddressFamily == AddressFamily.InterNetworkV6 && !target.Address.IsIPv4MappedToIPv6)
            { NetFilterApi.nf_tcpDisableFiltering(id); return; }
            // Entries older than 5000 ms are swept on each connect, so a redirect that never
            // arrived doesn't hold its port.
            foreach (var stale in _pending.Where(p => Environment.TickCount64 - p.Value.At > 5000)) _pending.TryRemove(stale.Key, out _);
            // At 8192 entries, or when the local port is already pending, the connection passes
            // through directly.
            if (_pending.Count >= 8192 || !_pending.TryAdd(local.Port, new(id, selection, target, Environment.TickCount64)))
            { NetFilterApi.nf_tcpDisableFiltering(id); return; }
            Interlocked.Increment(ref _tcpCount);
            // Family 23 selects the IPv6 listener, so the redirect address matches the socket's
            // family.
            var ipv6 = Marshal.ReadInt16(info, 9) == 23;
            Marshal.Copy(NativeAddress(new(ipv6 ? IPAddress.IPv6Loopback : IPAddress.Loopback,
                ((IPEndPoint)(ipv6 ? _listener6 : _listener).LocalEndpoint).Port)), 0, info + 39, 28);
        }
        catch { NetFilterApi.nf_tcpDisableFiltering(id); _failure(); }
    }
    /// <summary>
    /// Removes the pending entry only when it still belongs to this connection id, so a newer
    /// connection reusing the port keeps its entry.
    /// </summary>
    private void TcpClosed(ulong id, IntPtr info)
    {
        try
        {
            var localPort = Sockaddr(Copy(info + 11, 28)).Port;
            if (_pending.TryGetValue(localPort, out var pending) && pending.Id == id) _pending.TryRemove(localPort, out _);
        }
        catch { }
    }

    /// <summary>
    /// Accepts redirected connections until shutdown. A connection with no pending entry for its
    /// remote port is closed.
    /// </summary>
    private async Task Accept(TcpListener listener)
    {
        try
        {
            while (!_life.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(_life.Token);
                if (_pending.TryRemove(((IPEndPoint)client.Client.RemoteEndPoint!).Port, out var pending)) _ = Relay(client, pending);
                else client.Dispose();
            }
        }
        catch (Exception) when (_life.IsCancellationRequested) { }
        catch { _failure(); }
    }

    /// <summary>
    /// Runs one TCP relay. It registers in _tcp so it can be cancelled, and counts itself in Active
    /// while it runs.
    /// </summary>
    private async Task Relay(TcpClient client, Pending pending)
    {
        using (client)
        using (var relayLife = CancellationTokenSource.CreateLinkedTokenSource(_life.Token))
        {
            _tcp[pending.Id] = (pending.Selection.App.GameId, relayLife);
            var counter = pending.Selection.Counter;
            Interlocked.Increment(ref counter.Active);
            try
            {
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(relayLife.Token))
                {
                    // The SOCKS handshake must finish within 1500 ms.
                    deadline.CancelAfter(1500);
                    var (upstream, _) = await SocksRelay.Open(pending.Selection.Socks, 0x01, pending.Target, deadline.Token);
                    using (upstream)
                    {
                        client.NoDelay = true;
                        var up = Pump(client.GetStream(), upstream.GetStream(), counter, true, relayLife.Token);
                        var down = Pump(upstream.GetStream(), client.GetStream(), counter, false, relayLife.Token);
                        // When either direction ends, the other is cancelled, so one closed side
                        // ends the whole relay.
                        await Task.WhenAny(up, down);
                        relayLife.Cancel();
                        try { await Task.WhenAll(up, down); } catch (OperationCanceledException) { }
                    }
                }
            }
            catch (Exception) when (relayLife.IsCancellationRequested) { }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException) { }
            catch { _failure(); }
            finally { _tcp.TryRemove(pending.Id, out _); Interlocked.Decrement(ref counter.Active); }
        }
    }

    /// <summary>
    /// Copies one direction until the source reports end of stream. Up adds bytes sent; downstream
    /// adds bytes and counts each read in Tcp.
    /// </summary>
    private static async Task Pump(Stream source, Stream target, Counter counter, bool up, CancellationToken token)
    {
        var buffer = new byte[32 * 1024];
        while (true)
        {
            var count = await source.ReadAsync(buffer, token);
            if (count == 0) return;
            await target.WriteAsync(buffer.AsMemory(0, count), token);
            if (up) Interlocked.Add(ref counter.Up, count);
            else { Interlocked.Add(ref counter.Down, count); Interlocked.Increment(ref counter.Tcp); }
        }
    }

    /// <summary>
    /// Driver callback for a new UDP flow. Selected flows get a UdpFlow and a relay task, up to
    /// 8192 flows. Here the pid is at offset 0 and the family at offset 4.
    /// </summary>
    private void UdpCreated(ulong id, IntPtr info)
    {
        try
        {
            var selection = Select((uint)Marshal.ReadInt32(info));
            if (selection is null || _udp.Count >= 8192) { Interlocked.Increment(ref UnexpectedCallbacks); NetFilterApi.nf_udpDisableFiltering(id); return; }
            var flow = new UdpFlow(selection, Marshal.ReadInt16(info, 4) == 23);
            // If the id is already present, the new flow is discarded and filtering stops.
            if (!_udp.TryAdd(id, flow)) { flow.Dispose(); NetFilterApi.nf_udpDisableFiltering(id); return; }
            _ = RelayUdp(id, flow);
        }
        catch { NetFilterApi.nf_udpDisableFiltering(id); _failure(); }
    }

    private void UdpClosed(ulong id, IntPtr info)
    {
        if (_udp.TryRemove(id, out var flow)) flow.Dispose();
    }

    /// <summary>
    /// Driver callback for each outgoing datagram. Loopback and native IPv6 packets go out
    /// unchanged; other packets are queued for the flow's relay. Any error, or a full queue, sends
    /// the packet unchanged so it isn't lost.
    /// </summary>
    private void UdpSend(ulong id, IntPtr address, IntPtr data, int length, IntPtr options)
    {
        try
        {
            // A packet for an unknown flow, or one arriving after Dispose, is sent directly, and
            // that flow stops being filtered.
            if (!_udp.TryGetValue(id, out var flow) || Volatile.Read(ref _stopped) != 0) { Interlocked.Increment(ref _unselectedPackets); NetFilterApi.nf_udpPostSend(id, address, data, length, options); NetFilterApi.nf_udpDisableFiltering(id); return; }
            // The option block is copied as 8 leading bytes plus the length read at offset 4.
            var optionLength = Marshal.ReadInt32(options, 4);
            var target = Copy(address, 28);
            var targetAddress = Sockaddr(target);
            if (IPAddress.IsLoopback(targetAddress.Address.IsIPv4MappedToIPv6 ? targetAddress.Address.MapToIPv4() : targetAddress.Address))
            {
                NetFilterApi.nf_udpPostSend(id, address, data, length, options);
                return;
            }
            if (targetAddress.AddressFamily == AddressFamily.InterNetworkV6 && !targetAddress.Address.IsIPv4MappedToIPv6)
            {
                NetFilterApi.nf_udpPostSend(id, address, data, length, options); return;
            }
            // 65507 is the largest UDP payload over IPv4.
            if (length is < 0 or > 65507 || optionLength is < 0 or > 4096) throw new IOException("Datagram exceeds capture bounds.");
            // TryWrite fails at once when the 64-slot queue is full instead of blocking the driver
            // thread.
            if (!flow.Queue.Writer.TryWrite(new(target, Copy(data, length), Copy(options, 8 + optionLength))))
            {
                NetFilterApi.nf_udpPostSend(id, address, data, length, options); NetFilterApi.nf_udpDisableFiltering(id); _failure(); return;
            }
            Interlocked.Increment(ref _udpCount);
        }
        catch { NetFilterApi.nf_udpPostSend(id, address, data, length, options); _failure(); }
    }

    /// <summary>
    /// Opens the SOCKS UDP association only after the first datagram arrives, then forwards queued
    /// datagrams until the flow or the capture is cancelled. Replies are handled by ReceiveUdp.
    /// </summary>
    private async Task RelayUdp(ulong id, UdpFlow flow)
    {
        var counter = flow.Selection.Counter;
        Interlocked.Increment(ref counter.Active);
        using var life = CancellationTokenSource.CreateLinkedTokenSource(_life.Token, flow.Life.Token);
        try
        {
            var first = await flow.Queue.Reader.ReadAsync(life.Token);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(life.Token);
            deadline.CancelAfter(1500);
            var (control, endpoint) = await SocksRelay.Open(flow.Selection.Socks, 0x03,
                new(IPAddress.Any, 0), deadline.Token);
            using (control)
            using (var udp = new UdpClient(AddressFamily.InterNetwork))
            {
                // Only a loopback or unspecified relay address is accepted; either way the
                // datagrams go to loopback on the returned port.
                if (!IPAddress.IsLoopback(endpoint.Address) && !endpoint.Address.Equals(IPAddress.Any))
                    throw new IOException("Unexpected UDP relay.");
                udp.Connect(IPAddress.Loopback, endpoint.Port);
                var receive = ReceiveUdp(id, udp, first.Options, counter, flow.Ipv6, life.Token);
                try
                {
                    await Send(first);
                    await foreach (var packet in flow.Queue.Reader.ReadAllAsync(life.Token))
                        await Send(packet);
                }
                finally
                {
                    // Cancelling here also stops ReceiveUdp, which is awaited so it can't outlive
                    // the socket.
                    life.Cancel();
                    try { await receive; } catch (OperationCanceledException) { }
                }
                async Task Send(Datagram packet)
                {
                    // Each datagram gets three zero bytes, then the encoded target address and the
                    // payload. Up counts only the payload.
                    var datagram = new byte[3].Concat(SocksRelay.Address(Sockaddr(packet.Target))).Concat(packet.Data).ToArray();
                    await udp.SendAsync(datagram, life.Token);
                    Interlocked.Add(ref counter.Up, packet.Data.Length);
                }
            }
        }
        catch (Exception) when (life.IsCancellationRequested) { }
        catch { NetFilterApi.nf_udpDisableFiltering(id); _failure(); }
        finally { Interlocked.Decrement(ref counter.Active); }
    }

    /// <summary>
    /// Reads relay replies and injects them into the flow, using the first packet's options for all
    /// of them.
    /// </summary>
    private async Task ReceiveUdp(ulong id, UdpClient udp, byte[] options, Counter counter, bool ipv6, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                var result = await udp.ReceiveAsync(token);
                var datagram = result.Buffer;
                // Datagrams shorter than 10 bytes, or with non-zero leading bytes, are skipped.
                if (datagram.Length < 10 || datagram[0] != 0 || datagram[1] != 0 || datagram[2] != 0) continue;
                var remote = SocksRelay.Decode(datagram.AsSpan(3));
                // The header ends after 4 bytes plus the address and a 2-byte port: 4+4+2 = 10 for
                // address type 1, and 4+16+2 = 22 otherwise.
                var offset = datagram[3] == 1 ? 10 : 22;
                if (datagram.Length < offset) continue;
                // IPv6 flows get the source as an IPv4-mapped IPv6 address, to match the socket's
                // family.
                if (ipv6) remote = new(remote.Address.MapToIPv6(), remote.Port);
                var payload = datagram[offset..];
                NetFilterApi.nf_udpPostReceive(id, NativeAddress(remote), payload, payload.Length, options);
                Interlocked.Add(ref counter.Down, payload.Length);
                Interlocked.Increment(ref counter.Udp);
            }
        }
        catch (Exception) when (token.IsCancellationRequested) { }
        catch { _failure(); }
    }

    /// <summary>
    /// Reports per-app totals, leaving helper counters out. The last field is true when every
    /// policy app with that id has a healthy tag, and also for ids with no policy app, since All is
    /// true on an empty set.
    /// </summary>
    internal AppTraffic[] Traffic()
    {
        var policy = Volatile.Read(ref _policy);
        return _counters.Where(c => !c.Key.StartsWith("diagnostic-", StringComparison.Ordinal)).Select(c => new AppTraffic(c.Key,
            (ulong)Math.Max(0, Interlocked.Read(ref c.Value.Up)),
            (ulong)Math.Max(0, Interlocked.Read(ref c.Value.Down)), Math.Max(0, c.Value.Active),
            policy.Apps.Where(a => a.GameId == c.Key).All(a => _healthy.ContainsKey(a.OutboundTag))))
            .ToArray();
    }

    private static byte[] Copy(IntPtr pointer, int length)
    {
        var data = new byte[length]; Marshal.Copy(pointer, data, 0, length); return data;
    }

    /// <summary>
    /// Reads the 28-byte native address: port big-endian in bytes 2–3, e.g. 0x1F,0x90 gives 8080.
    /// Family 2 has a 4-byte address at offset 4; anything else is read as 16 bytes at offset 8.
    /// </summary>
    internal static IPEndPoint Sockaddr(byte[] bytes)
    {
        var port = (bytes[2] << 8) | bytes[3];
        return new(new IPAddress(bytes.AsSpan(bytes[0] == 2 ? 4 : 8, bytes[0] == 2 ? 4 : 16)), port);
    }

    /// <summary>
    /// The inverse of Sockaddr: family 23 or 2 in byte 0, port big-endian, address at offset 8 or
    /// 4.
    /// </summary>
    internal static byte[] NativeAddress(IPEndPoint endpoint)
    {
        var v6 = endpoint.AddressFamily == AddressFamily.InterNetworkV6;
        var bytes = new byte[28]; bytes[0] = (byte)(v6 ? 23 : 2);
        bytes[2] = (byte)(endpoint.Port >> 8); bytes[3] = (byte)endpoint.Port;
        endpoint.Address.GetAddressBytes().CopyTo(bytes, v6 ? 8 : 4);
        return bytes;
    }

    private sealed record Selection(TunnelApp App, SocksEndpoint Socks, Counter Counter);
    private sealed record Pending(ulong Id, Selection Selection, IPEndPoint Target, long At);
    private sealed record Datagram(byte[] Target, byte[] Data, byte[] Options);
    /// <summary>
    /// Up and Down are byte totals. Tcp and Udp count downstream reads and datagrams, and Active
    /// counts running relays.
    /// </summary>
    private sealed class Counter { public long Up, Down, Tcp, Udp; public int Active; }
    private sealed class UdpFlow : IDisposable
    {
        public readonly Selection Selection; public readonly bool Ipv6;
        public readonly CancellationTokenSource Life = new();
        /// <summary>
        /// Holds up to 64 datagrams; the single reader is RelayUdp.
        /// </summary>
        public readonly Channel<Datagram> Queue = Channel.CreateBounded<Datagram>(new BoundedChannelOptions(64)
        { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
        public UdpFlow(Selection selection, bool ipv6) { Selection = selection; Ipv6 = ipv6; }
        /// <summary>
        /// Cancels the relay and completes the queue, so later writes fail and UdpSend passes those
        /// packets through.
        /// </summary>
        public void Dispose() { Life.Cancel(); Queue.Writer.TryComplete(); }
    }

    public void Dispose()
    {
        // Only the first call proceeds; setting _stopped first makes Select and UdpSend stop
        // routing before the driver is freed.
        if (Interlocked.Exchange(ref _stopped, 1) != 0) return;
        _healthy.Clear();
        lock (_ruleLock) if (_initialized) { NetFilterApi.nf_deleteRules(); NetFilterApi.nf_free(); _initialized = false; }
        if (_eventTable != IntPtr.Zero) { Marshal.FreeHGlobal(_eventTable); _eventTable = IntPtr.Zero; }
        _life.Cancel(); _listener.Stop(); _listener6.Stop();
        foreach (var flow in _udp.Values) flow.Dispose(); _udp.Clear(); _pending.Clear();
        // Keeps the delegates referenced by the unmanaged table alive until the driver has been
        // freed.
        GC.KeepAlive(_events);
    }
}
