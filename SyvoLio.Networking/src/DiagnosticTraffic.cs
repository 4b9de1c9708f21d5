/*
 * Runs network probes and reports each as a pass, fail or skipped result. Helper reads a mode line
 * from standard input, runs the HTTPS, DNS and UDP probes concurrently and prints them as JSON. In
 * normal mode it adds an IPv6 HTTPS probe when a global address exists. Measure wraps every probe
 * with a 5 s cap and turns expected exceptions into results. Https accepts only a nonce echo or a
 * trace body from the target, and Udp accepts only a raw DNS reply that matches its query.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyvoLio.Core;

namespace SyvoLio.Networking;

internal static class DiagnosticTraffic
{
    internal static async Task<int> Helper()
    {
        // This 15 s token bounds both the stdin read and every probe, because Measure links to it.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        string? choice = await Console.In.ReadLineAsync(deadline.Token);
        // Any other line, including null at end of input, returns 2 without probing.
        if (choice is not ("normal" or "captured")) return 2;
        bool normal = choice == "normal";
        // The probes run concurrently, and the results keep this order whatever order they finish
        // in.
        DiagnosticCheck[] checks = await Task.WhenAll(
            Measure("helper-api", "Service HTTPS", t => Https(null, true, t, normal), deadline.Token),
            Measure("helper-independent", "Independent HTTPS", t => Https(null, false, t, normal), deadline.Token),
            Measure("helper-dns", "System DNS", async t => await Dns.GetHostAddressesAsync("example.com", t), deadline.Token),
            Measure("helper-udp", "UDP DNS", Udp, deadline.Token));
        if (normal)
        {
            // Only interfaces that are up and have an IPv6 address that is neither link-local nor
            // loopback count; without one the probe is reported as skipped, not failed.
            bool hasIpv6 = NetworkInterface.GetAllNetworkInterfaces().Any(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.GetIPProperties().UnicastAddresses.Any(a =>
                    a.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
                    !a.Address.IsIPv6LinkLocal && !IPAddress.IsLoopback(a.Address)));
            // normalProxy is false here, so the connect callback dials directly and only accepts
            // an IPv6 address.
            DiagnosticCheck ipv6 = hasIpv6 ? await Measure("helper-ipv6", "Normal IPv6 HTTPS",
                t => Https(null, false, t, false, true), deadline.Token) :
                new DiagnosticCheck("helper-ipv6", "Normal IPv6 HTTPS", "skipped",
                    "No global IPv6 address configured.", []);
            // Appended last, so the earlier results keep their positions.
            checks = [.. checks, ipv6];
        }
        // Standard output carries only this single JSON array.
        Console.WriteLine(JsonSerializer.Serialize(checks));
        return 0;
    }

    internal static async Task<DiagnosticCheck> Measure(
        string id, string title, Func<CancellationToken, Task> work, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each probe stops at 5000 ms or at the outer deadline, whichever comes first.
        deadline.CancelAfter(5000);
        var watch = Stopwatch.StartNew();
        // The stopwatch gives the duration; the two tick readings record start and end on the
        // monotonic clock.
        long started = Environment.TickCount64;
        try
        {
            await work(deadline.Token);
            return new DiagnosticCheck(id, title, "pass", "Fresh response validated.",
                [new DiagnosticAttempt(true, watch.Elapsed.TotalMilliseconds, "Response matched",
                    started, Environment.TickCount64, id)]);
        }
        catch (Exception cause) when (cause is IOException or HttpRequestException or SocketException or
            OperationCanceledException or AuthenticationException or JsonException)
        {
            // Outer cancellation wins over every other reason. Messages from this code's own
            // exception types pass through, an inner timeout becomes "Probe timed out.", and
            // anything else reports only its type name. Example: a 404 gives TargetUnavailable, so
            // the reason is "HTTPS test endpoint returned HTTP 404."
            string reason = token.IsCancellationRequested ? "Job cancelled or deadline reached." :
                cause is TargetUnavailable or TunnelProbeException ? cause.Message : cause is OperationCanceledException ? "Probe timed out." :
                "Probe failed at " + cause.GetType().Name + ".";
            // A target that answered but was unusable, or a cancelled job, is reported as skipped;
            // every other caught failure is reported as fail.
            string state = token.IsCancellationRequested || cause is TargetUnavailable ? "skipped" : "fail";
            return new DiagnosticCheck(id, title, state, reason,
                [new DiagnosticAttempt(false, watch.Elapsed.TotalMilliseconds, reason,
                    started, Environment.TickCount64, id)]);
        }
    }

    /// <summary>
    /// Marks a target that was reached but did not return 200, so that Measure reports it as
    /// skipped rather than failed.
    /// </summary>
    private sealed class TargetUnavailable(string message) : IOException(message);

    internal static async Task Https(SocksEndpoint? socks, bool api, CancellationToken token,
        bool normalProxy = false, bool ipv6 = false)
    {
        var target = api ? DiagnosticTargets.Api : DiagnosticTargets.Reference;
        string host = target.Host;
        // 16 random bytes become 32 lowercase hex characters, so each request has its own nonce.
        string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        // No redirects, no saved cookies: every reply must echo this request's
        // fresh nonce or be a validated trace body of the target host.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = normalProxy,
            UseCookies = false,
            ConnectTimeout = TimeSpan.FromSeconds(3),
        };
        // With normalProxy the handler uses the system proxy and its own connect. Otherwise this
        // callback resolves the host itself and takes the first IPv4 address PublicIPv4 accepts,
        // or, for IPv6, the first address whose top three bits are 001, which is the global
        // unicast range. If none matches it throws IOException.
        if (!normalProxy) handler.ConnectCallback = async (context, ct) =>
        {
            // DNS for the target is resolved here, before any relay.
            IPAddress? address = (await Dns.GetHostAddressesAsync(host, ct)).FirstOrDefault(a => ipv6 ?
                a.AddressFamily == AddressFamily.InterNetworkV6 && (a.GetAddressBytes()[0] & 0xE0) == 0x20 :
                a.AddressFamily == AddressFamily.InterNetwork && PublicIPv4.IsValid(a.ToString())) ?? throw new IOException("Public target DNS unavailable.");
            // In isolated mode the address must equal the fixed alias for the chosen target, or
            // the probe fails before connecting.
            if (DiagnosticTargets.Isolated && !address.Equals(IPAddress.Parse(api ? "223.254.254.1" : "223.254.254.2")))
                throw new IOException("Isolated target must resolve to its guest-only alias.");
            if (socks is not null)
            {
                // The relay gets the resolved IP endpoint rather than the host name, so name
                // resolution never goes through the relay.
                var (dialed, _) = await SocksRelay.Open(
                    socks, 1, new IPEndPoint(address, target.Port), ct);
                return dialed.GetStream();
            }
            // Without a SOCKS endpoint: plain TCP.
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                // On failure the socket is disposed and the exception is rethrown; on success the
                // stream owns the socket and closes it.
                await socket.ConnectAsync(address, target.Port, ct);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch { socket.Dispose(); throw; }
        };
        using var http = new HttpClient(handler);
        using var response = await http.GetAsync(
            new Uri(target, api ? "/api/v1/diagnostics/echo?nonce=" + nonce : "/cdn-cgi/trace"),
            HttpCompletionOption.ResponseHeadersRead, token);
        // Redirects are not followed, so a 3xx status also lands here as TargetUnavailable.
        if (response.StatusCode != HttpStatusCode.OK)
            throw new TargetUnavailable("HTTPS test endpoint returned HTTP " + (int)response.StatusCode + ".");
        using Stream stream = await response.Content.ReadAsStreamAsync(token);
        // The buffer is one byte longer than the limit, and the loop stops when it is full, so a
        // length of 1025 proves the body exceeded 1024. Example: a 1024-byte body ends with a
        // zero-length read and is accepted; a 2000-byte body stops at 1025 and throws.
        var buffer = new byte[1025];
        int length = 0;
        while (length < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(length), token);
            if (read == 0) break;
            length += read;
        }
        if (length > 1024) throw new IOException("HTTPS response exceeds bound.");
        // The API reply must be JSON with version 1 and this request's nonce. The reference reply
        // must contain a line "h=" plus the host, ending in a newline.
        if (api)
        {
            using var document = JsonDocument.Parse(buffer.AsMemory(0, length));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out var number) || number != 1 ||
                !root.TryGetProperty("nonce", out var echoed) || echoed.ValueKind != JsonValueKind.String ||
                echoed.GetString() != nonce)
                throw new IOException("HTTPS nonce mismatch.");
        }
        else if (!Encoding.UTF8.GetString(buffer, 0, length).Contains("h=" + host + "\n", StringComparison.Ordinal))
            throw new IOException("Independent response mismatch.");
    }

    // Fresh query ID; only the reply's ID and QR bit are validated, never a semantic answer.
    private static async Task Udp(CancellationToken token)
    {
        // IPv4 A query for example.com sent straight to a public resolver.
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        byte[] query = [0,0,1,0,0,1,0,0,0,0,0,0,7,101,120,97,109,
            112,108,101,3,99,111,109,0,0,1,0,1];
        // The first two bytes are the query ID; random bytes replace the zeros so each query gets
        // a fresh ID.
        RandomNumberGenerator.Fill(query.AsSpan(0, 2));
        // A connected UdpClient receives only datagrams from this remote endpoint.
        udp.Connect("1.1.1.1", 53);
        await udp.SendAsync(query, token);
        byte[] response = (await udp.ReceiveAsync(token)).Buffer;
        // A reply shorter than the 12-byte DNS header is rejected before its ID is read; the high
        // bit of byte 2 is the QR bit, which marks a response.
        if (response.Length < 12 || BinaryPrimitives.ReadUInt16BigEndian(response) !=
            BinaryPrimitives.ReadUInt16BigEndian(query) || (response[2] & 0x80) == 0)
            throw new IOException("UDP transaction mismatch.");
    }
}
