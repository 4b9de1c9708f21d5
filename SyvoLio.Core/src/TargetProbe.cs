/*
 * Builds the list of hosts to probe and paces probing so each host has at most one probe in flight
 * and is not restarted until 1000 has passed since its last start. A caller passes the endpoints
 * from Resolve to Poll on every tick along with the current time, collects the finished results,
 * and calls Clear to cancel everything.
 */
namespace SyvoLio.Core;

/// <summary>
/// One probe target; a record, so equal targets share one pending probe in ProbeScheduler.
/// </summary>
public sealed record ProbeEndpoint(string Target, string Address, int Port, string Method);

public sealed record TargetProbe(long Time, string Target, string Method, ProbeResult Result, int? PhysicalInterfaceIndex = null);

public static class ProbeTargets
{
    public static ProbeEndpoint[] Resolve(TunStartRequest request, string? gateway, string method)
    {
        if (method != "icmp" && method != "tcp" && method != "https") throw new ArgumentException("Unsupported probe method.");
        // The router entry always uses icmp on port 0 whatever the method, and its target is empty
        // when no gateway is known.
        var endpoints = new List<ProbeEndpoint>
        {
            new("router", gateway ?? "", 0, "icmp"),
            new("reference", PublicIPv4.Require(request.ReferenceIp), 443, method)
        };
        // Only outbounds referenced by at least one app are probed; the label drops the first four
        // characters of the tag, so a tag shorter than four characters throws.
        endpoints.AddRange(request.Policy.Outbounds
            .Where(o => request.Policy.Apps.Any(a => a.OutboundTag == o.Tag))
            .Select(o => new ProbeEndpoint("server:" + o.Tag[4..], o.Host, o.Port, method)));
        return endpoints.ToArray();
    }
}

public sealed class ProbeScheduler
{
    private readonly Dictionary<ProbeEndpoint, (Task<TargetProbe> Task, long Started, CancellationTokenSource Cancel)> _pending = new();

    public TargetProbe[] Poll(ProbeEndpoint[] endpoints, Func<ProbeEndpoint, CancellationToken, Task<TargetProbe>> probe, long now, CancellationToken token = default)
    {
        if (endpoints.Length > 12 || endpoints.Select(e => e.Target).Distinct().Count() != endpoints.Length)
            throw new ArgumentException("Invalid probe targets.");
        // Pending probes for endpoints no longer requested are cancelled and forgotten, matched by
        // the endpoint's equality.
        foreach (var old in _pending.Keys.Except(endpoints).ToArray())
        {
            _pending[old].Cancel.Cancel();
            _pending[old].Cancel.Dispose();
            _pending.Remove(old);
        }
        var results = new List<TargetProbe>();
        foreach (var endpoint in endpoints)
        {
            if (_pending.TryGetValue(endpoint, out var old))
            {
                if (!old.Task.IsCompleted) continue;
                if (old.Task.IsCompletedSuccessfully) results.Add(old.Task.Result);
                // The finished task is replaced by an already-cancelled one so its result is
                // reported only once; with a start at 0, a poll at 400 returns the result without
                // restarting, and a poll at 1200 sees the marker, adds nothing and starts a new
                // probe.
                _pending[endpoint] = (Task.FromCanceled<TargetProbe>(new CancellationToken(true)), old.Started, old.Cancel);
                if (now - old.Started < 1000) continue;
            }
            if (_pending.TryGetValue(endpoint, out var done)) done.Cancel.Dispose();
            var cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
            _pending[endpoint] = (probe(endpoint, cancel.Token), now, cancel);
        }
        return results.ToArray();
    }

    public void Clear()
    {
        foreach (var value in _pending.Values)
        {
            value.Cancel.Cancel();
            value.Cancel.Dispose();
        }
        _pending.Clear();
    }
}
