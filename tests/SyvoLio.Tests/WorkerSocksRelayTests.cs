/*
 * Runs SocksRelay's TCP, UDP and readiness checks against an in-process SOCKS5 server on a free
 * loopback port. The server handles each accepted connection on its own and answers DNS queries
 * itself by echoing them back as replies. Tests change the shared Broken and UdpSource fields
 * between checks, so a later check sees a mismatched transaction id or a wrong reply source.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SyvoLio.Core;
using SyvoLio.Networking;

namespace SyvoLio.Tests;

/// <summary>
/// The worker's tunnel checks against a minimal SOCKS5 server on loopback, which answers every DNS
/// query itself instead of forwarding it, so nothing leaves this machine.
/// </summary>
public class WorkerSocksRelayTests
{
    /// <summary>
    /// Username/password login ("user", "secret"), then one CONNECT carrying one DNS-over-TCP
    /// exchange, or one UDP ASSOCIATE relaying one datagram. Answers to a resolver listed in Broken
    /// carry the wrong transaction id; UdpSource overrides the source a UDP answer reports.
    /// </summary>
    sealed class Socks5 : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads back after Start.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Cancelling this source ends the accept loop and any pending read or write on served
        /// connections.
        /// </summary>
        readonly CancellationTokenSource _life = new();
        public readonly HashSet<string> Broken = [];
        public IPEndPoint? UdpSource;
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// The listener is started before the loop begins so that Port is valid as soon as the
        /// constructor returns; the accept loop is not awaited.
        /// </summary>
        public Socks5() { _listener.Start(); _ = Accept(); }

        async Task Accept()
        {
            // Connections are served concurrently without being awaited; cancellation ends the
            // loop through OperationCanceledException.
            try { while (true) _ = Serve(await _listener.AcceptTcpClientAsync(_life.Token)); }
            catch (OperationCanceledException) { }
        }

        static byte[] Address(IPEndPoint endpoint)
        {
            var bytes = new byte[7];
            bytes[0] = 1;
            endpoint.Address.GetAddressBytes().CopyTo(bytes, 1);
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(5), (ushort)endpoint.Port);
            return bytes;
        }

        /// <summary>
        /// A DNS reply keeps the query's id and sets the response bit in the high bit of byte 2.
        /// For a resolver in Broken, the first id byte is inverted, so the id no longer matches the
        /// query.
        /// </summary>
        byte[] Answer(IPEndPoint resolver, byte[] query)
        {
            // Works on a copy so that the received query stays unchanged.
            var answer = query.ToArray();
            answer[2] |= 0x80;
            if (Broken.Contains(resolver.Address.ToString())) answer[0] ^= 0xFF;
            return answer;
        }

        async Task Serve(TcpClient client)
        {
            using var _ = client;
            var stream = client.GetStream();
            var token = _life.Token;
            async Task<byte[]> Read(int count) { var buffer = new byte[count]; await stream.ReadExactlyAsync(buffer, token); return buffer; }
            try
            {
                // The greeting is a version byte and a method count, followed by that many method
                // bytes, which are read and ignored.
                await Read((await Read(2))[1]);
                // Username/password authentication (method 2) is always chosen.
                await stream.WriteAsync(new byte[] { 5, 2 }, token);
                // The sub-negotiation sends a version byte, the user length and the user, then the
                // password length and the password.
                var user = Encoding.UTF8.GetString(await Read((await Read(2))[1]));
                var password = Encoding.UTF8.GetString(await Read((await Read(1))[0]));
                var ok = user == "user" && password == "secret";
                // Status 0 accepts the login; any other value makes the client fail, and the
                // connection then closes.
                await stream.WriteAsync(new byte[] { 1, (byte)(ok ? 0 : 1) }, token);
                if (!ok) return;
                // Expects a fixed 10-byte IPv4 request: version, command, reserved, address type,
                // four address bytes and a two-byte port.
                var request = await Read(10);
                var target = new IPEndPoint(new IPAddress(request.AsSpan(4, 4)), BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(8)));
                // Command 1 is CONNECT; every other command is handled as UDP ASSOCIATE.
                if (request[1] == 1)
                {
                    await stream.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 }, token);
                    // DNS over TCP prefixes each message with a two-byte big-endian length.
                    var query = await Read(BinaryPrimitives.ReadUInt16BigEndian(await Read(2)));
                    var answer = Answer(target, query);
                    var length = new byte[2];
                    BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)answer.Length);
                    await stream.WriteAsync(length.Concat(answer).ToArray(), token);
                    return;
                }
                // The relay socket takes its own free loopback port, which the reply below
                // advertises.
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                await stream.WriteAsync(new byte[] { 5, 0, 0 }.Concat(Address((IPEndPoint)udp.Client.LocalEndPoint!)).ToArray(), token);
                var packet = await udp.ReceiveAsync(token);
                // The UDP header is two reserved bytes, a fragment byte, the address type, four
                // address bytes and a port, so the DNS payload starts at byte 10.
                var resolver = new IPEndPoint(new IPAddress(packet.Buffer.AsSpan(4, 4)), BinaryPrimitives.ReadUInt16BigEndian(packet.Buffer.AsSpan(8)));
                // The answer goes back to the datagram's sender, and its header names UdpSource
                // when that is set, otherwise the resolver.
                await udp.SendAsync(new byte[] { 0, 0, 0 }.Concat(Address(UdpSource ?? resolver)).Concat(Answer(resolver, packet.Buffer[10..])).ToArray(), packet.RemoteEndPoint, token);
                // The association lasts until the client closes its control connection.
                await stream.ReadAsync(new byte[1], token);
            }
            catch (Exception failure) when (failure is IOException or OperationCanceledException or SocketException) { }
        }

        /// <summary>
        /// Cancelling first makes the accept loop exit through OperationCanceledException, which it
        /// catches.
        /// </summary>
        public void Dispose() { _life.Cancel(); _listener.Stop(); }
    }

    /// <summary>
    /// Queries are never forwarded, so this address only labels the queries and is matched against
    /// Broken.
    /// </summary>
    static readonly TunDnsEndpoint Resolver = new("1.1.1.1", 53);

    [Fact]
    public async Task CheckReadyPassesThroughAWorkingRelay()
    {
        using var socks = new Socks5();
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await SocksRelay.CheckReady(new SocksEndpoint("srv-a", socks.Port, "user", "secret"), Resolver, deadline.Token);
    }

    [Fact]
    public async Task ChecksRejectWrongRepliesAndCheckReadyFallsBackToTheOtherResolver()
    {
        using var socks = new Socks5();
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var endpoint = new SocksEndpoint("srv-a", socks.Port, "user", "secret");

        // A wrong password gets status 1 from the server, and CheckTcp reports it as a login
        // failure.
        var login = await Assert.ThrowsAsync<TunnelProbeException>(() => SocksRelay.CheckTcp(endpoint with { Password = "wrong" }, Resolver, deadline.Token));
        Assert.Equal("Local SOCKS authentication failed.", login.Message);
        // When both checks fail, CheckReady reports a single combined IOException.
        var failed = await Assert.ThrowsAsync<IOException>(() => SocksRelay.CheckReady(endpoint with { Password = "wrong" }, Resolver, deadline.Token));
        Assert.Equal("Encrypted tunnel TCP/UDP checks failed.", failed.Message);

        // The configured resolver answers out of turn, but the independent one still proves the
        // tunnel.
        socks.Broken.Add("1.1.1.1");
        // With the configured resolver in Broken, both checks fail on it, yet CheckReady still
        // passes because it also tries a resolver that is not listed.
        Assert.Equal("Unconfirmed TCP tunnel response.", (await Assert.ThrowsAsync<IOException>(() => SocksRelay.CheckTcp(endpoint, Resolver, deadline.Token))).Message);
        Assert.Equal("SOCKS UDP reply did not match the DNS transaction.", (await Assert.ThrowsAsync<TunnelProbeException>(() => SocksRelay.CheckUdp(endpoint, Resolver, deadline.Token))).Message);
        await SocksRelay.CheckReady(endpoint, Resolver, deadline.Token);

        socks.Broken.Clear();
        socks.UdpSource = new IPEndPoint(IPAddress.Parse("9.9.9.9"), 53);
        Assert.Equal("SOCKS UDP reply source did not match the resolver.", (await Assert.ThrowsAsync<TunnelProbeException>(() => SocksRelay.CheckUdp(endpoint, Resolver, deadline.Token))).Message);
    }
}
