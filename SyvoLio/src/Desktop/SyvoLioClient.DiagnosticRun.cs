/*
 * Diagnostic checks are reported twice: first as pending, then with the outcome of RetryCheck, so
 * each one appears before its result is known. DiagnosticRun starts the worker's active test job
 * and polls it until it stops running or 27 seconds pass. It then maps each lease's checks to ids
 * that end with that lease's label. ResultPaths uses those suffixes to build a separate verdict
 * for each lease. DiagnosticSweep holds the state one sweep fills in, such as clock, tunnels and
 * apps, and runs the plain DNS, TCP and API probes.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using SyvoLio.Core;
namespace SyvoLio.Desktop;

internal sealed partial class SyvoLioClient : IAsyncDisposable
{
    private sealed partial class DiagnosticRun
    {
        /// <summary>
        /// Both reports use the same id. The retries run under life.Token, so cancelling the run
        /// also stops retrying.
        /// </summary>
        internal async Task CheckAsync(string id, string title, Func<CancellationToken, Task<string>> action)
        {
            owner.CheckResult(PendingCheck(id, title));
            owner.CheckResult(await RetryCheck(id, title, action, life.Token));
        }

        internal async Task HttpsCheckAsync(string id, string title, Uri target)
        {
            await CheckAsync(id, title, async ct =>
            {
                // Redirects and proxies are off, so the status comes from the target itself. The
                // 2-second timeout covers only opening the connection.
                using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(2) };
                using var http = new HttpClient(handler);
                using HttpResponseMessage response = await http.GetAsync(target, HttpCompletionOption.ResponseHeadersRead, ct);
                // Redirects are not followed, so a 3xx throws here like any other non-2xx status
                // and the check fails. Only the headers are awaited, never the body.
                response.EnsureSuccessStatusCode();
                return "HTTPS HTTP " + ((int)response.StatusCode).ToString();
            });
        }

        /// <summary>
        /// normalId renames the normal-helper result. The IPv6 result is added only when the
        /// default name is kept.
        /// </summary>
        internal async Task ActiveChecksAsync(string normalId = "normal-helper", bool preflight = false)
        {
            // A null job means the worker has no active checks; a single skipped result is
            // recorded instead.
            DiagnosticJob? job = await owner._session.DiagnosticAsync(preflight ? "preflight" : "start", life.Token);
            if (job is null)
            {
                owner.CheckResult(SkippedCheck("capture-helper", "App capture", "Worker does not support active checks."));
                return;
            }
            var started = Stopwatch.StartNew();
            // The job is polled every 250 ms for at most 27000 ms. If a poll returns null or a
            // different job id, the loop ends and the last snapshot is kept.
            while (job.State == "running" && started.ElapsedMilliseconds < 27000)
            {
                await Task.Delay(250, life.Token);
                DiagnosticJob? next = await owner._session.DiagnosticAsync("poll", life.Token);
                if (next is null || next.Id != job.Id) break;
                job = next;
            }
            // A job still running at the deadline is cancelled, but its partial lease results are
            // still reported below.
            if (job.State == "running") await owner._session.DiagnosticAsync("cancel", life.Token);
            foreach (ActiveLeaseCheck active in job.Leases)
            {
                // The normal outbound gets no suffix. Other tags get ":" plus their label from
                // leaseTags, or the raw tag if none is set. For example, tag "t1" with label "fra"
                // gives "tunnel-tcp:fra".
                string suffix = active.OutboundTag == "normal" ? "" : ":" + leaseTags.GetValueOrDefault(active.OutboundTag, active.OutboundTag);
                // Only these ids are forwarded. The job id, generation and worker pid/start time
                // are added to Detail so results can be traced back.
                foreach (DiagnosticCheck check in active.Checks.Where(c =>
                         c.Id is "normal-helper" or "capture-helper" or "tunnel-tcp" or "tunnel-udp" or "tunnel-https" or "tunnel-independent" or "driver-not-loaded"))
                    owner.CheckResult(check with { Id = check.Id == "normal-helper" ? normalId : check.Id + suffix, Detail = check.Detail + $" [job {job.Id}; generation {active.Generation}; worker {job.WorkerPid}/{job.WorkerStartedAt}]" });
                // An IPv6 failure on the normal outbound is shown as a warning instead of a
                // failure.
                if (normalId == "normal-helper" && active.OutboundTag == "normal" &&
                    active.Checks.FirstOrDefault(c => c.Id == "ordinary-helper-ipv6") is { } ipv6)
                    owner.CheckResult(ipv6 with { Id = "normal-ipv6", State = ipv6.State == "fail" ? "warning" : ipv6.State });
            }
            // Every lease tag missing from the job gets a skipped result, so each path still has
            // an entry.
            foreach (string tag in leaseTags.Keys.Where(tag => !job.Leases.Any(l => l.OutboundTag == tag)))
                owner.CheckResult(SkippedCheck("capture-helper:" + leaseTags[tag], "App capture", "Lease untested within the job deadline or grant changed."));
        }

        internal async Task WindowsDiagnosticsAsync()
        {
            // The environment is stored for later use. If the read throws, the exception
            // propagates and no pass is recorded.
            environment = await WindowsDiagnosticEnvironment.ReadAsync();
            owner.CheckResult(new DiagnosticCheck("environment", "PC", "pass",
                "Adapter, proxy and security software inventory collected.", Array.Empty<DiagnosticAttempt>()));
        }

        internal async Task<ClockEvidence?> ClockAsync()
        {
            // The clock is kept on the run so ResultPaths can pass it to Evaluate.
            clock = await owner.ReadClock(life.Token);
            return clock;
        }

        /// <summary>
        /// Uses Server when the API client has no base address.
        /// </summary>
        internal Task<string> ApiDnsAsync(CancellationToken ct) =>
            DiagnosticDns((owner._api.BaseAddress ?? Server).Host, ct);

        /// <summary>
        /// Only the "fail" state counts; warnings and skips do not.
        /// </summary>
        internal bool HasFailed(string id) =>
            owner._diagnosticChecks.Any(c => c.Id == id && c.State == "fail");

        /// <summary>
        /// The app name is cut through Safe with 320 before it goes into the title.
        /// </summary>
        internal Task DirectNodeAsync(LiveConnectionApp app) =>
            PortCheckAsync("node-port:" + app.LeaseId, "Direct node · " + WindowsDiagnosticEnvironment.Safe(app.Name, 320), app.Host, app.Port, false);
    }

    private sealed class ResultPaths
    {
        public DiagnosticResult result = null!;
        public DiagnosticRun run = null!;

        internal DiagnosticPath Path(string id)
        {
            // Keeps checks with no lease suffix plus those ending in ":" + id. With labels fra and
            // ams, Path("fra") keeps "dns" and "tunnel-tcp:fra" but drops "tunnel-tcp:ams".
            DiagnosticCheck[] checks = run.owner._diagnosticChecks
                .Where(c => !run.leaseTags.Values.Any(other => c.Id.EndsWith(":" + other, StringComparison.Ordinal)) ||
                            c.Id.EndsWith(":" + id, StringComparison.Ordinal))
                .ToArray();
            DiagnosticVerdict verdict = ActiveDiagnostics.Evaluate(run.connected, checks, run.clock);
            // When turnedOff is set, only the explanation of a normal-path-failed verdict is
            // reworded.
            if (run.turnedOff && verdict.Primary.Code == "normal-path-failed")
                verdict = verdict with { Primary = verdict.Primary with { Explanation = "The internet check failed for normal apps." } };
            return new DiagnosticPath(id, run.leaseLabels.GetValueOrDefault(id, "Test location"),
                ActiveDiagnostics.Result(checks, verdict, run.turnedOff, result.CompletedAt).Chain, verdict.Primary);
        }
    }

    /// <summary>
    /// Holds one check so lists can be searched or updated by id. Replace returns the held check
    /// for a matching id and leaves every other entry unchanged.
    /// </summary>
    private sealed class CheckMatch
    {
        public DiagnosticCheck check = null!;

        internal bool Matches(DiagnosticCheck c) => c.Id == check.Id;

        internal DiagnosticCheck Replace(DiagnosticCheck c) => c.Id == check.Id ? check : c;
    }

    private sealed partial class DiagnosticSweep
    {
        /// <summary>
        /// tunnels and apps stay null until they are assigned, and WithDirectTcp needs apps to be
        /// set.
        /// </summary>
        public SyvoLioClient owner = null!;
        public CancellationToken token;
        public ClockEvidence? clock;
        public DiagnosticEnvironment? environment;
        public bool connected;
        public BlockDiagnosis? block;
        public CoreLogSummary? log;
        public TunnelEvidence[] tunnels = null!;
        public LiveConnectionApp[] apps = null!;

        /// <summary>
        /// The "physical-server:" + ServerId id is the one WithDirectTcp later looks up.
        /// </summary>
        internal DiagnosticCheck PhysicalPending(LiveConnectionApp app) =>
            PendingCheck("physical-server:" + app.ServerId, "Physical path · " + LocationSelection.Text(owner.ServerLabel(app.Location, app.ServerId), "manual"));

        internal async Task ReadClockAsync()
        {
            clock = await owner.ReadClock(token);
        }

        internal Task<string> ApiDnsAsync(CancellationToken ct) =>
            DiagnosticDns((owner._api.BaseAddress ?? Server).Host, ct);

        internal async Task<string> NormalTcpAsync(CancellationToken ct)
        {
            using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            // No local address is bound, so the OS routing table picks the interface. Failure
            // throws.
            await socket.ConnectAsync(owner._referenceIp, 443, ct);
            return "TCP connected using the normal routing table.";
        }

        internal async Task<string> ApiHealthAsync(CancellationToken ct)
        {
            // The proxy setting keeps its default here, unlike in HttpsCheckAsync.
            using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(2) };
            using var http = new HttpClient(handler);
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(owner._api.BaseAddress ?? Server, "/api/health"));
            // Asks the server to close the connection after the response.
            request.Headers.ConnectionClose = true;
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            return "API health returned HTTP " + ((int)response.StatusCode).ToString() + ".";
        }

        internal void SetTunnels(TunnelEvidence[] value)
        {
            tunnels = value;
        }

        internal TunnelEvidence WithDirectTcp(TunnelEvidence t)
        {
            // Pairs the tunnel with the physical-server check of the app that has the same
            // LeaseId. The result is null if there is no such app or the check has not been
            // recorded.
            LiveConnectionApp? app = apps.FirstOrDefault(a => a.LeaseId == t.LeaseId);
            return t with
            {
                DirectTcp = app is not null
                    ? owner._diagnosticChecks.FirstOrDefault(c => c.Id == "physical-server:" + app.ServerId)
                    : null
            };
        }
    }
}
