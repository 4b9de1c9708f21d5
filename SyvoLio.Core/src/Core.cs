/*
 * Summarizes warn, error and fatal lines from the routing engine's log into counts per failure
 * kind plus a short tail of scrubbed lines, reading at most the last 128 KB of the file.
 * BoundedCoreLogSummary runs that read on a worker thread, shares one in-flight read among
 * callers, and returns an unavailable summary on failure or timeout. The other helpers rotate and
 * delete local log files, shorten a troubleshooting report in stages until its JSON fits 64 KB,
 * and pick live or lab endpoints from a marker file checked against the machine's BIOS details.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SyvoLio.Core;

/// <summary>
/// Counts cover every classified line; Lines holds only the most recent kept lines, and Reason is
/// set only on the unavailable placeholder.
/// </summary>
public sealed record CoreLogSummary(
    int AttributionRejects,
    int DialTimeouts,
    int RefusedOrReset,
    int Others,
    string[] Lines,
    bool Truncated,
    string? Reason = null)
{
    /// <summary>
    /// Builds a new instance on each access with zero counts and no lines, so callers can tell it
    /// apart from an empty log only by Reason.
    /// </summary>
    public static CoreLogSummary Unavailable => new(0, 0, 0, 0, [], false, "unavailable");
}

public static class CoreLogSummaries
{
    public const int MaximumBytes = 128 * 1024;

    /// <summary>
    /// Lines matching credential keywords, proxy URI schemes or any run of 20 or more base64-style
    /// characters are never kept; the 50 ms timeout makes a pathological line throw rather than
    /// stall.
    /// </summary>
    private static readonly Regex Sensitive = new(
        @"password|secret|psk|authorization|bearer|ss://|shadowsocks://|[A-Za-z0-9+/]{20,}={0,2}",
        RegexOptions.IgnoreCase,
        TimeSpan.FromMilliseconds(50));

    public static CoreLogSummary Parse(string text, bool truncated = false)
    {
        var reject = 0;
        var dial = 0;
        var refused = 0;
        var other = 0;
        var lines = new Queue<string>();
        foreach (var line in text.Split('\n'))
        {
            // Only lines holding warn, error or fatal as whole words are classified; all other
            // lines count nowhere.
            if (!Regex.IsMatch(
                line,
                @"\b(warn|error|fatal)\b",
                RegexOptions.IgnoreCase))
            {
                continue;
            }
            // Strips control and Unicode format characters before any matching, which also removes
            // the carriage return of CRLF lines and joins keywords split by invisible characters.
            var safe = new string(line.Where(c =>
                !char.IsControl(c) && char.GetUnicodeCategory(c) !=
                System.Globalization.UnicodeCategory.Format
            ).ToArray());
            // Sensitive lines and lines containing braces still raise Others but are not stored.
            if (Sensitive.IsMatch(safe) || safe.Contains('{') || safe.Contains('}')) { other++; continue; }
            var l = safe.ToLowerInvariant();
            // Order decides the category: 'warn process not found, timed out' counts as a reject,
            // not a dial timeout.
            if (l.Contains("process")
                && (l.Contains("reject") || l.Contains("not found")
                    || l.Contains("attribution")))
            {
                reject++;
            }
            else if (l.Contains("timeout") || l.Contains("timed out")
                || l.Contains("deadline exceeded"))
            {
                dial++;
            }
            else if (l.Contains("refused") || l.Contains("reset")) refused++;
            else other++;
            // Each kept line is cut to 320 characters, and the queue drops its oldest entry past
            // 20, so Lines is the latest 20 stored lines.
            lines.Enqueue(safe[..Math.Min(320, safe.Length)]);
            if (lines.Count > 20) lines.Dequeue();
        }
        return new(reject, dial, refused, other, lines.ToArray(), truncated);
    }

    public static CoreLogSummary Read(string path)
    {
        // Read, write and delete sharing lets the engine keep writing or rotating the file while
        // it is summarized.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        var trimmed = stream.Length > MaximumBytes;
        // A longer file is read from exactly 128 KB before its end; the loop below fills the
        // buffer until it is full or the stream ends.
        if (trimmed) stream.Seek(-MaximumBytes, SeekOrigin.End);
        var bytes = new byte[MaximumBytes];
        var total = 0;
        while (total < bytes.Length)
        {
            var count = stream.Read(bytes, total, bytes.Length - total);
            if (count == 0) break;
            total += count;
        }
        var text = Encoding.UTF8.GetString(bytes, 0, total);
        if (trimmed)
        {
            // After a seek the window may start mid-line or mid-character, so everything through
            // the first newline is dropped; a window with no newline yields empty text.
            var first = text.IndexOf('\n');
            text = first < 0 ? "" : text[(first + 1)..];
        }
        return Parse(text, trimmed);
    }
}

/// <summary>
/// Holds at most one read task: a caller arriving while a read runs awaits that same task instead
/// of starting another.
/// </summary>
public sealed class BoundedCoreLogSummary(Func<CoreLogSummary> read)
{
    private readonly object _gate = new();
    private Task<CoreLogSummary>? _pending;

    public async Task<CoreLogSummary> ReadAsync(TimeSpan? budget = null)
    {
        Task<CoreLogSummary> task;
        lock (_gate)
        {
            // A new read starts only when none exists or the previous one has finished, so a hung
            // read is never duplicated.
            if (_pending is null || _pending.IsCompleted)
                _pending = Task.Run(() =>
                {
                    try { return read(); }
                    catch { return CoreLogSummary.Unavailable; }
                });
            task = _pending;
        }
        // Waits up to the budget, two seconds by default; on timeout the read keeps running, this
        // caller gets Unavailable, and the next caller reuses the unfinished task.
        try { return await task.WaitAsync(budget ?? TimeSpan.FromSeconds(2)); }
        catch { return CoreLogSummary.Unavailable; }
    }
}

public static class DiagnosticLogs
{
    public const int CoreLogsKept = 5;
    public const long WorkerLogLimit = 1024 * 1024;
    private static readonly string[] WorkerLogs = ["worker.log", "worker.log.1"];
    /// <summary>
    /// Lists only top-level matches and skips reparse points, so linked entries are never pruned or
    /// deleted through this listing.
    /// </summary>
    private static IEnumerable<FileInfo> Files(string directory, string pattern)
        => new DirectoryInfo(directory).EnumerateFiles(pattern,
            SearchOption.TopDirectoryOnly).Where(f =>
                !f.Attributes.HasFlag(FileAttributes.ReparsePoint));

    private static bool TryDelete(FileInfo file)
    {
        try { file.Delete(); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Keeps the newest files by last write time, ties broken by descending name, and tries to
    /// delete the rest; with keep 4 and six core logs, the two oldest go.
    /// </summary>
    public static void PruneCoreLogs(string directory, int keep = 4)
    {
        foreach (var stale in Files(directory, "core-*.log")
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ThenByDescending(f => f.Name, StringComparer.Ordinal)
            .Skip(keep))
        {
            TryDelete(stale);
        }
    }
    public static void Append(string path, string text,
        long limit = WorkerLogLimit)
    {
        try
        {
            var current = new FileInfo(path);
            // Rotates when current size plus the new text would pass the limit, overwriting any
            // old .1 file; a 1,048,000-byte log plus 600 characters exceeds 1,048,576 and is moved
            // aside first.
            if (current.Exists
                && !current.Attributes.HasFlag(FileAttributes.ReparsePoint)
                && current.Length + text.Length > limit)
                File.Move(path, path + ".1", true);
        }
        catch (Exception e) when (e is IOException
            or UnauthorizedAccessException)
        {
            // The current bounded window is more useful than losing diagnostics
            // to rotation races while the worker is still closing.
        }
        // Runs even when rotation failed; its own IO errors reach the caller.
        File.AppendAllText(path, text);
    }
    // Deleting several files can exhaust time, disk handles, or one invalid
    // reparse entry. Whatever succeeds still leaves the user's cleanup safe.
    public static int DeleteAll(string directory)
    {
        if (!Directory.Exists(directory)) return 0;
        // Returns how many files were actually deleted, counting core logs plus each worker log
        // that exists and is not a reparse point.
        return Files(directory, "core-*.log")
            .Concat(WorkerLogs.Select(name => new FileInfo(Path.Combine(directory, name))).Where(f =>
                f.Exists && !f.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            .Count(TryDelete);
    }
}

public static class DiagnosticReports
{
    public const int MaximumBytes = 64 * 1024;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // A valid support report must not exceed the advertised transport limit.
    // Reduce the least important, log-derived details first and fail closed if
    // an implausibly large identity/result payload remains over the limit.
    public static TroubleshootReport Bound(TroubleshootReport report)
    {
        // A cut value gains a 12-character marker, so it ends up longer than the limit.
        static string Cap(string value, int limit)
            => value.Length <= limit ? value : value[..limit] + " [truncated]";
        static DiagnosticAttempt Attempt(DiagnosticAttempt a, int limit)
            => a with { Detail = Cap(a.Detail, limit) };
        static DiagnosticCheck Check(DiagnosticCheck c, int limit)
            => c with
            {
                Title = Cap(c.Title, limit),
                Detail = Cap(c.Detail, limit),
                Attempts = c.Attempts.Select(a => Attempt(a, limit)).ToArray()
            };
        // Reports whose web-style JSON already fits are returned unchanged.
        if (JsonSerializer.SerializeToUtf8Bytes(report, Json).Length <= MaximumBytes) return report;

        // The first reduction always drops stored log lines and marks the log truncated while
        // keeping its counts.
        var candidate = report with
        {
            CoreLog = report.CoreLog is null ? null : report.CoreLog with
            {
                Lines = [],
                Truncated = true
            }
        };
        // Each pass caps the previous candidate more tightly and remeasures; the first pass that
        // fits is returned.
        int[] limits = [512, 160, 64];
        foreach (var limit in limits)
        {
            var environment = candidate.Environment;
            // Check text, adapter names, security products, proxy strings and up to 15 notes are
            // capped to the current limit, with a shortening note placed first.
            candidate = candidate with
            {
                Checks = candidate.Checks.Select(c => Check(c, limit)).ToArray(),
                Environment = environment with
                {
                    OtherAdapters = environment.OtherAdapters
                        .Select(value => Cap(value, limit)).ToArray(),
                    SecurityProducts = environment.SecurityProducts.Select(p => p with
                    {
                        Name = Cap(p.Name, limit),
                        State = Cap(p.State, limit)
                    }).ToArray(),
                    WinInetProxy = Cap(environment.WinInetProxy, limit),
                    WinHttpProxy = Cap(environment.WinHttpProxy, limit),
                    Notes =
                    [
                        "Optional evidence shortened to fit the 64 KB report limit.",
                        .. report.Environment.Notes.Take(15).Select(value => Cap(value, limit))
                    ]
                }
            };
            if (JsonSerializer.SerializeToUtf8Bytes(candidate, Json).Length <= MaximumBytes)
                return candidate;
        }
        // Reached only when the 64-character pass still exceeds 64 KB.
        throw new IOException("Report too large to send. Copy it instead.");
    }
}

public static class DiagnosticTargets
{
    /// <summary>
    /// Release builds and machines without the marker always use live endpoints; once a marker
    /// exists, a wrong machine or bad content throws instead of falling back.
    /// </summary>
    public static bool Isolated
    {
        get
        {
            if (TunRuntime.IsRelease) return false;
            var marker = Path.Combine(TunRuntime.DirectoryPath, "isolated-diagnostics");
            if (!File.Exists(marker)) return false;
            // A missing manufacturer value, or one not naming the lab's hypervisor vendor, throws.
            if (Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
                    "SystemManufacturer", "")?.ToString() is not { } maker
                || !maker.Contains("VMware", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Isolated diagnostics require the VMware lab.");
            TunRuntime.RequireProtectedPath(marker, false);
            // A marker over 8 bytes is read as empty text and rejected; otherwise its trimmed
            // content must be exactly 1.
            var text = new FileInfo(marker).Length <= 8 ? File.ReadAllText(marker) : "";
            if (text.Trim() != "1")
                throw new IOException("Invalid isolated diagnostic marker.");
            return true;
        }
    }
    /// <summary>
    /// Evaluated on every access, so each read repeats the marker and registry checks and may
    /// throw.
    /// </summary>
    public static Uri Api => Isolated
        ? new("https://api.troubleshoot.invalid:18443")
        : new("https://syvolio.vendor.example");
    public static Uri Reference => Isolated
        ? new("https://reference.troubleshoot.invalid:18444")
        : new("https://www.cloudflare.com");
}
