// The desktop assembly is marked Windows-only; these paths run on Linux as well.
#pragma warning disable CA1416
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SyvoLio.Tests;

/// <summary>
/// Issue 7 through SyvoLioClient, the stand-in on loopback and no route out. (The server's
/// clock_skew answer is tested in ClientAppsTests.)
/// </summary>
public class ClientTroubleshootTests(ReportLimitedControlServerFixture server) : IClassFixture<ReportLimitedControlServerFixture>
{
    static Dictionary<string, JsonNode> Checks(JsonNode troubleshoot) =>
        troubleshoot["checks"]!.AsArray().ToDictionary(c => (string)c!["Id"]!, c => c!);

    [ClientFact(LoopbackOnly = true)]
    public async Task TroubleshootingWithoutARouteOutFailsFastNamesTheFailingChecksAndBuildsAReport()
    {
        await using var rig = new ClientRig(server);
        Assert.Equal("Run troubleshoot first.", (await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Get(c => c.CopySupportReport()))).Message);

        var watch = Stopwatch.StartNew();
        await rig.Do(c => c.RunTroubleshoot());
        Assert.InRange(watch.Elapsed, TimeSpan.Zero, TimeSpan.FromSeconds(60));

        var troubleshoot = (await rig.State())["troubleshoot"]!;
        Assert.False((bool)troubleshoot["running"]!);
        var checks = Checks(troubleshoot);
        Assert.Equal("pass", (string?)checks["normal-api"]["State"]);
        Assert.All(new[] { "adapter", "normal-reference", "normal-reference-secondary", "physical-reference", "physical-secondary" },
            id => Assert.Equal("fail", (string?)checks[id]["State"]));
        Assert.Equal(("skipped", "Check unavailable: IOException"), ((string?)checks["active-job"]["State"], (string?)checks["active-job"]["Detail"]));
        Assert.Equal("pass", (string?)checks["clock"]["State"]);

        var report = troubleshoot["report"]!;
        Assert.Equal(2, (int)report["Format"]!);
        Assert.Equal(("no-network", "No network connection"), ((string?)report["Verdict"]!["Primary"]!["Code"], (string?)report["Verdict"]!["Primary"]!["Title"]));
        Assert.Equal(checks.Keys, report["Checks"]!.AsArray().Select(c => (string)c!["Id"]!));

        var text = await rig.Get(c => c.CopySupportReport());
        Assert.StartsWith("SyvoLio 0.0.18 · ", text);
        Assert.Contains("\nNo network connection\n", text.ReplaceLineEndings("\n"));
        Assert.Contains("fail · Normal TCP: Failed on 3 fresh attempts: ", text);
        Assert.Contains("pass · SyvoLio service: HTTPS HTTP 200", text);
        Assert.Contains("Clock server − PC: ", text);
    }

    /// <summary>
    /// Windows only: the troubleshooter reads the driver registration from the registry before it
    /// checks a live session. The references and the nodes it dials must be this machine's own
    /// addresses, as in the closed namespace of scripts/start-wine.sh, where the control-server
    /// stand-in answers on them; a reference that answers gets the check past its internet gate.
    /// </summary>
    [ClientFact(Windows = true, Local = ["1.1.1.1", "8.8.8.8", "45.134.10.11", "45.134.10.12"])]
    public async Task ACheckStartedWhileConnectedChecksEachLeasesNodeAndSettlesItsTunnelRow()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        await rig.Do(c => c.ChooseLocation("iron-harbor", "ams"));
        await rig.Do(c => c.AddApp("aurora-racers"));
        await rig.Do(c => c.AddApp("iron-harbor"));
        var leases = (await server.Leases(rig.Device)).Where(l => (string?)l["state"] == "active").Select(l => (string)l["id"]!).ToArray();
        Assert.Equal(2, leases.Length);

        await rig.Do(c => c.RunTroubleshoot());
        var checks = Checks((await rig.State())["troubleshoot"]!);
        Assert.All(leases, id =>
        {
            Assert.Contains((string?)checks["node-port:" + id]["State"], new[] { "pass", "fail" });
            Assert.Equal("pass", (string?)checks["tunnel-" + id]["State"]);
        });
        Assert.DoesNotContain(checks.Values, c => (string?)c["Detail"] == "Check cancelled or unavailable within its deadline.");
    }

    /// <summary>
    /// Windows only: SupportReportQueue keeps reports through DPAPI. The stand-in takes one report
    /// per token every three seconds, and the test uses that one up just before the client sends.
    /// </summary>
    [ClientFact(LoopbackOnly = true, Windows = true)]
    public async Task AQueuedReportRefusedWith429WaitsForRetryAfterThenIsSentAndRemoved()
    {
        await using var rig = new ClientRig(server);
        await rig.SignIn();
        var used = 0;
        rig.Handler.Before = async request =>
        {
            if (StandInHandler.Is(request, HttpMethod.Post, "/api/v1/support/reports") && Interlocked.Exchange(ref used, 1) == 0)
                await server.Call(HttpMethod.Post, "/api/v1/support/reports", rig.Handler.Bearer, new JsonObject { ["id"] = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)), ["format"] = 2 });
        };
        await rig.Do(c => c.RunTroubleshoot());
        var troubleshoot = (await rig.State())["troubleshoot"]!;
        var id = (string)troubleshoot["report"]!["Id"]!;
        Assert.StartsWith("Report limit reached — queued; retries after ", (string?)troubleshoot["reportStatus"]);
        var queued = Path.Combine(rig.Folder, "support-reports", id + ".dat");
        Assert.True(File.Exists(queued));

        async Task<bool> Stored() => (await server.Call(HttpMethod.Get, "/stand-in/state")).Body["reports"]!.AsArray().Any(r => (string?)r!["id"] == id);
        await rig.Do(c => c.SendSupportReport());
        Assert.False(await Stored());

        await Task.Delay(TimeSpan.FromSeconds(3.5));
        await rig.Do(c => c.SendSupportReport());
        Assert.Equal("Report sent", (string?)(await rig.State())["troubleshoot"]!["reportStatus"]);
        Assert.True(await Stored());
        Assert.False(File.Exists(queued));
    }
}
