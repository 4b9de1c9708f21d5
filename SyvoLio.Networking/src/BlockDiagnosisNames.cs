/*
 * The parts of the WFP block diagnosis that need no native call: matching an event's application
 * ID against an expected one, cleaning filter and provider names before they reach the desktop,
 * and choosing one diagnosis from the drops that were read. WfpBlockEvidence is one drop, tied to
 * the filter that caused it.
 */
using System.Text;
using SyvoLio.Core;

namespace SyvoLio.Networking;

/// <summary>
/// Direction is "inbound" or "outbound", from the filter's layer; Time is when WFP recorded the
/// drop.
/// </summary>
internal sealed record WfpBlockEvidence(ulong FilterId, Guid? Provider, Guid Sublayer, string? FilterName,
    string? ProviderName, string Direction, DateTimeOffset Time);

internal static class BlockDiagnosisNames
{
    /// <summary>
    /// Application IDs are UTF-16 device paths that may end in a null character; they match when
    /// the paths are equal ignoring case and that null. An empty ID, which Bytes returns for any
    /// unreadable blob, never matches.
    /// </summary>
    internal static bool MatchesAppId(byte[] actual, byte[] expected)
    {
        static string Path(byte[] id) => Encoding.Unicode.GetString(id).TrimEnd('\0');
        var path = Path(actual);
        return path.Length != 0 && path.Equals(Path(expected), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops control and format characters, folds runs of white space into one space and trims;
    /// nothing left gives null, so an empty name reads as unnamed.
    /// </summary>
    internal static string? Sanitize(string? name)
    {
        if (name is null) return null;
        var kept = new string(name.Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).ToArray());
        var clean = string.Join(' ', kept.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>
    /// Only drops from the 60 s before now count. The filter with the most of them is chosen,
    /// the latest drop breaking ties, and its latest drop gives the layer and time. The blocker is
    /// the provider's name, else the filter's name. No drop gives a diagnosis with no blocker,
    /// which the desktop reads as "no recorded drops", unlike Unavailable.
    /// </summary>
    internal static BlockDiagnosis Select(IEnumerable<WfpBlockEvidence> evidence, DateTimeOffset now)
    {
        var chosen = evidence.Where(e => e.Time <= now && e.Time >= now.AddSeconds(-60))
            .GroupBy(e => e.FilterId)
            .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Max(e => e.Time))
            .FirstOrDefault();
        if (chosen is null) return new(null);
        var latest = chosen.MaxBy(e => e.Time)!;
        return new(latest.ProviderName ?? latest.FilterName ?? "Unnamed Windows filter", latest.Direction,
            latest.FilterName, latest.ProviderName, chosen.Count(), latest.Time);
    }
}
