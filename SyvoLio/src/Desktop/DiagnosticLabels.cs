/*
 * Names the connections and rows of a troubleshoot run. Every label is passed through
 * WindowsDiagnosticEnvironment.Safe, because app and location names come from the server and end
 * up in a report that support reads.
 */
namespace SyvoLio.Desktop;

internal static class DiagnosticLabels
{
    internal static string Safe(string? value) => WindowsDiagnosticEnvironment.Safe(value, 120);

    /// <summary>
    /// The apps sharing one lease, for example "Game A, Game B +2 more".
    /// </summary>
    internal static string Summary(IEnumerable<LiveConnectionApp> apps)
    {
        var names = apps.Select(a => Safe(a.Name)).Where(n => n.Length > 0).ToArray();
        return string.Join(", ", names.Take(2)) + (names.Length > 2 ? $" +{names.Length - 2} more" : "");
    }

    /// <summary>
    /// A connection's display name: the label when it has one, otherwise "Connection" and the start
    /// of the lease id.
    /// </summary>
    internal static string ConnectionName(string leaseId, string? label)
        => Safe(label) is { Length: > 0 } name ? name : "Connection " + Safe(leaseId)[..Math.Min(8, Safe(leaseId).Length)];

    /// <summary>The title of a tunnel row, for example "App tunnel · Frankfurt, Germany".</summary>
    internal static string ServerName(string location) => "App tunnel · " + Safe(location);
}
