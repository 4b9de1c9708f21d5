/*
 * Holds the fields of an update whose manifest passed verification.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyvoLio.Desktop;

internal sealed record VerifiedUpdate(string Version, Uri Url, string Sha256, long Size, string Notes, long Published);
