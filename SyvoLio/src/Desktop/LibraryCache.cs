/*
 * Keeps a committed catalog.json and an artwork folder under a library subdirectory. Replace
 * validates a server response, downloads any missing artwork and checks it against the SHA-256
 * hash in its file name, writes the catalog through a temporary file, then prunes files the new
 * catalog no longer references. Load returns that catalog only if it still parses, validates and
 * has every referenced artwork file on disk, and otherwise null. Both methods get artwork file
 * names only from ArtworkName, so a catalog entry can only ever name a file inside
 * ArtworkDirectory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoLio.Desktop;

/// <summary>One committed generation of the cached game library. Readers
/// validate every catalog artwork reference before consuming either file.</summary>
internal sealed class LibraryCache
{
    private readonly string _path;

    internal string ArtworkDirectory { get; }

    internal LibraryCache(string directory)
    {
        var library = Path.Combine(directory, "library");
        _path = Path.Combine(library, "catalog.json");
        ArtworkDirectory = Path.Combine(library, "artwork");
        // Creating the folder here means later writes, existence checks and enumeration can rely
        // on it being there.
        Directory.CreateDirectory(ArtworkDirectory);
    }

    /// <summary>Artwork names accepted from the catalog.
    /// Remote path fragments are never paths on the player's disk.</summary>
    internal static string ArtworkName(string image)
    {
        // The query string is dropped before matching, so "/assets/artwork/<64 lowercase
        // hex>.png?v=2" yields "<64 lowercase hex>.png". Uppercase hex, other folders or other
        // extensions give null, and so does a null image.
        var path = image?.Split('?')[0];
        return path != null
            && Regex.IsMatch(path, @"^/assets/artwork/[a-f0-9]{64}\.(png|jpg|webp)\z")
            ? Path.GetFileName(path) : null;
    }

    private static JsonObject Validate(JsonObject catalog)
    {
        // Both arrays are required. Replace substitutes an empty servers array, but a missing
        // games array always throws.
        if (catalog["games"] is not JsonArray games
            || catalog["servers"] is not JsonArray tunnels)
        {
            throw new IOException("Invalid game library.");
        }
        // A non-string id or name makes GetValue throw rather than return, which Load treats as a
        // cache miss.
        if (games.Any(g => g is not JsonObject
            || string.IsNullOrWhiteSpace(g["id"]?.GetValue<string>())
            || string.IsNullOrWhiteSpace(g["name"]?.GetValue<string>())))
        {
            throw new IOException("Invalid game library.");
        }
        // Each server entry is parsed only so that a missing or mistyped field throws. The parsed
        // result is discarded.
        foreach (var tunnel in tunnels) TunnelLocation.FromJson(tunnel);
        return catalog;
    }

    /// <summary>The last committed library. A malformed or corrupt catalog
    /// is absent rather than partially trusted.</summary>
    internal JsonObject Load()
    {
        try
        {
            var catalog = Validate(JsonNode.Parse(File.ReadAllText(_path)).AsObject());
            // A single game whose valid artwork file is missing rejects the whole catalog. Images
            // that ArtworkName rejects are ignored here.
            return catalog["games"].AsArray().Any(g =>
                ArtworkName(g?["image"]?.GetValue<string>()) is string name
                && !File.Exists(Path.Combine(ArtworkDirectory, name)))
                ? null : catalog;
        }
        // Cache corruption is only a miss. The refresh then rebuilds a cache.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or NullReferenceException
            or FormatException) { return null; }
    }

    /// <summary>Download one immutable artwork object per game before rewriting
    /// the generation to local references. The network operation is bounded;
    /// every unreferenced file is pruned only after the catalog commits.</summary>
    internal async Task<JsonObject> Replace(
        JsonObject response, HttpClient http, string token, CancellationToken cancellation)
    {
        // Deep clones leave the caller's response untouched, and JsonNode instances cannot be
        // attached to two parents.
        var catalog = Validate(new JsonObject
        {
            ["games"] = response["games"]?.DeepClone(),
            ["servers"] = response["servers"]?.DeepClone() ?? new JsonArray(),
        });
        foreach (var game in catalog["games"].AsArray().OfType<JsonObject>())
        {
            var image = game["image"]?.GetValue<string>();
            var name = ArtworkName(image);
            // An unaccepted image is cleared, so Load and PruneArtwork never act on it.
            if (name is null) { game["image"] = null; continue; }
            var file = Path.Combine(ArtworkDirectory, name);
            // A file that already exists is trusted by its name and is not hashed again.
            if (!File.Exists(file))
            {
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    new Uri(SyvoLioClient.Server, "/assets/artwork/" + name));
                if (token != null)
                    request.Headers.Authorization
                        = new AuthenticationHeaderValue("Bearer", token);
                // Each download gets its own 15-second limit, still linked to the caller's
                // cancellation.
                using var timeout = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                using var artwork = await http.SendAsync(request, timeout.Token);
                artwork.EnsureSuccessStatusCode();
                var bytes = await artwork.Content.ReadAsByteArrayAsync(timeout.Token);
                // The first 64 characters of the name are the expected hash. ToHexString returns
                // uppercase, hence the case-insensitive comparison. Empty bodies and bodies over
                // 5242880 bytes are rejected.
                if (bytes.Length is > 5242880 or 0
                    || !Convert.ToHexString(SHA256.HashData(bytes)).Equals(
                        name[..64], StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Couldn't cache game artwork. Please refresh again.");
                }
                // Writing to .tmp and then moving means a partial write never carries the final
                // name. Any leftover .tmp file is deleted by the next prune.
                await File.WriteAllBytesAsync(file + ".tmp", bytes, cancellation);
                File.Move(file + ".tmp", file, true);
            }
            // The stored reference drops any query string.
            game["image"] = "/assets/artwork/" + name;
        }
        // The catalog is written only after every artwork file exists, so this path never commits
        // a catalog that Load would reject for missing files.
        await File.WriteAllTextAsync(_path + ".tmp",
            catalog.ToJsonString(), cancellation);
        File.Move(_path + ".tmp", _path, true);
        PruneArtwork(catalog);
        return catalog;
    }

    private void PruneArtwork(JsonObject catalog)
    {
        // The lookup ignores case so that the file names listed on disk match regardless of letter
        // case.
        var referenced = catalog["games"].AsArray().Select(g => ArtworkName(g?["image"]?.GetValue<string>()))
            .Where(name => name != null).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Walks from the artwork folder up through every ancestor and reports whether any of them
        // is a reparse point.
        bool LinkedDirectory()
        {
            for (var info = new DirectoryInfo(ArtworkDirectory); info != null; info = info.Parent)
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return true;
            return false;
        }
        try
        {
            if (LinkedDirectory()) return;
            foreach (var file in new DirectoryInfo(ArtworkDirectory).EnumerateFiles())
            {
                // A swap cannot move pruning's enumeration into a linked directory.
                try
                {
                    // The check is repeated for each file, so a link swapped in during enumeration
                    // stops the deletions.
                    if (LinkedDirectory()) return;
                    if ((file.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    // Deletes every .tmp file and every file the catalog does not reference,
                    // including files that ArtworkName would never accept.
                    if (file.Extension.Equals(".tmp", StringComparison.OrdinalIgnoreCase)
                        || !referenced.Contains(file.Name)) file.Delete();
                }
                // Cleanup loses nothing. A later generation retries.
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
