/*
 * Grades how far the PC clock is off and phrases it for the user: an offset above 30 s blocks and
 * one of 10 s or more warns, so exactly 30 s only warns.
 */
using System.Runtime.CompilerServices;
namespace SyvoLio.Core;

public static class ClockGuard
{
    public static bool Blocked(ClockEvidence? clock) => clock is not null && Math.Abs(clock.OffsetMilliseconds) > 30000;
    public static bool Warning(ClockEvidence? clock) => clock is not null && Math.Abs(clock.OffsetMilliseconds) >= 10000;
    public static string Duration(double milliseconds)
    {
        // Offsets round to whole seconds, at least 1: 5025000 ms gives 5025 s, shown as 1 h 23
        // min, and 90000 ms gives 1 min 30 s.
        long total = (long)Math.Max(1, Math.Round(Math.Abs(milliseconds) / 1000.0));
        if (total >= 60)
            return total >= 3600 ? $"{total / 3600} h {(total % 3600) / 60} min" : $"{total / 60} min {total % 60} s";
        return $"{total} s";
    }
    public static string Title(ClockEvidence clock) => "Your PC clock is " + Duration(clock.OffsetMilliseconds) + " " + (clock.OffsetMilliseconds > 0 ? "behind" : "ahead");
    public static string CardError(ClockEvidence clock) => "PC clock is " + Compact(Math.Max(1, Math.Round(Math.Abs(clock.OffsetMilliseconds)/1000)) * 1000) + " off";
    static string Compact(double milliseconds)
    {
        // Keeps only the largest unit, so 5025 s shows as 1 h.
        long seconds = (long)(milliseconds / 1000);
        return seconds >= 3600 ? $"{seconds / 3600} h" : seconds >= 60 ? $"{seconds / 60} min" : $"{seconds} s";
    }
}
