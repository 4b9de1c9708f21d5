// The desktop assembly is marked Windows-only; these paths run on Linux as well.
#pragma warning disable CA1416
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using SyvoLio.Core;

namespace SyvoLio.Tests;

/// <summary>Issue 6 through SyvoLioClient against the stand-in, with a networking session the test hands in.</summary>
public class ClientAppsTests(ControlServerFixture server, SkewedControlServerFixture skewed)
    : IClassFixture<ControlServerFixture>, IClassFixture<SkewedControlServerFixture>
{
    /// <summary>
    /// Looks up an app card by id and fails the test with a readable message when ClientRig.App
    /// finds nothing.
    /// </summary>
    static JsonNode Card(JsonNode state, string id) => ClientRig.App(state, id) ?? throw new Xunit.Sdk.XunitException(id + " is not listed.");

    [Fact]
    public async Task AnAddedAppIsRoutedWithItsRulesAndAConfirmedGrant()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        await rig.Do(c => c.AddApp("skyline-tactics"));

        // The first two calls the session sees must be prepare, then connect, in that order.
        Assert.Equal(["prepare", "connect"], rig.Session.Calls.Select(c => c.Call).Take(2));
        var start = rig.Session.Last("connect")!;
        var app = Assert.Single(start.Policy.Apps);
        Assert.Equal(("skyline-tactics", "Skyline Tactics", "srv-fra"), (app.GameId, app.Rules.FolderName, app.OutboundTag));
        var outbound = Assert.Single(start.Policy.Outbounds);
        Assert.Equal(("srv-fra", "45.134.10.11", 8388), (outbound.Tag, outbound.Host, outbound.Port));
        var grant = Assert.Single(start.Grants!);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Assert.Equal("srv-fra", grant.OutboundTag);
        // The confirmed time runs from now up to the lower of now + 20 seconds and the grant's own
        // expiry. With Expires at now + 300, for example, the allowed window is now to now + 20.
        Assert.InRange(grant.ConfirmedUntil, now, Math.Min(now + 20, grant.Expires));
        var lease = Assert.Single(await server.Leases(rig.Device));
        // The server reports the location as fra, while the policy uses the outbound tag srv-fra.
        Assert.Equal(("fra", "active"), ((string?)lease["server_id"], (string?)lease["state"]));

        var card = Card(await rig.State(), "skyline-tactics");
        Assert.Equal((true, "fra", null), ((bool)card["active"]!, (string?)card["serverId"], (string?)card["reason"]));
    }

    [Fact]
    public async Task AReplyThatBreaksTheAppRulesIsRefusedAndTheAppShowsWhy()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        // The app is said to run in Amsterdam while its lease is in Frankfurt.
        rig.Handler.After = (request, response) => StandInHandler.Is(request, HttpMethod.Put, "/api/v1/apps")
            ? StandInHandler.Edit(response, reply => reply["apps"]![0]!["server_id"] = "ams") : Task.CompletedTask;

        var error = await Assert.ThrowsAnyAsync<IOException>(() => rig.Do(c => c.AddApp("iron-harbor")));
        Assert.Equal("The server returned inconsistent app locations.", error.Message);
        // The inconsistent reply is refused before the networking session receives any call.
        Assert.Empty(rig.Session.Calls);
        var card = Card(await rig.State(), "iron-harbor");
        // The refused app is left disabled and inactive, with the error text as its reason.
        Assert.Equal((false, false, error.Message), ((bool)card["enabled"]!, (bool)card["active"]!, (string?)card["reason"]));
    }

    [Fact]
    public async Task DisablingAnAppStopsRoutingAndReleasesItsLeaseAndRemovingItDropsIt()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        await rig.Do(c => c.AddApp("aurora-racers"));

        await rig.Do(c => c.SetAppEnabled("aurora-racers", false));
        // Disabling the only routed app ends the networking session altogether.
        Assert.False(rig.Session.HasSession);
        var card = Card(await rig.State(), "aurora-racers");
        Assert.Equal((false, false, "stopped"), ((bool)card["enabled"]!, (bool)card["active"]!, (string?)card["state"]));
        // The lease is released in the background, so the test polls until every lease for the
        // device reads released.
        await ClientRig.Eventually(async () => (await server.Leases(rig.Device)).All(l => (string?)l["reason"] == "released"));

        await rig.Do(c => c.RemoveApp("aurora-racers"));
        Assert.Null(ClientRig.App(await rig.State(), "aurora-racers"));
        // Removal also drops the app from the saved connection apps, not just from the shown
        // state.
        Assert.DoesNotContain(await rig.Get(c => c.Preferences.ConnectionApps!.ToArray()), a => a.GameId == "aurora-racers");
    }

    [Fact]
    public async Task AChosenLocationIsRequestedByNameAndOneTheGameLacksIsRefused()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        // lon is not offered for iron-harbor, and the refused choice is not saved.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => rig.Do(c => c.ChooseLocation("iron-harbor", "lon")));
        Assert.Equal("This location isn't available for this game.", error.Message);
        Assert.False(await rig.Get(c => c.Preferences.Locations!.ContainsKey("iron-harbor")));

        await rig.Do(c => c.ChooseLocation("iron-harbor", "ams"));
        await rig.Do(c => c.AddApp("iron-harbor"));
        // The saved ams choice sends the app through the srv-ams outbound.
        Assert.Equal("srv-ams", Assert.Single(rig.Session.Last("connect")!.Policy.Apps).OutboundTag);
        var card = Card(await rig.State(), "iron-harbor");
        Assert.Equal(("ams", "manual", null), ((string?)card["serverId"], (string?)card["location"]!["mode"], (string?)card["reason"]));
    }

    [Fact]
    public async Task AFullLocationIsRetriedWhileTheServerSaysSoAndRoutedOnceItFreesUp()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        await rig.Do(c => c.ChooseLocation("skyline-tactics", "lon"));
        // AddApp is started but not awaited. The test waits for the full notice, frees lon on the
        // server, then awaits. The finally block marks lon full again so later tests on this
        // shared fixture find it as before.
        try
        {
            var adding = rig.Do(c => c.AddApp("skyline-tactics"));
            await rig.Until(s => (string?)s["connection"]!["notice"] == "London, United Kingdom is full right now.");
            // Still pending, because the client keeps retrying while the server reports the
            // location full.
            Assert.False(adding.IsCompleted);
            await server.Call(HttpMethod.Post, "/stand-in/servers/lon", body: new JsonObject { ["full"] = false });
            await adding;
        }
        finally { await server.Call(HttpMethod.Post, "/stand-in/servers/lon", body: new JsonObject { ["full"] = true }); }
        Assert.Equal("srv-lon", Assert.Single(rig.Session.Last("connect")!.Policy.Apps).OutboundTag);
        var state = await rig.State();
        // Once routed, the full notice is cleared.
        Assert.Null((string?)state["connection"]!["notice"]);
        Assert.True((bool)Card(state, "skyline-tactics")["active"]!);
    }

    [Fact]
    public async Task TheAppLimitFromBootstrapRefusesOneMoreApp()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        foreach (var id in new[] { "aurora-racers", "iron-harbor", "skyline-tactics" }) await rig.Do(c => c.AddApp(id));

        // The fourth app hits the limit of 3 that the client got at bootstrap.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Do(c => c.AddApp("moonfall-online")));
        Assert.Equal("Up to 3 apps can be added.", error.Message);
        var state = await rig.State();
        Assert.Equal(3, (int)state["maxApps"]!);
        Assert.Null(ClientRig.App(state, "moonfall-online"));
        // The last policy update still lists three apps, so the refused one never reached the
        // session.
        Assert.Equal(3, rig.Session.Last("update")!.Policy.Apps.Count);
    }

    [Fact]
    public async Task ALeaseTheServerEndsPutsItsAppOnTheNormalConnectionWithTheReason()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        await rig.Do(c => c.AddApp("aurora-racers"));
        var lease = Assert.Single(await server.Leases(rig.Device));
        // Deleting the lease through the API with the client's own token ends it from the server
        // side.
        Assert.Equal(HttpStatusCode.NoContent, (await server.Call(HttpMethod.Delete, "/api/v1/connections/" + lease["id"], rig.Handler.Bearer)).Status);

        // The card reason is the normal-connection text followed by the lease's end reason, here
        // released.
        var state = await rig.Until(s => (string?)Card(s, "aurora-racers")["reason"] == "Using normal connection. released.");
        var card = Card(state, "aurora-racers");
        Assert.Equal((true, false, true, false), ((bool)card["enabled"]!, (bool)card["active"]!, (bool)card["canReconnect"]!, (bool)card["reconnectable"]!));
        Assert.False(rig.Session.HasSession);
    }

    [Fact]
    public async Task ALeaseThatCannotBeConfirmedBeforeItExpiresFallsBackAndReconnectsAfterItsBackoff()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        await rig.Do(c => c.AddApp("aurora-racers"));
        // Lease polls fail, and the capture clock passes the last confirmed expiry.
        rig.Handler.Before = request => StandInHandler.Is(request, HttpMethod.Get, "/api/v1/connections/")
            ? throw new HttpRequestException("Test: the server is unreachable.") : Task.CompletedTask;
        // Interlocked.Exchange writes the shift with a full fence, so the client's background work
        // sees it. 3600 puts the capture clock an hour ahead, past the last confirmed expiry.
        Interlocked.Exchange(ref rig.CaptureShiftSeconds, 3600);

        var state = await rig.Until(s => (string?)Card(s, "aurora-racers")["reason"] == "Using normal connection. lease status unconfirmed.");
        Assert.True((bool)Card(state, "aurora-racers")["reconnectable"]!);
        Assert.False(rig.Session.HasSession);
        // Connects are counted before recovery so the reconnect can be shown to add exactly one.
        var connects = rig.Session.Count("connect");

        rig.Handler.Before = null;
        Interlocked.Exchange(ref rig.CaptureShiftSeconds, 0);
        // With polls answering again and the clock back to normal, the app must become active
        // within the limit 20 passed to Until.
        state = await rig.Until(s => (bool)Card(s, "aurora-racers")["active"]!, 20);
        Assert.Null(Card(state, "aurora-racers")["reason"]);
        Assert.Equal(connects + 1, rig.Session.Count("connect"));
    }

    [Fact]
    public async Task CaptureTheWorkerInterruptsFallsBackAndReconnects()
    {
        // The real networking session, through the worker's request loop with a stand-in worker session.
        var worker = new WorkerChannelTests.Session();
        // Uses a real TunnelSession over a worker launched in-process. 50 ms is the interval
        // passed to it.
        await using var rig = new ClientRig(server, session: new TunnelSession(
            token => WorkerChannelTests.Launch(worker, _ => { }, token), () => { }, TimeSpan.FromMilliseconds(50)));
        await rig.SignIn();
        await rig.Do(c => c.AddApp("aurora-racers"));
        var first = Assert.Single(await server.Leases(rig.Device));

        worker.StopCapture();
        // Stopping capture in the worker must lead to a second start call.
        await ClientRig.Eventually(() => Task.FromResult(worker.Calls.Count(c => c == "start") == 2), 20);
        // The stand-in worker reports no per-app capture, so the card shows the session's state.
        var state = await rig.Until(s => (bool)s["connection"]!["connected"]! && (string?)Card(s, "aurora-racers")["state"] == "healthy");
        Assert.Null((string?)state["physicalNotice"]);
        // With update calls filtered out, the worker sees one full cycle: prepare and start, a
        // disconnect after the interruption, then prepare and start again.
        Assert.Equal(["prepare", "start", "disconnect", "prepare", "start"], worker.Calls.Where(c => c != "update"));
        // The reconnect leased anew: an active lease with a different id from the first.
        Assert.Contains(await server.Leases(rig.Device), l => (string?)l["state"] == "active" && (string?)l["id"] != (string?)first["id"]);
    }

    [Fact]
    public async Task AClockSkewTheServerReportsBlocksTheAppChangeAndCheckingAgainReplaysIt()
    {
        await using var rig = new ClientRig(skewed);
        await rig.SignIn();
        // The PC's own check reads the stand-in's clock as right (its health time is shifted back),
        // but PUT apps carries the PC's time, which the stand-in finds two minutes behind.
        rig.Handler.After = (request, response) => request.RequestUri!.AbsolutePath == "/api/health"
            ? StandInHandler.Edit(response, health => health["time_ms"] = (long)health["time_ms"]! - SkewedControlServerFixture.OffsetMs) : Task.CompletedTask;

        // The skew is detected on PUT apps, so no lease is created and the session is never
        // called.
        await rig.Do(c => c.AddApp("aurora-racers"));
        var state = await rig.State();
        var clock = state["clock"]!;
        Assert.Equal((true, true, true), ((bool)clock["blocked"]!, (bool)clock["popup"]!, (bool)clock["canRetry"]!));
        Assert.Equal("Your PC clock is 2 min 0 s behind", (string?)clock["title"]);
        Assert.Equal("PC clock is 2 min off", (string?)Card(state, "aurora-racers")["reason"]);
        Assert.Empty(await skewed.Leases(rig.Device));
        Assert.Empty(rig.Session.Calls);

        // The PC clock is set right: PUT apps now carries the stand-in's time as well.
        rig.Handler.Before = request =>
        {
            // Adds OffsetMs to the millisecond time the client sends. With a two-minute offset,
            // for example, 1,700,000,000,000 goes out as 1,700,000,120,000.
            if (request.Headers.TryGetValues("X-SyvoLio-Client-Time", out var sent))
            {
                var corrected = long.Parse(sent.Single(), CultureInfo.InvariantCulture) + SkewedControlServerFixture.OffsetMs;
                // The old header is removed first, because Add alone would append a second value.
                request.Headers.Remove("X-SyvoLio-Client-Time");
                request.Headers.Add("X-SyvoLio-Client-Time", corrected.ToString(CultureInfo.InvariantCulture));
            }
            return Task.CompletedTask;
        };
        // Checking again replays the blocked app change, which this time is accepted.
        await rig.Do(c => c.CheckClockAgain());
        state = await rig.State();
        clock = state["clock"]!;
        Assert.Equal((false, false, false), ((bool)clock["blocked"]!, (bool)clock["popup"]!, (bool)clock["canRetry"]!));
        var card = Card(state, "aurora-racers");
        Assert.True((bool)card["active"]!);
        Assert.Null(card["reason"]);
        // Exactly one connect, so the replay routed the app once and the blocked attempt never
        // reached the session.
        Assert.Equal(1, rig.Session.Count("connect"));
    }
}
