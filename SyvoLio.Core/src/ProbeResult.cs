/*
 * Records one probe outcome: success, optional latency, detail text and an optional interface
 * index.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Win32;

namespace SyvoLio.Core;

public sealed record ProbeResult(
    bool Success,
    double? Milliseconds,
    string Detail,
    int? PhysicalInterfaceIndex = null);
