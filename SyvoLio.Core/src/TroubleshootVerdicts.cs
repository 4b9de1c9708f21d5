/*
 * Builds a verdict from a finished troubleshoot run. CaptureHealthCheck turns worker capture
 * status into a "capture-health" check, which Evaluate then reads from the check list along with
 * tunnel counters, firewall drop, core log, clock offset and security products. Evaluate adds
 * findings in a fixed order, and that order sets priority: the first finding becomes the primary
 * one and the rest are secondary.
 */
namespace SyvoLio.Core;
using System; using System.Collections.Generic; using System.Linq;
public static class TroubleshootVerdicts {
  /// <summary>
  /// Rules are tried in order and the first match wins: disconnected, no health data, any app
  /// currently withdrawn, any withdrawal in the last 600000 ms, otherwise pass. For example, with
  /// now = 1,000,000 and LastWithdrawnAt = 500,000, the gap of 500,000 is within 600,000, so the
  /// result is a warning. An empty health list passes. now must use the same millisecond units as
  /// LastWithdrawnAt.
  /// </summary>
  public static DiagnosticCheck CaptureHealthCheck(bool connected, IEnumerable<CaptureHealthStatus> health, long now) {
    if (!connected) return new DiagnosticCheck("capture-health", "App capture health", "skipped", "Turn on an app to test capture.", Array.Empty<DiagnosticAttempt>());
    if (health == null) return new DiagnosticCheck("capture-health", "App capture health", "skipped", "Worker capture health is unavailable.", Array.Empty<DiagnosticAttempt>());
    var entries = health.ToArray();
    if (entries.Any(h => h.Withdrawn)) return new DiagnosticCheck("capture-health", "App capture health", "fail", "Tunnel interrupted. Affected apps are using your normal connection; retrying…", Array.Empty<DiagnosticAttempt>());
    if (entries.Any(h => h.LastWithdrawnAt is long at && now - at <= 600000L)) return new DiagnosticCheck("capture-health", "App capture health", "warning", "Capture recovered after a tunnel interruption within the last 10 minutes. New connections use SyvoLio again.", Array.Empty<DiagnosticAttempt>());
    return new DiagnosticCheck("capture-health", "App capture health", "pass", "Capture is armed; no health withdrawal in the last 10 minutes.", Array.Empty<DiagnosticAttempt>());
  }
  public static DiagnosticVerdict Evaluate(bool connected, IEnumerable<DiagnosticCheck> checks, IEnumerable<TunnelEvidence> tunnels, BlockDiagnosis block = null, CoreLogSummary log = null, IEnumerable<SecurityProduct> products = null, ClockEvidence clock = null) {
    // The inputs are turned into arrays because each is enumerated many times; checks and tunnels
    // must not be null.
    var checkRows = checks.ToArray(); var tunnelRows = tunnels.ToArray(); var findings = new List<DiagnosticFinding>();
    // True if any check with this id has this state; a missing id gives false.
    bool hasCheck(string id, string state) => checkRows.Any(c => c.Id == id && c.State == state);
    // A missing check also counts as bad, because no check with that id passed.
    bool bad(string id) => !hasCheck(id, "pass");
    bool normalFailed = checkRows.Any(c => c.Id.StartsWith("normal-") && c.State == "fail");
    // A null product list is treated as empty, and duplicate names are listed once.
    var securityNames = string.Join(", ", (products ?? Array.Empty<SecurityProduct>()).Select(p => p.Name).Distinct());
    // Caps the list at 320 characters, which can cut a name in half; Math.Min keeps short strings
    // in range.
    securityNames = securityNames[..Math.Min(securityNames.Length, 320)];
    // The absolute value catches a clock that runs ahead or behind. For example, -12000 gives a
    // warning, while 31000 is severe; exactly 30000 is still only a warning because the severe
    // test is strict.
    if (clock is not null && Math.Abs(clock.OffsetMilliseconds) >= 10000) {
      bool severe = Math.Abs(clock.OffsetMilliseconds) > 30000;
      // This stronger wording is added only when the skew is severe and some complete tunnel
      // window shows client upload with zero node upload.
      string clockEvidence = severe && tunnelRows.Any(t => t.WindowComplete && t.ClientUpload > 0 && t.NodeUpload == 0) ? " Confirmed evidence: the PC clock differs from the SyvoLio service and fresh node accounting records no upload despite client upload. This does not prove the clock is the only cause." : "";
      findings.Add(new(severe ? "clock-skew" : "clock-warning", severe ? "error" : "warning", ClockGuard.Title(clock), severe ? "SyvoLio's encryption rejects traffic from a clock more than 30 seconds off the server. The clock was measured against the SyvoLio service using the fastest response." + clockEvidence : "Your PC clock is close to the encryption's 30-second tolerance. Sync it before it drifts further.", "Windows Settings → Time & language → Date & time → turn on Set time automatically, then Sync now."));
    }
    if (connected) {
      // Fail wins over warning, and the detail is copied from the first capture-health check;
      // First cannot throw because hasCheck has just confirmed such a check exists.
      if (hasCheck("capture-health", "fail") || hasCheck("capture-health", "warning")) {
        bool withdrawn = hasCheck("capture-health", "fail");
        findings.Add(new(withdrawn ? "capture-withdrawn" : "capture-recovered", withdrawn ? "error" : "warning", withdrawn ? "App capture is interrupted" : "App capture recently recovered", checkRows.First(c => c.Id == "capture-health").Detail, withdrawn ? "SyvoLio is retrying automatically. Try another location if the interruption continues, or Send report to support." : "Connections opened during the interruption stay on your normal connection. Send report to support if interruptions continue."));
      }
    }
    // Both this rule and the next need the reference check to fail; a router check that is skipped
    // or missing gives neither finding.
    if (hasCheck("physical-router", "fail") && hasCheck("physical-reference", "fail")) findings.Add(new("local-network", "warning", "Check your local network", "The router did not answer ICMP and the physical internet check failed. Router ICMP can also be filtered, so this does not confirm a Wi-Fi fault.", "Check Wi-Fi or Ethernet and retry. If other devices also fail, restart your router or contact your ISP."));
    if (hasCheck("physical-router", "pass") && hasCheck("physical-reference", "fail")) findings.Add(new("physical-internet", "warning", "Your physical internet path is failing", "The router responds, but the reference check bypassing SyvoLio failed. This points to the physical network or ISP; the exact cause is unknown.", "Check another device on this network or contact your ISP, then run troubleshoot again."));
    // The reference path must pass, so that the failures point at the ordinary traffic path rather
    // than the physical link. Each failed normal- check is given as "Title: Detail", joined with
    // spaces.
    if (connected && hasCheck("physical-reference", "pass") && normalFailed) {
      string detail = string.Join(" ", checkRows.Where(c => c.Id.StartsWith("normal-") && c.State == "fail").Select(c => c.Title + ": " + c.Detail));
      // Block, log and product evidence is appended in a fixed order, and only when it is present.
      if (block?.Blocker is not null) detail += $" Windows recorded a drop affecting SyvoLio from {block.Blocker}. This does not prove it caused every failed check.";
      if (log?.AttributionRejects > 0) detail += " The core reported rejected traffic.";
      if (log?.DialTimeouts > 0) detail += " The core log contains dial timeouts.";
      if (securityNames.Length > 0) detail += " Installed security products: " + securityNames + "; installation alone is not evidence of blocking.";
      findings.Add(new("normal-interrupted", "error", "Normal internet checks failed", $"The physical reference path works, but ordinary desktop checks fail. Ordinary traffic is not routed through SyvoLio. {detail} The cause is not confirmed; an API-only failure can also be a service problem.", "Send report to support. Compare native checks after closing SyvoLio."));
    }
    // Only tunnels with a complete counter window are judged; an incomplete tunnel gives no
    // finding here.
    foreach (var tunnel in tunnelRows.Where(t => t.WindowComplete)) {
      string at = $"{string.Join(", ", tunnel.Apps)} · {tunnel.Location}. ";
      // The first matching pattern wins, so a tunnel gives at most one finding. For example,
      // client upload 500 with node upload 0 means traffic is not reaching the server. Node upload
      // 800 with node and client download both 0 means the server gets no replies. Client upload
      // 500, node upload 800, node download 900 and client download 0 means replies do not reach
      // the app.
      if (tunnel.ClientUpload > 0 && tunnel.NodeUpload == 0) {
        // A null DirectTcp, or any state other than pass or fail, is reported as unavailable.
        string directTcp = tunnel.DirectTcp?.State switch { "pass" => "A direct TCP connection to this server's port succeeded; this only proves the port opens.", "fail" => "Direct TCP connections to this server's port failed.", _ => "A direct TCP connection result for this server's port is unavailable." };
        // Uses the same 10-second threshold as the clock finding above.
        string clockNote = clock is null ? "The clock check was unavailable." : Math.Abs(clock.OffsetMilliseconds) < 10000 ? "The clock check passed." : "The clock check found an offset; sync your PC clock.";
        findings.Add(new("tunnel-not-reaching", "error", "Traffic does not reach the SyvoLio server", at + "The client sent traffic, but fresh node reports recorded no upload. " + directTcp + " " + clockNote + " Remaining likely causes include security software inspecting or blocking SyvoLio's encrypted connection, or your ISP/network blocking it. The cause is not confirmed." + (securityNames.Length > 0 ? " Security products installed (not proof): " + securityNames + "." : ""), "Try another location. " + (securityNames.Length > 0 ? "Check your security product's network/firewall events for sing-box.exe. " : "") + "Send report to support."));
      }
      else if (tunnel.NodeUpload > 0 && tunnel.NodeDownload == 0 && tunnel.ClientDownload == 0) findings.Add(new("server-no-replies", "error", "The SyvoLio server isn't getting replies for your app", at + "The node received upload but recorded no download, and the client recorded no replies. This points away from this PC toward a server-side problem or the destination blocking the node. Lease totals include tunnel health probes, so they do not prove this app's destination was reached.", "Try another location, then Send report to support."));
      else if (tunnel.ClientUpload > 0 && tunnel.NodeUpload > 0 && tunnel.NodeDownload > 0 && tunnel.ClientDownload == 0) findings.Add(new("tunnel-no-replies", "warning", "Tunnel replies are not reaching your app", at + "The client sent traffic and the node received and sent traffic, but the client recorded no replies. Security software or a firewall on this PC is a likely cause; a return-path problem is also possible. Lease totals include tunnel health probes, so they do not prove replies to this specific app were sent.", "Send report to support. Check the security product's network events for SyvoLio; do not turn off protection."));
    }
    // This is added separately from normal-interrupted, so the same blocker can appear in two
    // findings.
    if (block?.Blocker is not null) findings.Add(new("firewall-drop", "warning", "Windows recorded blocked SyvoLio traffic", $"{block.Blocker} dropped SyvoLio traffic on the {block.Layer} layer. This is confirmed drop evidence, not proof of the full outage's cause.", "Include this evidence in a support report and review that product's network rules."));
    // This generic fallback is used only when nothing more specific was found, such as a clock
    // warning. It is the only finding for failed normal- checks while disconnected, because
    // normal-interrupted needs a connection.
    if (normalFailed && !findings.Any()) findings.Add(new("normal-failed", "warning", "Some internet checks failed", "Ordinary desktop DNS, TCP or API checks failed. These checks do not identify the cause.", "Check your connection and Send report to support if the problem continues."));
    // Each recurring-latency warning adds its own finding. They come after the fallback, so they
    // never suppress it, but they do stop the ok and incomplete results below.
    foreach (var check in checkRows.Where(c => c.Id.StartsWith("recurring-latency:", StringComparison.Ordinal) && c.State == "warning")) findings.Add(new("recurring-latency", "warning", "Recurring latency spikes", check.Detail, "Follow the hint in Connection warnings. These observations suggest a path and timing pattern, not a proven cause."));
    if (!findings.Any()) {
      // The run counts as incomplete if any of the five core checks is missing or not passing, or
      // if any check is skipped, running or failed. When connected, it is also incomplete if there
      // are no tunnels or any tunnel has an incomplete window or a zero counter. A skipped
      // capture-health check in the list therefore always makes a disconnected run incomplete.
      bool incomplete = new[] { "normal-api-dns", "normal-public-dns", "normal-reference", "normal-api", "physical-reference" }.Any(bad) || checkRows.Any(c => c.State is "skipped" or "running" or "fail") || (connected && (tunnelRows.Length == 0 || tunnelRows.Any(t => !t.WindowComplete || t.ClientUpload == 0 || t.ClientDownload == 0 || t.NodeUpload == 0 || t.NodeDownload == 0)));
      findings.Add(incomplete ? new("incomplete", "info", connected ? "Not enough data yet" : "Baseline checks finished", connected ? "The available checks did not identify a fault. Some checks were unavailable or there was not enough app traffic or fresh node data to verify the tunnel." : "Baseline checks finished. Turn on an app to test the tunnel.", connected ? "Use the connected app, then run troubleshoot again. You can also Send report to support." : "Turn on an app and run troubleshoot again if it loses connection.") : new("ok", "success", "No problem found", "The measured internet paths and active tunnel traffic are flowing. This short test cannot rule out intermittent problems.", "If the problem returns, run troubleshoot while it is happening and Send report to support."));
    }
    // findings always has at least one entry here, so findings[0] is safe, and it is the
    // highest-priority finding because of the order in which findings were added.
    return new DiagnosticVerdict(findings[0], findings.Skip(1).ToArray());
  }
}
