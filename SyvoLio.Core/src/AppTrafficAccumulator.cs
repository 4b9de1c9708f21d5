/*
 * Turns repeated snapshots of live core connections into running upload and download totals for
 * each app. Each Observe call matches connection process paths against the policy's patterns. It
 * adds each connection's growth since the previous snapshot to its app's total, then replaces the
 * snapshot map. Totals persist between calls, but CoreRestarted clears only the snapshots, so
 * counters from a fresh core are counted from zero.
 */
using System.Text.RegularExpressions;
namespace SyvoLio.Core;
/// <summary>A connection snapshot observed from the running core.</summary>
public sealed record CoreConnection(string Id,string ProcessPath,ulong Upload,ulong Download);
/// <summary>Cumulative traffic attributed to one enabled app.</summary>
public sealed record AppTraffic(string GameId,ulong Upload,ulong Download,int Active,bool Captured=true);
/// <summary>Converts live connection samples into monotonic app totals.</summary>
public sealed class AppTrafficAccumulator
{
    public const int MaximumConnections=8192;
    private readonly Dictionary<string,(ulong Upload,ulong Download)> _totals=new();
    private Dictionary<string,(string AppId,ulong Upload,ulong Download)> _seen=new();
    public void CoreRestarted() => _seen.Clear();
    public AppTraffic[] Observe(ConnectionsPolicy policy, IEnumerable<CoreConnection> connections)
    {
        foreach(var app in policy.Apps.Where(a=>!_totals.ContainsKey(a.GameId))) {
            // Once ten apps are tracked, the total of one app that is no longer in the policy is
            // evicted before a new app is added.
            if(_totals.Count>=10) _totals.Remove(_totals.Keys.First(id=>!policy.Apps.Any(a=>a.GameId==id)));
            _totals[app.GameId]=(0,0);
        }
        var patterns=policy.Apps.Select(a=>(App:a,Rules:a.Rules.Patterns().Select(p=>new Regex(p,RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(100))).ToArray())).ToArray();
        var next=new Dictionary<string,(string,ulong,ulong)>();var active=new Dictionary<string,int>();
        foreach(var c in connections.Take(MaximumConnections)) {
            if(string.IsNullOrEmpty(c.Id)||c.Id.Length>128||next.ContainsKey(c.Id)) continue;
            var app=string.IsNullOrEmpty(c.ProcessPath)?null:patterns.FirstOrDefault(a=>a.Rules.Any(r=>r.IsMatch(c.ProcessPath))).App;
            if(app is null) continue;
            var previous=_seen.GetValueOrDefault(c.Id);var total=_totals.GetValueOrDefault(app.GameId);
            // The delta is the growth since this connection's last sample for the same app. A new
            // connection, a change of app or a counter that went down counts the whole value:
            // previous 500, now 300 adds 300.
            var du=previous.AppId==app.GameId&&c.Upload>=previous.Upload?c.Upload-previous.Upload:c.Upload;
            var dd=previous.AppId==app.GameId&&c.Download>=previous.Download?c.Download-previous.Download:c.Download;
            _totals[app.GameId]=(Add(total.Upload,du),Add(total.Download,dd));next[c.Id]=(app.GameId,c.Upload,c.Download);active[app.GameId]=active.GetValueOrDefault(app.GameId)+1;
        }
        _seen=next;return policy.Apps.Select(a=>new AppTraffic(a.GameId,_totals.GetValueOrDefault(a.GameId).Upload,_totals.GetValueOrDefault(a.GameId).Download,active.GetValueOrDefault(a.GameId),true)).ToArray();
    }
    /// <summary>
    /// Saturates at ulong.MaxValue instead of wrapping around.
    /// </summary>
    private static ulong Add(ulong a,ulong b)=>ulong.MaxValue-a>=b?a+b:ulong.MaxValue;
}
