/*
 * Describes a game server chosen for measurement and the direct latency samples taken against it;
 * Valid gates whether a target can be trusted at a given time.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Win32;

namespace SyvoLio.Core;

public sealed record GameServerTarget(
    string Address, int Port, string Protocol, string Method,
    int ProbePort, double LatencyMs, long ObservedAt)
{
    /// <summary>
    /// Needs a public IPv4 address, a nonzero probe port unless the method is icmp, latency from 0
    /// to 10000 ms, and an observation at most 20 units before now, never after it.
    /// </summary>
    public bool Valid(long now)
        => PublicIPv4.IsValid(Address) && Port is > 0 and <= 65535
        && Protocol is "tcp" or "udp" && Method is "tcp_info" or "icmp" or "tcp" or "udp"
        && ProbePort is >= 0 and <= 65535
        && (Method == "icmp" || ProbePort > 0)
        && double.IsFinite(LatencyMs) && LatencyMs is >= 0 and <= 10000
        && now - ObservedAt is >= 0 and <= 20;
    public string DirectMethod => Method == "tcp_info" ? "tcp" : Method;
}
public sealed record GameDirectSample(double Milliseconds, string Method, long Time);
