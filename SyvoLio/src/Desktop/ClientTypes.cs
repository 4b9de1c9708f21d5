/*
 * Defines the desktop client's data types: two IOException subclasses, records for per-game
 * choices and connected tunnels, a lease holder and a preferences reader. AppTrafficHistory keeps
 * a fixed ring of rate samples. Each sample's rate is worked out from the byte counters of the
 * sample before it. DesktopPreferences.Read takes the route settings out of the JSON before
 * binding the rest, then parses them on their own with defaults.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyvoLio.Core;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Compression;
using System.Net.Quic;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Windows.Forms;
using WinFormsApp = System.Windows.Forms.Application;

namespace SyvoLio.Desktop;

sealed partial class SyvoLioClient : IAsyncDisposable
{
}

/// <summary>
/// Keeps the ClockEvidence it was built with and exposes it through Clock. Because it is an
/// IOException, handlers for IOException also catch it.
/// </summary>
sealed class ClockSkewException(ClockEvidence clock) : IOException
{
    public ClockEvidence Clock { get; } = clock;
}

sealed record ConnectionAppPreference(string GameId, bool Enabled);

sealed record AppTrafficSample(long Time, double Rate);

/// <summary>One mapped game process's transfer and a one-minute transfer rate. Samples remain in monotonic time across a system time adjustment.</summary>
sealed class AppTrafficHistory
{
    /// <summary>
    /// 61 slots cover both ends of a 60000 ms window when samples are about a second apart.
    /// Snapshot drops anything older than that.
    /// </summary>
    readonly AppTrafficSample[] _ring = new AppTrafficSample[61];
    /// <summary>
    /// _next is the slot for the next write, so the oldest stored sample sits at (_next - _count)
    /// mod 61. Snapshot starts reading there.
    /// </summary>
    int _next, _count;
    ulong _up, _down;
    /// <summary>
    /// These hold the previous sample's counters, time and active flag.
    /// </summary>
    long _at; bool _active;
    public void Sample(ulong up, ulong down, bool active, long now) {
        // Once a sample exists, a time that does not move forward is ignored. This keeps seconds
        // above zero. The first sample is always stored with rate 0, because _active starts false.
        if (_count > 0 && now <= _at) return;
        double seconds = (now - _at) / 1000d;
        // For example, up 1000→3000 and down 500→1500 over 2000 ms gives (2000+1000)/2 = 1500
        // bytes per second. A counter that goes backwards, or an inactive side, gives 0.
        double rate = active && _active && seconds > 0 && up >= _up && down >= _down
            ? (up - _up + (double)(down - _down)) / seconds : 0;
        _ring[_next] = new(now, rate);
        _next = (_next + 1) % _ring.Length;
        // The count stops at 61, so each new write overwrites the oldest sample.
        _count = Math.Min(_count + 1, _ring.Length);
        (_up, _down, _at, _active) = (up, down, now, active);
    }

    /// <summary>Recent history. A sample older than one minute is not returned.</summary>
    public AppTrafficSample[] Snapshot(long now) => Enumerable.Range(0, _count)
        .Select(i => _ring[(_next - _count + i + _ring.Length) % _ring.Length])
        .Where(s => s.Time >= now - 60000).ToArray();
}

/// <summary>A connected selective tunnel.</summary>
sealed record LiveConnectionApp(
    string GameId,
    string Name,
    string LeaseId,
    string ServerId,
    JsonObject Location,
    AppRoutingRules Rules,
    string Host,
    int Port);

/// <summary>
/// Data is a writable field but Outbound is readonly, so the lease JSON can be replaced while the
/// tunnel stays the same.
/// </summary>
sealed class LiveConnectionLease(JsonObject data, TunnelOutbound outbound)
{
    public JsonObject Data = data;
    public readonly TunnelOutbound Outbound = outbound;
    public int Failures;
    public DateTimeOffset NextCheck;
}

sealed class DesktopPreferences
{
    public string? AccountBanReason { get; set; }
    public bool TrayNoticeShown { get; set; }
    public List<string>? UpdateNoticesShown { get; set; }
    public string? HighestUpdateSeen { get; set; }
    public string? Method { get; set; }
    public int Minutes { get; set; }
    public List<string>? HiddenProbeTargets { get; set; }
    public List<string>? RouteRegions { get; set; }
    public string? RouteAccuracy { get; set; }
    public string? RouteProtocol { get; set; }
    public string? Profile { get; set; }
    public List<string>? Favorites { get; set; }
    public List<ConnectionAppPreference>? ConnectionApps { get; set; }
    public Dictionary<string, string>? Locations { get; set; }
    // Unknown scalar spellings do not fail the read; the setting falls back to its default.
    public static DesktopPreferences Read(string json) {
        // Invalid JSON makes Parse throw, and the fallbacks below do not catch that.
        var o = JsonNode.Parse(json)!.AsObject();
        // This separates a missing key from one present with null. Only a missing RouteRegions
        // lets the older single-string RouteRegion be used, passed on as a one-element array.
        bool hasRegions = o.ContainsKey("RouteRegions") || o.ContainsKey("routeRegions");
        var regionsNode = o["RouteRegions"] ?? o["routeRegions"];
        var oldRegion = o["RouteRegion"] ?? o["routeRegion"];
        var accuracyNode = o["RouteAccuracy"] ?? o["routeAccuracy"];
        var protocolNode = o["RouteProtocol"] ?? o["routeProtocol"];
        o.Remove("RouteAccuracy"); o.Remove("routeAccuracy"); o.Remove("RouteProtocol"); o.Remove("routeProtocol");
        o.Remove("RouteRegions"); o.Remove("routeRegions"); o.Remove("RouteRegion"); o.Remove("routeRegion");
        // The route keys were removed, so only the other properties bind. Default options match
        // names case-sensitively.
        var r = JsonSerializer.Deserialize<DesktopPreferences>(o) ?? new();
        try { r.RouteRegions = [.. RouteOptimizer.ReadRegions(hasRegions ? regionsNode : (oldRegion as JsonValue)?.TryGetValue<string>(out var old) == true ? new JsonArray(old) : null)]; }
        catch (ArgumentException) { r.RouteRegions = ["Europe"]; }
        // Bad accuracy or protocol values fall back to "high" or "auto".
        try { r.RouteAccuracy = RouteOptimizer.ReadAccuracy(accuracyNode); } catch (ArgumentException) { r.RouteAccuracy = "high"; }
        try { r.RouteProtocol = RouteOptimizer.ReadProtocol(protocolNode); } catch (ArgumentException) { r.RouteProtocol = "auto"; }
        return r;
    }
}

/// <summary>This build cannot safely run the live protocol.</summary>
sealed class UpdateRequiredException(string message) : IOException(message);
