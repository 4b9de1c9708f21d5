/*
 * Prepares a worker session before capture is armed: it starts the routing core inside the
 * session's job with a configuration that gives every outbound its own loopback SOCKS inbound and
 * random login, writes the core's log to a fresh core-<stamp>.log, and opens the core's local
 * controller on a reserved loopback port behind a random secret. Preparation ends once that
 * controller answers; until Start, no traffic is captured.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using SyvoLio.Core;

namespace SyvoLio.Networking;

static partial class Program
{
    sealed partial class WorkerSession
    {
        /// <summary>
        /// The caller has validated the request. A diagnostic-only request whose capture library
        /// does not load still prepares, with a failing driver row that diagnostics report and
        /// Start refuses; any other failure calls Stop and rethrows.
        /// </summary>
        public async Task PrepareCapture(TunStartRequest request, CancellationToken token)
        {
            if (_started || _prepared) throw new IOException("A session already exists.");
            _startClock = Stopwatch.StartNew();
            try
            {
                Stage("prepare");
                TunRuntime.RequireInstalled(false);
                _diagnosticPreparation = [];
                try { PerAppCapture.PrepareLibrary(); }
                catch (Exception failure) when (request.DiagnosticOnly)
                {
                    _diagnosticPreparation = [new("driver-not-loaded", "Routing driver", "fail", "The capture library did not load: " + failure.GetType().Name + ".")];
                }
                Stage("library");
                var physical = PhysicalAdapter.FindPath() ?? throw new IOException("No network connection found. Using your normal connection.");
                RecordPhysical(physical);
                _endpoints = request.Policy.Outbounds.Select(o => new SocksEndpoint(o.Tag, ReservePort(), Secret(), Secret())).ToArray();
                _controllerPort = ReservePort();
                _secret = Secret();
                // Four older core logs stay next to the new one.
                DiagnosticLogs.PruneCoreLogs(TunRuntime.StatePath);
                _coreLogPath = Path.Combine(TunRuntime.StatePath, $"core-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}.log");
                var configuration = CapturePolicy.Configuration(request.Policy, _endpoints, physical.Adapter.Name);
                configuration["log"]!["output"] = _coreLogPath;
                configuration["experimental"] = new JsonObject { ["clash_api"] = new JsonObject { ["external_controller"] = "127.0.0.1:" + _controllerPort, ["secret"] = _secret } };
                // The private state folder keeps the credentials away from other users; Stop
                // deletes the file.
                _configurationPath = Path.Combine(TunRuntime.StatePath, "core.json");
                File.WriteAllText(_configurationPath, configuration.ToJsonString());
                _job = new OwnedProcessJob();
                _core = _job.StartContained(TunRuntime.CorePath, ["run", "-c", _configurationPath]);
                Stage("core");
                // Polls the controller every 100 ms for up to 5 s, failing early if the core exits.
                using (var ready = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    ready.CancelAfter(TimeSpan.FromSeconds(5));
                    try
                    {
                        while (!await CheckCoreLiveness(ready.Token))
                        {
                            if (_core.HasExited) throw new IOException("The routing core stopped while starting. Using your normal connection.");
                            await Task.Delay(100, ready.Token);
                        }
                    }
                    catch (OperationCanceledException) when (!token.IsCancellationRequested)
                    {
                        throw new IOException("The routing core did not answer. Using your normal connection.");
                    }
                }
                Stage("controller");
                _request = request with { Policy = request.Policy.Clone(), Grants = (CaptureGrant[]?)request.Grants?.Clone() };
                _installed = request.Policy.Clone();
                _prepared = true;
                Log("core-ready pid=" + _core.Id + " outbounds=" + _endpoints.Length);
            }
            catch (Exception failure) { Stage("failed " + failure.GetType().Name); Stop(); throw; }
        }

        /// <summary>
        /// Records the physical adapter's IPv4 index and first IPv4 address, and its gateway; an
        /// unspecified gateway is stored as null, so ProbeTargets.Resolve leaves the router target
        /// without an address.
        /// </summary>
        void RecordPhysical(PhysicalPath physical)
        {
            var properties = physical.Adapter.GetIPProperties();
            _physicalIndex = properties.GetIPv4Properties().Index;
            _physicalAddress = properties.UnicastAddresses.Select(a => a.Address).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            _gateway = physical.Gateway.Equals(IPAddress.Any) ? null : physical.Gateway.ToString();
        }
    }
}
