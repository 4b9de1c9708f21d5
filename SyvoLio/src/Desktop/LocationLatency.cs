/*
 * TunnelLocation parses catalog server entries. LocationLatency times three TCP connects per
 * server and caches the median under the server's Id together with its host and port. Rank then
 * orders servers using those cached values. Measure rounds run one at a time behind a semaphore,
 * and Get and Measured read the cache directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoLio.Desktop;


/// <summary>A tunnel location and its endpoint.</summary>
internal sealed record TunnelLocation(string Id, string Name, string City,
    string CountryCode, string Host, int Port, bool Available, bool Full)
{
    /// <summary>
    /// A missing field makes the indexer return null and the call throw, which is how
    /// LibraryCache.Validate rejects a bad entry.
    /// </summary>
    public static TunnelLocation FromJson(System.Text.Json.Nodes.JsonNode value)
        => new(value["id"].ToString(), value["name"].ToString(),
            value["city"].ToString(), value["country_code"].ToString(),
            value["host"].ToString(), value["port"].GetValue<int>(),
            value["available"].GetValue<bool>(), value["full"].GetValue<bool>());
}

/// <summary>Local connect measurements. Every endpoint is probed
/// concurrently, and measurements expire after 60 seconds per endpoint.</summary>
internal sealed class LocationLatency(
    Func<TunnelLocation, CancellationToken, Task<double?>> probe = null,
    Func<DateTimeOffset> now = null)
{
    /// <summary>
    /// The probe and clock can be supplied. By default they are the TCP Probe and the system UTC
    /// time.
    /// </summary>
    private readonly Func<TunnelLocation, CancellationToken, Task<double?>> _probe
        = probe ?? Probe;
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Host and port are stored with each entry, so a server whose endpoint changes counts as
    /// unmeasured.
    /// </summary>
    private readonly Dictionary<string, (string Host, int Port,
        DateTimeOffset At, double? Latency)> _cache = [];

    public double? Get(TunnelLocation server)
        => _cache.TryGetValue(server.Id, out var measurement)
        && measurement.Host == server.Host && measurement.Port == server.Port
        ? measurement.Latency : null;

    /// <summary>
    /// Unlike Get, this returns true even when every probe failed and the stored latency is null.
    /// </summary>
    public bool Measured(TunnelLocation server)
        => _cache.TryGetValue(server.Id, out var measurement)
        && measurement.Host == server.Host && measurement.Port == server.Port;

    public static double? Median(IEnumerable<double?> samples)
    {
        // Null, negative, NaN and infinite samples become +infinity and sort last. [12, null, 20]
        // sorts to [12, 20, ∞] with median 20. [null, null, 8] gives ∞, which is returned as null.
        var values = samples.Select(x =>
            x.HasValue && x >= 0 && double.IsFinite(x.Value) ? x.Value : double.PositiveInfinity
        ).Order().ToArray();
        if (values.Length == 0) return null;
        var result = values.Length % 2 == 1
            ? values[values.Length / 2]
            : (values[values.Length / 2 - 1] + values[values.Length / 2]) / 2;
        return double.IsFinite(result) ? result : null;
    }

    /// <summary>Measures in parallel. Measurements expire after 60 seconds.</summary>
    public async Task Measure(IEnumerable<TunnelLocation> locations,
        bool force, CancellationToken token)
    {
        // Only the first entry for each Id counts, and at most 20 servers are taken.
        var servers = locations.DistinctBy(s => s.Id).Take(20).ToArray();
        await _gate.WaitAsync(token);
        try
        {
            // A server is probed when forced, never measured, moved to a new endpoint, or measured
            // 60 or more seconds ago.
            var measured = await Task.WhenAll(servers.Where(s => force
                || !_cache.TryGetValue(s.Id, out var measurement)
                || measurement.Host != s.Host || measurement.Port != s.Port
                || _now() - measurement.At >= TimeSpan.FromSeconds(60)
            ).Select(async server =>
            {
                var samples = new double?[3];
                // The three probes for one server run one after another, while different servers
                // run concurrently.
                for (var i = 0; i < samples.Length; i++) samples[i] = await _probe(server, token);
                return (Server: server, At: _now(), Latency: Median(samples));
            }));
            // The cache is updated only after every probe finishes. A caller cancellation throws
            // out of WhenAll, so nothing is written.
            foreach (var measurement in measured)
                _cache[measurement.Server.Id] = (measurement.Server.Host,
                    measurement.Server.Port, measurement.At, measurement.Latency);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Measured locations by latency, in tiers within 5 ms kept in
    /// list order. Unmeasured servers follow, available ones first.</summary>
    public IReadOnlyList<TunnelLocation> Rank(IEnumerable<TunnelLocation> locations)
    {
        var items = locations.Take(20).Select(
            (server, index) => (Server: server, Index: index)).ToList();
        var measured = items.Where(s => Get(s.Server) != null)
            .OrderBy(s => Get(s.Server)).ToList();
        var ranked = new List<TunnelLocation>();
        while (measured.Count > 0)
        {
            // Tiers run 5 ms from the fastest remaining server. For latencies 10, 13, 16 and 30,
            // the tiers are {10, 13} in list order, then {16}, then {30}.
            var cutoff = Get(measured[0].Server).Value + 5;
            var tier = measured.TakeWhile(s => Get(s.Server) <= cutoff).ToArray();
            ranked.AddRange(tier.OrderBy(s => s.Index).Select(s => s.Server));
            measured.RemoveRange(0, tier.Length);
        }
        // Unmeasured and failed servers follow, with available servers that are not full first,
        // each group kept in list order.
        ranked.AddRange(items.Where(s => !ranked.Any(r => r.Id == s.Server.Id))
            .OrderBy(s => s.Server.Available && !s.Server.Full ? 0 : 1)
            .ThenBy(s => s.Index).Select(s => s.Server));
        return ranked;
    }

    /// <summary>One fresh TCP handshake on the location's port.</summary>
    private static async Task<double?> Probe(TunnelLocation server, CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Hitting the 1500 ms limit returns null, but a caller cancellation is rethrown because of
        // the exception filter below.
        timeout.CancelAfter(1500);
        using var socket = new Socket(AddressFamily.InterNetwork,
            SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            await socket.ConnectAsync(server.Host, server.Port, timeout.Token);
            // The elapsed time includes resolving the host name, because ConnectAsync is given the
            // name rather than an address.
            return clock.Elapsed.TotalMilliseconds;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { return null; }
        catch (SocketException) { return null; }
    }
}
