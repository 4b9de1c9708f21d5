/*
 * Turns recurring connection-spike warnings into hedged one-line text and picks at most one of
 * them to notify. ConnectionWarning.Summary builds its wording from the record's own fields.
 * ConnectionWarningNotice.Take filters the caller's warnings down to active, high-confidence ones
 * and returns the top one only on the first successful claim. The claim flag is the only shared
 * state, and it is kept per notifier instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SyvoLio.Core;

// A connection-health warning: a regular spike pattern found in passive observations
// (DNS answer-time spikes, a gateway that keeps losing probes). It is a statistical
// CLAIM, never proof of a specific cause, so it carries a Confidence and hedged wording.
public sealed record ConnectionWarning(
    string Id,
    string Scope,
    string[] Targets,
    double IntervalSeconds,
    double? PeakMilliseconds,
    double DurationSeconds,
    int Confidence,
    int Events,
    long FirstAt,
    long LastAt,
    bool Ended,
    string Hint)
{
    public string Summary
    {
        get
        {
            var ended = Ended ? "Ended · " : "";
            // A null peak means the spikes include failed probes with no timing, so the text says
            // that instead of giving milliseconds.
            var peak = PeakMilliseconds is { } ms ? $"up to {ms:F0} ms, " : "including failed probes, ";
            // F0 rounds, so an interval of 29.6 s reads as about every 30 s.
            return $"{ended}Regular spikes seem to repeat about every {IntervalSeconds:F0} s on {Scope}, " +
                   $"{peak}about {DurationSeconds:F1} s long; {Confidence}% confidence ({Events} events). {Hint}";
        }
    }
}

// Raises at most one still-active warning of at least 90% confidence per instance.
// Take() returns the most confident such warning the first time one is present, then
// null on every later call, so a running spike does not re-notify every poll; thread-safe.
public sealed class ConnectionWarningNotice
{
    private int _claimed;

    public ConnectionWarning? Take(IEnumerable<ConnectionWarning> warnings)
    {
        // OrderByDescending is stable, so ties in confidence keep their input order. An empty or
        // all-ended sequence gives null without using up the claim.
        var w = warnings.Where(candidate => !candidate.Ended && candidate.Confidence >= 90)
                        .OrderByDescending(candidate => candidate.Confidence)
                        .FirstOrDefault();
        if (w is null || Interlocked.CompareExchange(ref _claimed, 1, 0) != 0) return null;
        return w; // first warning over the bar; none once it is claimed (even after it ends)
    }
}
