/*
 * Immutable positional record; equality compares all three values, and Seen defaults to null.
 */
namespace SyvoLio.Desktop;
internal sealed record UpdateCheck(VerifiedUpdate? Available, bool Required,
    string? Seen = null);
