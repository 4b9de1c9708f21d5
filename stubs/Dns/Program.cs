/*
 * STAND-IN DNS server for local runs of SyvoLio under Wine inside a private network namespace.
 * It is not a resolver and never asks another server: it answers from a table file of
 * "name address" lines (hosts.txt). A queries for a listed name get its A records, any other
 * type for a listed name (AAAA among them) gets an empty NOERROR answer, and an unlisted name gets
 * NXDOMAIN. It serves UDP and TCP (RFC 1035 4.2: TCP messages carry a 2-byte length prefix) on
 * every address given, port 53 unless written as address:port.
 *
 * Usage: SyvoLio.Dns.StandIn <hosts-file> <address[:port]>...
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: SyvoLio.Dns.StandIn <hosts-file> <address[:port]>...");
    return 2;
}

var table = Table.Load(args[0]);
Console.WriteLine($"dns stand-in: {table.Count} names from {args[0]}");
var tasks = new List<Task>();
foreach (var text in args.Skip(1))
{
    var endpoint = IPEndPoint.Parse(text);
    if (endpoint.Port == 0) endpoint.Port = 53;
    var udp = new UdpClient(endpoint);
    var tcp = new TcpListener(endpoint);
    tcp.Start();
    Console.WriteLine($"dns stand-in: listening on udp+tcp {endpoint}");
    tasks.Add(ServeUdp(udp, endpoint));
    tasks.Add(ServeTcp(tcp, endpoint));
}
await Task.WhenAny(tasks);
return 1;

async Task ServeUdp(UdpClient udp, IPEndPoint local)
{
    while (true)
    {
        var received = await udp.ReceiveAsync();
        var reply = Answer(received.Buffer, $"udp {local} <- {received.RemoteEndPoint}");
        if (reply != null) await udp.SendAsync(reply, received.RemoteEndPoint);
    }
}

async Task ServeTcp(TcpListener listener, IPEndPoint local)
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using var _ = client;
            var stream = client.GetStream();
            var remote = client.Client.RemoteEndPoint;
            try
            {
                var length = new byte[2];
                while (true)
                {
                    using var idle = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await stream.ReadExactlyAsync(length, idle.Token);
                    var query = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
                    await stream.ReadExactlyAsync(query, idle.Token);
                    var reply = Answer(query, $"tcp {local} <- {remote}");
                    if (reply == null) return;
                    var framed = new byte[reply.Length + 2];
                    BinaryPrimitives.WriteUInt16BigEndian(framed, (ushort)reply.Length);
                    reply.CopyTo(framed, 2);
                    await stream.WriteAsync(framed, idle.Token);
                }
            }
            catch (Exception e) when (e is EndOfStreamException or IOException or OperationCanceledException or SocketException) { }
        });
    }
}

// Builds the reply to one query message, or null when it is too short to answer at all.
byte[]? Answer(byte[] query, string from)
{
    if (query.Length < 12 || (query[2] & 0x80) != 0) return null;
    var opcode = (query[2] >> 3) & 0x0F;
    var questions = BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(4));
    // Read the first question: labels up to the zero byte, then QTYPE and QCLASS.
    var labels = new List<string>();
    var at = 12;
    var ok = questions >= 1;
    while (ok && at < query.Length && query[at] != 0)
    {
        var length = query[at];
        if (length > 63 || at + 1 + length >= query.Length) { ok = false; break; }
        labels.Add(System.Text.Encoding.ASCII.GetString(query, at + 1, length));
        at += 1 + length;
    }
    ok = ok && at + 5 <= query.Length;
    var questionEnd = ok ? at + 5 : 12;
    var type = ok ? BinaryPrimitives.ReadUInt16BigEndian(query.AsSpan(at + 1)) : 0;
    var name = string.Join('.', labels).ToLowerInvariant();

    int rcode;
    IPAddress[] addresses = [];
    if (opcode != 0) rcode = 4;                                   // NOTIMP
    else if (!ok) rcode = 1;                                      // FORMERR
    else if (!table.TryGetValue(name, out var listed)) rcode = 3; // NXDOMAIN
    else { rcode = 0; if (type == 1) addresses = listed.ToArray(); }

    var reply = new List<byte>(questionEnd + addresses.Length * 16);
    reply.AddRange(query.AsSpan(0, 2).ToArray());                          // ID
    reply.Add((byte)(0x80 | (opcode << 3) | 0x04 | (query[2] & 0x01)));   // QR, opcode, AA, RD
    reply.Add((byte)(0x80 | rcode));                                      // RA, RCODE
    reply.AddRange([0, (byte)(ok ? 1 : 0), 0, (byte)addresses.Length, 0, 0, 0, 0]);
    if (ok) reply.AddRange(query.AsSpan(12, questionEnd - 12).ToArray());
    foreach (var address in addresses)
    {
        // Name as a pointer to the question (offset 12), type A, class IN, TTL 60, 4 bytes.
        reply.AddRange([0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4]);
        reply.AddRange(address.GetAddressBytes());
    }
    var typeName = type switch { 1 => "A", 28 => "AAAA", _ => type.ToString() };
    Console.WriteLine($"{from} {typeName} {name} -> " + rcode switch
    {
        0 => addresses.Length == 0 ? "(empty)" : string.Join(", ", addresses.Select(a => a.ToString())),
        1 => "FORMERR", 3 => "NXDOMAIN", _ => "NOTIMP"
    });
    return reply.ToArray();
}

static class Table
{
    // "name address" lines; '#' starts a comment. Names are matched case-insensitively.
    public static Dictionary<string, List<IPAddress>> Load(string path)
    {
        var table = new Dictionary<string, List<IPAddress>>();
        foreach (var raw in File.ReadAllLines(path))
        {
            var parts = raw.Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts.Length != 2 || !IPAddress.TryParse(parts[1], out var address) || address.AddressFamily != AddressFamily.InterNetwork)
                throw new FormatException($"{path}: expected \"name IPv4-address\": {raw}");
            var name = parts[0].TrimEnd('.').ToLowerInvariant();
            if (!table.TryGetValue(name, out var list)) table[name] = list = [];
            list.Add(address);
        }
        return table;
    }
}
