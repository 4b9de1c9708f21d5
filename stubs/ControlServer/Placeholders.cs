/*
 * STAND-IN for the SyvoLio control server (not the real service). This file holds the two things
 * that stand in for other machines and files: SolidPng draws the blank placeholder artwork (one
 * solid colour per game, a valid PNG built in memory), and EndpointListeners accepts and closes
 * plain TCP connections on each location's, route target's and the reference's host:port, so the
 * desktop's connect timing gets an answer inside a private network namespace. An address that
 * cannot be bound here is logged and skipped; nothing in this file connects anywhere.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ControlServerStandIn;

static class Placeholders
{
    /// <summary>A width × height RGB PNG filled with one "#rrggbb" colour; the same input gives the same bytes.</summary>
    public static byte[] SolidPng(string color, int width, int height)
    {
        byte r = Convert.ToByte(color[1..3], 16), g = Convert.ToByte(color[3..5], 16), b = Convert.ToByte(color[5..7], 16);
        // Each scan line is a filter byte (0 = none) followed by the RGB pixels.
        var raw = new byte[height * (1 + width * 3)];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var at = y * (1 + width * 3) + 1 + x * 3;
                (raw[at], raw[at + 1], raw[at + 2]) = (r, g, b);
            }
        using var deflated = new MemoryStream();
        using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;  // bit depth
        header[9] = 2;  // colour type: truecolour RGB
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", deflated.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        var typeBytes = Encoding.ASCII.GetBytes(type);
        png.Write(typeBytes);
        png.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32([.. typeBytes, .. data]));
        png.Write(number);
    }

    static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }
}

/// <summary>Plain TCP accept-and-close listeners on the seed data's public-looking endpoints.</summary>
sealed class EndpointListeners(IEnumerable<(string Host, int Port)> endpoints, ILogger log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stopping)
    {
        var loops = new List<Task>();
        foreach (var (host, port) in endpoints)
        {
            var listener = new TcpListener(IPAddress.Parse(host), port);
            try
            {
                listener.Start();
                log.LogInformation("listening on {Host}:{Port} (TCP accept-and-close)", host, port);
                loops.Add(Accept(listener, stopping));
            }
            catch (SocketException error)
            {
                listener.Dispose();
                log.LogInformation("skipping {Host}:{Port}: {Reason}", host, port, error.Message);
            }
        }
        await Task.WhenAll(loops);
    }

    static async Task Accept(TcpListener listener, CancellationToken stopping)
    {
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                using var client = await listener.AcceptTcpClientAsync(stopping);
                client.Close();
            }
        }
        catch (OperationCanceledException) { }
        finally { listener.Stop(); listener.Dispose(); }
    }
}
