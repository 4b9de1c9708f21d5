/*
 * Immutable records carry diagnostic results: attempts nest in checks, a check can ride on tunnel
 * traffic evidence, and clock samples reduce to one clock estimate. Best drops unusable clock
 * samples, orders the rest by round trip and derives the offset from the fastest.
 */
using System.Text.Json.Serialization;

namespace SyvoLio.Core;

public sealed record DiagnosticAttempt(
    bool Success,
    double Milliseconds,
    string Detail,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? StartedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] long? CompletedAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Stage = null);

public sealed record DiagnosticCheck(
    string Id,
    string Title,
    string State,
    string Detail,
    DiagnosticAttempt[]? Attempts = null)
{
    /// <summary>
    /// A check built without attempts holds an empty list.
    /// </summary>
    public DiagnosticAttempt[] Attempts { get; init; } = Attempts ?? [];
}

public sealed record TunnelEvidence(
    string LeaseId,
    string[] Apps,
    string Location,
    ulong ClientUpload,
    ulong ClientDownload,
    ulong NodeUpload,
    ulong NodeDownload,
    long? FirstReportAt,
    long? LastReportAt,
    bool WindowComplete,
    string Detail,
    DiagnosticCheck? DirectTcp = null);

public sealed record ClockEvidence(
    double OffsetMilliseconds,
    double RoundTripMilliseconds,
    int Samples);

public sealed record ClockSample(
    long ServerTimeMilliseconds,
    double LocalSendMilliseconds,
    double RoundTripMilliseconds);

public static class DiagnosticClocks
{
    public static ClockEvidence? Best(IEnumerable<ClockSample> samples)
    {
        // A sample counts only with a positive server time, finite local times and a non-negative
        // round trip.
        var best = samples
            .Where(s => s.ServerTimeMilliseconds > 0 &&
                        double.IsFinite(s.LocalSendMilliseconds) &&
                        double.IsFinite(s.RoundTripMilliseconds) &&
                        s.RoundTripMilliseconds >= 0)
            .OrderBy(s => s.RoundTripMilliseconds)
            .ToArray();
        // Empty input or all-rejected samples yield null.
        if (best.Length == 0) return null;
        // The server is assumed to stamp at mid-trip: server 10000, send 9900, trip 40 gives 10000
        // − (9900 + 20) = 80 ms offset; Samples counts only valid samples.
        return new(
            best[0].ServerTimeMilliseconds -
                (best[0].LocalSendMilliseconds + best[0].RoundTripMilliseconds / 2),
            best[0].RoundTripMilliseconds,
            best.Length);
    }
}
