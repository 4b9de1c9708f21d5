/*
 * Probes a local SOCKS5 proxy by running a small DNS exchange through it. Open performs the
 * greeting, username/password login and one command request on a single TCP connection, and
 * returns that connection with the bound address. Address and Decode convert endpoints to and from
 * the SOCKS address form. CheckUdp sends the query as a UDP datagram through the relay, and
 * CheckTcp sends it length-prefixed over a CONNECT stream. CheckReady runs both checks against two
 * resolvers at once under a shared 4500 ms limit.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using SyvoLio.Core;

namespace SyvoLio.Networking;

internal sealed class TunnelProbeException(string detail) : IOException(detail);

internal static class SocksRelay
{
    /// <summary>
    /// On success the caller owns the returned connection and must dispose it. On any failure,
    /// including cancellation, the client is disposed here and the exception is rethrown. The reply
    /// is read as a fixed 4-byte head, then 6 more bytes for an IPv4 bound address (4 address + 2
    /// port) or 18 for IPv6 (16 + 2).
    /// </summary>
    internal static async Task<(TcpClient Control, IPEndPoint Relay)> Open(
        SocksEndpoint endpoint, byte command, IPEndPoint target, CancellationToken token)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, endpoint.Port, token);
            var stream = client.GetStream();
            // Offers exactly one method, username/password, so the only acceptable answer is 5, 2.
            await stream.WriteAsync(new byte[] { 5, 1, 2 }, token);
            var reply = new byte[2];
            await stream.ReadExactlyAsync(reply, token);
            if (!reply.AsSpan().SequenceEqual(new byte[] { 5, 2 }))
            {
                throw new TunnelProbeException("SOCKS did not negotiate authentication.");
            }
            var user = System.Text.Encoding.UTF8.GetBytes(endpoint.Username);
            var secret = System.Text.Encoding.UTF8.GetBytes(endpoint.Password);
            await stream.WriteAsync(new byte[] { 1, (byte)user.Length }
                .Concat(user).Concat(new[] { (byte)secret.Length }).Concat(secret).ToArray(), token);
            await stream.ReadExactlyAsync(reply, token);
            // The login reply must be version 1 with status 0; the 2-byte reply buffer is reused
            // to read it.
            if (reply[0] is not 1 || reply[1] is not 0)
            {
                throw new TunnelProbeException("Local SOCKS authentication failed.");
            }
            await stream.WriteAsync(new byte[] { 5, command, 0 }
                .Concat(Address(target)).ToArray(), token);
            var head = new byte[4];
            await stream.ReadExactlyAsync(head, token);
            if (head[0] is not 5 || head[1] is not 0 || head[2] is not 0 || head[3] is not (1 or 4))
            {
                throw new TunnelProbeException("Local SOCKS request failed.");
            }
            var rest = new byte[head[3] == 1 ? 6 : 18];
            await stream.ReadExactlyAsync(rest, token);
            return (client, new IPEndPoint(
                new IPAddress(rest.AsSpan(0, rest.Length - 2)),
                BinaryPrimitives.ReadUInt16BigEndian(rest.AsSpan(rest.Length - 2))));
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    internal static byte[] Address(IPEndPoint endpoint)
    {
        var address = endpoint.Address.IsIPv4MappedToIPv6
            ? endpoint.Address.MapToIPv4()
            : endpoint.Address;
        var bytes = new byte[address.AddressFamily == AddressFamily.InterNetwork ? 7 : 19];
        bytes[0] = (byte)(bytes.Length == 7 ? 1 : 4);
        address.GetAddressBytes().CopyTo(bytes, 1);
        BinaryPrimitives.WriteUInt16BigEndian(
            bytes.AsSpan(bytes.Length - 2), (ushort)endpoint.Port);
        return bytes;
    }

    /// <summary>
    /// Reads that form from the start of the span and rejects any other address type; bytes after
    /// the port are ignored.
    /// </summary>
    internal static IPEndPoint Decode(ReadOnlySpan<byte> bytes)
    {
        var length = bytes[0] switch { 1 => 4, 4 => 16, _ =>
            throw new IOException("Unsupported SOCKS address.") };
        return new IPEndPoint(
            new IPAddress(bytes.Slice(1, length)),
            BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(1 + length, 2)));
    }

    internal static async Task CheckUdp(
        SocksEndpoint endpoint, TunDnsEndpoint resolver, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(4500);
        // Command 3 asks for a UDP association, and the all-zero endpoint leaves the client's
        // sending address unspecified. The association lasts only while control stays open, so
        // control is disposed only after the reply has been checked.
        var (control, relay) = await Open(endpoint, 3, new IPEndPoint(IPAddress.Any, 0), deadline.Token);
        using (control)
        using (var udp = new UdpClient(AddressFamily.InterNetwork))
        {
            // SOCKS5 legitimately returns loopback or an unspecified address for
            // the UDP relay itself. Direct the probe to that packet endpoint; the
            // reply source is still verified below.
            if (!IPAddress.IsLoopback(relay.Address) && !relay.Address.Equals(IPAddress.Any))
            {
                throw new TunnelProbeException("Unexpected local SOCKS UDP relay.");
            }
            // Sends to loopback even when the relay reports the unspecified address, taking only
            // its port.
            udp.Connect(IPAddress.Loopback, relay.Port);
            var query = new byte[] {   // DNS query for example.com/A.
                0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0,
                7, (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e',
                3, (byte)'c', (byte)'o', (byte)'m', 0, 0, 1, 0, 1,
            };
            RandomNumberGenerator.Fill(query.AsSpan(0, 2));
            var target = new IPEndPoint(IPAddress.Parse(resolver.Address), resolver.Port);
            // Prefixes the datagram with two reserved zero bytes and fragment number 0, followed
            // by the resolver's address.
            await udp.SendAsync(
                new byte[] { 0, 0, 0 }.Concat(Address(target)).Concat(query).ToArray(), deadline.Token);
            var received = await udp.ReceiveAsync(deadline.Token);
            var packet = received.Buffer;
            // 22 bytes is the smallest datagram that can hold an IPv6 header; for IPv4 it equals
            // the 10 header bytes plus a 12-byte DNS header.
            if (packet.Length < 22 || packet[0] is not 0 || packet[1] is not 0 || packet[2] is not 0)
            {
                throw new TunnelProbeException("Invalid SOCKS UDP response header.");
            }
            var source = Decode(packet.AsSpan(3));
            // The header is 3 + 7 bytes for IPv4 or 3 + 19 for IPv6; Decode has already rejected
            // every other type.
            var dataOffset = packet[3] == 1 ? 10 : 22;
            if (!source.Equals(target))
            {
                throw new TunnelProbeException("SOCKS UDP reply source did not match the resolver.");
            }
            // The reply must echo the random transaction id and have the top bit of the flags byte
            // set, which marks it as a response.
            if (packet.Length < dataOffset + 12 || packet[dataOffset] != query[0] ||
                packet[dataOffset + 1] != query[1] || (packet[dataOffset + 2] & 0x80) == 0)
            {
                throw new TunnelProbeException("SOCKS UDP reply did not match the DNS transaction.");
            }
        }
    }

    internal static async Task CheckTcp(
        SocksEndpoint endpoint, TunDnsEndpoint resolver, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(4500);
        // Command 1 opens a TCP stream to the resolver itself, so the bound address in the reply
        // is not needed.
        var (control, _) = await Open(endpoint, 1,
            new IPEndPoint(IPAddress.Parse(resolver.Address), resolver.Port), deadline.Token);
        using (control)
        {
            var query = new byte[] {   // DNS query for example.com/A.
                0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0,
                7, (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e',
                3, (byte)'c', (byte)'o', (byte)'m', 0, 0, 1, 0, 1,
            };
            RandomNumberGenerator.Fill(query.AsSpan(0, 2));
            var header = new byte[2];
            // DNS over TCP needs a two-byte big-endian length prefix, so this 29-byte query is
            // sent as 0, 29 followed by the query.
            BinaryPrimitives.WriteUInt16BigEndian(header, (ushort)query.Length);
            var stream = control.GetStream();
            await stream.WriteAsync(header.Concat(query).ToArray(), deadline.Token);
            await stream.ReadExactlyAsync(header, deadline.Token);
            var length = BinaryPrimitives.ReadUInt16BigEndian(header);
            // Below 12 bytes there is no complete DNS header to compare; the upper bound caps the
            // allocation.
            if (length is < 12 or > 4096)
            {
                throw new IOException("Invalid tunnel TCP health response.");
            }
            var response = new byte[length];
            await stream.ReadExactlyAsync(response, deadline.Token);
            if (response[0] != query[0] || response[1] != query[1] || (response[2] & 0x80) == 0)
            {
                throw new IOException("Unconfirmed TCP tunnel response.");
            }
        }
    }

    internal static async Task CheckReady(
        SocksEndpoint endpoint, TunDnsEndpoint resolver, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(4500);
        var fallback = resolver.Address == "8.8.8.8"
            ? new TunDnsEndpoint("1.1.1.1", 53)
            : new TunDnsEndpoint("8.8.8.8", 53);
        // A resolver passes only if both its UDP and TCP checks succeed. All probes share
        // deadline, so cancelling it stops every one still running.
        Task CheckResolver(TunDnsEndpoint destination)
        {
            return Task.WhenAll(
                CheckUdp(endpoint, destination, deadline.Token),
                CheckTcp(endpoint, destination, deadline.Token));
        }
        var probes = new[] { CheckResolver(resolver), CheckResolver(fallback) };
        var remaining = probes.ToList();
        while (remaining.Count > 0)
        {
            var completed = await Task.WhenAny(remaining);
            remaining.Remove(completed);
            try
            {
                await completed;
                // Stops the losing probes, then waits for them so that none is left running or
                // unobserved.
                deadline.Cancel();
                try { await Task.WhenAll(probes); }
                catch { /* Losing resolver probes must not obscure the ready result. */ }
                // If the caller cancelled in the meantime, cancellation wins over the ready
                // result.
                token.ThrowIfCancellationRequested();
                return;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
                // Try the other resolver before treating a single resolver
                // outage as a tunnel failure.
            }
        }
        token.ThrowIfCancellationRequested();
        // Both resolvers have failed. The message tells an expired 4500 ms limit apart from other
        // failures.
        throw new IOException(deadline.IsCancellationRequested
            ? "Encrypted tunnel TCP/UDP checks timed out (4500 ms)."
            : "Encrypted tunnel TCP/UDP checks failed.");
    }
}
