/*
 * Holds the time of the next library check, which stays null until Reset runs.
 */
using System;

namespace SyvoLio.Desktop;

/// <summary>The next library check, at ten to thirty minutes after a result.</summary>
internal sealed class LibraryRefreshSchedule(TimeProvider clock, Func<double> random)
{
    private TimeProvider _clock = clock;
    private Func<double> _random = random;
    internal DateTimeOffset? Next { get; private set; }

    internal bool Due => Next is DateTimeOffset at && _clock.GetUtcNow() >= at;

    internal void Reset()
    {
        // A random value clamped to 0..1 spreads the delay over 10 to 30 minutes. For example, 0.5
        // gives 20 minutes.
        Next = _clock.GetUtcNow() + TimeSpan.FromMinutes(10
            + 20 * Math.Clamp(_random(), 0, 1));
    }
}
