/*
 * Keeps a small log of failed control-server calls and worker diagnostics in client-api.log in the
 * client's folder. Append writes one line, Write formats and appends an API failure and returns the
 * line for the Diagnostic event, and Summary turns the failures still in the file into one check
 * for the troubleshoot report. Lines carry only the endpoint, status, exception type and flags,
 * never tokens or bodies. The file is capped: once it passes 256 KiB the older half is dropped.
 * A failure to write the log is ignored, so logging never breaks a server call.
 */
using System.IO;
using System.Net;
using System.Text;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

internal sealed class ClientApiLog(string directory)
{
    internal const long MaximumBytes = 256 * 1024;
    private const string FailureMarker = " api-failed ";
    private readonly string _path = Path.Combine(directory, "client-api.log");
    private readonly object _sync = new();

    /// <summary>
    /// Control characters become spaces and a line is cut at 1000 characters, so one entry is
    /// always one line.
    /// </summary>
    public void Append(string line)
    {
        var text = new string([.. line.Take(1000).Select(c => char.IsControl(c) ? ' ' : c)]);
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(_path, text + "\n", Encoding.UTF8);
                if (new FileInfo(_path).Length > MaximumBytes)
                {
                    // Keeps the newer half, starting at a line boundary.
                    var lines = File.ReadAllLines(_path, Encoding.UTF8);
                    File.WriteAllLines(_path + ".tmp", lines.Skip(lines.Length / 2), Encoding.UTF8);
                    File.Move(_path + ".tmp", _path, true);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Records one failed call, for example "… api-failed endpoint=apps status=503
    /// type=ApiException cancelled=False", and returns the line written.
    /// </summary>
    public string Write(string path, Exception error, HttpStatusCode? status, bool cancelled)
    {
        var line = $"{DateTimeOffset.UtcNow:O}{FailureMarker}endpoint={WindowsDiagnosticEnvironment.Safe(path, 120).Replace(' ', '_')} " +
            $"status={(status is { } code ? ((int)code).ToString() : "none")} type={error.GetType().Name} cancelled={cancelled}";
        Append(line);
        return line;
    }

    /// <summary>
    /// Passes when the kept log holds no failed call, warns otherwise and names the last five.
    /// An unreadable log gives a skipped check.
    /// </summary>
    public DiagnosticCheck Summary()
    {
        string[] failures;
        lock (_sync)
        {
            try { failures = File.Exists(_path) ? [.. File.ReadAllLines(_path, Encoding.UTF8).Where(l => l.Contains(FailureMarker, StringComparison.Ordinal))] : []; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return new("api-log", "Recent API errors", "skipped", "The client API log could not be read.", []);
            }
        }
        return failures.Length == 0
            ? new("api-log", "Recent API errors", "pass", "No failed SyvoLio API calls in the kept log.", [])
            : new("api-log", "Recent API errors", "warning",
                $"{failures.Length} failed SyvoLio API call(s) in the kept log. Latest: " +
                string.Join("; ", failures.TakeLast(5).Select(l => l.Replace(FailureMarker, " ", StringComparison.Ordinal))), []);
    }
}
