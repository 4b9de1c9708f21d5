/*
 * Checks the routing policy from both ends: what ConnectionsPolicy.Validate and FromLegacy accept,
 * and how PathPolicy turns names, folders and paths into anchored patterns. It also covers how
 * CapturePolicy and PolicyUpdate turn a policy into driver rules, grants, a proxy configuration,
 * restart decisions and per-outbound rule sets. Policy, App and Server build a small shared
 * fixture that other test classes reuse, and most tests change one piece of it to hit one rule.
 * Full rewrites Windows-style paths for the running platform so the same cases run everywhere, and
 * the last tests pin the tun wire format and the public-address check.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SyvoLio.Core;
using static SyvoLio.Tests.CoreTestPaths;

namespace SyvoLio.Tests;

public class CorePolicyTests
{
    [Fact]
    public void ValidateAcceptsPolicyWithCaseDistinctGameIdsAndFallbackApp()
    {
        var policy = Policy();
        // Passing here means Validate returns without throwing.
        policy.Validate();
        // The JSON clone is a deep copy: changing it leaves the original alone.
        var copy = policy.Clone();
        copy.Apps.Clear();
        Assert.Equal(2, policy.Apps.Count);
    }

    [Theory]
    [InlineData("no apps")]
    [InlineData("tags equal ignoring case")]
    [InlineData("host not canonical IPv4")]
    [InlineData("app on unknown outbound")]
    [InlineData("app without rules")]
    [InlineData("over 256 rules in total")]
    [InlineData("relative exclusion")]
    public void ValidateRejects(string fault)
    {
        var policy = Policy();
        // Each case breaks exactly one rule of the otherwise valid fixture, so the exception can
        // only come from that rule.
        switch (fault)
        {
            case "no apps": policy.Apps.Clear(); break;
            // Outbound tags must differ ignoring case, unlike game ids.
            case "tags equal ignoring case": policy.Outbounds.Add(Server("SRV-EU")); break;
            // A host must be a full dotted IPv4 address, so a short form is refused.
            case "host not canonical IPv4": policy.Outbounds[1] = Server("srv-us", "10.1"); break;
            // srv-asia is not among the outbounds.
            case "app on unknown outbound": policy.Apps[0] = App("game", "srv-asia", "game.exe"); break;
            // An app with no process names and no folder has nothing to match.
            case "app without rules": policy.Apps[0] = App("game", "srv-eu"); break;
            // 1 exclusion + 256 names + 1 name: each app is within its own limit, the sum is not.
            case "over 256 rules in total": policy.Apps[0] = App("game", "srv-eu", Enumerable.Range(0, 256).Select(i => $"g{i}.exe").ToArray()); break;
            // Exclusions must be full paths.
            case "relative exclusion": policy.Exclusions.Add(new(@"Games\launcher.exe", false)); break;
        }
        Assert.Throws<ArgumentException>(policy.Validate);
    }

    [Fact]
    public void FromLegacyReshapesSingleServerSettingsAndRejectsIncludeDirectories()
    {
        // Legacy single-server settings with one file exclusion under the game folder.
        var legacy = new TunnelConfiguration
        {
            ProcessNames = ["game.exe"], GameFolderName = "Foo", Server = "203.0.114.10", ServerPort = 8389, Password = "pw",
            Exclusions = [new(Full(@"C:\Games\Foo\launcher.exe"), false)],
        };
        var policy = ConnectionsPolicy.FromLegacy(legacy);

        // The server becomes the only outbound, tagged srv-legacy, with a cipher filled in because
        // the legacy settings carry none.
        Assert.Equal(new TunnelOutbound("srv-legacy", "203.0.114.10", 8389, "chacha20-ietf-poly1305", "pw"), Assert.Single(policy.Outbounds));
        var app = Assert.Single(policy.Apps);
        // The app gets game id legacy and keeps the folder name as a rule.
        Assert.Equal(("legacy", "srv-legacy", "Foo"), (app.GameId, app.OutboundTag, app.Rules.FolderName));
        Assert.Equal(["game.exe"], app.Rules.ProcessNames);
        Assert.Equal(legacy.Exclusions, policy.Exclusions);
        // The converted policy passes the same validation as a hand-written one.
        policy.Validate();

        // Include directories have no counterpart in the new policy, so conversion refuses them.
        legacy.IncludeDirectories.Add(Full(@"C:\Games"));
        Assert.Throws<ArgumentException>(() => ConnectionsPolicy.FromLegacy(legacy));
    }

    [Fact]
    public void PathPatternsMatchWholeEscapedSegmentsOnly()
    {
        // A process pattern matches the name only as the whole last segment, and its dot is
        // literal, so gameXexe fails.
        var process = PathPolicy.ProcessPattern("game.exe");
        Assert.Matches(process, @"C:\Games\game.exe");
        Assert.DoesNotMatch(process, @"C:\Games\mygame.exe");
        Assert.DoesNotMatch(process, @"C:\Games\gameXexe");
        // Parentheses are escaped, and the folder must be a whole segment, so Foo does not match
        // Foo2.
        Assert.Matches(PathPolicy.FolderNamePattern("Foo (x86)"), @"C:\Foo (x86)\bin\a.exe");
        Assert.DoesNotMatch(PathPolicy.FolderNamePattern("Foo"), @"C:\Foo2\a.exe");

        // Directory and file patterns apply to normalized paths, and a directory matches only
        // below its own segment boundary.
        var directory = PathPolicy.DirectoryPattern(Full(@"C:\Games"));
        Assert.Matches(directory, PathPolicy.Normalize(Full(@"C:\Games\x.exe")));
        Assert.DoesNotMatch(directory, PathPolicy.Normalize(Full(@"C:\Games2\x.exe")));
        // The plus sign is literal and the pattern is anchored at the end, so a .bak suffix fails.
        var file = PathPolicy.FilePattern(Full(@"C:\Games\a+b.exe"));
        Assert.Matches(file, PathPolicy.Normalize(Full(@"C:\Games\a+b.exe")));
        Assert.DoesNotMatch(file, PathPolicy.Normalize(Full(@"C:\Games\a+b.exe.bak")));
    }

    [Theory]
    [InlineData("process", "game.txt")]
    [InlineData("folder", "..")]
    [InlineData("path", @"Games\game.exe")]
    [InlineData("path", @"C:\Games\game.exe:stream")]
    public void PathRulesRejectInvalidInput(string kind, string value)
    {
        // Each bad value throws: a process name with a .txt extension, a parent-directory folder
        // name, a relative path, and a path with a stream name after a colon.
        Assert.Throws<ArgumentException>(() => kind switch
        {
            "process" => PathPolicy.ProcessPattern(value),
            "folder" => PathPolicy.FolderNamePattern(value),
            _ => PathPolicy.Normalize(value.StartsWith("C:") ? Full(value) : value),
        });
    }

    // The bare process-name rule and the svchost rule in Select compare Path.GetFileName, which on
    // Linux does not split at '\', so they are left to the Windows build; folder, directory and
    // exclusion rules are checked here.
    [Fact]
    public void MatchesLetsExclusionsWinOverEveryInclusionRule()
    {
        // One process name, one folder name and one include directory, with a file exclusion under
        // the folder rule and a directory exclusion inside the include.
        var config = new TunnelConfiguration
        {
            ProcessNames = ["game.exe"], GameFolderName = "Foo", IncludeDirectories = [Full(@"C:\Tools")],
            Exclusions = [new(Full(@"C:\Foo\launcher.exe"), false), new(Full(@"C:\Tools\Old"), true)],
        };
        // The folder-name rule matches Foo at any depth.
        Assert.True(PathPolicy.Matches(Full(@"C:\Games\Foo\bin\x.exe"), config));
        Assert.True(PathPolicy.Matches(Full(@"C:\Tools\t.exe"), config));
        // ToolsOld shares a prefix with Tools but is a different segment.
        Assert.False(PathPolicy.Matches(Full(@"C:\ToolsOld\t.exe"), config));
        Assert.False(PathPolicy.Matches(Full(@"C:\Games\Foo"), config)); // the file name is not a folder segment
        // The excluded Old directory wins over the Tools include, and the excluded launcher wins
        // over the Foo folder rule.
        Assert.False(PathPolicy.Matches(Full(@"C:\Tools\Old\t.exe"), config));
        Assert.False(PathPolicy.Matches(Full(@"C:\Foo\launcher.exe"), config));
    }

    [Fact]
    public void SelectSkipsExclusionsFallbackAppsAndBadPaths()
    {
        var policy = Policy();
        // The fallback app comes first and also names game.exe, yet Select skips it; the eu app
        // matches by process name or by the Games folder.
        policy.Apps = [App("direct", ConnectionsPolicy.FallbackTag, "game.exe"), new("eu", "srv-eu", new(["game.exe"], "Games"))];

        Assert.Equal("eu", CapturePolicy.Select(policy, Full(@"C:\Games\game.exe"))?.GameId);
        // LauncherOld is not inside the excluded Launcher folder.
        Assert.Equal("eu", CapturePolicy.Select(policy, Full(@"C:\Games\LauncherOld\game.exe"))?.GameId);
        // Inside the excluded folder, no app is selected.
        Assert.Null(CapturePolicy.Select(policy, Full(@"C:\Games\Launcher\game.exe")));
        // A bare file name or an empty string is not a usable path and selects nothing.
        Assert.Null(CapturePolicy.Select(policy, "game.exe"));
        Assert.Null(CapturePolicy.Select(policy, ""));
    }

    [Fact]
    public void RulesPutNonCaptureMasksFirstAndEnforceDriverBounds()
    {
        var policy = Policy();
        policy.Exclusions.Add(new(Full(@"C:\Games\patch.exe"), false));
        policy.Apps[0] = new("game", "srv-eu", new(["game.exe", "game.exe"], "Foo"));
        // The device mapper only prefixes DEV, so the expected list shows which entries went
        // through it.
        static string Device(string path) => "DEV" + path;

        // Non-capture entries come first: the svchost mask, then each exclusion as a device path,
        // with directories ending in \*. Capture entries follow, with the duplicate name emitted
        // once and the fallback app's other.exe left out.
        Assert.Equal(
        [
            new("*\\svchost.exe", false),
            new(Device(PathPolicy.Normalize(Full(@"C:\Games\Launcher"))) + "\\*", false),
            new(Device(PathPolicy.Normalize(Full(@"C:\Games\patch.exe"))), false),
            new("*\\game.exe", true),
            new("*\\Foo\\*", true),
        ], CapturePolicy.Rules(policy, Device));

        // A 300-character path is beyond the driver bounds and makes Rules throw.
        policy.Exclusions.Add(new(Full(@"C:\" + new string('a', 300)), false));
        Assert.Throws<ArgumentException>(() => CapturePolicy.Rules(policy, Device));
    }

    [Fact]
    public void GrantsNeedFreshConfirmationAndTheRightKindOfRequest()
    {
        // With now at 1000, the grant's first number must be later than now, and a second number
        // of 1020 passes while 1031 and 1000 fail.
        Assert.True(CapturePolicy.Confirmed(new("srv-eu", 2000, 1020), 1000));
        Assert.False(CapturePolicy.Confirmed(new("srv-eu", 2000, 1031), 1000));
        Assert.False(CapturePolicy.Confirmed(new("srv-eu", 1000, 1020), 1000));
        Assert.False(CapturePolicy.Confirmed(new("srv-eu", 2000, 1000), 1000));

        CaptureGrant[] grants = [new("srv-eu", 2000, 1020), new("srv-us", 2000, 1020)];
        var normal = new TunStartRequest(Policy(), Grants: grants);
        Assert.True(CapturePolicy.Granted(normal, "srv-eu", 1000));
        // srv-us has a valid grant but no app routed to it.
        Assert.False(CapturePolicy.Granted(normal, "srv-us", 1000)); // no app on srv-us
        // Missing grants or a missing request grant nothing.
        Assert.False(CapturePolicy.Granted(normal with { Grants = null }, "srv-eu", 1000));
        Assert.False(CapturePolicy.Granted(null, "srv-eu", 1000));

        // A diagnostic-only request is refused while any app is captured.
        Assert.False(CapturePolicy.Granted(normal with { DiagnosticOnly = true }, "srv-us", 1000)); // an app is captured
        var diagnostic = Policy();
        diagnostic.Apps = [App("game", ConnectionsPolicy.FallbackTag, "game.exe")];
        // With only the fallback app left, the same diagnostic request is granted for srv-us.
        Assert.True(CapturePolicy.Granted(new TunStartRequest(diagnostic, Grants: grants, DiagnosticOnly: true), "srv-us", 1000));
    }

    [Fact]
    public void ConfigurationGivesEachOutboundItsOwnLoopbackInbound()
    {
        var policy = Policy();
        // Each outbound gets its own loopback SOCKS port and credentials.
        SocksEndpoint[] endpoints = [new("srv-eu", 20001, "u1", "p1"), new("srv-us", 20002, "u2", "p2")];
        var config = CapturePolicy.Configuration(policy, endpoints, "Ethernet");

        // The inbound at index 1 belongs to srv-us: its tag is in- plus the outbound tag, and it
        // listens on loopback at its own port.
        var inbound = config["inbounds"]![1]!;
        Assert.Equal(("socks", "in-srv-us", "127.0.0.1", 20002), ((string)inbound["type"]!, (string)inbound["tag"]!, (string)inbound["listen"]!, (int)inbound["listen_port"]!));
        Assert.Equal("u2", (string)inbound["users"]![0]!["username"]!);
        var outbound = config["outbounds"]![0]!;
        Assert.Equal(("shadowsocks", "srv-eu", "203.0.114.10", 8388), ((string)outbound["type"]!, (string)outbound["tag"]!, (string)outbound["server"]!, (int)outbound["server_port"]!));
        var route = config["route"]!;
        // The interface argument becomes the default interface, and the first outbound is the
        // final route.
        Assert.Equal(("Ethernet", "srv-eu"), ((string)route["default_interface"]!, (string)route["final"]!));
        // Each inbound gets a rule routing it to its own outbound.
        Assert.Equal("""{"inbound":["in-srv-us"],"action":"route","outbound":"srv-us"}""", route["rules"]![1]!.ToJsonString());

        // A repeated outbound tag is refused even on a new port, and so is a repeated port.
        Assert.Throws<ArgumentException>(() => CapturePolicy.Configuration(policy, [endpoints[0], endpoints[0] with { Port = 20003 }], "Ethernet"));
        Assert.Throws<ArgumentException>(() => CapturePolicy.Configuration(policy, [endpoints[0], endpoints[1] with { Port = 20001 }], "Ethernet"));
    }

    [Fact]
    public void OnlyAnAddedOrChangedOutboundRequiresRestart()
    {
        var installed = Policy();
        var desired = Policy();
        // Removing an outbound and its app leaves the running outbounds usable as they are.
        desired.Outbounds.RemoveAt(1);
        desired.Apps.RemoveAt(1);
        Assert.False(PolicyUpdate.RequiresRestart(installed, desired));
        // A new outbound needs a restart, and so does an existing one with a changed password.
        desired.Outbounds.Add(Server("srv-asia", "203.0.114.30"));
        Assert.True(PolicyUpdate.RequiresRestart(installed, desired));
        Assert.True(PolicyUpdate.RequiresRestart(installed, new ConnectionsPolicy { Outbounds = [installed.Outbounds[0] with { Password = "rotated" }] }));

        // Keeps the installed outbounds but takes the desired apps.
        var retained = PolicyUpdate.RetainOutbounds(installed, desired);
        Assert.Equal(installed.Outbounds, retained.Outbounds);
        Assert.Equal(desired.Apps, retained.Apps);
    }

    [Fact]
    public void ChangedAppsCloseConnectionsOfOldAndNewRulesOnly()
    {
        var before = Policy();
        before.Apps = [App("a", "srv-eu", "game.exe"), App("b", "srv-eu", "old.exe")];
        var after = Policy();
        // App a only changes the case of its process name, while app b changes both outbound and
        // process.
        after.Apps = [App("a", "srv-eu", "GAME.EXE"), App("b", "srv-us", "new.exe")];

        // Only b counts as changed, and both its old and new versions are returned.
        Assert.Equal([before.Apps[1], after.Apps[1]], PolicyUpdate.ChangedApps(before, after));
        CoreConnection[] connections =
        [
            new("c1", @"C:\Games\game.exe", 1, 1), new("c2", @"C:\Games\old.exe", 1, 1),
            new("c3", @"C:\Games\NEW.exe", 1, 1), new("c3", @"C:\Games\NEW.exe", 2, 2),
        ];
        // c2 matches the old rule and c3 the new one ignoring case; c3 is listed once despite two
        // rows, and c1 under the unchanged app stays open.
        Assert.Equal(["c2", "c3"], PolicyUpdate.ConnectionsToClose(connections, before, after));
    }

    [Fact]
    public void RuleSetHoldsCaseInsensitivePatternsOfOneOutboundsApps()
    {
        var policy = Policy();
        // The added app is the only one on srv-us, so the rule set holds just its patterns:
        // version 4, each prefixed with (?i), the process name anchored at the end and the folder
        // wrapped in backslashes.
        policy.Apps.Add(new("other", "srv-us", new(["other.exe"], "Foo")));
        Assert.Equal(
            """{"version":4,"rules":[{"process_path_regex":["(?i)\\\\other\\.exe$"]},{"process_path_regex":["(?i)\\\\Foo\\\\"]}]}""",
            PolicyUpdate.RuleSet(policy, "srv-us").ToJsonString());
    }

    [Fact]
    public void TunProtocolJsonOmitsDefaultsAndFillsMissingParameters()
    {
        var request = new TunRequest(5, "7", "start", new TunStartRequest(Policy(), Grants: [new("srv-eu", 2000, 1020)]));
        var json = JsonSerializer.Serialize(request);
        var start = JsonNode.Parse(json)!["Start"]!.AsObject();
        // The default reference address is still written out, while a false DiagnosticOnly is
        // omitted.
        Assert.Equal("1.1.1.1", (string)start["ReferenceIp"]!);
        Assert.False(start.ContainsKey("DiagnosticOnly"));
        Assert.True((bool)JsonNode.Parse(JsonSerializer.Serialize(request.Start! with { DiagnosticOnly = true }))!["DiagnosticOnly"]!);

        // A round trip gives back the same policy and grants.
        var back = JsonSerializer.Deserialize<TunRequest>(json)!;
        Assert.Equal(JsonSerializer.Serialize(request.Start!.Policy), JsonSerializer.Serialize(back.Start!.Policy));
        Assert.Equal(request.Start.Grants, back.Start.Grants);

        // A request with only a policy fills in the reference default, false and null.
        var minimal = JsonSerializer.Deserialize<TunStartRequest>("""{"Policy":{"Apps":[]}}""")!;
        Assert.Equal(("1.1.1.1", false, null), (minimal.ReferenceIp, minimal.DiagnosticOnly, minimal.Grants));
        // A start request built from legacy settings converts them, so the outbound tag is
        // srv-legacy.
        Assert.Equal("srv-legacy", new TunStartRequest(new TunnelConfiguration { ProcessNames = ["game.exe"] }).Policy.Outbounds[0].Tag);

        var reply = JsonNode.Parse(JsonSerializer.Serialize(new TunReply(5, "7", "connected", "ok")))!.AsObject();
        // A reply without a diagnostic leaves the property out, and one with a diagnostic writes
        // it.
        Assert.False(reply.ContainsKey("Diagnostic"));
        Assert.True(JsonNode.Parse(JsonSerializer.Serialize(new TunReply(5, "7", "connected", "ok", Diagnostic: new("job", "running", []))))!.AsObject().ContainsKey("Diagnostic"));
    }

    [Fact]
    public void PublicIPv4AcceptsOnlyCanonicalPublicAddresses()
    {
        // The accepted addresses sit just outside reserved ranges. The rejected ones cover
        // this-network, private, shared, loopback, link-local, documentation, benchmarking,
        // multicast and broadcast addresses, plus a three-part form, IPv6 and null.
        Assert.All(["8.8.8.8", "100.128.0.1", "172.32.0.1", "198.20.0.1", "203.0.114.1"], ip => Assert.True(PublicIPv4.IsValid(ip), ip));
        Assert.All(
            [
                "0.1.2.3", "10.1.2.3", "100.64.0.1", "127.0.0.1", "169.254.1.1", "172.16.0.1", "192.0.2.1", "192.168.1.1",
                "198.18.0.1", "198.51.100.1", "203.0.113.1", "224.0.0.1", "255.255.255.255", "8.8.8", "::1", null,
            ],
            ip => Assert.False(PublicIPv4.IsValid(ip), ip));
    }

    /// <summary>
    /// Fixture hosts lie in a block that PublicIPv4 accepts.
    /// </summary>
    internal static TunnelOutbound Server(string tag, string host = "203.0.114.10") => new(tag, host, 8388, "aes-256-gcm", "secret");
    /// <summary>
    /// Apps built here carry only process names and no folder.
    /// </summary>
    internal static TunnelApp App(string id, string tag, params string[] names) => new(id, tag, new AppRoutingRules(names));
    /// <summary>Two outbounds, an app on srv-eu and a fallback app whose id differs only by case, one folder exclusion.</summary>
    internal static ConnectionsPolicy Policy() => new()
    {
        Outbounds = [Server("srv-eu"), Server("srv-us", "203.0.114.20")],
        Apps = [App("game", "srv-eu", "game.exe"), App("Game", ConnectionsPolicy.FallbackTag, "other.exe")],
        Exclusions = [new(Full(@"C:\Games\Launcher"), true)],
    };
}

/// <summary>
/// Imported through using static, so tests call Full directly.
/// </summary>
internal static class CoreTestPaths
{
    /// <summary>
    /// A full local path on this platform: C:\Games\x as written on Windows, /Games/x elsewhere,
    /// where PathPolicy normalizes it to \Games\x.
    /// </summary>
    public static string Full(string windowsPath) => OperatingSystem.IsWindows() ? windowsPath : windowsPath[2..].Replace('\\', '/');
}
