/*
 * Compares a game's latency through SyvoLio with its latency on the normal connection. The lease
 * names the game server it saw and the node's own latency to it (GameServerTarget); Probe times the
 * same server directly from this PC; StablePlayerToNode reads the PC-to-node latency from the
 * probe samples; Compare adds the two legs of the tunnel path and words the difference for the app
 * card. Direct times and the target's observation use Unix seconds, probe samples Unix
 * milliseconds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

/// <summary>
/// What the app card shows: the sentence, and the tunnel and direct latencies in milliseconds when
/// known.
/// </summary>
internal sealed record GameLatencyView(string Status, double? Tunnel = null, double? Direct = null);

internal static class GameServerLatency
{
    /// <summary>
    /// One direct measurement by the target's method: ICMP echo to the address, or a TCP handshake
    /// on the probe port, each within 2 seconds. UDP has no reply to time, and any failure gives
    /// null; only the caller's cancellation throws.
    /// </summary>
    internal static async Task<GameDirectSample?> Probe(GameServerTarget target, CancellationToken token)
    {
        if (!IPAddress.TryParse(target.Address, out var address)) return null;
        try
        {
            double? milliseconds = null;
            if (target.DirectMethod == "icmp")
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(address, TimeSpan.FromSeconds(2), null, null, token);
                if (reply.Status == IPStatus.Success) milliseconds = reply.RoundtripTime;
            }
            else if (target.DirectMethod == "tcp")
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(2000);
                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                var watch = Stopwatch.StartNew();
                await socket.ConnectAsync(new IPEndPoint(address, target.ProbePort), timeout.Token);
                milliseconds = watch.Elapsed.TotalMilliseconds;
            }
            return milliseconds is { } value
                ? new GameDirectSample(value, target.DirectMethod, DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                : null;
        }
        catch (Exception error) when (error is PingException or SocketException
            || error is OperationCanceledException && !token.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// The median PC-to-node latency over the last 30 seconds of one target's samples taken with
    /// the chosen method. It needs three successful samples and at least four in five succeeding;
    /// otherwise the path is not stable enough to compare and the result is null.
    /// </summary>
    internal static double? StablePlayerToNode(IEnumerable<DirectSample> samples, string target, string? method, long now)
    {
        var recent = samples.Where(s => s.Target == target && s.Method == method && s.Time >= now - 30_000 && s.Time <= now).ToArray();
        var times = recent.Where(s => s.Success && s.Latency is >= 0).Select(s => s.Latency!.Value).Order().ToArray();
        if (times.Length < 3 || times.Length * 5 < recent.Length * 4) return null;
        return (times[(times.Length - 1) / 2] + times[times.Length / 2]) / 2;
    }

    /// <summary>
    /// The tunnel path is PC-to-node plus the node's own latency to the game server. A direct time
    /// older than 60 seconds is ignored. Differences under 5 ms read as the same; for example,
    /// 40 + 20 ms through SyvoLio against 75 ms direct reads "15 ms faster than your normal
    /// connection".
    /// </summary>
    internal static GameLatencyView Compare(GameServerTarget? target, double? node, GameDirectSample? direct, long now)
    {
        if (target is null) return new("Game server not detected");
        if (node is null) return new("Measuring the path to the game server…");
        var tunnel = node.Value + target.LatencyMs;
        var directTime = direct is { } d && now - d.Time is >= 0 and <= 60 ? d.Milliseconds : (double?)null;
        if (directTime is null) return new($"About {tunnel:F0} ms to the game server through SyvoLio", tunnel);
        var saving = directTime.Value - tunnel;
        return new(Math.Abs(saving) < 5
            ? $"About {tunnel:F0} ms through SyvoLio, the same as your normal connection"
            : saving > 0
                ? $"About {tunnel:F0} ms through SyvoLio, {saving:F0} ms faster than your normal connection"
                : $"About {tunnel:F0} ms through SyvoLio, {-saving:F0} ms slower than your normal connection",
            tunnel, directTime);
    }
}
