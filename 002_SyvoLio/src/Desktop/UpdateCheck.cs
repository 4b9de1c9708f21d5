/*
 * Immutable positional record; equality compares all three values, and Seen defaults to null.
 */
using SyvoLio.Contract;
namespace SyvoLio.Desktop;
internal sealed record UpdateCheck(VerifiedUpdate? Available, bool Required,
    string? Seen = null);
