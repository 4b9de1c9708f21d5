/*
 * STAND-IN for the SyvoLio control server (not the real service). This file holds the seed data
 * model read from data.json with its checks, and ControlState: the in-memory accounts, bearer
 * tokens, leases, app assignments and support reports, plus the rules every endpoint applies.
 * Each public method of ControlState takes what the HTTP layer extracted (bearer token, headers,
 * JSON body) and returns a Reply; all state changes happen under one lock. Times in replies are
 * Unix seconds on the stand-in's clock, which the clock-offset-ms setting can shift.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ControlServerStandIn;

/// <summary>An HTTP answer: status, JSON body (null means 204) and an optional Retry-After.</summary>
sealed record Reply(int Status, JsonObject? Body, int? RetryAfter = null)
{
    public static Reply Ok(JsonObject body, int status = 200) => new(status, body);
    public static Reply NoContent() => new(204, null);

    /// <summary>The error shape the desktop reads: code, detail, and game_id / max_apps / reason when they apply.</summary>
    public static Reply Error(int status, string code, string detail, string? gameId = null,
        int? maxApps = null, string? reason = null, int? retryAfter = null)
    {
        var body = new JsonObject { ["code"] = code, ["detail"] = detail };
        if (gameId is not null) body["game_id"] = gameId;
        if (maxApps is not null) body["max_apps"] = maxApps;
        if (reason is not null) body["reason"] = reason;
        return new(status, body, retryAfter);
    }
}

/// <summary>Settings from the command line (see Program.cs for their names and defaults).</summary>
sealed record Settings(long ClockOffsetMs, long ClockSkewToleranceMs, int LeaseSeconds, int MaxApps,
    bool RenewOnPoll, int ReportLimit, int ReportWindowSeconds);

// ---- Seed data (data.json, snake_case) -------------------------------------------------------

sealed class SeedData
{
    public AccountSeed[] Accounts { get; set; } = [];
    public ReferenceSeed Reference { get; set; } = new();
    public int MaxApps { get; set; } = 3;
    public int LeaseSeconds { get; set; } = 900;
    public GameSeed[] Games { get; set; } = [];
    public LocationSeed[] Servers { get; set; } = [];
    public RouteTargetSeed[] RouteTargets { get; set; } = [];

    static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    static readonly string[] Regions = ["Europe", "North America", "South America", "Middle East", "Africa", "Asia", "Oceania"];

    /// <summary>The Shadowsocks methods the desktop accepts (SyvoLio.Core TunnelConfiguration.ShadowsocksMethods).</summary>
    public static readonly string[] Methods =
    [
        "chacha20-ietf-poly1305", "aes-128-gcm", "aes-256-gcm",
        "2022-blake3-aes-128-gcm", "2022-blake3-aes-256-gcm", "2022-blake3-chacha20-poly1305",
    ];

    public static SeedData Load(string path)
    {
        var data = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(path), Options)
            ?? throw new InvalidDataException(path + " is empty.");
        data.Validate();
        return data;
    }

    /// <summary>
    /// Refuses seed data the desktop would refuse later (ReadApps, ConnectionsPolicy.Validate,
    /// PathPolicy, RouteOptimizer.IsSafeEndpoint, the bootstrap reference check), so a bad edit
    /// fails at start with a clear message.
    /// </summary>
    void Validate()
    {
        static void Require(bool ok, string message) { if (!ok) throw new InvalidDataException("data.json: " + message); }
        Require(Accounts.Length > 0, "at least one account is needed.");
        foreach (var a in Accounts)
        {
            Require(!string.IsNullOrWhiteSpace(a.Email) && a.Email == a.Email.Trim() && a.Email.Length <= 254, "bad account email.");
            Require(a.Password.Length is >= 1 and <= 256, $"password of {a.Email} must be 1-256 characters.");
            Require(PlainLabel(a.DisplayName), $"display_name of {a.Email} must be 1-40 plain characters.");
            Require(!a.Banned || !string.IsNullOrWhiteSpace(a.BanReason), $"banned account {a.Email} needs a ban_reason.");
        }
        Require(Accounts.Select(a => a.Email).Distinct(StringComparer.OrdinalIgnoreCase).Count() == Accounts.Length, "duplicate account email.");
        Require(PublicIPv4(Reference.Ip) && PlainLabel(Reference.Name), "reference needs a plain name and a public IPv4 address.");
        Require(MaxApps is >= 0 and <= 10, "max_apps must be 0-10.");
        Require(LeaseSeconds is >= 1 and <= 31536000, "lease_seconds must be 1-31536000.");
        Require(Servers.Length is >= 1 and <= 10, "1-10 servers are needed.");
        foreach (var s in Servers)
        {
            Require(Id(s.Id), $"server id '{s.Id}' must match [A-Za-z0-9_-]{{1,64}}.");
            Require(PlainLabel(s.Name) && PlainLabel(s.City), $"server {s.Id} needs a plain name and city.");
            Require(Regex.IsMatch(s.CountryCode, "^[A-Z]{2}$"), $"server {s.Id} needs a two-letter upper-case country_code.");
            Require(PublicIPv4(s.Host), $"server {s.Id} host must be a public IPv4 literal.");
            Require(s.Port is >= 1 and <= 65535, $"server {s.Id} port must be 1-65535.");
            Require(Methods.Contains(s.Method), $"server {s.Id} method must be one of: {string.Join(", ", Methods)}.");
            Require(s.Password is null || s.Password.Length is >= 1 and <= 512 && !s.Password.Any(char.IsControl), $"server {s.Id} password must be 1-512 characters without control characters.");
        }
        Require(Servers.Select(s => s.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() == Servers.Length, "duplicate server id.");
        Require(Games.Length is >= 1 and <= 50, "1-50 games are needed.");
        foreach (var g in Games)
        {
            Require(Id(g.Id), $"game id '{g.Id}' must match [A-Za-z0-9_-]{{1,64}}.");
            Require(PlainLabel(g.Name), $"game {g.Id} needs a plain name.");
            Require(Regex.IsMatch(g.Color, "^#[0-9a-fA-F]{6}$"), $"game {g.Id} color must look like #1971c2.");
            Require(g.ServerIds is null || g.ServerIds.Length > 0 && g.ServerIds.All(id => Servers.Any(s => s.Id == id)), $"game {g.Id} server_ids must name known servers.");
            Require(RoutingRulesValid(g.RoutingRules), $"game {g.Id} routing_rules must be process-names (1-256 names ending in .exe) or folder-name.");
        }
        Require(Games.Select(g => g.Id).Distinct().Count() == Games.Length, "duplicate game id.");
        foreach (var t in RouteTargets)
            Require(Regions.Contains(t.Region) && PlainLabel(t.City) && PlainLabel(t.Country) && PlainLabel(t.Provider)
                && Regex.IsMatch(t.CountryCode, "^[A-Z]{2}$") && PublicIPv4(t.Host) && t.Port is >= 1 and <= 65535,
                $"route target {t.City} is malformed (region, labels, country_code, public IPv4 host, port).");
    }

    static bool Id(string? value) => value is not null && Regex.IsMatch(value, "^[A-Za-z0-9_-]{1,64}$");

    static bool PlainLabel(string? value) => value is not null && value == value.Trim()
        && value.EnumerateRunes().Count() is >= 1 and <= 40
        && !value.Any(c => char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format || c is '<' or '>');

    /// <summary>Characters Windows refuses in a file name: PathPolicy checks them on the desktop.</summary>
    static bool WindowsFileName(string name) => !name.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c));

    static bool RoutingRulesValid(JsonObject? rules) => rules?["mode"]?.GetValue<string>() switch
    {
        "process-names" => rules["process_names"] is JsonArray names && names.Count is >= 1 and <= 256
            && names.All(n => n is JsonValue v && v.TryGetValue<string>(out var name) && name.Trim().Length == name.Length
                && name.Length is > 4 and <= 120 && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && WindowsFileName(name)),
        "folder-name" => rules["folder_name"] is JsonValue v && v.TryGetValue<string>(out var folder)
            && !string.IsNullOrWhiteSpace(folder) && folder.Length <= 120 && folder is not ("." or "..") && WindowsFileName(folder),
        _ => false,
    };

    /// <summary>
    /// A canonical IPv4 literal outside the ranges the desktop treats as non-public
    /// (RouteOptimizer.IsPublicAddress): 0/8, 10/8, 127/8, 169.254/16, 172.16/12, 192.168/16,
    /// 100.64/10, 224/3, 192.0.0/24, 192.0.2/24, 198.18/15, 198.51.100/24, 203.0.113/24, 192.88.99/24.
    /// </summary>
    public static bool PublicIPv4(string? host)
    {
        if (host is null || !IPAddress.TryParse(host, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || ip.ToString() != host)
            return false;
        var v = ip.GetAddressBytes();
        return !(v[0] is 0 or 10 or 127 || v[0] == 169 && v[1] == 254 || v[0] == 172 && v[1] is >= 16 and <= 31
            || v[0] == 192 && v[1] == 168 || v[0] == 100 && v[1] is >= 64 and <= 127 || v[0] >= 224
            || v[0] == 192 && v[1] == 0 && v[2] is 0 or 2 || v[0] == 198 && (v[1] is 18 or 19 || v[1] == 51 && v[2] == 100)
            || v[0] == 203 && v[1] == 0 && v[2] == 113 || v[0] == 192 && v[1] == 88 && v[2] == 99);
    }
}

sealed class AccountSeed
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool Banned { get; set; }
    public string? BanReason { get; set; }
}

sealed class ReferenceSeed
{
    public string Name { get; set; } = "Cloudflare";
    public string Ip { get; set; } = "1.1.1.1";
}

sealed class GameSeed
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#808080";
    public bool Enabled { get; set; } = true;
    public string[]? ServerIds { get; set; }
    public JsonObject? RoutingRules { get; set; }
    /// <summary>Set at start from the generated placeholder: "/assets/artwork/&lt;sha256&gt;.png".</summary>
    [System.Text.Json.Serialization.JsonIgnore] public string Image { get; set; } = "";
}

/// <summary>A location; Available and Full can change at run time through the stand-in hooks.</summary>
sealed class LocationSeed
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string City { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public bool Available { get; set; } = true;
    public bool Full { get; set; }
    public string Method { get; set; } = "2022-blake3-aes-256-gcm";
    public string? Password { get; set; }

    public JsonObject ToJson() => new()
    {
        ["id"] = Id, ["name"] = Name, ["city"] = City, ["country_code"] = CountryCode,
        ["host"] = Host, ["port"] = Port, ["available"] = Available, ["full"] = Full,
    };
}

sealed class RouteTargetSeed
{
    public string Region { get; set; } = "";
    public string City { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public string Country { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 443;

    public JsonObject ToJson() => new()
    {
        ["region"] = Region, ["city"] = City, ["country_code"] = CountryCode, ["country"] = Country,
        ["provider"] = Provider, ["host"] = Host, ["port"] = Port,
    };
}

// ---- In-memory state -------------------------------------------------------------------------

sealed record Session(string Email, string InstallId, long CreatedAt);

sealed class Lease
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public required string DeviceId { get; init; }
    public required LocationSeed Location { get; init; }
    public required string Password { get; init; }
    public required bool Diagnostic { get; init; }
    public required long Created { get; init; }
    public long Expires { get; set; }
    public string State { get; set; } = "active";
    public string? Reason { get; set; }
    public ulong Upload { get; set; }
    public ulong Download { get; set; }
    public long? StatsReportedAt { get; set; }

    /// <summary>The "connection" object: ValidateLeaseData needs state (1-64 chars) and expires (Unix seconds).</summary>
    public JsonObject Connection()
    {
        var json = new JsonObject
        {
            ["id"] = Id, ["state"] = State, ["created"] = Created, ["expires"] = Expires,
            ["server_id"] = Location.Id, ["device_id"] = DeviceId, ["diagnostic"] = Diagnostic,
            ["upload"] = Upload, ["download"] = Download,
        };
        if (StatsReportedAt is { } at) json["stats_reported_at"] = at;
        if (Reason is not null) json["reason"] = Reason;
        return json;
    }

    /// <summary>One item of "leases" (PUT apps) or the whole reply of POST diagnostics/connection.</summary>
    public JsonObject Grant() => new()
    {
        ["connection"] = Connection(),
        ["configuration"] = new JsonObject
        {
            ["engine"] = "sing-box", ["protocol"] = "shadowsocks", ["host"] = Location.Host,
            ["port"] = Location.Port, ["method"] = Location.Method, ["password"] = Password,
        },
        ["location"] = Location.ToJson(),
    };
}

sealed record StoredReport(string Id, string Email, long ReceivedAt, JsonObject Report);

sealed class ControlState
{
    /// <summary>The report formats POST support/reports accepts (the desktop sends format 2 only when listed).</summary>
    static readonly int[] ReportFormats = [1, 2];
    const int ReportIntervalSeconds = 5;

    readonly object _gate = new();
    readonly Settings _settings;
    readonly SeedData _data;
    readonly Dictionary<string, AccountSeed> _accounts;
    readonly Dictionary<string, Session> _sessions = new(StringComparer.Ordinal);
    readonly Dictionary<string, Lease> _leases = new(StringComparer.Ordinal);
    /// <summary>Per account and device: the location each game was last given (kept for "auto" without an order).</summary>
    readonly Dictionary<(string Email, string Device), Dictionary<string, string>> _assignments = [];
    readonly Dictionary<string, StoredReport> _reports = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Queue<long>> _reportTimes = new(StringComparer.Ordinal);
    readonly ILogger _log;

    public IReadOnlyDictionary<string, byte[]> Artwork { get; }
    public IEnumerable<(string Host, int Port)> Endpoints =>
        _data.Servers.Select(s => (s.Host, s.Port))
            .Concat(_data.RouteTargets.Select(t => (t.Host, t.Port)))
            .Append((_data.Reference.Ip, 443)).Distinct();

    public ControlState(SeedData data, Settings settings, ILogger log)
    {
        _data = data;
        _settings = settings;
        _log = log;
        _accounts = data.Accounts.ToDictionary(a => a.Email, StringComparer.OrdinalIgnoreCase);
        var artwork = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var game in data.Games)
        {
            var png = Placeholders.SolidPng(game.Color, 184, 69);
            var name = Convert.ToHexStringLower(SHA256.HashData(png)) + ".png";
            artwork[name] = png;
            game.Image = "/assets/artwork/" + name;
        }
        Artwork = artwork;
    }

    /// <summary>The stand-in's clock in Unix milliseconds (the real clock plus clock-offset-ms).</summary>
    public long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + _settings.ClockOffsetMs;
    long NowSeconds => NowMs / 1000;

    static string NewId(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    // ---- Accounts and sessions --------------------------------------------------------------

    public Reply Login(JsonObject body)
    {
        if (!Text(body["email"], 254, out var email) || !Text(body["password"], 256, out var password)
            || !Text(body["install_id"], 128, out var installId))
            return Reply.Error(400, "invalid_request", "Enter an email and password.");
        lock (_gate)
        {
            // The password is checked before the ban, so a wrong password never reveals a ban.
            if (!_accounts.TryGetValue(email.Trim(), out var account)
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(account.Password), Encoding.UTF8.GetBytes(password)))
                return Reply.Error(401, "invalid_credentials", "Wrong email or password.");
            if (account.Banned) return Banned(account);
            var token = NewId(32);
            _sessions[token] = new Session(account.Email, installId, NowSeconds);
            _log.LogInformation("login {Email} install {Install}", account.Email, installId);
            return Reply.Ok(new JsonObject { ["token"] = token, ["user"] = User(account) });
        }
    }

    static JsonObject User(AccountSeed account) => new() { ["email"] = account.Email, ["display_name"] = account.DisplayName };

    static Reply Banned(AccountSeed account) =>
        Reply.Error(403, "account_banned", "This account is banned.", reason: account.BanReason ?? "No reason was given.");

    /// <summary>401 for a missing or unknown token, 403 account_banned for a banned account; the caller holds the lock.</summary>
    Reply? Authorize(string? token, out AccountSeed account)
    {
        account = null!;
        if (token is null || !_sessions.TryGetValue(token, out var session))
            return Reply.Error(401, "unauthorized", "Sign in again.");
        account = _accounts[session.Email];
        return account.Banned ? Banned(account) : null;
    }

    public Reply Me(string? token)
    {
        lock (_gate)
        {
            if (Authorize(token, out var account) is { } denied) return denied;
            var me = User(account);
            me["user"] = User(account);
            return Reply.Ok(me);
        }
    }

    /// <summary>Revokes the token. Leases are left to end through PUT apps, DELETE connections/{id} or expiry.</summary>
    public Reply Logout(string? token)
    {
        lock (_gate)
        {
            if (Authorize(token, out var account) is { } denied && denied.Status != 403) return denied;
            _sessions.Remove(token!);
            _log.LogInformation("logout {Email}", account.Email);
            return Reply.NoContent();
        }
    }

    // ---- Library ------------------------------------------------------------------------------

    public Reply Bootstrap(string? token)
    {
        lock (_gate)
        {
            if (Authorize(token, out _) is { } denied) return denied;
            return Reply.Ok(new JsonObject
            {
                ["health"] = new JsonObject { ["reference"] = new JsonObject { ["ip"] = _data.Reference.Ip, ["name"] = _data.Reference.Name } },
                ["features"] = new JsonObject { ["connections"] = new JsonObject { ["max_apps"] = _settings.MaxApps } },
                ["lease_seconds"] = _settings.LeaseSeconds,
            });
        }
    }

    public Reply Catalog(string? token)
    {
        lock (_gate)
        {
            if (Authorize(token, out _) is { } denied) return denied;
            var games = new JsonArray();
            foreach (var g in _data.Games)
            {
                var game = new JsonObject { ["id"] = g.Id, ["name"] = g.Name, ["image"] = g.Image, ["enabled"] = g.Enabled };
                if (g.ServerIds is not null) game["server_ids"] = new JsonArray([.. g.ServerIds.Select(id => JsonValue.Create(id))]);
                games.Add(game);
            }
            return Reply.Ok(new JsonObject
            {
                ["games"] = games,
                ["servers"] = new JsonArray([.. _data.Servers.Select(s => s.ToJson())]),
            });
        }
    }

    /// <summary>Placeholder artwork for a signed-in, unbanned account; the bytes hash to the name.</summary>
    public (byte[]? Bytes, Reply? Denied) ArtworkFor(string? token, string name)
    {
        lock (_gate)
            if (Authorize(token, out _) is { } denied) return (null, denied);
        return Artwork.TryGetValue(name, out var bytes)
            ? (bytes, null)
            : (null, Reply.Error(404, "not_found", "No such artwork."));
    }

    /// <summary>Open to signed-out callers too: the desktop's route test runs without a sign-in.</summary>
    public Reply RouteTargets() =>
        Reply.Ok(new JsonObject { ["targets"] = new JsonArray([.. _data.RouteTargets.Select(t => t.ToJson())]) });

    // ---- Clock --------------------------------------------------------------------------------

    /// <summary>
    /// X-SyvoLio-Client-Time is the PC's Unix time in ms. Beyond the tolerance (default 30 s, where
    /// the desktop's ClockGuard blocks) the answer is 409 with detail {code:"clock_skew",
    /// offset_ms = server − PC}, the exact shape Api reads.
    /// </summary>
    public Reply? CheckClientTime(string? header)
    {
        if (header is null) return null;
        if (!long.TryParse(header, NumberStyles.Integer, CultureInfo.InvariantCulture, out var clientMs))
            return Reply.Error(400, "invalid_request", "X-SyvoLio-Client-Time must be Unix milliseconds.");
        var now = NowMs;
        var offset = now - clientMs;
        if (Math.Abs(offset) <= _settings.ClockSkewToleranceMs) return null;
        return new Reply(409, new JsonObject
        {
            ["code"] = "clock_skew",
            ["detail"] = new JsonObject
            {
                ["code"] = "clock_skew", ["offset_ms"] = offset, ["server_time_ms"] = now,
                ["tolerance_ms"] = _settings.ClockSkewToleranceMs,
            },
        });
    }

    // ---- Apps and leases ----------------------------------------------------------------------

    /// <summary>
    /// PUT apps: the device's whole desired app set. Each chosen location gets one lease per
    /// account and device (reused and renewed while active); leases of the device that no app uses
    /// any more end with reason "released". An empty list ends them all.
    /// </summary>
    public Reply PutApps(string? token, string? clientTime, JsonObject body)
    {
        lock (_gate)
        {
            if (Authorize(token, out var account) is { } denied) return denied;
            if (CheckClientTime(clientTime) is { } skew) return skew;
            if (!Text(body["device_id"], 128, out var device))
                return Reply.Error(400, "invalid_request", "device_id is required.");
            if (body["preset"]?.GetValueKind() != JsonValueKind.String || body["preset"]!.GetValue<string>() != "shadowsocks-2022")
                return Reply.Error(400, "unsupported_preset", "Only the shadowsocks-2022 preset is offered.");
            if (body["apps"] is not JsonArray items)
                return Reply.Error(400, "invalid_request", "apps must be a list.");
            if (items.Count > _settings.MaxApps)
                return Reply.Error(409, "too_many_apps", $"Up to {_settings.MaxApps} apps can run at once.", maxApps: _settings.MaxApps);

            var now = NowSeconds;
            var key = (account.Email, device);
            var previous = _assignments.GetValueOrDefault(key) ?? [];
            var held = ActiveLeases(account.Email, device).Select(l => l.Location.Id).ToHashSet();
            var chosen = new List<(GameSeed Game, string Mode, LocationSeed Location)>();
            foreach (var node in items)
            {
                if (node is not JsonObject item || !Text(item["game_id"], 64, out var gameId))
                    return Reply.Error(400, "invalid_request", "Every app needs a game_id.");
                if (chosen.Any(c => c.Game.Id == gameId))
                    return Reply.Error(400, "duplicate_app", "This app is listed twice.", gameId);
                var game = _data.Games.FirstOrDefault(g => g.Id == gameId);
                if (game is null)
                    return Reply.Error(404, "unknown_game", "This app is no longer available. Refresh your library.", gameId);
                if (!game.Enabled)
                    return Reply.Error(410, "game_unavailable", "This app is no longer available. Refresh your library.", gameId);
                var supported = _data.Servers.Where(s => game.ServerIds is null || game.ServerIds.Contains(s.Id)).ToArray();
                var mode = item["mode"]?.GetValueKind() == JsonValueKind.String ? item["mode"]!.GetValue<string>() : null;
                LocationSeed location;
                if (mode == "manual")
                {
                    if (!Text(item["server_id"], 64, out var serverId))
                        return Reply.Error(400, "invalid_request", "A chosen location needs a server_id.", gameId);
                    var server = _data.Servers.FirstOrDefault(s => s.Id == serverId);
                    if (server is null)
                        return Reply.Error(404, "unknown_server", "This location no longer exists. Refresh your library.", gameId);
                    if (!supported.Contains(server))
                        return Reply.Error(422, "server_not_supported", "This location isn't available for this game.", gameId);
                    if (!server.Available)
                        return Reply.Error(503, "server_unavailable", $"{server.Name} is unavailable right now.", gameId);
                    if (server.Full && !held.Contains(server.Id))
                        return Reply.Error(503, "server_full", $"{server.Name} is full right now.", gameId);
                    location = server;
                }
                else if (mode == "auto")
                {
                    // The client's ranked order first; without one, the location this game had
                    // before; then the rest in catalog order. The first usable one wins.
                    var order = item["server_order"] is JsonArray ranked
                        ? ranked.Select(n => n is JsonValue v && v.TryGetValue<string>(out var id) ? id : null).OfType<string>().ToList()
                        : [];
                    if (order.Count == 0 && previous.TryGetValue(gameId, out var before)) order.Add(before);
                    var candidates = order.Select(id => supported.FirstOrDefault(s => s.Id == id)).OfType<LocationSeed>()
                        .Concat(supported).Distinct().ToArray();
                    var pick = candidates.FirstOrDefault(s => s.Available && (!s.Full || held.Contains(s.Id)));
                    if (pick is null)
                        return candidates.Any(s => s.Available)
                            ? Reply.Error(503, "server_full", "Every location for this game is full right now.", gameId)
                            : Reply.Error(503, "server_unavailable", "No location for this game is available right now.", gameId);
                    location = pick;
                }
                else return Reply.Error(400, "invalid_request", "mode must be \"manual\" or \"auto\".", gameId);
                chosen.Add((game, mode, location));
            }

            // One lease per location for this account and device.
            var grants = new Dictionary<string, Lease>(StringComparer.Ordinal);
            foreach (var location in chosen.Select(c => c.Location).Distinct())
            {
                var lease = ActiveLeases(account.Email, device).FirstOrDefault(l => l.Location == location);
                if (lease is null)
                {
                    lease = NewLease(account.Email, device, location, diagnostic: false, now);
                    _log.LogInformation("lease {Id} created: {Email} {Device} -> {Server}", lease.Id, account.Email, device, location.Id);
                }
                else lease.Expires = now + _settings.LeaseSeconds;
                grants[location.Id] = lease;
            }
            foreach (var lease in ActiveLeases(account.Email, device).Where(l => !grants.ContainsKey(l.Location.Id)).ToArray())
                End(lease, "released");
            _assignments[key] = chosen.ToDictionary(c => c.Game.Id, c => c.Location.Id);

            var apps = new JsonArray();
            foreach (var (game, mode, location) in chosen)
                apps.Add(new JsonObject
                {
                    ["game_id"] = game.Id, ["name"] = game.Name, ["lease_id"] = grants[location.Id].Id,
                    ["server_id"] = location.Id, ["mode"] = mode, ["routing_rules"] = game.RoutingRules!.DeepClone(),
                });
            return Reply.Ok(new JsonObject
            {
                ["apps"] = apps,
                ["leases"] = new JsonArray([.. grants.Values.Select(l => l.Grant())]),
            });
        }
    }

    /// <summary>A temporary lease for the troubleshooter on the first usable location.</summary>
    public Reply DiagnosticConnection(string? token, string? clientTime)
    {
        lock (_gate)
        {
            if (Authorize(token, out var account) is { } denied) return denied;
            if (CheckClientTime(clientTime) is { } skew) return skew;
            var location = _data.Servers.FirstOrDefault(s => s.Available && !s.Full);
            if (location is null)
                return Reply.Error(503, "server_unavailable", "No location is available for a check right now.");
            var lease = NewLease(account.Email, "diagnostic", location, diagnostic: true, NowSeconds);
            _log.LogInformation("diagnostic lease {Id} created: {Email} -> {Server}", lease.Id, account.Email, location.Id);
            return Reply.Ok(lease.Grant());
        }
    }

    /// <summary>GET connections/{id}: the owner's lease status; polling an active lease renews it (renew-on-poll).</summary>
    public Reply GetConnection(string? token, string id)
    {
        lock (_gate)
        {
            if (Authorize(token, out var account) is { } denied) return denied;
            if (!_leases.TryGetValue(id, out var lease) || lease.Email != account.Email)
                return Reply.Error(404, "not_found", "This connection does not exist.");
            Expire(lease);
            if (lease.State == "active" && _settings.RenewOnPoll) lease.Expires = NowSeconds + _settings.LeaseSeconds;
            return Reply.Ok(new JsonObject { ["connection"] = lease.Connection() });
        }
    }

    public Reply DeleteConnection(string? token, string id)
    {
        lock (_gate)
        {
            if (Authorize(token, out var account) is { } denied) return denied;
            if (!_leases.TryGetValue(id, out var lease) || lease.Email != account.Email)
                return Reply.Error(404, "not_found", "This connection does not exist.");
            Expire(lease);
            if (lease.State == "active") End(lease, "released");
            return Reply.NoContent();
        }
    }

    /// <summary>
    /// The account's active leases with the node counters. The stand-in has no node, so upload and
    /// download stay 0 and stats_reported_at is absent until a test posts stats through the hook.
    /// </summary>
    public Reply DiagnosticLeases(string? token)
    {
        lock (_gate)
        {
            if (Authorize(token, out var account) is { } denied) return denied;
            var leases = _leases.Values.Where(l => l.Email == account.Email).Where(l => { Expire(l); return l.State == "active"; });
            return Reply.Ok(new JsonObject
            {
                ["observed_at"] = NowSeconds,
                ["report_interval_seconds"] = ReportIntervalSeconds,
                ["leases"] = new JsonArray([.. leases.Select(l => l.Connection())]),
            });
        }
    }

    public Reply Capabilities(string? token)
    {
        lock (_gate)
        {
            if (Authorize(token, out _) is { } denied) return denied;
            return Reply.Ok(new JsonObject { ["report_formats"] = new JsonArray([.. ReportFormats.Select(f => JsonValue.Create(f))]) });
        }
    }

    Lease NewLease(string email, string device, LocationSeed location, bool diagnostic, long now)
    {
        var lease = new Lease
        {
            Id = NewId(16), Email = email, DeviceId = device, Location = location, Diagnostic = diagnostic,
            Password = location.Password ?? ShadowsocksKey(location.Method), Created = now,
            Expires = now + _settings.LeaseSeconds,
        };
        _leases[lease.Id] = lease;
        return lease;
    }

    /// <summary>A random key of the size the method needs (16 or 32 bytes for the 2022 methods), in base64.</summary>
    static string ShadowsocksKey(string method) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(method switch
        {
            "2022-blake3-aes-128-gcm" => 16,
            "2022-blake3-aes-256-gcm" or "2022-blake3-chacha20-poly1305" => 32,
            _ => 24,
        }));

    IEnumerable<Lease> ActiveLeases(string email, string device) =>
        _leases.Values.Where(l => !l.Diagnostic && l.Email == email && l.DeviceId == device)
            .Where(l => { Expire(l); return l.State == "active"; });

    void Expire(Lease lease)
    {
        if (lease.State == "active" && lease.Expires <= NowSeconds) End(lease, "expired");
    }

    void End(Lease lease, string reason)
    {
        lease.State = reason == "expired" ? "expired" : "ended";
        lease.Reason = reason;
        _log.LogInformation("lease {Id} {State} ({Reason})", lease.Id, lease.State, reason);
    }

    // ---- Support reports ----------------------------------------------------------------------

    /// <summary>
    /// Stores a report (the desktop's TroubleshootReport in camelCase) and answers {id}. A repeat of
    /// an id the account already sent is accepted again without counting against the limit; more
    /// than report-limit new reports per token within report-window-seconds gives 429 + Retry-After.
    /// </summary>
    public Reply SubmitReport(string? token, JsonObject report)
    {
        lock (_gate)
        {
            if (Authorize(token, out var account) is { } denied) return denied;
            if (!Text(report["id"], 32, out var id) || !Regex.IsMatch(id, "^[0-9a-fA-F]{32}$"))
                return Reply.Error(400, "invalid_report", "The report needs a 32-digit hex id.");
            if (report["format"] is not JsonValue f || !f.TryGetValue<int>(out var format) || !ReportFormats.Contains(format))
                return Reply.Error(422, "unsupported_format", "This report format is not accepted.");
            if (_reports.TryGetValue(id, out var existing))
                return existing.Email == account.Email
                    ? Reply.Ok(new JsonObject { ["id"] = id })
                    : Reply.Error(409, "report_conflict", "This report id is already taken.");
            var now = NowSeconds;
            var times = _reportTimes.TryGetValue(token!, out var queue) ? queue : _reportTimes[token!] = new();
            while (times.Count > 0 && times.Peek() <= now - _settings.ReportWindowSeconds) times.Dequeue();
            if (times.Count >= _settings.ReportLimit)
            {
                var wait = (int)Math.Max(1, times.Peek() + _settings.ReportWindowSeconds - now);
                return Reply.Error(429, "rate_limited", "Report limit reached. Try again later.", retryAfter: wait);
            }
            times.Enqueue(now);
            _reports[id] = new StoredReport(id, account.Email, now, report);
            _log.LogInformation("report {Id} stored for {Email} (format {Format})", id, account.Email, format);
            return Reply.Ok(new JsonObject { ["id"] = id }, 201);
        }
    }

    // ---- Stand-in hooks (tests only; not part of the service's API) ---------------------------

    public Reply SetBan(string email, string? reason)
    {
        lock (_gate)
        {
            if (!_accounts.TryGetValue(email, out var account)) return Reply.Error(404, "not_found", "No such account.");
            account.Banned = reason is not null;
            account.BanReason = reason;
            if (account.Banned)
                foreach (var lease in _leases.Values.Where(l => l.Email == account.Email && l.State == "active")) End(lease, "account_banned");
            _log.LogInformation("account {Email} {Action}", account.Email, account.Banned ? "banned" : "unbanned");
            return Reply.Ok(new JsonObject { ["email"] = account.Email, ["banned"] = account.Banned, ["reason"] = reason });
        }
    }

    public Reply SetServer(string id, JsonObject body)
    {
        lock (_gate)
        {
            var server = _data.Servers.FirstOrDefault(s => s.Id == id);
            if (server is null) return Reply.Error(404, "not_found", "No such server.");
            if (body["available"] is JsonValue a && a.TryGetValue<bool>(out var available)) server.Available = available;
            if (body["full"] is JsonValue f && f.TryGetValue<bool>(out var full)) server.Full = full;
            _log.LogInformation("server {Id}: available={Available} full={Full}", id, server.Available, server.Full);
            return Reply.Ok(server.ToJson());
        }
    }

    public Reply SetStats(string id, JsonObject body)
    {
        lock (_gate)
        {
            if (!_leases.TryGetValue(id, out var lease)) return Reply.Error(404, "not_found", "No such connection.");
            if (body["upload"] is JsonValue u && u.TryGetValue<ulong>(out var upload)) lease.Upload = upload;
            if (body["download"] is JsonValue d && d.TryGetValue<ulong>(out var download)) lease.Download = download;
            lease.StatsReportedAt = NowSeconds;
            return Reply.Ok(lease.Connection());
        }
    }

    public Reply Snapshot()
    {
        lock (_gate)
        {
            foreach (var lease in _leases.Values) Expire(lease);
            return Reply.Ok(new JsonObject
            {
                ["time_ms"] = NowMs,
                ["accounts"] = new JsonArray([.. _accounts.Values.Select(a => new JsonObject
                {
                    ["email"] = a.Email, ["banned"] = a.Banned, ["reason"] = a.BanReason,
                    ["sessions"] = _sessions.Values.Count(s => s.Email == a.Email),
                })]),
                ["servers"] = new JsonArray([.. _data.Servers.Select(s => s.ToJson())]),
                ["leases"] = new JsonArray([.. _leases.Values.Select(l => l.Connection())]),
                ["reports"] = new JsonArray([.. _reports.Values.Select(r => new JsonObject
                {
                    ["id"] = r.Id, ["email"] = r.Email, ["received_at"] = r.ReceivedAt, ["report"] = r.Report.DeepClone(),
                })]),
            });
        }
    }

    // ---- Helpers ------------------------------------------------------------------------------

    /// <summary>A JSON string of 1..max characters with no control characters.</summary>
    static bool Text(JsonNode? node, int max, out string value)
    {
        value = "";
        if (node is not JsonValue v || !v.TryGetValue<string>(out var text) || text.Length is < 1 || text.Length > max || text.Any(char.IsControl))
            return false;
        value = text;
        return true;
    }
}
