/*
 * Runs capture startup in a fixed order, so cancellation can stop it only before or right after
 * library preparation.
 */
namespace SyvoLio.Networking;

internal static class CaptureStartup
{
    // Cancellation is checked before and after library preparation; validation
    // and the watchdog are in place before capture starts.
    internal static void Start(
        Action prepareLibrary, Action validate, Action armWatchdog, Action startCapture, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        prepareLibrary();
        token.ThrowIfCancellationRequested();
        validate();
        // Past this point the token is not checked, so a validate that returns is always followed
        // by arming the watchdog and then starting capture.
        armWatchdog();
        startCapture();
    }
}
