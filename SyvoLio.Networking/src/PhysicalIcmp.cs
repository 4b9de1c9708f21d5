/*
 * Sends one ICMP echo request from a raw IPv4 socket bound to the source address and pinned to the
 * interface index, timing it from just before sending. It then discards received packets until one
 * is a valid echo reply from the target that echoes the request's bytes after the first four. A
 * two-second timeout or a socket error becomes a failed result, while cancellation by the caller
 * propagates.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using SyvoLio.Core;

namespace SyvoLio.Networking;

internal static class PhysicalIcmp
{
    internal const SocketOptionName UnicastInterface = (SocketOptionName)31;

    public static async Task<ProbeResult> Probe(int index, IPAddress source, IPAddress target, CancellationToken token)
    {
        TunRuntime.RequireNetworkingMachine(true);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(2));
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
            socket.Bind(new IPEndPoint(source, 0));
            // The index is passed in network byte order.
            socket.SetSocketOption(SocketOptionLevel.IP, UnicastInterface, IPAddress.HostToNetworkOrder(index));
            var request = new byte[32];
            RandomNumberGenerator.Fill(request);
            request[0] = 8;
            // Bytes 1 to 3 are zeroed because the checksum covers its own field and must start at
            // zero. Bytes 4 to 31 stay random and identify this probe's reply.
            request[1] = request[2] = request[3] = 0;
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), Checksum(request));
            var watch = Stopwatch.StartNew();
            await socket.SendToAsync(request, SocketFlags.None, new IPEndPoint(target, 0), timeout.Token);
            var buffer = new byte[512];
            while (true)
            {
                var result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), timeout.Token);
                if (!((IPEndPoint)result.RemoteEndPoint!).Address.Equals(target) || result.ReceivedBytes < 20 || buffer[0] >> 4 != 4)
                    continue;
                // The header length field counts 32-bit words, so 5 gives 20 bytes and a matching
                // packet is exactly 52 bytes.
                var headerLength = (buffer[0] & 0x0F) * 4;
                if (headerLength < 20 || result.ReceivedBytes != headerLength + request.Length)
                    continue;
                // A reply must have type 0 and code 0. Summing a valid packet together with its
                // checksum complements to zero.
                if (buffer[headerLength] != 0 || buffer[headerLength + 1] != 0 ||
                    !buffer.AsSpan(headerLength + 4, request.Length - 4).SequenceEqual(request.AsSpan(4)) ||
                    Checksum(buffer.AsSpan(headerLength, request.Length)) != 0)
                    continue;
                return new ProbeResult(true, watch.Elapsed.TotalMilliseconds, "Physical IPv4 ICMP reply.", IPAddress.NetworkToHostOrder((int)socket.GetSocketOption(SocketOptionLevel.IP, UnicastInterface)!));
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return new ProbeResult(false, null, "Direct ICMP timed out.", null);
        }
        catch (SocketException exception)
        {
            return new ProbeResult(false, null, "Direct ICMP unavailable: " + exception.SocketErrorCode, null);
        }
    }

    private static ushort Checksum(ReadOnlySpan<byte> bytes)
    {
        uint sum = 0;
        for (var i = 0; i + 1 < bytes.Length; i += 2)
            sum += BinaryPrimitives.ReadUInt16BigEndian(bytes[i..]);
        if ((bytes.Length & 1) != 0)
            sum += (uint)bytes[^1] << 8;
        // This folds carries back into the low 16 bits, so 0x1FFFE becomes 0xFFFF.
        while ((sum >> 16) != 0)
            sum = (sum & 0xFFFF) + (sum >> 16);
        return (ushort)~sum;
    }
}
