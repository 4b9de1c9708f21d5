/*
 * Guards the current process with a separate watchdog process that kills it when its heartbeat
 * goes stale. The guarded side writes monotonic-tick stamps to a uniquely named file, starts the
 * worker in watch mode inside an owned job, and passes its own pid, start time and file name. Run,
 * in the watchdog, checks that identity, polls the file every 100 ms and kills the owner once the
 * stamp is older than 2 s, or 4 s after cleanup begins. Deleting the heartbeat file, as Dispose
 * does, makes Run exit without killing.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using SyvoLio.Core;

namespace SyvoLio.Networking;

/// <summary>Contained watchdog process that kills the worker once its heartbeat stops.</summary>
internal sealed class CaptureWatchdog : IDisposable
{
    /// <summary>
    /// A Guid in "N" format gives 32 lowercase hex digits, which is exactly what Run's file-name
    /// pattern accepts.
    /// </summary>
    private readonly string _path = Path.Combine(
        TunRuntime.StatePath, "watch-" + Guid.NewGuid().ToString("N") + ".txt");
    private Process? _process;
    private OwnedProcessJob? _job;
    private int _cleanupStarted;

    internal void Start()
    {
        // A stamp must exist before the watchdog starts, because Run returns at once without
        // watching if the file is missing.
        Pulse();
        using Process owner = Process.GetCurrentProcess();
        // The pid and start-time ticks together identify this process, so Run can tell it apart
        // from a later process that reuses the pid.
        _job = new OwnedProcessJob();
        _process = _job.StartContained(TunRuntime.WorkerPath,
            ["--watch-capture", owner.Id.ToString(CultureInfo.InvariantCulture),
             owner.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
             Path.GetFileName(_path)]);
    }

    internal void Pulse()
    {
        // Throws once the watchdog has exited, so callers learn the process is no longer guarded.
        if (_process?.HasExited == true) throw new IOException("Capture watchdog stopped.");
        CaptureHeartbeat.Write(_path, Environment.TickCount64);
    }

    internal void BeginCleanup()
    {
        // The cleanup marker gives the worker a longer deadline; if cleanup
        // still stalls, the watchdog kills the worker.
        if (Interlocked.Exchange(ref _cleanupStarted, 1) != 0) return;
        File.WriteAllText(_path + ".cleanup", "");
        // A fresh stamp makes the longer 4000 ms deadline count from the start of cleanup.
        CaptureHeartbeat.Write(_path, Environment.TickCount64);
    }

    internal static async Task<int> Run(string[] args)
    {
        // Expects the mode flag, owner pid, owner start ticks and heartbeat file name; the pattern
        // stops the name from pointing outside the state directory.
        if (args.Length != 4 || !int.TryParse(args[1], out int pid) ||
            !long.TryParse(args[2], out long ownerStartTicks) ||
            !Regex.IsMatch(args[3], "^watch-[0-9a-f]{32}\\.txt$")) throw new ArgumentException("Invalid capture watchdog.");

        using Process worker = Process.GetProcessById(pid);
        if (worker.StartTime.ToUniversalTime().Ticks != ownerStartTicks ||
            worker.MainModule?.FileName != TunRuntime.WorkerPath) throw new IOException("Unexpected capture owner.");
        string path = Path.Combine(TunRuntime.StatePath, args[3]);
        TunRuntime.RequireProtectedPath(path);
        // Starting from the watchdog's own clock gives the owner a full deadline before its first
        // stamp is read.
        long last = Environment.TickCount64;
        while (!worker.HasExited)
        {
            try
            {
                // A missing file means the owner disposed the watchdog, so Run ends without
                // killing.
                if (!File.Exists(path)) return 0;
                long? stamp = CaptureHeartbeat.Read(path);
                // Monotonic-clock ticks; anything from a different boot era is discarded.
                last = Newest(last, stamp, Environment.TickCount64);
            }
            catch (IOException) { }
            // Example: the last valid stamp is 10000 and the clock reads 12100, so the age is
            // 2100, which exceeds 2000 and the owner is killed; with a cleanup marker the kill
            // waits until the clock passes 14000.
            int deadline = File.Exists(path + ".cleanup") ? 4000 : 2000;
            if (Environment.TickCount64 - last > deadline)
            {
                try
                {
                    // Logging failures are swallowed so that the kill still happens.
                    string log = Path.Combine(TunRuntime.StatePath, "worker.log");
                    DiagnosticLogs.Append(log, DateTimeOffset.UtcNow.ToString("O") +
                        " watchdog-kill pid=" + pid + " pulseAgeMs=" +
                        (Environment.TickCount64 - last) + " deadlineMs=" + deadline + Environment.NewLine);
                }
                catch (Exception cause) when (cause is IOException or UnauthorizedAccessException) { }
                worker.Kill();
                await worker.WaitForExitAsync();
                // Removes both files after the kill, since the owner can no longer run its own
                // Dispose.
                File.Delete(path);
                File.Delete(path + ".cleanup");
                return 0;
            }
            await Task.Delay(100);
        }
        // The owner exited on its own, so the watchdog only removes the leftover files.
        File.Delete(path);
        File.Delete(path + ".cleanup");
        return 0;
    }

    /// <summary>
    /// A stamp replaces the last valid one only if it is not ahead of the clock and not older than
    /// it; a missing or unparsable stamp keeps the last one.
    /// </summary>
    internal static long Newest(long last, long? stamp, long now) =>
        stamp is not null && stamp <= now && stamp >= last ? stamp.Value : last;

    public void Dispose()
    {
        // Deleting the heartbeat file first lets a running watchdog return at its next poll
        // instead of killing; the job is disposed after that.
        File.Delete(_path);
        File.Delete(_path + ".cleanup");
        _job?.Dispose();
        _job = null;
        _process?.Dispose();
        _process = null;
    }
}
