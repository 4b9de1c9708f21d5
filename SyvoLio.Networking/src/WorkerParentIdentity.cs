/*
 * Ties the worker's life to the desktop process that launched it. Run opens that Process from the
 * pid on its command line while the desktop is still waiting on the pipe, and the pipe check then
 * confirms it; the open handle keeps naming that same process even if Windows later reuses the
 * number.
 */
using System.Diagnostics;

namespace SyvoLio.Networking;

internal static class WorkerParentIdentity
{
    /// <summary>
    /// Returns once the parent has exited, or quietly once token is cancelled because the worker
    /// is ending on its own.
    /// </summary>
    internal static async Task ExitWhenParentStops(Process parent, CancellationToken token)
    {
        try { await parent.WaitForExitAsync(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
}
