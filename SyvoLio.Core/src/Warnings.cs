/*
 * Keeps two time-pruned sample lists under one lock: a shorter window of up to 12000 samples for
 * snapshots, and a longer window of up to 24000 from which connection warnings are computed and
 * cached. Removing targets resets that cache so stale warnings are not returned.
 */
namespace SyvoLio.Core;

public sealed record DirectSample(
    long Time,
    string Method,
    double? Latency,
    bool Success,
    string Target,
    string Label,
    int? PhysicalInterfaceIndex = null);

public sealed class DirectSamples
{
    public const int Maximum = 12000;
    private readonly List<DirectSample> _samples = new();
    private readonly List<DirectSample> _warningSamples = new();
    private long _warningsAt = long.MinValue;
    private ConnectionWarning[] _warnings = Array.Empty<ConnectionWarning>();

    public void Add(DirectSample sample)
    {
        lock (_samples)
        {
            // Pruning is relative to the new sample's time, not a clock, so a sample far ahead in
            // time discards everything more than 900,000 older than it.
            _samples.RemoveAll(s => s.Time < sample.Time - 900_000);
            _samples.Add(sample);
            // Once the cap is exceeded the oldest entries are dropped first, since samples are
            // appended in arrival order.
            if (_samples.Count > Maximum) _samples.RemoveRange(0, _samples.Count - Maximum);
            _warningSamples.RemoveAll(s => s.Time < sample.Time - 1_860_000);
            _warningSamples.Add(sample);
            if (_warningSamples.Count > Maximum * 2) _warningSamples.RemoveRange(0, _warningSamples.Count - Maximum * 2);
        }
    }

    public void ClearTarget(string target)
    {
        lock (_samples)
        {
            _samples.RemoveAll(s => s.Target == target);
            _warningSamples.RemoveAll(s => s.Target == target);
            _warningsAt = long.MinValue;
            _warnings = Array.Empty<ConnectionWarning>();
        }
    }

    public void RetainTargets(IReadOnlySet<string> targets)
    {
        lock (_samples)
        {
            _samples.RemoveAll(s => !targets.Contains(s.Target));
            // The cache is reset only when warning samples were actually removed.
            if (_warningSamples.RemoveAll(s => !targets.Contains(s.Target)) > 0)
            {
                _warningsAt = long.MinValue;
                _warnings = Array.Empty<ConnectionWarning>();
            }
        }
    }

    public ConnectionWarning[] Warnings(long now)
    {
        lock (_samples)
        {
            // Warnings are recomputed when never computed, after 5000 or more has passed, or when
            // time went backwards; if computed at 10,000, a call at 14,999 gets the cached result
            // and a call at 15,000 recomputes.
            if (_warningsAt == long.MinValue || now - _warningsAt >= 5000 || now < _warningsAt)
            {
                _warningSamples.RemoveAll(s => s.Time < now - 1_860_000);
                _warnings = ConnectionWarnings.Detect(_warningSamples, now);
                _warningsAt = now;
            }
            // A copy is returned so callers cannot alter the cached array.
            return _warnings.ToArray();
        }
    }

    public DirectSample[] Snapshot(long now)
    {
        lock (_samples)
        {
            _samples.RemoveAll(s => s.Time < now - 900_000);
            return _samples.ToArray();
        }
    }
}
