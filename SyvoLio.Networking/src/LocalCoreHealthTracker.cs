/*
 * Decides when the local core's controller has stopped answering for long enough to stop capture.
 * A live core is checked every 2 s; after a failed check the next one follows 500 ms later, and
 * three failures in a row end capture. One pass clears the count.
 */
namespace SyvoLio.Networking;

internal sealed class LocalCoreHealthTracker
{
    private const int StopAfter = 3;
    private int _failures;

    /// <summary>
    /// Environment.TickCount64 before which the supervisor starts no check; 0 checks at once.
    /// </summary>
    internal long NextCheckAt { get; private set; }

    /// <summary>
    /// True when this was the third failure in a row; the caller then stops capture.
    /// </summary>
    internal bool Record(bool ok, long now)
    {
        _failures = ok ? 0 : _failures + 1;
        NextCheckAt = now + (ok ? 2000 : 500);
        return _failures >= StopAfter;
    }
}
