/*
 * Records what blocked traffic: the blocker, layer, filter, provider, hit count and last time
 * seen. Unavailable marks a diagnosis with no data.
 */
namespace SyvoLio.Core;

public sealed record BlockDiagnosis(
    string? Blocker,
    string? Layer = null,
    string? FilterName = null,
    string? ProviderName = null,
    int Count = 0,
    DateTimeOffset? LastSeen = null,
    string? Reason = null)
{
    public static BlockDiagnosis Unavailable => new(null, null, null, null, 0, null, "unavailable");
}
