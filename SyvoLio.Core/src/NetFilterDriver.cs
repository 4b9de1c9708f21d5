/*
 * Manages the netfilter2 kernel service by running sc.exe commands and reading their exit codes,
 * which are Win32 errors such as 1060 for a missing service. Remove stops the service, waits for
 * it to report stopped, deletes it and waits for it to disappear. Install always runs Remove
 * first, then registers and starts the driver from the given path. Results flag when Windows must
 * restart before a change takes effect, and DeleteFile defers deleting a locked driver file to the
 * next restart. The command runner is injectable, so these sequences can run without sc.exe.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SyvoLio.Core;

public sealed record DriverResult(bool RebootRequired, string Detail);
public sealed record DriverCommand(int Code, string Output);

public sealed class NetFilterDriver
{
    private readonly Func<string[], Task<DriverCommand>> _command;
    public NetFilterDriver(Func<string[], Task<DriverCommand>> command) => _command = command;

    public static NetFilterDriver Windows() => new(async args =>
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info) ?? throw new IOException("Cannot start Windows service control.");
        // Both streams are read before waiting so a full pipe cannot stall sc.exe; the wait throws
        // a TimeoutException after 10 seconds.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        return new DriverCommand(process.ExitCode, await output + await error);
    });

    public async Task<DriverResult> Remove()
    {
        var stop = await _command(["stop", "netfilter2"]);
        // Codes 1060 and 1062 mean the service is absent or not running; any other failure marks
        // the service for deletion and asks for a restart.
        if (stop.Code is not (0 or 1060 or 1062))
        {
            var del = await _command(["delete", "netfilter2"]);
            if (del.Code is not (0 or 1060 or 1072)) throw new IOException("Cannot schedule removal of the NetFilter service.");
            return new DriverResult(true, "Restart Windows to finish stopping the NetFilter driver. Capture remains off.");
        }
        for (var attempt = 0; attempt < 30; attempt++)
        {
            var query = await _command(["query", "netfilter2"]);
            if (query.Code == 1060) return new DriverResult(false, "NetFilter driver is absent.");
            if (query.Code != 0) throw new IOException("Cannot inspect the NetFilter service.");
            // STATE 1 is the stopped state; the loop checks up to 30 times, 100 apart, before
            // reporting that a restart is needed.
            if (Regex.IsMatch(query.Output, @"STATE\s*:\s*1\b", RegexOptions.CultureInvariant))
            {
                var delete = await _command(["delete", "netfilter2"]);
                if (delete.Code is not (0 or 1060 or 1072)) throw new IOException("Cannot unregister the NetFilter service.");
                // Deletion may finish only after open handles close, so absence (1060) is polled
                // up to 20 times before a restart is requested.
                for (var wait = 0; wait < 20; wait++)
                {
                    if ((await _command(["query", "netfilter2"])).Code == 1060)
                        return new DriverResult(false, "NetFilter driver removed.");
                    await Task.Delay(100);
                }
                return new DriverResult(true, "Restart Windows to finish removing the NetFilter service. Capture remains off.");
            }
            await Task.Delay(100);
        }
        return new DriverResult(true, "Restart Windows to finish stopping NetFilter. Capture remains off.");
    }

    public async Task<DriverResult> Install(string path)
    {
        var removed = await Remove();
        if (removed.RebootRequired) return removed;
        var create = await _command(["create", "netfilter2", "type=", "kernel", "start=", "demand",
                                     "binPath=", path, "DisplayName=", "SyvoLio per-app capture (Netch NetFilter)"]);
        // 1072 means an earlier entry is still marked for deletion, so the name cannot be reused
        // until a restart.
        if (create.Code == 1072) return new DriverResult(true, "Restart Windows before installing the NetFilter driver.");
        if (create.Code != 0) throw new IOException("Cannot register the pinned NetFilter driver. Using your normal connection.");
        var start = await _command(["start", "netfilter2"]);
        // 1056 means the service is already running, which counts as success here.
        if (start.Code is 0 or 1056) return new DriverResult(false, "Netch cannot run at the same time as SyvoLio.");
        // A failed start unregisters the service again; the result of this Remove is not used, and
        // its exceptions propagate.
        await Remove();
        if (start.Code is 1072 or 3010) return new DriverResult(true, "Restart Windows to finish driver setup. Capture remains off.");
        throw new IOException("Windows did not load the pinned NetFilter driver. Using your normal connection.");
    }

    public async Task Start()
    {
        var start = await _command(["start", "netfilter2"]);
        if (start.Code is not (0 or 1056)) throw new IOException("The NetFilter driver is unavailable. Using your normal connection.");
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string source, string? target, uint flags);

    public static bool DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
            return false;
        }
        catch (IOException)
        {
            // 0x00000004 is MOVEFILE_DELAY_UNTIL_REBOOT, and with a null target Windows deletes
            // the file at the next restart; the true return tells the caller the file still
            // exists. Only IOException is handled here, so other failures from File.Delete
            // propagate.
            if (!MoveFileEx(path, null, 0x00000004)) throw new IOException("Cannot schedule driver removal.");
            return true;
        }
    }
}
