/*
 * Sends JSON page messages through PageCommands into a signed-out SyvoLioClient from ClientRig,
 * and records what comes back through a Window that implements IPageWindow. One test walks valid
 * calls in an order where each depends on the one before it. Another checks that each refused
 * message posts exactly one error and leaves the preferences, sign-in and window untouched. The
 * last drives StatePoster by hand, running its queued dispatch step by step so that coalescing and
 * late reads can be traced.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyvoLio.Desktop;

namespace SyvoLio.Tests;

// The desktop assembly targets Windows; these tests reach only its parts free of Windows APIs.
#pragma warning disable CA1416

/// <summary>
/// The main window's page side without the window: page messages through PageCommands into a real
/// SyvoLioClient (ClientRig: stand-in session and latency) talking to the control-server stand-in
/// on loopback, and the coalescing StatePoster.
/// </summary>
public class FormPageTests(ControlServerFixture server) : IClassFixture<ControlServerFixture>
{
    /// <summary>
    /// Records the page side in place of a real window: each posted JSON goes into Posts, and each
    /// window action becomes one text entry in Actions, in call order.
    /// </summary>
    sealed class Window : IPageWindow
    {
        public readonly ConcurrentQueue<string> Posts = new(), Actions = new();
        public void Post(string json) => Posts.Enqueue(json);
        public void Refresh() { }
        public void Frame(WindowFrameCommand command) => Actions.Enqueue("frame " + command);
        public void Drag() => Actions.Enqueue("drag");
        public void Copy(string text) => Actions.Enqueue("copy " + text);
        /// <summary>
        /// A plain settable property, so the effect of the startup call can be read back; it
        /// records no action.
        /// </summary>
        public bool StartWithWindows { get; set; }
        public void Exit() => Actions.Enqueue("exit");
        /// <summary>
        /// Errors re-parses every post each time it is read and keeps the message of each post
        /// whose type is "error", so it counts every error since the window was created.
        /// </summary>
        public string[] Errors => [.. Posts.Select(p => JsonNode.Parse(p)!).Where(p => (string?)p["type"] == "error").Select(p => (string)p["message"]!)];
    }

    /// <summary>Every target answers TCP in 12 ms, and nothing touches the network.</summary>
    static RouteOptimizer Optimizer() => new((_, _, _) => Task.FromResult<double?>(12), (host, _) => Task.FromResult<IPAddress?>(IPAddress.Parse(host)),
        (_, _) => Task.CompletedTask, (_, _) => Task.FromResult<double?>(null));

    [Fact]
    public async Task PageCallsReachTheirClientCalls()
    {
        await using var rig = new ClientRig(server);
        var (client, window) = (rig.Client, new Window());
        // The optimizer answers every TCP probe in 12 ms and resolves each host by parsing it, so
        // route calls run without network access.
        using var commands = new PageCommands(client, window, Optimizer());
        // This reference is read after each call, so the assertions expect the client to change
        // this same preferences object rather than replace it.
        var preferences = client.Preferences;

        // Sign-in comes first because the app, location and report calls below act on a signed-in
        // client.
        await commands.Receive("""{"call":"login","email":"player@example.com","password":"correct-horse-42","remember":false}""");
        Assert.True(client.SignedIn);
        await commands.Receive("""{"call":"addApp","gameId":"iron-harbor"}""");
        Assert.True(client.Connected);
        await commands.Receive("""{"call":"chooseLocation","gameId":"iron-harbor","location":"ams"}""");
        Assert.Equal("ams", preferences.Locations!["iron-harbor"]);
        await commands.Receive("""{"call":"setAppEnabled","gameId":"iron-harbor","enabled":false}""");
        Assert.False(client.Connected);
        await commands.Receive("""{"call":"removeApp","gameId":"iron-harbor"}""");
        Assert.Empty(preferences.ConnectionApps!);

        await commands.Receive("""{"call":"favorite","gameId":"aurora-racers","favorite":true}""");
        await commands.Receive("""{"call":"monitor","method":"tcp","minutes":5,"hidden":["router"]}""");
        Assert.Equal(["aurora-racers"], preferences.Favorites!);
        Assert.Equal("tcp 5 router", $"{preferences.Method} {preferences.Minutes} {string.Join(",", preferences.HiddenProbeTargets!)}");

        await commands.Receive("""{"call":"routeCounts"}""");
        await commands.Receive("""{"call":"routeRun","regions":["Asia","Europe"],"accuracy":"low","protocol":"tcp"}""");
        // The regions were sent as Asia, Europe but are expected back as Europe, Asia, so the
        // stored order is not the order the page sent.
        Assert.Equal("low tcp Europe,Asia", $"{preferences.RouteAccuracy} {preferences.RouteProtocol} {string.Join(",", preferences.RouteRegions!)}");
        await commands.Receive("""{"call":"routeCopy"}""");
        var state = JsonNode.Parse(commands.StateMessage())!;
        // The state message nests client state under "state", next to its own type and artworkBase
        // fields.
        Assert.Equal(("state", "https://artwork.syvolio.invalid/", true), ((string?)state["type"], (string?)state["artworkBase"], (bool)state["state"]!["signedIn"]!));
        Assert.Equal(5, (int)state["route"]!["counts"]!["Europe"]!);
        Assert.Contains(window.Actions, a => a.StartsWith("copy Route optimizer — Europe, Asia", StringComparison.Ordinal));

        await commands.Receive("""{"call":"startup","enabled":true}""");
        await commands.Receive("""{"command":"maximize"}""");
        await commands.Receive("""{"call":"drag"}""");
        Assert.True(window.StartWithWindows);
        // The startup call sets the property but records no action, so once copies are removed
        // only the frame and drag actions remain, in order.
        Assert.Equal(["frame Maximize", "drag"], window.Actions.Where(a => !a.StartsWith("copy", StringComparison.Ordinal)));

        // A failing call is reported to the page with the client's own words.
        await commands.Receive("""{"call":"copyReport"}""");
        // Errors covers the whole run, so this single entry also shows that none of the earlier
        // calls posted an error.
        Assert.Equal(["Run troubleshoot first."], window.Errors);
        await commands.Receive("""{"call":"logout"}""");
        Assert.False(client.SignedIn);
    }

    [Fact]
    public async Task MalformedOrUnknownMessagesAreRefusedWithoutEffect()
    {
        await using var rig = new ClientRig(server);
        var (client, window) = (rig.Client, new Window());
        using var commands = new PageCommands(client, window, Optimizer());
        var preferences = JsonSerializer.Serialize(client.Preferences);
        // Each entry is refused for a different reason: text that is not JSON, a root that is not
        // an object, a non-string or unknown call, a missing, mistyped or extra field, both
        // command and call at once, an unknown command, minutes of 2, a non-string hidden entry,
        // or an unknown region.
        string[] messages =
        [
            "not json", "[1]", "null", """{"call":7}""", """{"call":"explode"}""",
            """{"call":"login","email":"player@example.com","password":"correct-horse-42"}""",
            """{"call":"login","email":"player@example.com","password":"correct-horse-42","remember":"yes"}""",
            """{"call":"login","email":"player@example.com","password":"correct-horse-42","remember":true,"extra":1}""",
            """{"command":"minimize","call":"logout"}""", """{"command":"explode"}""",
            """{"call":"monitor","method":"tcp","minutes":2,"hidden":[]}""",
            """{"call":"monitor","method":"tcp","minutes":5,"hidden":[3]}""",
            """{"call":"routeSettings","regions":["Atlantis"],"accuracy":"low","protocol":"tcp"}""",
        ];
        foreach (var message in messages) await commands.Receive(message);

        // Every message must produce exactly one error, neither none nor two.
        Assert.Equal(messages.Length, window.Errors.Length);
        Assert.False(client.SignedIn);
        Assert.Empty(window.Actions);
        // The preferences are compared as serialized JSON, taken before the messages were sent, so
        // any field change fails the test.
        Assert.Equal(preferences, JsonSerializer.Serialize(client.Preferences));
    }

    [Fact]
    public void StatePostsCoalesceAndCarryTheLatestState()
    {
        var queued = new Queue<Action>();
        var posts = new List<string>();
        var (version, windowGone) = (0, true);
        StatePoster? poster = null;
        // While windowGone is set, dispatch throws, as it does with no window. Once version
        // reaches 2, the state reader calls Request while it is still running.
        poster = new StatePoster(action => { if (windowGone) throw new InvalidOperationException(); queued.Enqueue(action); }, posts.Add,
            () => { if (version == 2) poster!.Request(); return "state " + version; });

        // Without a window the post is dropped, and the next request is not held back by it.
        poster.Request();
        windowGone = false;
        // The first request was dropped by the throwing dispatch, so this one must still queue a
        // post.
        poster.Request();
        version = 1;
        poster.Request();
        // A post is already queued, so the last two requests add nothing; Single confirms one
        // queued action.
        poster.Request();
        Assert.Single(queued);
        // The queued post reads the state only when it runs, so it carries version 1 even though
        // it was queued at version 0.
        queued.Dequeue()();
        Assert.Equal(["state 1"], posts);

        // A change while the state is being read asks for one more post.
        version = 2;
        poster.Request();
        // The reader requests again while the post is running, so a second post is queued rather
        // than merged into the one in progress.
        queued.Dequeue()();
        Assert.Single(queued);
    }
}
