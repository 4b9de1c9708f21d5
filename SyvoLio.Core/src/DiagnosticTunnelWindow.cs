/*
 * Checks that a diagnostic window ran its full interval and got a fresh report, and formats the
 * countdown text.
 */
namespace SyvoLio.Core;

public static class DiagnosticTunnelWindow
{
    public static bool Ready(long? createdAt, long observedAt, long? reportedAt, long requiredReportAt, int intervalSeconds)
    {
        // A null reportedAt fails every comparison; e.g. created 100, interval 10, observed 112,
        // reported 111 passes.
        return createdAt is not null &&
            observedAt - createdAt >= intervalSeconds &&
            reportedAt >= createdAt + intervalSeconds &&
            reportedAt >= requiredReportAt &&
            reportedAt <= observedAt &&
            observedAt - reportedAt <= intervalSeconds + 5;
    }

    public static string WaitingDetail(int seconds)
    {
        return $"Waiting for server data… {Math.Max(1, seconds)} s";
    }
}
