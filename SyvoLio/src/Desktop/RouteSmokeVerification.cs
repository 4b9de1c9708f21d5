/*
 * Checks and summarises latency results per location. The helpers are stateless and read rows in
 * the order given, so the caller's ordering decides `top` and the winner.
 */
namespace SyvoLio.Desktop;

internal sealed record RouteSmokeRow(
    string City,
    string Country,
    string Provider,
    string Region,
    string Method,
    double? Median,
    double? Jitter,
    double Loss,
    bool SyvoLioServer);

internal static class RouteSmokeVerification {
    internal static object Stats(IReadOnlyList<RouteSmokeRow> rows, string winner, double durationSeconds) =>
        new {
            durationSeconds,
            locations = rows.Count,
            syvoLioServers = rows.Count(r => r.SyvoLioServer),
            icmp = rows.Count(r => r.Method == "ICMP"),
            tcp = rows.Count(r => r.Method == "TCP"),
            syvoLioServerRows = rows.Count(r => r.SyvoLioServer),
            unstableShownWithLocation = rows.Where(r => r.SyvoLioServer).All(r => r.Provider == "SyvoLio"),
            winner,
            top = rows.Take(5).ToArray()
        };

    /// <summary>
    /// True only for a non-empty list whose rows all use listed regions and where every listed
    /// region has at least one row; regions EU and US with only EU rows fails.
    /// </summary>
    internal static bool RegionsMatch(IReadOnlyList<RouteSmokeRow> rows, IReadOnlyList<string> regions) =>
        rows.Count > 0 && rows.All(r => regions.Contains(r.Region)) && regions.All(region => rows.Any(r => r.Region == region));

    /// <summary>
    /// A protocol of "icmp" or "tcp" needs every row on that method; any other value accepts rows
    /// of either method.
    /// </summary>
    internal static bool MethodsMatch(IReadOnlyList<RouteSmokeRow> rows, string protocol) =>
        rows.Count > 0 && rows.All(r => protocol == "icmp" ? r.Method == "ICMP" : protocol == "tcp" ? r.Method == "TCP" : r.Method is "ICMP" or "TCP");

    /// <summary>
    /// The limits include their end points: low allows up to 30 s, high up to 120 s, and any other
    /// accuracy always passes.
    /// </summary>
    internal static bool WithinBudget(string accuracy, double seconds) => accuracy switch { "low" => seconds <= 30, "high" => seconds <= 120, _ => true };

    /// <summary>
    /// Takes the first row with a median, so order matters; a median of 23.5 with loss 25 gives "24
    /// ms · Unstable", because rounding goes away from zero and loss must exceed 20.
    /// </summary>
    internal static string Winner(IReadOnlyList<RouteSmokeRow> rows) => rows.FirstOrDefault(r => r.Median is not null) is { } r
        ? $"Best location for you: {r.City}, {r.Country} · {r.Provider} — {Math.Round(r.Median!.Value, MidpointRounding.AwayFromZero):0} ms{(r.Loss > 20 ? " · Unstable" : "")}"
        : rows.Count > 0 ? "No locations answered" : "No locations in these regions";
}
