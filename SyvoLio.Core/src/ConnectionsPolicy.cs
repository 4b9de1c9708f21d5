/*
 * Holds the routing policy of pinned Shadowsocks outbounds, per-game app rules and path
 * exclusions. Validate enforces the size limits, unique entries, well-formed outbounds and that
 * each app points at the fallback tag or an existing outbound. App rules become case-insensitive
 * regexes through PathPolicy. FromLegacy reshapes a single-server TunnelConfiguration into this
 * form.
 */
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace SyvoLio.Core;

public sealed record TunnelOutbound(string Tag, string Host, int Port, string Method, string Password);
public sealed record TunnelApp(string GameId, string OutboundTag, AppRoutingRules Rules);
public sealed record AppRoutingRules(string[] ProcessNames, string? FolderName = null)
{
    /// <summary>
    /// Full paths become exact-file patterns and bare names become last-segment patterns. An
    /// invalid name throws here. The (?i) prefix makes every pattern case-insensitive.
    /// </summary>
    public string[] Patterns() => ProcessNames.Select(PathPolicy.AppProcessPattern).Concat(FolderName is null ? [] : [PathPolicy.FolderNamePattern(FolderName)]).Select(p => "(?i)" + p).ToArray();
    /// <summary>
    /// Patterns are rebuilt on every call. Each regex run is capped at 100 ms, and a timeout throws
    /// RegexMatchTimeoutException.
    /// </summary>
    public bool Matches(string path) => !string.IsNullOrEmpty(path) && Patterns().Any(p => System.Text.RegularExpressions.Regex.IsMatch(path, p, System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)));
}

/// <summary>IPC v5 policy: up to ten pinned outbounds and catalog-derived app rules.</summary>
public sealed class ConnectionsPolicy
{
    public List<TunnelOutbound> Outbounds { get; set; } = [];
    public List<TunnelApp> Apps { get; set; } = [];
    public List<PathExclusion> Exclusions { get; set; } = [];
    public const string FallbackTag = "normal";

    /// <summary>
    /// Deep copy through a JSON round trip, so the copy gets new lists and records.
    /// </summary>
    public ConnectionsPolicy Clone() => JsonSerializer.Deserialize<ConnectionsPolicy>(JsonSerializer.Serialize(this))!;
    public void Validate()
    {
        if (Outbounds is null || Apps is null || Exclusions is null
            || Outbounds.Count > 10 || Apps is not { Count: >= 1 and <= 10 } || Exclusions.Count > 256)
            throw new ArgumentException("Choose between one and ten apps and at most ten outbounds.");
        // Outbound tags must be unique ignoring case, while game ids are compared ordinally.
        if (Outbounds.Any(o => o is null) || Apps.Any(a => a is null)
            || Outbounds.Select(o => o.Tag).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Outbounds.Count
            || Apps.Select(a => a.GameId).Distinct().Count() != Apps.Count)
            throw new ArgumentException("Duplicate or empty routing entries.");
        foreach (var outbound in Outbounds)
        {
            if (outbound.Tag is null || !Regex.IsMatch(outbound.Tag, @"^srv-[A-Za-z0-9_-]{1,64}\z", RegexOptions.CultureInvariant)
                || outbound.Host is null || outbound.Host.Length > 15 || !IPAddress.TryParse(outbound.Host, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ip.ToString() != outbound.Host
                || outbound.Port is < 1 or > 65535
                || !TunnelConfiguration.ShadowsocksMethods.Contains(outbound.Method)
                || string.IsNullOrEmpty(outbound.Password) || outbound.Password.Length > 512 || outbound.Password.Any(char.IsControl))
                throw new ArgumentException("Invalid pinned Shadowsocks outbound.");
        }
        // Exclusions, process names and folder names all count against one limit. For example, 4
        // exclusions plus an app with 3 names and a folder total 8 of 256.
        var processRuleCount = Exclusions.Count;
        foreach (var a in Apps)
        {
            if (string.IsNullOrEmpty(a.GameId) || a.GameId.Length > 64 || a.GameId.Any(char.IsControl)
                || (a.OutboundTag != FallbackTag && !Outbounds.Any(o => o.Tag == a.OutboundTag))
                || a.Rules is null || a.Rules.ProcessNames is null)
                throw new ArgumentException("Invalid app routing entry.");
            processRuleCount += a.Rules.ProcessNames.Length + (a.Rules.FolderName is null ? 0 : 1);
            if (a.Rules.ProcessNames.Length > 256 || a.Rules.Patterns().Length == 0)
                throw new ArgumentException("An app requires catalog routing rules.");
        }
        if (processRuleCount > 256)
            throw new ArgumentException("Too many routing rules.");
        foreach (var e in Exclusions)
        {
            if (e is null || e.Path is null || e.Path.Length > 1024) throw new ArgumentException("Invalid exclusion.");
            // The result is discarded. Normalize is called only to throw on a path that is not
            // full, local and literal.
            PathPolicy.Normalize(e.Path);
        }
    }
    public static ConnectionsPolicy FromLegacy(TunnelConfiguration policy)
    {
        // Include directories have no counterpart in app rules, so such settings are rejected. The
        // built policy is returned without calling Validate.
        if (policy.IncludeDirectories.Count != 0)
            throw new ArgumentException("IPC v5 requires catalog selectors.");
        return new ConnectionsPolicy
        {
            Outbounds = [new("srv-legacy", policy.Server, policy.ServerPort, policy.Method, policy.Password)],
            Apps = [new("legacy", "srv-legacy", new(policy.ProcessNames.ToArray(), policy.GameFolderName))],
            Exclusions = [.. policy.Exclusions],
        };
    }
}
