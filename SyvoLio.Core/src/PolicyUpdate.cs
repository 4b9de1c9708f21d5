/*
 * Compares an installed routing policy with a desired one to decide whether the core must restart,
 * which apps changed and which live connections to close. It also builds the process path rule set
 * for each outbound. Only an added outbound forces a restart. RetainOutbounds keeps the installed
 * outbounds but takes the desired apps and exclusions.
 */
using System.Text.Json.Nodes;
namespace SyvoLio.Core;
public static class PolicyUpdate
{
    public static bool RequiresRestart(ConnectionsPolicy installed, ConnectionsPolicy desired)
        => desired.Outbounds.Any(o => !installed.Outbounds.Contains(o));
    public static ConnectionsPolicy RetainOutbounds(ConnectionsPolicy installed, ConnectionsPolicy desired)
        => new(){ Outbounds = installed.Outbounds.ToList(), Apps = desired.Apps.ToList(), Exclusions = desired.Exclusions.ToList() };
    public static TunnelApp[] ChangedApps(ConnectionsPolicy before, ConnectionsPolicy after)
        => before.Apps.Concat(after.Apps).Where(a => !before.Apps.Any(b => Same(a,b)) || !after.Apps.Any(b => Same(a,b))).Distinct().ToArray();
    private static bool Same(TunnelApp a, TunnelApp b)
        => a.GameId == b.GameId && a.OutboundTag == b.OutboundTag && a.Rules.FolderName == b.Rules.FolderName && a.Rules.ProcessNames.SequenceEqual(b.Rules.ProcessNames, StringComparer.OrdinalIgnoreCase);
    public static string[] ConnectionsToClose(IEnumerable<CoreConnection> connections, ConnectionsPolicy before, ConnectionsPolicy after)
    {
        var changed = ChangedApps(before, after);
        // A connection is closed if its process path matches any changed app, whether old or new.
        return connections.Where(c => changed.Any(a => a.Rules.Matches(c.ProcessPath))).Select(c => c.Id).Distinct().ToArray();
    }
    /// <summary>A process_path_regex rule set for the apps routed through one outbound.</summary>
    public static JsonObject RuleSet(ConnectionsPolicy policy, string outbound)
        => new(){["version"]=4,["rules"]=new JsonArray(policy.Apps.Where(a=>a.OutboundTag==outbound).SelectMany(a=>a.Rules.Patterns()).Select(p=>new JsonObject{["process_path_regex"]=new JsonArray(p)}).ToArray())};
}
