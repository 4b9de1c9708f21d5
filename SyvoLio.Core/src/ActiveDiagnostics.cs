/*
 * Turns an array of check results into a verdict and a staged report. Each check is an id with a
 * state such as pass, fail, warning, running or skipped. Evaluate appends findings in a fixed
 * priority order, so the first one added becomes the primary cause and the rest become secondary
 * findings, deduplicated by code. Result takes that verdict and the same checks and maps them onto
 * PC, router, internet, service, node and game stages. It uses the primary code to decide which
 * later stages could not be tested on their own. Check ids may carry a colon suffix, and the
 * matching helpers treat "id" and "id:anything" as the same check.
 */
namespace SyvoLio.Core;

public static class ActiveDiagnostics
{
    /// <summary>
    /// Check ids that must each have a pass, and no fail or skipped result, before a run with no
    /// findings counts as an all-clear. Suffixed ids such as tunnel-udp:eu count toward their base
    /// id.
    /// </summary>
    public static readonly string[] Required =
    [
        "normal-helper", "physical-reference", "physical-secondary",
        "normal-api-dns", "normal-public-dns", "normal-api", "normal-independent",
        "clock", "node-port", "tunnel-tcp", "tunnel-udp", "tunnel-https", "capture-helper"
    ];

    public const string ApiHost = "syvolio.service.example";
    public const string EchoPath = "/api/v1/diagnostics/echo";

    /// <summary>Deterministic — same answers always yield the same primary cause.</summary>
    public static DiagnosticVerdict Evaluate(bool connected, DiagnosticCheck[] checks, ClockEvidence? clock = null)
    {
        // The order of the Add calls below is the priority order. findings[0] becomes the primary
        // cause, so moving a block changes which cause the user sees first.
        var findings = new List<DiagnosticFinding>();

        // Unavailable checks: distinct from a failed check, never inferred.
        foreach (var (id, title, sentence) in new[]
        {
            ("account-banned", "Account banned", "Your account is banned; contact your administrator."),
            ("update-required", "Update required", "Update required; install the update to check the tunnel."),
            ("signin-required", "Sign in required", "Sign-in expired; sign in again to check the tunnel.")
        })
        {
            // Prefers the failing check's own Detail text and falls back to the fixed sentence
            // when Detail is null.
            Add(Has(id, "fail"), id, title, checks.FirstOrDefault(c => c.Id == id && c.State == "fail")?.Detail ?? sentence);
        }

        // The helper fails while both the before and after checks pass, which ties the outage to
        // the period when SyvoLio was on.
        Add(Has("normal-helper", "fail") && Has("normal-before", "pass") && Has("normal-after", "pass"),
            "normal-interrupted", "Normal apps lose internet",
            "Normal apps lost internet while SyvoLio was on.");
        // Requires physical-reference to pass, so a general internet outage is not reported as a
        // normal-app fault.
        Add(Has("normal-helper", "fail") && Has("physical-reference", "pass") &&
            (!Has("normal-before", "pass") || !Has("normal-after", "pass")),
            "normal-path-failed", "Normal-app check failed",
            "Normal-app internet checks failed; turn SyvoLio off to compare and send this report.");
        // These are physical internet-class claims: no failed reference may prove internet still works.
        var physicalInternetFailed =
            Has("normal-reference", "fail") && Has("normal-reference-secondary", "fail") &&
            Has("physical-reference", "fail") && Has("physical-secondary", "fail");
        // physicalInternetFailed needs all four references recorded as fail, so a reference that
        // never ran keeps both no-network and internet-down from firing. The adapter state then
        // decides between the two.
        Add(Has("adapter", "fail") && physicalInternetFailed, "no-network", "No network connection",
            "Your PC has no working network connection; reconnect Wi-Fi or Ethernet, then retry.");
        Add(Has("adapter", "pass") && physicalInternetFailed, "internet-down", "Internet unavailable",
            "Internet checks failed beyond your router; check another device or restart the router, then retry.");
        // Both lookups fail while normal-reference passes, which proves the connection itself
        // works.
        Add(Has("normal-api-dns", "fail") && Has("normal-public-dns", "fail") && Has("normal-reference", "pass"),
            "dns-failed", "DNS check failed",
            "Name lookups failed while internet access worked; check your DNS settings, then retry.");
        // Suppressed when physical internet failed, since the service cannot be judged on its own
        // then.
        Add(!physicalInternetFailed && Has("normal-api", "fail") && Has("normal-independent", "pass"),
            "api-unavailable", "Service unavailable",
            "SyvoLio's service isn't responding; retry shortly or send a report.");
        // Fires above 30000 ms in either direction. For example, an offset of -45000 ms is shown
        // as 45 s. Exactly 30000 ms goes to clock-warning further down instead.
        Add(clock is not null && Math.Abs(clock.OffsetMilliseconds) > 30000, "clock-skew",
            "PC clock is off",
            $"Your PC clock is {Math.Abs(clock?.OffsetMilliseconds ?? 0) / 1000:F0} s off; open Date & time settings and choose Sync now.");

        // A failing capture-health check is reported under the code capture-withdrawn; every other
        // id keeps its own code.
        foreach (var (id, title, sentence) in new[]
        {
            ("permission-needed", "Windows permission needed", "Windows permission was cancelled; turn the app on and allow the prompt to check routing."),
            ("worker-stopped", "Networking worker stopped", "SyvoLio's networking worker stopped; turn the app off and on, then retry."),
            ("driver-missing", "Routing driver missing", "SyvoLio's routing driver isn't ready; restart SyvoLio, allow the Windows prompt, and send a report if it persists."),
            ("driver-not-loaded", "Routing driver not loaded", "SyvoLio's routing driver isn't ready; restart SyvoLio, allow the Windows prompt, and send a report if it persists."),
            ("capture-health", "App routing interrupted", "App routing was interrupted and is retrying; try another location if it continues.")
        })
            Add(Has(id, "fail"), id == "capture-health" ? "capture-withdrawn" : id, title, sentence);

        // In C#, a null Detail concatenates as empty, which leaves only the fixed instruction.
        Add(Has("firewall", "fail"), "firewall-drop", "SyvoLio traffic blocked",
            checks.FirstOrDefault(c => c.Id == "firewall" && c.State == "fail")?.Detail + " Allow sing-box.exe in both directions, then retry.");

        // True when some capture-helper check fails while the tunnel-tcp and tunnel-udp checks
        // with the same suffix both pass, meaning the tunnel itself works.
        var captureFailed = checks.Any(c => CaptureHelperFailed(c, checks));
        Add(captureFailed, "capture-not-working", "App routing check failed",
            "The tunnel works, but app routing failed its test; restart SyvoLio or send a report.");

        foreach (var (id, title, sentence) in new[]
        {
            ("node-down", "Location down", "This location is down; choose another location."),
            ("lease-key-mismatch", "Connection credentials differ", "This connection's credentials don't match the node; turn the app off and on to renew them, then retry."),
            ("tunnel-auth-failed", "Encrypted connection failed", "The node is reachable, but the encrypted connection failed; sync your clock and try another location, then send a report."),
            ("server-no-replies", "Test target unreachable", "The node couldn't reach the test target; try another location or send a report."),
            ("tunnel-no-replies", "Tunnel replies missing", "Tunnel replies didn't return to your PC; try another location or send a report."),
            ("game-unreachable", "Game check failed", "The game server didn't answer its check; try another server or send a report.")
        })
            Add(Has(id, "fail"), id, title, sentence);

        // Suppressed when node-down already explains the failure. normal-independent passing shows
        // the user's own internet works.
        Add(Has("node-port", "fail") && Has("normal-independent", "pass") && !Has("node-down", "fail"),
            "node-unreachable", "Location unreachable",
            "This location can't be reached from your network; choose another location or send a report.");
        // Fires only when the TCP, UDP and independent tunnel checks all pass, which isolates the
        // HTTPS target.
        Add(Has("tunnel-https", "fail") && Has("tunnel-tcp", "pass") && Has("tunnel-udp", "pass") && Has("tunnel-independent", "pass"),
            "test-target-failed", "HTTPS target check failed",
            "The tunnel replied, but the HTTPS test didn't pass; retry or send a report.");

        // Collects every failed UDP check, base or suffixed. The set is then split by whether the
        // matching TCP check passed.
        var failedUdp = checks.Where(c => c.State == "fail" && (c.Id == "tunnel-udp" || c.Id.StartsWith("tunnel-udp:", StringComparison.Ordinal))).ToArray();
        // A UDP failure whose matching TCP check passed points at UDP alone. For example,
        // tunnel-udp:eu fails while tunnel-tcp:eu passes.
        Add(failedUdp.Any(TcpCounterpartPassed), "tunnel-udp-failed", "Tunnel UDP check failed",
            "TCP works, but UDP replies didn't return; try another location or send a report.");

        // Firewall/VPN suspicion only when the node is proven reachable and a tunnel check failed.
        var localFilteringIsMoreSpecific = findings.Any(f => f.Code is "clock-skew" or "firewall-drop" or "lease-key-mismatch" or "tunnel-auth-failed" or "node-down");
        // Failed UDP checks without a passing TCP counterpart land here instead, as does an HTTPS
        // failure without a passing independent tunnel check. node-port must pass, and any more
        // specific local finding added earlier suppresses this one.
        Add(
            (Has("tunnel-tcp", "fail") || failedUdp.Any(c => !TcpCounterpartPassed(c)) ||
                (Has("tunnel-https", "fail") && !Has("tunnel-independent", "pass"))) &&
            Has("node-port", "pass") && !localFilteringIsMoreSpecific,
            "possible-filtering", "Tunnel check failed",
            "A firewall or antivirus may be blocking SyvoLio traffic even though the location is reachable, so allow SyvoLio or try another location.");

        // Proven impairment only — never a routing or firewall guess.
        Add(Has("normal-helper", "fail") && !findings.Any(f => f.Code.StartsWith("normal-")),
            "normal-path-failed", "Normal-app check failed",
            "Normal-app internet checks failed; turn SyvoLio off to compare and send this report.");
        // Warning-severity findings become primary only when no earlier finding was added.
        Add(Has("normal-ipv6", "warning"), "normal-ipv6-failed", "IPv6 check failed",
            "Normal-app IPv6 checks failed; check your IPv6 settings or send a report.", "warning");
        // The inclusive range of 10000 to 30000 ms never overlaps with clock-skew, which starts
        // above 30000.
        Add(clock is not null && Math.Abs(clock.OffsetMilliseconds) >= 10000 && Math.Abs(clock.OffsetMilliseconds) <= 30000,
            "clock-warning", "PC clock needs syncing",
            "Your PC clock is close to the encryption limit; open Date & time settings and choose Sync now.", "warning");
        Add(Has("capture-health", "warning"), "capture-recovered", "App routing recovered",
            "App routing recently recovered; try another location if interruptions continue.", "warning");
        // A router fail or warning is only reported as a warning here, because the reference and
        // independent checks prove the internet works.
        Add((Has("physical-router", "fail") || Has("physical-router", "warning")) &&
            Has("normal-independent", "pass") && Has("physical-reference", "pass"), "router-no-icmp",
            "Router didn't answer", "Internet works, but your router didn't answer this check; send a report if the problem continues.", "warning");
        // Adds one finding for each suffixed recurring-latency warning, using that check's Detail.
        // Among the secondary findings, only the first with this code survives the deduplication
        // at the end.
        foreach (var c in checks.Where(c => c.Id.StartsWith("recurring-latency:") && c.State == "warning"))
            findings.Add(new DiagnosticFinding("recurring-latency", "warning", "Recurring latency spikes", c.Detail, "Send a report if the problem continues."));

        // Only a completely clean run is a proven pass: unavailable and warning
        // checks are not passes, so they must never produce an all-clear.
        if (findings.Count == 0)
        {
            // Not being connected, a missing required id, or any check that is running, warning,
            // failing or skipped yields check-unavailable instead of ok.
            var allPass = connected && Required.All(id => Has(id, "pass") && !Has(id, "fail") && !Has(id, "skipped")) &&
                !checks.Any(c => c.State is "fail" or "running" or "warning");
            findings.Add(allPass
                ? new DiagnosticFinding("ok", "success", "Checks passed", "All checks passed; if the problem returns, run this check again and send a report.", "")
                : new DiagnosticFinding("check-unavailable", "info", "Tunnel check couldn't finish", connected ? "The tunnel check couldn't finish; retry or send this report." : "Sign in to check the tunnel.", ""));
        }

        // findings is never empty here, because the fallback above always adds one. Only the
        // secondary findings are deduplicated by code, keeping the first of each.
        return new DiagnosticVerdict(findings[0], findings.Skip(1).DistinctBy(f => f.Code).ToArray());

        // Matches an exact id or the id plus a colon suffix, so tunnel-udp matches tunnel-udp:eu
        // but not tunnel-udp2.
        bool Has(string id, string state = "fail") => checks.Any(c => (c.Id == id || c.Id.StartsWith(id + ":", StringComparison.Ordinal)) && c.State == state);
        void Add(bool condition, string code, string title, string sentence, string severity = "error")
        {
            if (condition) findings.Add(new DiagnosticFinding(code, severity, title, sentence, ""));
        }
        // Slicing off the base name leaves "" or a suffix such as ":eu". The suffix is appended to
        // the tunnel check names to find the matching pair.
        static bool CaptureHelperFailed(DiagnosticCheck c, DiagnosticCheck[] all) =>
            (c.Id == "capture-helper" || c.Id.StartsWith("capture-helper:")) && c.State == "fail" &&
            all.Any(t => t.Id == "tunnel-tcp" + c.Id["capture-helper".Length..] && t.State == "pass") &&
            all.Any(t => t.Id == "tunnel-udp" + c.Id["capture-helper".Length..] && t.State == "pass");
        // Uses the same suffix pairing as above, mapping tunnel-udp to tunnel-tcp.
        bool TcpCounterpartPassed(DiagnosticCheck udp) =>
            checks.Any(c => c.Id == "tunnel-tcp" + udp.Id["tunnel-udp".Length..] && c.State == "pass");
    }

    /// <summary>Build the report model from the checks and the verdict. Pure and deterministic.</summary>
    public static DiagnosticResult Result(DiagnosticCheck[] checks, DiagnosticVerdict verdict, bool turnedOff, long completedAt)
    {
        // Ids of checks about the app on this PC. Any failure or warning among them overrides the
        // pc stage.
        var local = new[]
        {
            "worker-stopped", "permission-needed", "driver-missing", "driver-not-loaded",
            "capture-health", "firewall", "clock", "capture-helper"
        };

        // A stage fails if any matching row fails. It passes only when every evidence id has a
        // passing row and all rows pass; otherwise it is unavailable. For example, router with an
        // adapter pass and no physical-router row is unavailable.
        DiagnosticComponent Component(string id, string label, string[] evidence)
        {
            var rows = checks.Where(c => evidence.Any(e => c.Id == e || c.Id.StartsWith(e + ":", StringComparison.Ordinal))).ToArray();
            var state = rows.Any(c => c.State == "fail") ? "fail"
                : rows.Length == 0 || !evidence.All(e => rows.Any(c => (c.Id == e || c.Id.StartsWith(e + ":")) && c.State == "pass")) ||
                  !rows.All(c => c.State == "pass") ? "unavailable" : "pass";
            return new DiagnosticComponent(id, label, state,
                state == "fail" ? "Check failed" : state == "pass" ? "Passed" : "Not verified",
                rows.Select(c => c.Id).ToArray());
        }

        // Matches by id only; callers add the state test.
        bool IsLocal(DiagnosticCheck c) => local.Any(id => c.Id == id || c.Id.StartsWith(id + ":"));

        var pc = Component("pc", "PC", ["capture-helper", "clock"]);
        // A failure outranks a warning. Either one replaces the evidence with all local check ids,
        // whatever their state.
        if (checks.Any(c => IsLocal(c) && c.State == "fail"))
            pc = pc with { State = "fail", Detail = "App needs attention", EvidenceIds = checks.Where(IsLocal).Select(c => c.Id).ToArray() };
        else if (checks.Any(c => IsLocal(c) && c.State == "warning"))
            pc = pc with { State = "unavailable", Detail = "App needs attention", EvidenceIds = checks.Where(IsLocal).Select(c => c.Id).ToArray() };

        var normal = Component("normal", "Normal apps", ["normal-helper"]);
        // An IPv6 warning sets the normal stage to unavailable and appends normal-ipv6 to its
        // evidence.
        if (checks.Any(c => c.Id == "normal-ipv6" && c.State == "warning"))
            normal = normal with { State = "unavailable", Detail = "IPv6 check failed", EvidenceIds = [.. normal.EvidenceIds, "normal-ipv6"] };

        // The dns, filtering and skip steps below address stages by index: pc 0, router 1,
        // internet 2, api 3, node 4, game 5.
        var components = new[]
        {
            pc,
            Component("router", "Router", ["adapter", "physical-router"]),
            Component("internet", "Internet", ["physical-reference", "physical-secondary"]),
            Component("api", "SyvoLio server", ["normal-api-dns", "normal-api"]),
            Component("node", "Node", ["node-port", "tunnel-tcp", "tunnel-udp"]),
            Component("game", "Game", ["tunnel-https"])
        };
        if (verdict.Primary.Code == "dns-failed") components[3] = components[3] with { Detail = "DNS check failed" };
        if (verdict.Primary.Code == "possible-filtering") components[4] = components[4] with { Detail = "Tunnel failed" };

        // Components after the earliest proven fault could not be tested on
        // their own, so their failures are reported as not verified.
        var skippedAfter = verdict.Primary.Code switch
        {
            "no-network" => 1,
            "internet-down" => 2,
            "dns-failed" or "firewall-drop" => 3,
            "node-down" or "node-unreachable" or "tunnel-auth-failed" or "possible-filtering" => 4,
            _ => components.Length - 1
        };
        // Failures in stages past the index chosen for the primary code are downgraded. For
        // example, internet-down gives 2, so api, node and game failures show Not verified.
        // Unlisted codes give the last index and change nothing.
        for (var i = skippedAfter + 1; i < components.Length; i++)
            if (components[i].State == "fail")
                components[i] = components[i] with { State = "unavailable", Detail = "Not verified" };

        // The confidence label follows the primary code: ok gives confirmed, possible-filtering
        // gives suspected, check-unavailable gives unavailable, and any other code gives observed
        // failure.
        return new DiagnosticResult("2", completedAt, "Test target",
            verdict.Primary.Code == "ok" ? "confirmed" : verdict.Primary.Code == "possible-filtering" ? "suspected" : verdict.Primary.Code == "check-unavailable" ? "unavailable" : "observed failure",
            components, normal, [.. checks.Select(c => c.Id)], turnedOff);
    }
}
