using System.Net;
using System.Text.Json.Nodes;
using SyvoLio.Desktop;

namespace SyvoLio.Tests;

// The desktop assembly targets Windows; these tests reach only its parts free of Windows APIs.
#pragma warning disable CA1416

/// <summary>
/// The VM test modes through TestModes, as the window runs them, with a signed-in SyvoLioClient
/// (ClientRig: stand-in session) against the control-server stand-in: what each mode writes into
/// its folder and the exit code it returns. (The saved sign-in itself needs DPAPI, so it is signed
/// in here, and RestoreSession leaves a signed-in client as it is.)
/// </summary>
public class TestModeTests(ControlServerFixture server) : IClassFixture<ControlServerFixture>
{
    /// <summary>Ping gets no answer and every TCP connect takes 12 ms, with nothing on the network.</summary>
    static RouteOptimizer Optimizer() => new((_, _, _) => Task.FromResult<double?>(12), (host, _) => Task.FromResult<IPAddress?>(IPAddress.Parse(host)),
        (_, _) => Task.CompletedTask, (_, _) => Task.FromResult<double?>(null));

    static JsonNode Written(ClientRig rig, string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(rig.Folder, file)))!;

    static string[] Steps(JsonNode report) => [.. report["snapshots"]!.AsArray().Select(s => $"{s!["step"]}:{s["snapshot"]!["state"]}")];

    [Fact]
    public async Task RouteSmokeWritesWinnerAndStatsAndFailsWhenASavedRegionHasNoRow()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        Assert.Equal(0, await rig.Ui.Run(() => TestModes.RouteSmoke(rig.Client, Optimizer(), rig.Folder)));
        var report = Written(rig, TestModes.RouteFile);
        // The saved defaults (Europe, high, auto): two route targets and the servers fra, ams and
        // lon, all falling back to TCP.
        Assert.Equal((true, "Best location for you: Amsterdam, Netherlands · SyvoLio — 12 ms"), ((bool)report["passed"]!, (string?)report["winner"]));
        Assert.Equal((5, 3, 5), ((int)report["stats"]!["locations"]!, (int)report["stats"]!["syvoLioServers"]!, (int)report["stats"]!["tcp"]!));

        rig.Client.Preferences.RouteRegions = ["Europe", "Oceania"];
        Assert.Equal(1, await rig.Ui.Run(() => TestModes.RouteSmoke(rig.Client, Optimizer(), rig.Folder)));
        report = Written(rig, TestModes.RouteFile);
        Assert.Equal((false, 1, false, true, true), ((bool)report["passed"]!, (int)report["exitCode"]!,
            (bool)report["regionsMatch"]!, (bool)report["methodsMatch"]!, (bool)report["withinBudget"]!));
    }

    [Fact]
    public async Task ConnectSmokeReachesEveryStageAndFailsWhenTheStartStopsShort()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        Assert.Equal(0, await rig.Ui.Run(() => TestModes.Connect(rig.Client, rig.Folder, 0)));
        var report = Written(rig, TestModes.SmokeFile);
        Assert.Equal(("aurora-racers", "start", true), ((string?)report["game"], (string?)report["lastUpdatePath"], (bool)report["stagesReached"]!));
        Assert.Equal(["connected:Healthy", "disconnected:Disconnected"], Steps(report));
        Assert.False(rig.Client.Connected);

        // The server does not confirm the lease, so the start ends after worker-prepared.
        rig.Handler.Before = request => StandInHandler.Is(request, HttpMethod.Get, "/api/v1/connections/")
            ? throw new HttpRequestException("Lease confirmation refused.") : Task.CompletedTask;
        Assert.Equal(1, await rig.Ui.Run(() => TestModes.Connect(rig.Client, rig.Folder, 0)));
        report = Written(rig, TestModes.SmokeFile);
        Assert.Equal(["worker-start", "worker-prepared"], report["diagnostics"]!.AsArray().Select(d => (string)d!["line"]!).Where(TestModes.Stages.Contains));
        Assert.Equal((false, "Lease confirmation refused."), ((bool)report["stagesReached"]!, (string?)report["error"]));
    }

    [Fact]
    public async Task ConnectSoakSamplesEachSecondAndFailsWhenTheSessionDropsDuringTheHold()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        Assert.Equal(0, await rig.Ui.Run(() => TestModes.Connect(rig.Client, rig.Folder, 2)));
        Assert.Equal(["connected:Healthy", "soak:Healthy", "soak:Healthy", "disconnected:Disconnected"], Steps(Written(rig, TestModes.SoakFile)));

        var run = rig.Ui.Run(() => TestModes.Connect(rig.Client, rig.Folder, 1));
        await ClientRig.Eventually(() => Task.FromResult(rig.Session.Count("connect") == 2));
        await Task.Delay(300);
        await rig.Session.DisconnectAsync();
        Assert.Equal(1, await run);
        Assert.Equal(["connected:Healthy", "soak:Disconnected", "disconnected:Disconnected"], Steps(Written(rig, TestModes.SoakFile)));
    }
}
