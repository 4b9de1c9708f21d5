/*
 * Measures latency, jitter and loss to catalog test locations and to the service's own servers,
 * then ranks them and renders a text report. Measure first validates the regions, accuracy and
 * protocol. It filters the targets through the host and label checks, resolves each host, and
 * drops any host that answers with a non-public address. It then runs the configured number of
 * rounds under one shared semaphore, appending one sample per target per round and posting
 * throttled progress under a lock. Score turns each target's samples into median, jitter and loss,
 * and Rank orders the cities. Only one Measure call may run at a time on an instance.
 */
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SyvoLio.Desktop;

/// <summary>
/// Measures public internet paths by test area and ranks them.
/// </summary>
internal sealed class RouteOptimizer
{
    /// <summary>
    /// Canonical region names and order: SelectRegions returns its result in this order, and
    /// catalog entries must use one of these names exactly.
    /// </summary>
    public static readonly string[] Regions =
    [
        "Europe", "North America", "South America", "Middle East", "Africa", "Asia", "Oceania"
    ];

    /// <summary>Test layout for each accuracy level.</summary>
    internal sealed record AccuracyProfile(bool WarmUp, int Rounds, int Concurrency, int RoundFloorMilliseconds);
    /// <summary>
    /// Keys are matched case-sensitively by ValidateAccuracy. Concurrency sizes the semaphore used
    /// both for resolving and for each round. RoundFloorMilliseconds is the minimum length of every
    /// round except the last.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AccuracyProfile> Profiles = new Dictionary<string, AccuracyProfile>
    {
        ["low"]    = new(WarmUp: false, Rounds: 3,  Concurrency: 32, RoundFloorMilliseconds: 0),
        ["medium"] = new(WarmUp: true,  Rounds: 5,  Concurrency: 16, RoundFloorMilliseconds: 1000),
        ["high"]   = new(WarmUp: true,  Rounds: 10, Concurrency: 8,  RoundFloorMilliseconds: 3000)
    };

    /// <summary>One resolved probe target. Method and Decided are initialised at
    /// construction from the requested protocol, so an automatic target starts
    /// undecided and is settled by its first probe.</summary>
    private sealed class Target
    {
        public RouteEndpoint Endpoint;
        public IPAddress Address;
        public string Method;
        public bool Decided;

        /// <summary>
        /// Only "tcp" starts on TCP; "icmp" and "auto" both start on ICMP, and only "auto" leaves
        /// the method open to change.
        /// </summary>
        public Target(RouteEndpoint endpoint, IPAddress address, string protocol)
        {
            Endpoint = endpoint;
            Address = address;
            Method = protocol == "tcp" ? "TCP" : "ICMP";
            Decided = protocol != "auto";
        }
    }

    /// <summary>
    /// Delegates default to the real network calls in the constructor, so a caller can substitute
    /// its own probe, resolver, pause or ping.
    /// </summary>
    private readonly Func<IPAddress, int, CancellationToken, Task<double?>> _probe;
    private readonly Func<string, CancellationToken, Task<IPAddress?>> _resolve;
    private readonly Func<TimeSpan, CancellationToken, Task> _pause;
    private readonly Func<IPAddress, CancellationToken, Task<double?>> _icmpProbe;
    /// <summary>
    /// 0 when idle and 1 while Measure runs; it is set by compare-exchange and cleared in Measure's
    /// finally block.
    /// </summary>
    private int _running;

    /// <summary>
    /// The input is deduplicated with ordinal, case-sensitive matching. One unknown name rejects
    /// the whole set, and so do null and empty input. For example, ["Asia", "Europe", "Asia"]
    /// yields ["Europe", "Asia"].
    /// </summary>
    public static string[] SelectRegions(IEnumerable<string>? regions)
    {
        var selected = regions?.ToHashSet(StringComparer.Ordinal);
        if (selected is null || selected.Count == 0 || selected.Any(r => !Regions.Contains(r)))
            throw new ArgumentException("Choose at least one supported region.");
        return Regions.Where(selected.Contains).ToArray();
    }

    /// <summary>Parses a JSON region array from the settings bridge.</summary>
    public static string[] ReadRegions(JsonNode? value)
    {
        // Every element must be a JSON string; a null element, a number or a nested object rejects
        // the whole array before SelectRegions runs.
        if (value is not JsonArray array || array.Any(r => r is not JsonValue v || !v.TryGetValue<string>(out _)))
            throw new ArgumentException("Choose at least one supported region.");
        return SelectRegions(array.Select(r => r!.GetValue<string>()));
    }

    /// <summary>
    /// The lookup is case-sensitive and covers fewer codes than RegionForCountry, so an unlisted or
    /// lower-case code is returned unchanged as its own display name.
    /// </summary>
    public static string CountryName(string code) =>
        Countries.GetValueOrDefault(code, code);

    /// <summary>The test area of a two-letter country code, or null for one outside the catalog.</summary>
    public static string? RegionForCountry(string code) => code.ToUpperInvariant() switch
    {
        "DE" or "FR" or "GB" or "IE" or "SE" or "IT" or "ES" or "CH" or "NL" or "PL" or "FI" or
        "BG" or "GR" or "RO" or "RU" or "TR" or "AT" or "BE" or "PT" or "CZ" or "DK" or "NO" or
        "UA" or "HU" or "RS" or "HR" or "IS" or "EE" or "LV" or "LT" or "SK" or "SI" or "LU" or
        "MT" or "AL" or "BA" or "ME" or "MK" or "MD" or "BY" or "AD" or "LI" or "MC" or "SM" or "VA" => "Europe",
        "US" or "CA" or "MX" or "BZ" or "CR" or "SV" or "GT" or "HN" or "NI" or "PA" or "CU" or
        "HT" or "DO" or "JM" or "BS" or "BB" or "TT" or "AG" or "DM" or "GD" or "KN" or "LC" or "VC" => "North America",
        "BR" or "CL" or "AR" or "CO" or "PE" or "EC" or "BO" or "UY" or "PY" or "VE" or "GY" or "SR" or "GF" => "South America",
        "AE" or "IL" or "SA" or "BH" or "KW" or "OM" or "QA" or "IQ" or "IR" or "JO" or "LB" or "SY" or "YE" or "PS" or "CY" => "Middle East",
        "ZA" or "EG" or "DZ" or "AO" or "BJ" or "BW" or "BF" or "BI" or "CV" or "CM" or
        "CF" or "TD" or "KM" or "CG" or "CD" or "CI" or "DJ" or "GQ" or "ER" or "SZ" or "ET" or "GA" or
        "GM" or "GH" or "GN" or "GW" or "KE" or "LS" or "LR" or "LY" or "MG" or "MW" or "ML" or
        "MR" or "MU" or "MA" or "MZ" or "NA" or "NE" or "NG" or "RW" or "ST" or "SN" or "SC" or
        "SL" or "SO" or "SS" or "SD" or "TZ" or "TG" or "TN" or "UG" or "ZM" or "ZW" => "Africa",
        "IN" or "SG" or "ID" or "MY" or "TH" or "HK" or "JP" or "KR" or "TW" or "PH" or "VN" or "KH" or "MM" or "BD" or "PK" or "NP" or
        "CN" or "MO" or "LK" or "BT" or "MV" or "LA" or "BN" or "TL" or "MN" or "KP" or "AF" or
        "KZ" or "KG" or "TJ" or "TM" or "UZ" or "AM" or "AZ" or "GE" => "Asia",
        "AU" or "NZ" or "FJ" or "PG" or "SB" or "VU" or "WS" or "TO" or "TV" or "KI" or "NR" or
        "PW" or "FM" or "MH" or "GU" or "NC" or "PF" => "Oceania",
        _ => null
    };
    /// <summary>
    /// Display names for the codes that have one; every other code is shown as the raw code by
    /// CountryName.
    /// </summary>
    private static readonly Dictionary<string, string> Countries = new()
    {
        ["DE"] = "Germany", ["FR"] = "France",
        ["GB"] = "United Kingdom", ["IE"] = "Ireland", ["SE"] = "Sweden",
        ["IT"] = "Italy", ["ES"] = "Spain", ["CH"] = "Switzerland", ["NL"] = "Netherlands", ["PL"] = "Poland", ["FI"] = "Finland",
        ["US"] = "United States", ["CA"] = "Canada", ["MX"] = "Mexico",
        ["BR"] = "Brazil", ["CL"] = "Chile",
        ["AE"] = "United Arab Emirates", ["IL"] = "Israel", ["ZA"] = "South Africa", ["IN"] = "India",
        ["SG"] = "Singapore", ["ID"] = "Indonesia", ["MY"] = "Malaysia", ["TH"] = "Thailand",
        ["HK"] = "Hong Kong", ["JP"] = "Japan", ["KR"] = "South Korea",
        ["AU"] = "Australia", ["NZ"] = "New Zealand",
        ["BG"] = "Bulgaria", ["GR"] = "Greece", ["RO"] = "Romania", ["RU"] = "Russia", ["TR"] = "Türkiye",
        ["AR"] = "Argentina", ["CO"] = "Colombia", ["PE"] = "Peru", ["EC"] = "Ecuador",
        ["SA"] = "Saudi Arabia", ["BH"] = "Bahrain", ["KW"] = "Kuwait", ["OM"] = "Oman", ["QA"] = "Qatar",
        ["IQ"] = "Iraq", ["EG"] = "Egypt",
        ["TW"] = "Taiwan", ["PH"] = "Philippines", ["VN"] = "Vietnam", ["KH"] = "Cambodia",
        ["MM"] = "Myanmar", ["BD"] = "Bangladesh", ["PK"] = "Pakistan", ["NP"] = "Nepal"
    };

    /// <summary>The servers as route targets, one per server id, dropping those
    /// whose country lies outside every test area.</summary>
    public static IEnumerable<RouteEndpoint> ServerTargets(IEnumerable<TunnelLocation> servers) =>
        servers.DistinctBy(s => s.Id)
            .Select(s => new RouteEndpoint(RegionForCountry(s.CountryCode) ?? "", s.City, s.CountryCode.ToUpperInvariant(),
                "SyvoLio", s.Host, s.Port, true, null))
            .Where(s => s.Region != "");

    /// <summary>
    /// Each null argument falls back to the built-in implementation (Probe, Resolve, Task.Delay,
    /// ProbeIcmp).
    /// </summary>
    public RouteOptimizer(
        Func<IPAddress, int, CancellationToken, Task<double?>>? probe = null,
        Func<string, CancellationToken, Task<IPAddress?>>? resolve = null,
        Func<TimeSpan, CancellationToken, Task>? pause = null,
        Func<IPAddress, CancellationToken, Task<double?>>? icmpProbe = null)
    {
        _probe = probe ?? Probe;
        _resolve = resolve ?? Resolve;
        _pause = pause ?? Task.Delay;
        _icmpProbe = icmpProbe ?? ProbeIcmp;
    }

    /// <summary>The probe targets of the chosen regions: the safe catalog entries,
    /// never marked as own servers, followed by the servers with a valid port and host.</summary>
    public static RouteEndpoint[] SelectedTargets(IEnumerable<string>? regions,
        IEnumerable<RouteEndpoint>? catalog, IEnumerable<TunnelLocation>? servers)
    {
        // This call validates again, so a direct caller gets the same exception as Measure for bad
        // regions.
        var selected = SelectRegions(regions);
        // Catalog entries must pass the full field check, and the own-server flag is forced off so
        // a catalog entry can never be labelled as one of the service's servers. Servers are
        // checked only for port and host, because their labels come from the server list. The
        // region filter applies to both sources.
        return (catalog ?? []).Where(IsSafeEndpoint).Select(e => e with { SyvoLioServer = false })
            .Concat(ServerTargets(servers ?? []).Where(e =>
                e.Port is >= 1 and <= 65535 && IsSafeHost(e.Host)))
            .Where(e => selected.Contains(e.Region)).ToArray();
    }

    /// <summary>Tests the selected areas over IPv4, IPv6, or dual-stack catalog targets.</summary>
    public async Task<RouteResult> Measure(IEnumerable<string>? regions, CancellationToken token,
        Action<RouteProgress>? progress = null,
        IEnumerable<RouteEndpoint>? catalog = null, IEnumerable<TunnelLocation>? servers = null,
        string accuracy = "high", string protocol = "auto")
    {
        // All validation happens before the single-run guard, so bad arguments throw without
        // touching _running.
        var selected = SelectRegions(regions);
        var profile = Profiles[ValidateAccuracy(accuracy)];
        ValidateProtocol(protocol);

        // An undecided target tries ICMP once and falls back to TCP for good when ping gets no usable answer.
        async Task<double?> Connect(Target target)
        {
            // A host that failed to resolve keeps a target with a null address. Every probe of it
            // then returns null, which counts as a lost sample and gives 100% loss.
            var address = target.Address;
            if (address is null) return null;
            if (!target.Decided)
            {
                // Example: a host that drops pings returns null here, so this call and all later
                // ones probe TCP on the endpoint's port, and the report shows TCP.
                var icmp = await _icmpProbe(address, token);
                token.ThrowIfCancellationRequested();
                target.Decided = true;
                // The method stays ICMP only when ping returns a finite, non-negative time; the
                // test matches the one Score uses for a valid sample.
                if (icmp is >= 0 && double.IsFinite(icmp.Value)) return icmp;
                target.Method = "TCP";
                return await _probe(address, target.Endpoint.Port, token);
            }
            // Once decided, no further switching happens: a later ping failure on an ICMP target
            // is simply recorded as a lost sample.
            return target.Method == "ICMP"
                ? await _icmpProbe(address, token)
                : await _probe(address, target.Endpoint.Port, token);
        }

        // A second concurrent call throws here, before the try block, so it does not reset the
        // flag owned by the running call.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            throw new InvalidOperationException("A route test is already running.");
        try
        {
            // The already-validated set is passed back in, so SelectRegions cannot throw a second
            // time.
            var endpoints = SelectedTargets(selected, catalog ?? [], servers ?? []);
            var completed = 0;
            using var limit = new SemaphoreSlim(profile.Concurrency);
            var targetTasks = endpoints.Select(async endpoint =>
            {
                await limit.WaitAsync(token);
                try
                {
                    IPAddress? address;
                    // A literal skips resolution, but it is still subject to the public-address
                    // check below.
                    if (IPAddress.TryParse(endpoint.Host, out var literal)) address = literal;
                    else address = await _resolve(endpoint.Host, token);
                    // A null address is not rejected here; such a target stays in the run and
                    // scores as unanswered.
                    if (address is not null && !IsPublicAddress(address))
                        return null;   // fail closed: a host answering to a private address is not scored
                    var target = new Target(endpoint, address!, protocol);
                    // The warm-up result is discarded. Its main effect is to settle an automatic
                    // target's method before round one, so every recorded sample uses the final
                    // method.
                    if (profile.WarmUp) await Connect(target);
                    token.ThrowIfCancellationRequested();
                    return target;
                }
                finally { limit.Release(); }
            });
            // OfType drops the null results from rejected hosts. Reassigning endpoints keeps
            // endpoints, targets and samples aligned on the same index.
            var targets = (await Task.WhenAll(targetTasks)).OfType<Target>().ToArray();
            endpoints = targets.Select(t => t.Endpoint).ToArray();
            var samples = endpoints.Select(_ => new List<double?>()).ToArray();
            var sync = new object();
            var dirty = new Dictionary<int, RouteTargetProgress>();
            var active = new HashSet<int>();
            // One stopwatch serves both the progress throttle and the round-floor timing.
            var clock = Stopwatch.StartNew();
            var lastPost = clock.Elapsed;
            var round = 0;

            // This builds the current snapshot for one index from its samples so far. Before round
            // one the list is empty, so Score gives null latency and jitter with 0% loss.
            RouteCity City(int i)
            {
                var endpoint = endpoints[i];
                var quality = Score(samples[i]);
                return new RouteCity(endpoint.City, endpoint.CountryCode, endpoint.Country ?? CountryName(endpoint.CountryCode), endpoint.Provider, quality.Median, quality.Jitter,
                    quality.Loss, samples[i].Count, endpoint.SyvoLioServer, endpoint.Region, targets[i].Method);
            }

            // Callers must hold the sync lock, because this reads and clears the shared dirty map.
            // Unless forced, it posts at most once every 100 ms, and updates from the skipped
            // calls stay in dirty until the next post.
            void Post(bool force = false)
            {
                if (!force && clock.Elapsed - lastPost < TimeSpan.FromMilliseconds(100)) return;
                // This shows one of the targets currently being probed, or an empty string when
                // none is in flight.
                var currentProbe = active.Count == 0 ? "" : endpoints[active.First()].City + " · " + endpoints[active.First()].Provider;
                // The completed total is targets times rounds. For example, 12 targets under the
                // medium profile report progress out of 60.
                progress?.Invoke(new RouteProgress(completed, endpoints.Length * profile.Rounds,
                    round, profile.Rounds, currentProbe, null,
                    dirty.Values.OrderBy(u => u.Index).ToArray(), accuracy, protocol));
                dirty.Clear();
                lastPost = clock.Elapsed;
            }

            // Announce every target before the first round.
            progress?.Invoke(new RouteProgress(0, endpoints.Length * profile.Rounds, 0, profile.Rounds,
                "", Enumerable.Range(0, endpoints.Length).Select(City).ToArray(), [], accuracy, protocol));
            // An empty target list skips all rounds and returns an empty ranking. The round
            // variable is also read by Post.
            for (round = 1; round <= profile.Rounds && endpoints.Length > 0; round++)
            {
                token.ThrowIfCancellationRequested();
                var started = clock.Elapsed;
                await Task.WhenAll(endpoints.Select(async (endpoint, index) =>
                {
                    // The same semaphore used during resolution caps how many probes are in flight
                    // within a round.
                    await limit.WaitAsync(token);
                    try
                    {
                        // The start of index 0 always forces a post, so every round is announced
                        // promptly despite the throttle.
                        lock (sync) { active.Add(index); dirty[index] = new RouteTargetProgress(index, "testing", City(index)); Post(index == 0); }
                        var target = targets[index]!;
                        var latency = await Connect(target);
                        token.ThrowIfCancellationRequested();
                        lock (sync)
                        {
                            // Samples are appended under the lock, so the list order for one
                            // target follows the round order that jitter depends on.
                            samples[index].Add(latency);
                            completed++;
                            active.Remove(index);
                            dirty[index] = new RouteTargetProgress(index, "measured", City(index));
                            Post();
                        }
                    }
                    finally { limit.Release(); }
                }));
                // A forced post at the end of each round flushes any updates the throttle held
                // back.
                lock (sync) Post(true);
                // Give the link time to settle between rounds so the whole run spans several seconds.
                var floor = profile.RoundFloorMilliseconds - (clock.Elapsed - started).TotalMilliseconds;
                if (round < profile.Rounds && floor > 0) await _pause(TimeSpan.FromMilliseconds(floor), token);
            }
            token.ThrowIfCancellationRequested();
            // Cities are rebuilt from the final samples and ordered by Rank. The date is the local
            // time at which the run finished.
            return new RouteResult(selected, DateTimeOffset.Now, Rank(Enumerable.Range(0, endpoints.Length).Select(City)), accuracy, protocol);
        }
        finally
        {
            // This clears the guard on success, on cancellation and on any failure, so the
            // instance can run again.
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>Median latency, mean difference of successive samples as jitter, and the loss percentage.</summary>
    public static RouteQuality Score(IEnumerable<double?> samples)
    {
        // Worked example: samples [20, null, 30, 25] give successes [20, 30, 25] and ordered [20,
        // 25, 30]. The median is 25, jitter is the mean of |20-30| and |30-25|, which is 7.5, and
        // loss is 1 of 4, which is 25%.
        var all = samples.ToArray();
        var successes = all.Where(s => s is >= 0 && double.IsFinite(s.Value)).Select(s => s!.Value).ToArray();   // drop negative and non-finite samples: they would poison the score
        var ordered = successes.Order().ToArray();
        // An even count averages the two middle values, so [10, 20, 30, 40] gives 25.
        double? median = ordered.Length == 0 ? null
            : ordered.Length % 2 == 1 ? ordered[ordered.Length / 2]
            : (ordered[ordered.Length / 2 - 1] + ordered[ordered.Length / 2]) / 2.0;
        // Jitter pairs consecutive successes in arrival order, with the lost samples skipped, and
        // a single success counts as 0 jitter.
        double? jitter = successes.Length == 0 ? null
            : successes.Length == 1 ? 0
            : successes.Zip(successes.Skip(1), (a, b) => Math.Abs(a - b)).Average();
        // Loss is measured against all samples, invalid ones included, and an empty list reports
        // 0% loss rather than dividing by zero.
        return new RouteQuality(median, jitter,
            all.Length == 0 ? 0 : 100.0 * (all.Length - successes.Length) / all.Length);
    }

    /// <summary>A hard loss threshold: one lucky reply must not outrank a location that
    /// mostly loses the probes. Unanswered targets come last.</summary>
    public static IReadOnlyList<RouteCity> Rank(IEnumerable<RouteCity> results) =>
        results.OrderBy(c => c.Latency is null ? 2 : c.Loss > 20 ? 1 : 0)
            .ThenBy(c => c.Score ?? double.PositiveInfinity)
            .ThenBy(c => c.City, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Provider, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>A plain copy-only text report.</summary>
    public static string CopyText(RouteResult result)
    {
        // The header line lists the regions, the accuracy and the protocol labels, followed by a
        // date line in invariant format with the UTC offset.
        var text = $"Route optimizer — {string.Join(", ", result.Regions)} · {AccuracyLabel(result.Accuracy)} · {ProtocolLabel(result.Protocol)}{Environment.NewLine}Date: {result.Date.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture)}{Environment.NewLine}";
        // Each city gets a one-based numbered line. Answered cities show their rounded latency,
        // jitter and loss; unanswered ones show only their loss.
        return text + string.Join(Environment.NewLine, result.Cities.Select((c, i) =>
            $"{i + 1}. {c.City}, {c.Country} · {c.Provider} · {c.Region} · {c.Method} — " +
            (c.Latency is { } latency ? $"{Format(latency)} ms (±{Format(c.Jitter ?? 0)} ms, {Format(c.Loss)}% loss)" : $"No answer ({Format(c.Loss)}% loss)") +
            (c.SyvoLioServer ? " (SyvoLio server)" : "")));
    }

    /// <summary>True for globally routable addresses. Loopback, RFC1918/ULA,
    /// link-local, CGNAT, multicast, benchmark, relay and documentation ranges
    /// are refused, as well as IPv6 addresses carrying a scope.</summary>
    public static bool IsPublicAddress(IPAddress address)
    {
        // IPv4 is rejected by its leading octets, for example 10.x, 127.x, 172.16-31.x, 192.168.x,
        // 100.64-127.x, 169.254.x and everything from 224 up. A few further fixed prefixes are
        // rejected too, and anything else is public.
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var v = address.GetAddressBytes();
            if (v[0] is 0 or 10 or 127 || v[0] is 169 && v[1] == 254 ||
                v[0] == 172 && v[1] is >= 16 and <= 31 || v[0] == 192 && v[1] == 168 ||
                v[0] == 100 && v[1] is >= 64 and <= 127 || v[0] >= 224 ||
                v[0] == 192 && v[1] == 0 && v[2] is 0 or 2 ||
                v[0] == 192 && v[1] == 168 || v[0] == 198 && (v[1] is 18 or 19 || v[1] == 51 && v[2] == 100) ||
                v[0] == 203 && v[1] == 0 && v[2] == 113 || v[0] == 192 && v[1] == 88 && v[2] == 99)
                return false;
            return true;
        }
        // Anything that is neither IPv4 nor IPv6 fails, and so does any IPv6 address with a
        // non-zero scope id.
        if (address.AddressFamily != AddressFamily.InterNetworkV6 || address.ScopeId != 0) return false;
        var b = address.GetAddressBytes();
        // Only addresses whose top three bits are 001 (2000::/3) can pass. Within that range, the
        // prefixes 2001:0000-2001:01ff, 2001:0db8, 2002 and 3fff with a zero high nibble in the
        // third byte are refused.
        return (b[0] & 0xE0) == 0x20 && !(b[0] == 0x20 && b[1] == 0x01 && (b[2] <= 1 || b[2] == 0x0d && b[3] == 0xb8) ||
            b[0] == 0x20 && b[1] == 0x02 || b[0] == 0x3f && b[1] == 0xff && (b[2] & 0xf0) == 0);
    }

    private static async Task<IPAddress?> Resolve(string host, CancellationToken token)
    {
        if (IPAddress.TryParse(host, out var literal)) return literal;
        // The 5-second lookup limit is linked to the caller's token, so either one can stop the
        // lookup.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(5_000);
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, timeout.Token);
            // Prefer a public address, IPv4 first; otherwise hand back the first answer for the caller to reject.
            return addresses.Where(IsPublicAddress).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault()
                ?? addresses.FirstOrDefault();
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    /// <summary>The ICMP round trip in milliseconds, or null when the host does
    /// not answer or ping fails.</summary>
    private static async Task<double?> ProbeIcmp(IPAddress address, CancellationToken token)
    {
        // The ping wait is 1500 ms. A successful reply reporting 0 ms falls back to the stopwatch,
        // so a very fast host still yields a positive time.
        using var ping = new Ping();
        var clock = Stopwatch.StartNew();
        try
        {
            var reply = await ping.SendPingAsync(address, TimeSpan.FromMilliseconds(1500), null, null, token);
            // Every status other than Success, timeouts included, becomes null and counts as a
            // lost sample.
            return reply.Status == IPStatus.Success ? reply.RoundtripTime > 0 ? reply.RoundtripTime : clock.Elapsed.TotalMilliseconds : null;
        }
        catch (PingException)
        {
            token.ThrowIfCancellationRequested();   // a failed ping is a lost sample
            return null;
        }
        catch (SocketException)
        {
            token.ThrowIfCancellationRequested();   // one target's refusal must not end the whole test
            return null;
        }
    }

    private static async Task<double?> Probe(IPAddress address, int port, CancellationToken token)
    {
        // Each connect attempt gets its own 1500 ms limit, linked to the test's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(1500);
        using var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        var clock = Stopwatch.StartNew();
        try
        {
            await socket.ConnectAsync(address, port, timeout.Token);
            // Latency is the time to complete the TCP handshake. The socket is disposed right
            // after, and no data is sent.
            return clock.Elapsed.TotalMilliseconds;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            return null; // the per-probe timeout reads like a lost sample, not as cancellation of the test
        }
        catch (SocketException)
        {
            return null;
        }
    }

    /// <summary>
    /// The key match is case-sensitive, so "High" is rejected; null is rejected as well.
    /// </summary>
    public static string ValidateAccuracy(string? value) =>
        value is not null && Profiles.ContainsKey(value) ? value :
        throw new ArgumentException("Choose a supported test accuracy.");

    /// <summary>
    /// Only these exact lower-case strings pass, and the value is returned unchanged for chaining.
    /// </summary>
    public static string ValidateProtocol(string? value) =>
        value is "auto" or "icmp" or "tcp" ? value :
        throw new ArgumentException("Choose a supported route analysis protocol.");

    /// <summary>
    /// A missing or non-string JSON value becomes null, which ValidateAccuracy rejects.
    /// </summary>
    public static string ReadAccuracy(JsonNode? value) =>
        ValidateAccuracy(value is JsonValue v && v.TryGetValue<string>(out var s) ? s : null);

    public static string ReadProtocol(JsonNode? value) =>
        ValidateProtocol(value is JsonValue v && v.TryGetValue<string>(out var s) ? s : null);

    /// <summary>
    /// This title-cases the key, for example "medium" becomes "Medium".
    /// </summary>
    public static string AccuracyLabel(string value) =>
        CultureInfo.InvariantCulture.TextInfo.ToTitleCase(value);

    /// <summary>
    /// The fixed protocol values are upper-cased, for example "icmp" becomes "ICMP".
    /// </summary>
    public static string ProtocolLabel(string value) =>
        value is "auto" ? "Automatic (ICMP → TCP)" : value.ToUpperInvariant();

    /// <summary>
    /// The value is rounded to a whole number with halves away from zero, so 12.5 gives "13" and
    /// 7.49 gives "7", using invariant digits.
    /// </summary>
    internal static string Format(double value) => Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>Labels reach native dialogs and the WebView DOM. Reject control,
    /// format, surrogate, private-use and unassigned characters as well as angle
    /// brackets, so a catalog entry cannot smuggle invisible codes into display labels.</summary>
    private static bool PlainLabel(string value) =>
        value is not null && value.EnumerateRunes().Count() is >= 1 and <= 40 && value == value.Trim() && value.EnumerateRunes().All(r =>
        {
            var category = System.Text.Rune.GetUnicodeCategory(r);
            return category is not (UnicodeCategory.Control or UnicodeCategory.Format
                or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
                && r.Value is not (60 or 62);
        });

    /// <summary>Domain/IPv4/IPv6 form for a candidate connection, with strict
    /// label and length validation.</summary>
    public static bool IsSafeHost(string? host)
    {
        // Before any parsing, this rejects blank, overlong, untrimmed and zone-bearing ('%')
        // hosts, as well as "localhost" with or without a trailing dot.
        if (string.IsNullOrWhiteSpace(host) || host.Length > 253 || host.Contains('%') || host != host.Trim() ||
            host.TrimEnd('.').Equals("localhost", StringComparison.OrdinalIgnoreCase)) return false;
        if (IPAddress.TryParse(host, out var literal))
            return IsPublicAddress(literal);
        // A digits-and-dots string that failed to parse as an IP, such as "1.2.3", is rejected
        // rather than treated as a name. One trailing dot is allowed. Each label must be 1-63
        // ASCII letters, digits or hyphens and may not start or end with a hyphen.
        return !host.All(c => char.IsAsciiDigit(c) || c == '.') &&
            (host[^1] == '.' ? host[..^1] : host).Split('.').All(label => label.Length is >= 1 and <= 63 &&
                char.IsAsciiLetterOrDigit(label[0]) && char.IsAsciiLetterOrDigit(label[^1]) &&
                label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'));
    }

    /// <summary>A catalog entry only affects selection, labels, and continent
    /// assignment, so every field is checked before use.</summary>
    public static bool IsSafeEndpoint(RouteEndpoint target)
    {
        // Country must be a plain label here, so catalog entries always carry a display name. The
        // country code must be exactly two upper-case ASCII letters, and the region must match a
        // canonical name exactly.
        return Regions.Contains(target.Region) && PlainLabel(target.Provider) && PlainLabel(target.City) &&
            PlainLabel(target.Country) && target.CountryCode.Length == 2 &&
            target.CountryCode.All(c => c is >= 'A' and <= 'Z') &&
            target.Port is >= 1 and <= 65535 && IsSafeHost(target.Host);
    }
}
