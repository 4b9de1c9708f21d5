/*
 * Holds a single base64-encoded constant as the update key, and nothing else.
 */
namespace SyvoLio.Desktop;

/// <summary>
///   Release verification key for updates.
/// </summary>
internal static class UpdateTrust
{
  internal const string PublicKey = "d5NgvYfcVaR76u/bN86ZfXDBTY2CLglcLPlNIitC1aw=";
}
