/*
 * Holds the user's tunnel settings, meaning which game processes or folders to route, what to
 * exclude and the proxy server details, and checks them before use. Validate throws
 * ArgumentException with a user-facing message at the first failing check, in the order written.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyvoLio.Core;

public sealed class TunnelConfiguration
{
    public List<string> IncludeDirectories { get; set; } = new();
    public List<string> ProcessNames { get; set; } = new();
    public string? GameFolderName { get; set; }
    public List<PathExclusion> Exclusions { get; set; } = new();
    public string Server { get; set; } = "";
    public int ServerPort { get; set; } = 8388;
    public string Method { get; set; } = "chacha20-ietf-poly1305";
    public string Password { get; set; } = "";
    public string UdpDnsServer { get; set; } = "1.1.1.1";

    /// <summary>
    /// Deep copy by JSON round trip, so only properties the serializer writes carry over.
    /// </summary>
    public TunnelConfiguration Clone() => JsonSerializer.Deserialize<TunnelConfiguration>(JsonSerializer.Serialize(this))!;

    public void Validate(bool requireDirectories = true)
    {
        // Any one of directories, process names or a folder name is enough, and passing false lets
        // an empty selection pass.
        if (requireDirectories && IncludeDirectories.Count == 0 && ProcessNames.Count == 0 && GameFolderName is null)
            throw new ArgumentException("Choose a game from your library.");
        foreach (string name in ProcessNames) PathPolicy.ProcessPattern(name);
        if (GameFolderName is not null) PathPolicy.FolderNamePattern(GameFolderName);
        // Directories are checked on disk, so a configuration that passed before can fail once a
        // folder is removed.
        foreach (string directory in IncludeDirectories)
            if (!Directory.Exists(PathPolicy.Normalize(directory))) throw new ArgumentException("Directory no longer exists: " + directory);
        foreach (var exclusion in Exclusions) PathPolicy.Normalize(exclusion.Path);
        if (Uri.CheckHostName(Server.Trim()) == UriHostNameType.Unknown) throw new ArgumentException("Enter a valid server hostname or IP address.");
        if (ServerPort is < 1 or > 65535) throw new ArgumentException("Server port must be between 1 and 65535.");
        if (string.IsNullOrEmpty(Password)) throw new ArgumentException("Enter the Shadowsocks password or key.");
        // The method must match an entry in ShadowsocksMethods exactly, including case.
        if (!ShadowsocksMethods.Contains(Method)) throw new ArgumentException("Choose a supported Shadowsocks method.");
        // A hostname is rejected here, and only a literal IPv4 or IPv6 address passes.
        if (!IPAddress.TryParse(UdpDnsServer, out _)) throw new ArgumentException("The tunnel DNS server must be an IP address.");
    }

    public static readonly string[] ShadowsocksMethods =
    {
        "chacha20-ietf-poly1305", "aes-128-gcm", "aes-256-gcm",
        "2022-blake3-aes-128-gcm", "2022-blake3-aes-256-gcm", "2022-blake3-chacha20-poly1305"
    };
}
