/*
 * Decides, from the supervisor's endpoint checks, when one outbound's capture is withdrawn and
 * when it is re-armed. Two failed checks in a row withdraw it, and two passed checks in a row
 * re-arm it, so a single lost probe never moves apps between paths. A healthy endpoint is checked
 * every 5 s and a failing one again after 1 s; while withdrawn, each further failure doubles the
 * wait from 2 s up to 30 s, and a pass brings the next check back to 1 s.
 */
namespace SyvoLio.Networking;

internal enum CaptureHealthTransition { None, Withdrawn, Rearmed }

/// <summary>
/// Log is true exactly when the capture state changed, so each withdrawal and re-arm is logged
/// once.
/// </summary>
internal readonly record struct CaptureHealthDecision(CaptureHealthTransition Transition, bool Log);

internal sealed class CaptureHealthTracker
{
    private const int WithdrawAfter = 2, RearmAfter = 2;
    private int _failures, _passes;

    internal bool Withdrawn { get; private set; }
    /// <summary>
    /// Unix milliseconds of the latest withdrawal; kept after a re-arm so status can show it.
    /// </summary>
    internal long? LastWithdrawnAt { get; private set; }
    /// <summary>
    /// Environment.TickCount64 before which the supervisor starts no check; 0 checks at once.
    /// </summary>
    internal long NextCheckAt { get; private set; }

    internal CaptureHealthDecision Record(bool success, long nowTicks, long nowUnixMs)
    {
        if (success) { _passes++; _failures = 0; }
        else { _failures++; _passes = 0; }
        var transition = CaptureHealthTransition.None;
        if (!Withdrawn && _failures >= WithdrawAfter)
        {
            Withdrawn = true;
            LastWithdrawnAt = nowUnixMs;
            transition = CaptureHealthTransition.Withdrawn;
        }
        else if (Withdrawn && _passes >= RearmAfter)
        {
            Withdrawn = false;
            transition = CaptureHealthTransition.Rearmed;
        }
        // Example: withdrawn at the second failure waits 2000 ms, the third 4000 ms, and from the
        // sixth on 30000 ms.
        NextCheckAt = nowTicks + (success ? Withdrawn ? 1000 : 5000
            : Withdrawn ? Math.Min(30_000, 2000L << Math.Min(_failures - WithdrawAfter, 4)) : 1000);
        return new(transition, transition != CaptureHealthTransition.None);
    }
}
