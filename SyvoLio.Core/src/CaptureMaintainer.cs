/*
 * Decides which processes are routed through the proxy and builds what that needs: per-path app
 * selection, driver capture masks, grant checks and the proxy JSON. Apps on FallbackTag are never
 * selected or captured, and svchost.exe and every exclusion stay out in both Select and Rules.
 * Rules and Configuration call policy.Validate before reading the policy.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace SyvoLio.Core;

public sealed record CaptureRule(string ProcessMask, bool Capture);
public sealed record SocksEndpoint(string OutboundTag, int Port, string Username, string Password);
public sealed record CaptureGrant(string OutboundTag, long Expires, long ConfirmedUntil);
public static class CapturePolicy
{
    public const string FallbackTag = "normal";
    /// <summary>
    /// Yields null for empty paths, svchost.exe, excluded paths, or when normalization throws
    /// ArgumentException. A directory exclusion C:\Games covers C:\Games\a.exe but not
    /// C:\GamesOld\a.exe, since a backslash is appended before the prefix test.
    /// </summary>
    public static TunnelApp? Select(ConnectionsPolicy policy, string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            path = PathPolicy.Normalize(path);
            if (Path.GetFileName(path).Equals("svchost.exe", StringComparison.OrdinalIgnoreCase) ||
                policy.Exclusions.Any(x => x.IsDirectory ? path.StartsWith(PathPolicy.Normalize(x.Path).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)
                                                           : path.Equals(PathPolicy.Normalize(x.Path), StringComparison.OrdinalIgnoreCase))) return null;
            return policy.Apps.FirstOrDefault(a => a.OutboundTag != FallbackTag && a.Rules.Matches(path));
        }
        catch (ArgumentException) { return null; }
    }
    public static CaptureRule[] Rules(ConnectionsPolicy policy, Func<string,string> devicePath)
    {
        policy.Validate();
        // Non-capture masks are added before any capture mask, and Distinct keeps the first copy
        // of equal records, so that order survives.
        var rules = new List<CaptureRule> { new("*\\svchost.exe", false) };
        foreach (var e in policy.Exclusions) rules.Add(new(devicePath(PathPolicy.Normalize(e.Path).TrimEnd('\\')) + (e.IsDirectory ? "\\*" : ""), false));
        foreach (var a in policy.Apps.Where(x => x.OutboundTag != FallbackTag))
        {
            // A fully qualified name becomes one exact device path, while a bare name like
            // game.exe becomes *\game.exe and matches in any folder.
            foreach (var n in a.Rules.ProcessNames) rules.Add(new(Path.IsPathFullyQualified(n) ? devicePath(PathPolicy.Normalize(n)) : "*\\" + n, true));
            if (a.Rules.FolderName is { } name) rules.Add(new("*\\" + name + "\\*", true));
        }
        if (rules.Any(r => r.ProcessMask.Length >= 260 || r.ProcessMask.Contains('?'))) throw new ArgumentException("Capture selector exceeds driver bounds.");
        return rules.Distinct().ToArray();
    }
    /// <summary>
    /// A grant holds only while now is before both limits and ConfirmedUntil is at most 30 ahead:
    /// with now 1000, ConfirmedUntil 1020 passes and 1031 fails.
    /// </summary>
    public static bool Confirmed(CaptureGrant grant, long now) => now < grant.Expires && now < grant.ConfirmedUntil && grant.ConfirmedUntil <= now + 30;
    /// <summary>
    /// Diagnostic requests may name any outbound but must capture no app, while normal requests
    /// need an app on the tag. Either way a confirmed grant for the tag is required, and null
    /// Grants yields false.
    /// </summary>
    public static bool Granted(TunStartRequest? request, string tag, long now) => request is not null &&
        (request.DiagnosticOnly
         ? request.Policy.Outbounds.Any(o => o.Tag == tag) && request.Policy.Apps.All(a => a.OutboundTag == FallbackTag)
         : request.Policy.Apps.Any(a => a.OutboundTag == tag)) &&
        (request.Grants?.Any(g => g.OutboundTag == tag && Confirmed(g, now)) == true);
    public static JsonObject Configuration(ConnectionsPolicy policy, SocksEndpoint[] endpoints, string physicalInterface)
    {
        policy.Validate();
        if (endpoints.Length != policy.Outbounds.Count || endpoints.Select(e=>e.Port).Distinct().Count()!=endpoints.Length ||
            endpoints.Any(e=>e.Port is < 1 or > 65535 || e.Username.Length is < 1 or > 255 || e.Password.Length is < 1 or > 255) ||
            policy.Outbounds.Any(o=>endpoints.Count(e=>e.OutboundTag==o.Tag)!=1)) throw new ArgumentException("Invalid per-lease loopback endpoints.");
        // Each inbound in-<tag> listens on loopback with its own credentials and routes only to
        // its outbound. Other traffic goes to the first outbound, and final is null when Outbounds
        // is empty.
        return new()
        {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true },
            ["inbounds"] = new JsonArray(endpoints.Select(e => new JsonObject
            {
                ["type"]="socks",["tag"]="in-"+e.OutboundTag,["listen"]="127.0.0.1",["listen_port"]=e.Port,
                ["users"]=new JsonArray(new JsonObject{["username"]=e.Username,["password"]=e.Password})
            }).ToArray()),
            ["outbounds"]=new JsonArray(policy.Outbounds.Select(o => new JsonObject
            {
                ["type"]="shadowsocks",["tag"]=o.Tag,["server"]=o.Host,["server_port"]=o.Port,["method"]=o.Method,["password"]=o.Password,["udp_fragment"]=true
            }).ToArray()),
            ["route"]=new JsonObject { ["default_interface"]=physicalInterface,
                ["rules"]=new JsonArray(endpoints.Select(e=>new JsonObject{["inbound"]=new JsonArray("in-"+e.OutboundTag),["action"]="route",["outbound"]=e.OutboundTag}).ToArray()),
                ["final"]=policy.Outbounds.FirstOrDefault()?.Tag
            }
        };
    }
}
