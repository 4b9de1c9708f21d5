/*
 * Parses and orders release versions such as "0.0.18": three dot-separated whole numbers, compared
 * part by part. The text form goes into update file names, so Parse accepts only ASCII digits and
 * dots and throws FormatException for anything else. A null version sorts below every version.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SyvoLio.Desktop;

internal sealed class ReleaseVersion : IComparable<ReleaseVersion>
{
    private readonly int[] _parts;

    private ReleaseVersion(string text, int[] parts)
    {
        Text = text;
        _parts = parts;
    }

    internal string Text { get; }

    /// <summary>
    /// "1.2.3" parses; "1.2", "1.2.3.4", "v1.2.3", " 1.2.3" and "1.2.-3" throw. Each part has at
    /// most nine digits, so it always fits an int; "1.02.3" is read as 1.2.3.
    /// </summary>
    internal static ReleaseVersion Parse(string? text)
    {
        if (text is null || !Regex.IsMatch(text, @"\A[0-9]{1,9}\.[0-9]{1,9}\.[0-9]{1,9}\z"))
            throw new FormatException("Invalid release version.");
        return new(text, [.. text.Split('.').Select(p => int.Parse(p, NumberStyles.None, CultureInfo.InvariantCulture))]);
    }

    /// <summary>
    /// Negative when this version is older than other, zero when equal, positive when newer or when
    /// other is null.
    /// </summary>
    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null) return 1;
        for (var i = 0; i < _parts.Length; i++)
            if (_parts[i] != other._parts[i]) return _parts[i].CompareTo(other._parts[i]);
        return 0;
    }

    public override string ToString() => Text;
}
