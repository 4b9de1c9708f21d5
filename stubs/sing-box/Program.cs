/*
 * STAND-IN for the sing-box routing core. It exists only so the SyvoLio networking worker can be run
 * where the real core cannot be used (natively on Linux for tests, or the win-x64 build under Wine
 * inside a private network namespace). It is NOT the real core and implements no Shadowsocks:
 *
 *   sing-box run -c <config.json> [-D <dir>]     (also: version, check -c <config.json>)
 *
 * It reads the part of the configuration that the worker writes: log {level, output, timestamp,
 * disabled}, inbounds of type "socks" {tag, listen, listen_port, users[{username, password}]},
 * outbounds of type "shadowsocks" {tag, server, server_port, method, password} (or "direct",
 * "block"), route {rules[{inbound, action, outbound}], final} and experimental.clash_api
 * {external_controller, secret}; every other member is ignored. Each socks inbound is a SOCKS5
 * server (RFC 1928 with RFC 1929 login) doing CONNECT and UDP ASSOCIATE; the traffic goes straight
 * to the destination the client asked for instead of through the outbound's server, after checking
 * that the inbound routes to an existing outbound. The controller answers GET /version when the
 * bearer secret matches. Log lines look like the real core's and never hold a password or the
 * secret. An invalid configuration or a port that cannot be bound exits with code 1.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SingBoxStandIn;

sealed class ConfigException(string message) : Exception(message);

sealed record User(byte[] Name, byte[] Password);
sealed record Inbound(string Tag, IPAddress Listen, int Port, User[] Users);
sealed record Outbound(string Tag, string Type);
sealed record Rule(string[] Inbounds, string Outbound);
sealed record Config(string Level, string? Output, bool Timestamp, bool Disabled, Inbound[] Inbounds,
    Dictionary<string, Outbound> Outbounds, Rule[] Rules, string? Final, IPEndPoint? Controller, string Secret);

static class Program
{
    internal const string Version = "1.0.0-syvolio-stand-in";

    static async Task<int> Main(string[] args)
    {
        string? command = null, config = null, directory = null;
        // Any other argument starting with "-" is skipped without notice in this stub, unlike
        // sing-box, whose command-line parser rejects an unknown flag with an error and a non-zero
        // exit.
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a is "-c" or "--config" or "-D" or "--directory")
            {
                if (i + 1 >= args.Length) return Fail("flag needs an argument: " + a);
                if (a is "-c" or "--config") config = args[++i]; else directory = args[++i];
            }
            else if (a.StartsWith("--config=", StringComparison.Ordinal)) config = a["--config=".Length..];
            else if (a.StartsWith("--directory=", StringComparison.Ordinal)) directory = a["--directory=".Length..];
            else if (a is "-h" or "--help" or "help") command ??= "help";
            else if (a.StartsWith('-')) { } // Unknown flags are ignored.
            else command ??= a;             // Extra words after the command are ignored.
        }
        switch (command)
        {
            // Only this one version line is printed in this stub; sing-box's version command also
            // prints further lines about its build, such as the Go environment and build tags.
            case "version": Console.WriteLine("sing-box version " + Version); return 0;
            case "help": Console.WriteLine("Usage: sing-box run -c <config.json> [-D <dir>] | check -c <config.json> | version (SyvoLio stand-in)"); return 0;
            case "run" or "check": break;
            default: return Fail("unknown or missing command (use: run -c <config.json>)");
        }
        if (config is null) return Fail("missing configuration: run -c <config.json>");
        Config parsed;
        try
        {
            // -c is resolved against the directory the program was started in, then -D becomes the
            // working directory (created when missing), against which a relative log.output is
            // resolved.
            var configPath = Path.GetFullPath(config);
            if (directory is not null) { Directory.CreateDirectory(directory); Directory.SetCurrentDirectory(directory); }
            var bytes = File.ReadAllBytes(configPath);
            parsed = Parse(bytes.AsSpan().StartsWith("\uFEFF"u8) ? bytes[3..] : bytes);
        }
        catch (Exception e) when (e is ConfigException or JsonException or IOException or UnauthorizedAccessException)
        {
            return Fail("decode config at " + config + ": " + (e is JsonException ? "invalid JSON" + (e is JsonException j && j.LineNumber is { } l ? " at line " + (l + 1) : "") : e.Message));
        }
        if (command == "check") return 0;
        Log.Open(parsed);
        return await Run(parsed);
    }

    /// <summary>Writes an ERROR line to stderr (and to the log file once one is open) and returns 1.</summary>
    static int Fail(string message)
    {
        Log.Error(message);
        return 1;
    }

    static async Task<int> Run(Config config)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        var listeners = new List<(Inbound Inbound, TcpListener Listener)>();
        TcpListener? controller = null;
        try
        {
            foreach (var inbound in config.Inbounds)
            {
                var listener = new TcpListener(inbound.Listen, inbound.Port);
                try { listener.Start(512); }
                catch (SocketException e) { return Fail("start service: start inbound/socks[" + inbound.Tag + "]: listen tcp " + Endpoint(inbound.Listen, inbound.Port) + ": " + Bind(e)); }
                listeners.Add((inbound, listener));
                Log.Write("INFO", "inbound/socks[" + inbound.Tag + "]: tcp server started at " + listener.LocalEndpoint);
            }
            if (config.Controller is { } at)
            {
                controller = new TcpListener(at);
                try { controller.Start(64); }
                catch (SocketException e) { return Fail("start service: start clash-server: listen tcp " + at + ": " + Bind(e)); }
                Log.Write("INFO", "clash-api: restful api listening at " + controller.LocalEndpoint);
            }
            using var stop = new CancellationTokenSource();
            using var term = OnSignal(PosixSignal.SIGTERM, stop);
            using var interrupt = OnSignal(PosixSignal.SIGINT, stop);
            var loops = listeners.Select(l => Socks.AcceptLoop(config, l.Inbound, l.Listener, stop.Token)).ToList();
            if (controller is not null) loops.Add(Controller.AcceptLoop(controller, config.Secret, stop.Token));
            Log.Write("INFO", "sing-box started (" + started.Elapsed.TotalSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "s)");
            try { await Task.Delay(Timeout.Infinite, stop.Token); }
            catch (OperationCanceledException) { }
            Log.Write("INFO", "sing-box closed");
            return 0;
        }
        finally
        {
            foreach (var (_, listener) in listeners) listener.Stop();
            controller?.Stop();
        }
    }

    /// <summary>SIGTERM or Ctrl+C ends the run with exit code 0; being killed needs no handler.</summary>
    static IDisposable? OnSignal(PosixSignal signal, CancellationTokenSource stop)
    {
        try { return PosixSignalRegistration.Create(signal, c => { c.Cancel = true; stop.Cancel(); }); }
        catch (Exception e) when (e is PlatformNotSupportedException or IOException) { return null; }
    }

    static string Bind(SocketException e) => e.SocketErrorCode switch
    {
        SocketError.AddressAlreadyInUse => "bind: address already in use",
        SocketError.AddressNotAvailable => "bind: cannot assign requested address",
        SocketError.AccessDenied => "bind: permission denied",
        _ => e.Message,
    };

    internal static string Endpoint(IPAddress address, int port) => new IPEndPoint(address, port).ToString();

    // ---- configuration -------------------------------------------------------------------------

    static Config Parse(byte[] json)
    {
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new ConfigException("configuration must be a JSON object");

        string level = "info"; string? output = null; bool timestamp = true, disabled = false;
        if (Member(root, "log", JsonValueKind.Object, "log") is { } log)
        {
            level = Text(log, "level", "log.level", false) ?? "info";
            if (!Log.Levels.ContainsKey(level)) throw new ConfigException("log.level: unknown level " + level);
            output = Text(log, "output", "log.output", false);
            if (output == "") output = null;
            timestamp = Flag(log, "timestamp", "log.timestamp") ?? true;
            disabled = Flag(log, "disabled", "log.disabled") ?? false;
        }

        var inbounds = new List<Inbound>();
        if (Member(root, "inbounds", JsonValueKind.Array, "inbounds") is { } inboundArray)
        {
            var i = 0;
            foreach (var item in inboundArray.EnumerateArray())
            {
                var where = "inbounds[" + i++ + "]";
                if (item.ValueKind != JsonValueKind.Object) throw new ConfigException(where + ": must be an object");
                var type = Text(item, "type", where + ".type", true)!;
                if (type != "socks") throw new ConfigException(where + ".type: unsupported inbound type " + type + " (the stand-in serves socks only)");
                var tag = Text(item, "tag", where + ".tag", true)!;
                if (tag == "" || inbounds.Any(x => x.Tag == tag)) throw new ConfigException(where + ".tag: empty or duplicate tag");
                var listenText = Text(item, "listen", where + ".listen", true)!;
                if (!IPAddress.TryParse(listenText, out var listen)) throw new ConfigException(where + ".listen: not an IP address");
                var port = Port(item, "listen_port", where + ".listen_port");
                var users = new List<User>();
                if (Member(item, "users", JsonValueKind.Array, where + ".users") is { } userArray)
                {
                    var u = 0;
                    foreach (var entry in userArray.EnumerateArray())
                    {
                        var at = where + ".users[" + u++ + "]";
                        if (entry.ValueKind != JsonValueKind.Object) throw new ConfigException(at + ": must be an object");
                        var name = Encoding.UTF8.GetBytes(Text(entry, "username", at + ".username", true)!);
                        var pass = Encoding.UTF8.GetBytes(Text(entry, "password", at + ".password", true)!);
                        // RFC 1929 carries each field in 1 to 255 bytes.
                        if (name.Length is < 1 or > 255 || pass.Length is < 1 or > 255) throw new ConfigException(at + ": username and password must be 1 to 255 bytes");
                        users.Add(new(name, pass));
                    }
                }
                inbounds.Add(new(tag, listen, port, [.. users]));
            }
        }

        var outbounds = new Dictionary<string, Outbound>(StringComparer.Ordinal);
        if (Member(root, "outbounds", JsonValueKind.Array, "outbounds") is { } outboundArray)
        {
            var i = 0;
            foreach (var item in outboundArray.EnumerateArray())
            {
                var where = "outbounds[" + i++ + "]";
                if (item.ValueKind != JsonValueKind.Object) throw new ConfigException(where + ": must be an object");
                var type = Text(item, "type", where + ".type", true)!;
                var tag = Text(item, "tag", where + ".tag", true)!;
                if (tag == "" || outbounds.ContainsKey(tag)) throw new ConfigException(where + ".tag: empty or duplicate tag");
                switch (type)
                {
                    case "shadowsocks":
                        // Checked for presence and shape only; the stand-in never contacts the server.
                        if (string.IsNullOrEmpty(Text(item, "server", where + ".server", true))) throw new ConfigException(where + ".server: empty");
                        // Any non-empty method name passes in this stub, unlike sing-box, which
                        // rejects a Shadowsocks method it does not know while loading the
                        // configuration.
                        Port(item, "server_port", where + ".server_port");
                        if (string.IsNullOrEmpty(Text(item, "method", where + ".method", true))) throw new ConfigException(where + ".method: empty");
                        Text(item, "password", where + ".password", true);
                        break;
                    case "direct" or "block": break;
                    default: throw new ConfigException(where + ".type: unsupported outbound type " + type);
                }
                outbounds.Add(tag, new(tag, type));
            }
        }

        var rules = new List<Rule>(); string? final = null;
        if (Member(root, "route", JsonValueKind.Object, "route") is { } route)
        {
            if (Member(route, "rules", JsonValueKind.Array, "route.rules") is { } ruleArray)
            {
                var i = 0;
                foreach (var item in ruleArray.EnumerateArray())
                {
                    var where = "route.rules[" + i++ + "]";
                    if (item.ValueKind != JsonValueKind.Object) throw new ConfigException(where + ": must be an object");
                    var action = Text(item, "action", where + ".action", false) ?? "route";
                    if (action != "route") throw new ConfigException(where + ".action: unsupported action " + action);
                    var outbound = Text(item, "outbound", where + ".outbound", true)!;
                    string[] names = item.TryGetProperty("inbound", out var inbound) ? inbound.ValueKind switch
                    {
                        JsonValueKind.String => [inbound.GetString()!],
                        JsonValueKind.Array when inbound.EnumerateArray().All(e => e.ValueKind == JsonValueKind.String) => [.. inbound.EnumerateArray().Select(e => e.GetString()!)],
                        _ => throw new ConfigException(where + ".inbound: must be a string or an array of strings"),
                    } : [];
                    // The stand-in matches on inbound only; a rule without one never matches.
                    rules.Add(new(names, outbound));
                }
            }
            final = Text(route, "final", "route.final", false);
        }

        IPEndPoint? controller = null; var secret = "";
        if (Member(root, "experimental", JsonValueKind.Object, "experimental") is { } experimental
            && Member(experimental, "clash_api", JsonValueKind.Object, "experimental.clash_api") is { } clash)
        {
            var address = Text(clash, "external_controller", "experimental.clash_api.external_controller", false);
            if (!string.IsNullOrEmpty(address))
            {
                if (!IPEndPoint.TryParse(address, out controller) || controller.Port == 0 || !address.Contains(':'))
                    throw new ConfigException("experimental.clash_api.external_controller: expected <ip>:<port>");
            }
            secret = Text(clash, "secret", "experimental.clash_api.secret", false) ?? "";
        }
        return new(level, output, timestamp, disabled, [.. inbounds], outbounds, [.. rules], final, controller, secret);
    }

    static JsonElement? Member(JsonElement parent, string name, JsonValueKind kind, string where)
    {
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind != kind) throw new ConfigException(where + ": must be " + (kind == JsonValueKind.Array ? "an array" : "an object"));
        return value;
    }

    static string? Text(JsonElement parent, string name, string where, bool required)
    {
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return required ? throw new ConfigException(where + ": missing") : null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : throw new ConfigException(where + ": must be a string");
    }

    static bool? Flag(JsonElement parent, string name, string where)
    {
        if (!parent.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return null;
        return value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : throw new ConfigException(where + ": must be true or false");
    }

    static int Port(JsonElement parent, string name, string where)
    {
        if (!parent.TryGetProperty(name, out var value)) throw new ConfigException(where + ": missing");
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var port) && port is >= 1 and <= 65535
            ? port : throw new ConfigException(where + ": must be a port from 1 to 65535");
    }
}

/// <summary>
/// Log lines as "+0000 2026-12-18 12:00:00 INFO message" (the offset and timestamp only when
/// log.timestamp is not false), appended to log.output, or to stderr when it has none. Messages
/// are built only from tags, addresses and error texts, never from credentials.
/// </summary>
static class Log
{
    internal static readonly Dictionary<string, int> Levels = new() { ["trace"] = 0, ["debug"] = 1, ["info"] = 2, ["warn"] = 3, ["error"] = 4, ["fatal"] = 5, ["panic"] = 6 };
    static readonly object Gate = new();
    static FileStream? _file;
    static int _minimum = 2;
    static bool _timestamp = true, _disabled;

    internal static void Open(Config config)
    {
        _minimum = Levels[config.Level]; _timestamp = config.Timestamp; _disabled = config.Disabled;
        if (config.Output is null || _disabled) return;
        try
        {
            var path = Path.GetFullPath(config.Output);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Shared read/write/delete so the worker can summarize or rotate the file while it grows.
            _file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(Format("ERROR", "open log output: " + e.Message));
            Environment.Exit(1);
        }
    }

    internal static string Format(string level, string message)
    {
        var now = DateTimeOffset.Now;
        var offset = now.Offset;
        var zone = (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hhmm");
        return (_timestamp ? zone + " " + now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " " : "") + level + " " + message.Replace('\r', ' ').Replace('\n', ' ');
    }

    /// <summary>Start-up failures: always on stderr, and in the log file when one is open.</summary>
    internal static void Error(string message)
    {
        var line = Format("ERROR", message);
        lock (Gate)
        {
            Console.Error.WriteLine(line);
            try { _file?.Write(Encoding.UTF8.GetBytes(line + "\n")); _file?.Flush(); } catch (IOException) { }
        }
    }

    internal static void Write(string level, string message)
    {
        if (_disabled || Levels[level.ToLowerInvariant()] < _minimum) return;
        var line = Format(level, message);
        lock (Gate)
        {
            if (_file is null) { Console.Error.WriteLine(line); return; }
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            try { _file.Write(bytes); _file.Flush(); } catch (IOException) { }
        }
    }
}

/// <summary>SOCKS5 inbound: method 2 (or 0 when the inbound has no users), CONNECT and UDP ASSOCIATE.</summary>
static class Socks
{
    internal static async Task AcceptLoop(Config config, Inbound inbound, TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (OperationCanceledException) { return; }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { if (token.IsCancellationRequested) return; Log.Write("ERROR", "inbound/socks[" + inbound.Tag + "]: accept: " + e.Message); continue; }
            _ = Task.Run(() => Serve(config, inbound, client, token));
        }
    }

    static string Prefix(Inbound inbound) => "inbound/socks[" + inbound.Tag + "]: ";

    static async Task Serve(Config config, Inbound inbound, TcpClient client, CancellationToken token)
    {
        using var _ = client;
        client.NoDelay = true;
        var from = client.Client.RemoteEndPoint?.ToString() ?? "?";
        var stream = client.GetStream();
        try
        {
            using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token);
            handshake.CancelAfter(TimeSpan.FromSeconds(10));
            var t = handshake.Token;
            var head = await Read(stream, 2, t);
            // Only SOCKS version 5 is served in this stub, unlike sing-box, whose socks inbound
            // also accepts SOCKS4 and SOCKS4a clients on the same port.
            if (head[0] != 5) { Log.Write("WARN", Prefix(inbound) + "process connection from " + from + ": unsupported SOCKS version " + head[0]); return; }
            var methods = await Read(stream, head[1], t);
            var wanted = (byte)(inbound.Users.Length > 0 ? 2 : 0);
            if (!methods.Contains(wanted))
            {
                await stream.WriteAsync(new byte[] { 5, 0xFF }, t);
                Log.Write("WARN", Prefix(inbound) + "process connection from " + from + ": no acceptable authentication method");
                return;
            }
            await stream.WriteAsync(new byte[] { 5, wanted }, t);
            if (wanted == 2)
            {
                var version = await Read(stream, 2, t);
                var name = await Read(stream, version[1], t);
                var passLength = await Read(stream, 1, t);
                var pass = await Read(stream, passLength[0], t);
                var ok = version[0] == 1 && inbound.Users.Any(u => CryptographicOperations.FixedTimeEquals(u.Name, name) & CryptographicOperations.FixedTimeEquals(u.Password, pass));
                await stream.WriteAsync(new byte[] { 1, (byte)(ok ? 0 : 1) }, t);
                if (!ok) { Log.Write("WARN", Prefix(inbound) + "process connection from " + from + ": authentication failed"); return; }
            }
            var request = await Read(stream, 4, t);
            if (request[0] != 5) { Log.Write("WARN", Prefix(inbound) + "process connection from " + from + ": bad request version"); return; }
            var target = await ReadAddress(stream, request[3], t);
            Log.Write("INFO", Prefix(inbound) + "inbound connection from " + from);
            if (request[1] is not (1 or 3))
            {
                await Reply(stream, 7, null, t);
                Log.Write("WARN", Prefix(inbound) + "process connection from " + from + ": unsupported command " + request[1]);
                return;
            }
            var outbound = Route(config, inbound);
            if (outbound is null || outbound.Type == "block")
            {
                await Reply(stream, 2, null, t);
                return;
            }
            if (request[1] == 1) await Connect(inbound, outbound, from, stream, target, t, token);
            else await Associate(inbound, outbound, from, client, stream, target, t, token);
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            if (!token.IsCancellationRequested) Log.Write("INFO", Prefix(inbound) + "connection from " + from + " closed: " + e.Message);
        }
        catch (Exception e)
        {
            Log.Write("ERROR", Prefix(inbound) + "process connection from " + from + ": " + e.GetType().Name);
        }
    }

    /// <summary>
    /// First rule naming the inbound, else route.final, else the first outbound (as the real core
    /// defaults). A tag with no such outbound is refused with a WARN line.
    /// </summary>
    static Outbound? Route(Config config, Inbound inbound)
    {
        var tag = config.Rules.FirstOrDefault(r => r.Inbounds.Contains(inbound.Tag))?.Outbound ?? config.Final ?? config.Outbounds.Values.FirstOrDefault()?.Tag;
        if (tag is not null && config.Outbounds.TryGetValue(tag, out var outbound)) return outbound;
        Log.Write("WARN", Prefix(inbound) + "route: outbound not found: " + (tag ?? "(none)") + ", connection dropped");
        return null;
    }

    static string Outbound(Outbound o) => "outbound/" + o.Type + "[" + o.Tag + "]: ";

    static async Task Connect(Inbound inbound, Outbound outbound, string from, NetworkStream stream, (string Host, int Port) target, CancellationToken handshake, CancellationToken life)
    {
        var destination = target.Host + ":" + target.Port;
        Log.Write("INFO", Outbound(outbound) + "outbound connection to " + destination);
        TcpClient? remote = null;
        try
        {
            using (var dial = CancellationTokenSource.CreateLinkedTokenSource(handshake))
            {
                // A 5 s dial limit; each resolved address is tried in turn with a socket of its family.
                dial.CancelAfter(TimeSpan.FromSeconds(5));
                try
                {
                    Exception? last = null;
                    foreach (var address in await Resolve(target.Host, dial.Token))
                    {
                        var candidate = new TcpClient(address.AddressFamily) { NoDelay = true };
                        try { await candidate.ConnectAsync(address, target.Port, dial.Token); remote = candidate; break; }
                        catch (SocketException e) { candidate.Dispose(); last = e; }
                        catch { candidate.Dispose(); throw; }
                    }
                    if (remote is null) throw last ?? new SocketException((int)SocketError.HostNotFound);
                }
                catch (Exception e) when (e is SocketException or OperationCanceledException)
                {
                    if (life.IsCancellationRequested) throw;
                    var error = e is SocketException s ? s.SocketErrorCode : SocketError.TimedOut;
                    await Reply(stream, error switch { SocketError.ConnectionRefused => 5, SocketError.NetworkUnreachable => 3, SocketError.HostUnreachable or SocketError.HostNotFound => 4, SocketError.TimedOut => 6, _ => 1 }, null, CancellationToken.None);
                    Log.Write("ERROR", Prefix(inbound) + "process connection from " + from + ": dial tcp " + destination + ": " + Describe(error, e));
                    return;
                }
            }
            await Reply(stream, 0, (IPEndPoint?)remote.Client.LocalEndPoint, handshake);
            var upstream = remote.GetStream();
            using var relay = CancellationTokenSource.CreateLinkedTokenSource(life);
            await Task.WhenAll(Pump(stream, upstream, remote.Client, relay), Pump(upstream, stream, stream.Socket, relay));
        }
        finally { remote?.Dispose(); }
    }

    /// <summary>
    /// Go-like error words, so the worker's log summary (CoreLogSummaries) sorts them by kind. Error
    /// lines carry the inbound prefix: "outbound/shadowsocks" is a 20-character run that the
    /// summary's secret filter drops.
    /// </summary>
    static string Describe(SocketError error, Exception e) => error switch
    {
        SocketError.ConnectionRefused => "connect: connection refused",
        SocketError.ConnectionReset => "connection reset by peer",
        SocketError.TimedOut => "i/o timeout",
        SocketError.NetworkUnreachable => "connect: network is unreachable",
        SocketError.HostUnreachable => "connect: no route to host",
        SocketError.HostNotFound or SocketError.NoData => "no such host",
        _ => e.Message,
    };

    /// <summary>Copies until end of stream, then half-closes the other side; an error ends both directions.</summary>
    static async Task Pump(Stream source, Stream target, Socket targetSocket, CancellationTokenSource relay)
    {
        var buffer = new byte[32 * 1024];
        try
        {
            int count;
            while ((count = await source.ReadAsync(buffer, relay.Token)) > 0) await target.WriteAsync(buffer.AsMemory(0, count), relay.Token);
            targetSocket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { relay.Cancel(); }
    }

    /// <summary>
    /// UDP ASSOCIATE: one relay socket on the inbound's address. The first datagram from the control
    /// connection's host (and the announced port, when not 0) fixes the client; its payloads are
    /// sent straight to their destinations, and replies come back with the SOCKS UDP header naming
    /// their source. The association ends with the control connection.
    /// </summary>
    static async Task Associate(Inbound inbound, Outbound outbound, string from, TcpClient control, NetworkStream stream, (string Host, int Port) announced, CancellationToken handshake, CancellationToken life)
    {
        var clientHost = ((IPEndPoint)control.Client.RemoteEndPoint!).Address;
        if (clientHost.IsIPv4MappedToIPv6) clientHost = clientHost.MapToIPv4();
        using var relay = new Socket(inbound.Listen.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        relay.Bind(new IPEndPoint(inbound.Listen, 0));
        await Reply(stream, 0, (IPEndPoint)relay.LocalEndPoint!, handshake);
        Log.Write("INFO", Outbound(outbound) + "outbound packet connection");
        using var life2 = CancellationTokenSource.CreateLinkedTokenSource(life);
        var token = life2.Token;
        IPEndPoint? client = null;
        // One egress socket per address family, opened on first use, each with its reply loop.
        var egress = new Dictionary<AddressFamily, Socket>();
        var loops = new List<Task>();
        Socket Egress(AddressFamily family)
        {
            if (egress.TryGetValue(family, out var socket)) return socket;
            socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
            try { socket.Bind(new IPEndPoint(family == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0)); }
            catch { socket.Dispose(); throw; }
            egress[family] = socket;
            loops.Add(Downstream(socket));
            return socket;
        }

        async Task Upstream()
        {
            var buffer = new byte[65535];
            while (!token.IsCancellationRequested)
            {
                SocketReceiveFromResult received;
                try { received = await relay.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(inbound.Listen.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0), token); }
                catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused) { continue; } // Windows reports an earlier ICMP unreachable here.
                var sender = (IPEndPoint)received.RemoteEndPoint;
                var senderHost = sender.Address.IsIPv4MappedToIPv6 ? sender.Address.MapToIPv4() : sender.Address;
                if (client is null)
                {
                    if (!senderHost.Equals(clientHost) || (announced.Port != 0 && sender.Port != announced.Port)) continue;
                    client = sender;
                }
                else if (!sender.Equals(client)) continue;
                var datagram = buffer.AsMemory(0, received.ReceivedBytes);
                // RSV RSV FRAG ATYP ADDR PORT DATA; fragments are dropped, as the real core does.
                if (datagram.Length < 4 || datagram.Span[0] != 0 || datagram.Span[1] != 0 || datagram.Span[2] != 0) continue;
                (string Host, int Port) target; int offset;
                try { (target, offset) = DecodeAddress(datagram.Span[3..]); }
                catch (FormatException) { continue; }
                if (datagram.Length < 3 + offset) continue;
                try
                {
                    var address = (await Resolve(target.Host, token))[0];
                    if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
                    await Egress(address.AddressFamily).SendToAsync(datagram[(3 + offset)..], SocketFlags.None, new IPEndPoint(address, target.Port), token);
                }
                catch (SocketException e) { Log.Write("ERROR", Prefix(inbound) + "process packet connection from " + from + ": write packet to " + target.Host + ":" + target.Port + ": " + Describe(e.SocketErrorCode, e)); }
            }
        }

        async Task Downstream(Socket socket)
        {
            var buffer = new byte[65535];
            var any = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
            while (!token.IsCancellationRequested)
            {
                SocketReceiveFromResult received;
                try { received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, token); }
                catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused) { continue; } // ICMP port unreachable from an earlier send.
                if (client is null) continue;
                var source = (IPEndPoint)received.RemoteEndPoint;
                if (source.Address.IsIPv4MappedToIPv6) source = new(source.Address.MapToIPv4(), source.Port);
                var header = new byte[] { 0, 0, 0 }.Concat(EncodeAddress(source)).ToArray();
                var reply = new byte[header.Length + received.ReceivedBytes];
                header.CopyTo(reply, 0);
                buffer.AsSpan(0, received.ReceivedBytes).CopyTo(reply.AsSpan(header.Length));
                await relay.SendToAsync(reply, SocketFlags.None, client, token);
            }
        }

        async Task Control()
        {
            // The control connection carries nothing more; its end (or any data error) ends the association.
            var sink = new byte[256];
            while (await stream.ReadAsync(sink, token) > 0) { }
        }

        var tasks = new[] { Upstream(), Control() };
        try { await Task.WhenAny(tasks); }
        finally
        {
            life2.Cancel();
            try { await Task.WhenAll(tasks); } catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
            try { await Task.WhenAll(loops); } catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
            foreach (var socket in egress.Values) socket.Dispose();
        }
    }

    static async Task<IPAddress[]> Resolve(string host, CancellationToken token)
    {
        if (IPAddress.TryParse(host, out var literal)) return [literal];
        var found = await Dns.GetHostAddressesAsync(host, token);
        return found.Length > 0 ? found : throw new SocketException((int)SocketError.HostNotFound);
    }

    /// <summary>Reply VER REP RSV ATYP BND.ADDR BND.PORT, always with ATYP 1 or 4 (0.0.0.0:0 on failure).</summary>
    static async Task Reply(NetworkStream stream, byte code, IPEndPoint? bound, CancellationToken token)
    {
        bound ??= new IPEndPoint(IPAddress.Any, 0);
        if (bound.Address.IsIPv4MappedToIPv6) bound = new(bound.Address.MapToIPv4(), bound.Port);
        await stream.WriteAsync(new byte[] { 5, code, 0 }.Concat(EncodeAddress(bound)).ToArray(), token);
    }

    static byte[] EncodeAddress(IPEndPoint endpoint)
    {
        var address = endpoint.Address.GetAddressBytes();
        var bytes = new byte[1 + address.Length + 2];
        bytes[0] = (byte)(address.Length == 4 ? 1 : 4);
        address.CopyTo(bytes, 1);
        BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(1 + address.Length), (ushort)endpoint.Port);
        return bytes;
    }

    /// <summary>Reads ATYP ADDR PORT from a span starting at ATYP; returns the host and the bytes used.</summary>
    static ((string Host, int Port), int Length) DecodeAddress(ReadOnlySpan<byte> bytes)
    {
        var (start, length) = bytes[0] switch { 1 => (1, 4), 4 => (1, 16), 3 when bytes.Length > 1 => (2, (int)bytes[1]), _ => throw new FormatException() };
        if (bytes.Length < start + length + 2) throw new FormatException();
        var host = bytes[0] == 3 ? Encoding.ASCII.GetString(bytes.Slice(start, length)) : new IPAddress(bytes.Slice(start, length)).ToString();
        return ((host, BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(start + length, 2))), start + length + 2);
    }

    static async Task<(string Host, int Port)> ReadAddress(NetworkStream stream, byte type, CancellationToken token)
    {
        var length = type switch { 1 => 4, 4 => 16, 3 => (await Read(stream, 1, token))[0], _ => throw new IOException("unsupported address type " + type) };
        var address = await Read(stream, length + 2, token);
        var host = type == 3 ? Encoding.ASCII.GetString(address, 0, length) : new IPAddress(address.AsSpan(0, length)).ToString();
        return (host, BinaryPrimitives.ReadUInt16BigEndian(address.AsSpan(length)));
    }

    static async Task<byte[]> Read(NetworkStream stream, int count, CancellationToken token)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, token);
        return buffer;
    }
}

/// <summary>
/// The clash_api controller, reduced to what the worker calls: GET /version (and GET /) with
/// "Authorization: Bearer &lt;secret&gt;"; 401 without it, 404 for other paths. One request per
/// connection.
/// </summary>
static class Controller
{
    internal static async Task AcceptLoop(TcpListener listener, string secret, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (OperationCanceledException) { return; }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { if (token.IsCancellationRequested) return; continue; }
            _ = Task.Run(() => Serve(client, secret, token));
        }
    }

    static async Task Serve(TcpClient client, string secret, CancellationToken life)
    {
        using var _ = client;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(life);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        var token = deadline.Token;
        var stream = client.GetStream();
        try
        {
            // Reads the request head (up to 16 KB); a body, if any, is ignored.
            var head = new List<byte>();
            var buffer = new byte[4096];
            while (head.Count < 16384)
            {
                var count = await stream.ReadAsync(buffer, token);
                if (count == 0) return;
                head.AddRange(buffer.AsSpan(0, count));
                if (Encoding.ASCII.GetString(head.ToArray()).Contains("\r\n\r\n")) break;
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            var request = lines[0].Split(' ');
            if (request.Length < 3) { await Respond(stream, 400, "Bad Request", "{\"message\":\"bad request\"}", token); return; }
            var authorization = lines.Skip(1).TakeWhile(l => l.Length > 0).Select(l => l.Split(':', 2))
                .FirstOrDefault(p => p.Length == 2 && p[0].Trim().Equals("Authorization", StringComparison.OrdinalIgnoreCase))?[1].Trim() ?? "";
            var expected = Encoding.UTF8.GetBytes("Bearer " + secret);
            if (secret.Length > 0 && !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(authorization), expected))
            { await Respond(stream, 401, "Unauthorized", "{\"message\":\"Unauthorized\"}", token); return; }
            var path = request[1].Split('?')[0];
            if (path is "/version" or "/")
            {
                if (request[0] != "GET") { await Respond(stream, 405, "Method Not Allowed", "{\"message\":\"method not allowed\"}", token); return; }
                await Respond(stream, 200, "OK", path == "/" ? "{\"hello\":\"clash\"}" : "{\"version\":\"sing-box " + Program.Version + "\",\"premium\":false,\"meta\":true}", token);
                return;
            }
            await Respond(stream, 404, "Not Found", "{\"message\":\"not found\"}", token);
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException) { }
    }

    static async Task Respond(NetworkStream stream, int status, string reason, string json, CancellationToken token)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head.Concat(body).ToArray(), token);
    }
}
