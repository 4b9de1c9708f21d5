/*
 * The three VM test modes (Program.cs) without the window, which starts them (SyvoLioForm.TestModes.cs)
 * with a client from SyvoLioClient.ForVerification: the output folder is also that client's
 * preferences folder, so its saved sign-in (session.dat, from an earlier sign-in with "remember me")
 * and its saved route settings are read from there. Each mode first restores the saved sign-in.
 * --route-smoke measures the route targets with the saved regions, accuracy and protocol and checks
 * the rows with RouteSmokeVerification; --connect-smoke and --connect-soak turn on the library's
 * first game, wait for it to connect, hold it for the soak's seconds while sampling the capture
 * snapshot once a second, and disconnect all. Each mode writes one JSON file into the folder and
 * returns the exit code: 0 when every check passed, 1 when one failed or a step threw. No WinForms
 * type appears here.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

internal static class TestModes
{
    internal const string RouteFile = "route-smoke.json", SmokeFile = "connect-smoke.json", SoakFile = "connect-soak.json";

    /// <summary>The stages ApplyWorker reports through the Diagnostic event while a session starts, in order.</summary>
    internal static readonly string[] Stages = ["worker-start", "worker-prepared", "startup-leases-confirmed", "worker-active"];

    /// <summary>How long a turned-on app may take to connect.</summary>
    static readonly TimeSpan ConnectWait = TimeSpan.FromSeconds(30);

    /// <summary>As the page's: camelCase names, NaN written as a string; enums by name, indented for reading.</summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals, WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Passes when the rows cover exactly the saved regions, use the saved protocol's methods and
    /// the measurement kept to its accuracy's time budget. Writes the checks, the winner and the
    /// stats to route-smoke.json.
    /// </summary>
    internal static async Task<int> RouteSmoke(SyvoLioClient client, RouteOptimizer optimizer, string folder)
    {
        try
        {
            await client.RestoreSession();
            var preferences = client.Preferences;
            var (regions, accuracy, protocol) = (preferences.RouteRegions!, preferences.RouteAccuracy!, preferences.RouteProtocol!);
            var clock = Stopwatch.StartNew();
            var result = await client.MeasureRoute(optimizer, regions, CancellationToken.None, null, accuracy, protocol);
            var seconds = clock.Elapsed.TotalSeconds;
            RouteSmokeRow[] rows = [.. result.Cities.Select(c => new RouteSmokeRow(c.City, c.Country, c.Provider, c.Region, c.Method, c.Latency, c.Jitter, c.Loss, c.SyvoLioServer))];
            var (regionsMatch, methodsMatch, withinBudget) = (RouteSmokeVerification.RegionsMatch(rows, regions),
                RouteSmokeVerification.MethodsMatch(rows, protocol), RouteSmokeVerification.WithinBudget(accuracy, seconds));
            var winner = RouteSmokeVerification.Winner(rows);
            return Write(folder, RouteFile, regionsMatch && methodsMatch && withinBudget, new
            {
                signedIn = client.SignedIn, regions, accuracy, protocol, regionsMatch, methodsMatch, withinBudget,
                winner, stats = RouteSmokeVerification.Stats(rows, winner, seconds)
            });
        }
        catch (Exception error)
        {
            return Write(folder, RouteFile, false, new { signedIn = client.SignedIn, error = error.Message });
        }
    }

    /// <summary>
    /// A soak of 0 seconds is the smoke. Passes when the saved sign-in was restored, the start
    /// reached every stage in order, the app connected and stayed connected at every sample until
    /// the disconnect, and the disconnect left nothing connected. Writes the Diagnostic lines, the
    /// last update path and the snapshots to connect-smoke.json or connect-soak.json, including
    /// what a failed run got as far as.
    /// </summary>
    internal static async Task<int> Connect(SyvoLioClient client, string folder, int soakSeconds)
    {
        var clock = Stopwatch.StartNew();
        var diagnostics = new ConcurrentQueue<(double Seconds, string Line)>();
        var samples = new List<(string Step, double Seconds, bool Connected, SessionSnapshot Snapshot)>();
        void Record(string line) => diagnostics.Enqueue((Math.Round(clock.Elapsed.TotalSeconds, 1), line));
        void Sample(string step) => samples.Add((step, Math.Round(clock.Elapsed.TotalSeconds, 1), client.Connected, client.CaptureSnapshot));
        string? game = null, lastUpdatePath = null, error = null;
        client.Diagnostic += Record;
        try
        {
            await client.RestoreSession();
            if (!client.SignedIn) throw new InvalidOperationException("No saved sign-in in this folder: sign in once with \"remember me\" and put its session.dat here.");
            game = JsonSerializer.SerializeToNode(client.State(), Json)!["games"]!.AsArray().FirstOrDefault()?["id"]?.ToString()
                ?? throw new InvalidOperationException("The library has no game.");
            await client.AddApp(game);
            for (var wait = Stopwatch.StartNew(); !client.Connected && wait.Elapsed < ConnectWait;) await Task.Delay(200);
            Sample("connected");
            for (var second = 0; second < soakSeconds; second++)
            {
                await Task.Delay(1000);
                Sample("soak");
            }
        }
        catch (Exception failure) { error = failure.Message; }
        try
        {
            lastUpdatePath = (string?)JsonSerializer.SerializeToNode(client.State(), Json)!["lastUpdatePath"];
            await client.DisconnectAll();
            Sample("disconnected");
        }
        catch (Exception failure) { error ??= failure.Message; }
        client.Diagnostic -= Record;
        var lines = diagnostics.ToArray();
        var stagesReached = lines.Select(d => d.Line).Where(Stages.Contains).SequenceEqual(Stages);
        var passed = error is null && stagesReached && samples.All(s => s.Connected == (s.Step != "disconnected"));
        return Write(folder, soakSeconds > 0 ? SoakFile : SmokeFile, passed, new
        {
            game, soakSeconds, stagesReached, lastUpdatePath, error,
            diagnostics = lines.Select(d => new { seconds = d.Seconds, line = d.Line }),
            snapshots = samples.Select(s => new { step = s.Step, seconds = s.Seconds, connected = s.Connected, snapshot = s.Snapshot })
        });
    }

    /// <summary>Writes passed and the exit code ahead of the mode's details, and returns the exit code.</summary>
    static int Write(string folder, string file, bool passed, object details)
    {
        var exitCode = passed ? 0 : 1;
        var report = new JsonObject { ["passed"] = passed, ["exitCode"] = exitCode };
        foreach (var (name, value) in JsonSerializer.SerializeToNode(details, Json)!.AsObject().ToArray())
            report[name] = value?.DeepClone();
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, file), report.ToJsonString(Json));
        return exitCode;
    }
}
