/*
 * Runs one connection check from start to finish. It first records worker and capture health, then
 * collects environment and clock data in the background while DNS, TCP and HTTPS probes and a
 * router ping run in parallel. When the same user is still signed in, it checks the routing driver
 * and, if nothing was connected, leases a temporary connection, prepares capture and connects
 * through it. It then checks for firewall drops and capture health. The finally block waits for
 * the background work, turns routing off if normal traffic fails, removes the temporary lease,
 * releases _gate only if this call took it, and builds the report that the UI reads through
 * Changed.
 */
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using SyvoLio.Core;
namespace SyvoLio.Desktop;
internal sealed partial class SyvoLioClient : IAsyncDisposable
{
    private async Task RunDiagnosticAsync()
    {
        RequireNotBanned();
        // A second call returns at once while a check is running. The flag is cleared only at the
        // end of the finally block.
        if(_troubleshootRunning)return;
        _troubleshootRunning=true;_troubleshootReport=null;_reportStatus="";_reportOwner=_email;_troubleshootStage="Checking internet…";
        // Later steps compare against these values, so a sign-out or an account switch during the
        // check stops the temporary connection and suppresses the report.
        var emailAtStart=_email;var tokenAtStart=_token;
        var requestedAt=DateTimeOffset.UtcNow;var diagnosticTimer=Stopwatch.StartNew();
        // connected starts as the earlier state and becomes true once temporary capture is
        // confirmed. It feeds the verdict and the report.
        var wasConnected=_session.HasSession;var connected=wasConnected;
        // Maps outbound tags to lease ids and lease ids to display names, so the report's Paths
        // can label each connection. The temporary lease is added to both maps later.
        var leaseTags=_leases.ToDictionary(p=>p.Value.Outbound.Tag,p=>p.Key);var leaseLabels=_liveApps.Values.GroupBy(a=>a.LeaseId).ToDictionary(g=>g.Key,g=>DiagnosticLabels.ConnectionName(g.Key,DiagnosticLabels.Summary(g)));
        _diagnosticChecks=Array.Empty<DiagnosticCheck>();
        // A recorded worker pid whose process has exited adds a failing worker row. So does one
        // that no longer exists, which GetProcessById reports with ArgumentException.
        if(_session.Snapshot.WorkerPid is int workerProcessId)
        {try{using var worker=Process.GetProcessById(workerProcessId);if(worker.HasExited)CheckResult(new DiagnosticCheck("worker-stopped","Networking worker","fail","The authenticated worker process exited.",[]));}
        catch(ArgumentException){CheckResult(new DiagnosticCheck("worker-stopped","Networking worker","fail","The authenticated worker process is absent.",[]));}}
        // Capture health is read up front only when a session already exists, stamped with the
        // check's start time.
        if(wasConnected)CheckResult(ReadCaptureHealth(wasConnected,requestedAt.ToUnixTimeMilliseconds()));
        // Cancelled on app or network shutdown. Later it also gets a 30-second limit.
        using var life=CancellationTokenSource.CreateLinkedTokenSource(_life.Token,_networkLife.Token);
        // The run carries this check's lifetime and lease maps; CheckNetwork, CheckApi and
        // CheckNormalPath record through it, and ResultPaths builds the per-lease paths from it.
        var run=_diagnosticRun=new DiagnosticRun{owner=this,life=life,leaseTags=leaseTags,leaseLabels=leaseLabels};
        // These defaults go into the report if collection fails or never runs. The environment has
        // only the OS version filled in.
        ClockEvidence?clock=null;DiagnosticEnvironment environment=new(Environment.OSVersion.VersionString,"Unavailable",[],[],[],[],"Unavailable","Unavailable",[]);BlockDiagnosis?block=null;CoreLogSummary?coreHistory=null;bool turnedOff=false;bool capture=false,holdsGate=false;string? createdLease=null;
        Task environmentTask=Task.CompletedTask,clockTask=Task.CompletedTask,networkChecks=Task.CompletedTask;
        try{
            try{
                StartMonitoring();
                PhysicalPath? path=null;
                try{path=PhysicalAdapter.FindPath();CheckResult(new DiagnosticCheck("adapter","Network adapter",path==null?"fail":"pass",path==null?"No usable physical IPv4 adapter/default route.":WindowsDiagnosticEnvironment.Safe(path.Adapter.Name),[]));}catch{CheckResult(SkippedCheck("adapter","Network adapter","Adapter collector unavailable."));}
                // Runs on the thread pool alongside the probes. Awaited in the try and again in
                // finally, so whatever these tasks set is in place before the report is built.
                environmentTask=Task.Run(async()=>{environment=await WindowsDiagnosticEnvironment.CollectAsync();});clockTask=Task.Run(async()=>clock=await run.ClockAsync());
                // All eight probes start together. The final flag is true only for the two
                // "physical" TCP rows; the others use the normal route.
                networkChecks=Task.WhenAll(CheckNetwork("normal-api-dns","Service DNS",ct=>DiagnosticDns(_api.BaseAddress!.Host,ct)),CheckNetwork("normal-public-dns","Public DNS",ct=>DiagnosticDns("example.com",ct)),DiagnosticConnect("normal-reference","Normal TCP","1.1.1.1",443,false),DiagnosticConnect("normal-reference-secondary","Normal TCP · second target","8.8.8.8",443,false),DiagnosticConnect("physical-reference","Direct internet","1.1.1.1",443,true),DiagnosticConnect("physical-secondary","Direct internet · second target","8.8.8.8",443,true),CheckApi("normal-api","SyvoLio service",new Uri(_api.BaseAddress??Server,"/api/health")),CheckApi("normal-independent","Independent HTTPS",new Uri(DiagnosticTargets.Reference,"/cdn-cgi/trace")));
                // Uses the adapter's first IPv4 unicast address and interface index. No reply is
                // recorded only as a warning.
                if(path!=null){var probe=await ProbeDisconnected(new ProbeEndpoint("router",path.Gateway.ToString(),0,"icmp"),path.Adapter.GetIPProperties().UnicastAddresses.First(a=>a.Address.AddressFamily==AddressFamily.InterNetwork).Address,path.Adapter.GetIPProperties().GetIPv4Properties().Index,life.Token);CheckResult(new DiagnosticCheck("physical-router","Router",probe.Result.Success?"pass":"warning",probe.Result.Success?"Gateway replied.":"Router ICMP unanswered; this alone is not a network failure.",[]));}
                await networkChecks;
                // When all four TCP rows failed, no public path works, so the rest is abandoned.
                // The exception reaches the generic catch and becomes a skipped "active-job" row.
                if(new[]{"normal-reference","normal-reference-secondary","physical-reference","physical-secondary"}.All(id=>_diagnosticChecks.Any(c=>c.Id==id&&c.State=="fail")))throw new IOException("Both independent public paths failed.");
                if(_token!=null&&emailAtStart==_email&&tokenAtStart==_token)
                {
                    if(wasConnected&&_session.Snapshot.WorkerPid is not int)CheckResult(new DiagnosticCheck("worker-stopped","Networking worker","fail","Authenticated worker identity is absent.",[]));
                    // A missing or mismatched registration is recorded instead of thrown, so later
                    // steps still run. A failing driver row then blocks the connect further down.
                    try{NetFilterPackage.RequireRegistration();}catch(IOException){CheckResult(new DiagnosticCheck("driver-missing","Routing driver","fail","Pinned driver registration is missing or points to a different package.",[]));}
                    await _session.PrepareAsync(life.Token);
                    if(!wasConnected)
                    {await CheckNormalPath("normal-before",false);
                    // holdsGate records that this call holds _gate, so the finally block releases
                    // it exactly once.
                    await _gate.WaitAsync(life.Token);holdsGate=true;
                    // Checked again after the gate is taken, because another connection or sign-in
                    // may have happened while waiting.
                    if(_session.HasSession||emailAtStart!=_email)throw new IOException("Session changed before temporary check.");
                    // The response supplies the lease id, location and tunnel settings. The
                    // outbound tag is "srv-" plus the location id, and both the tag and a label
                    // are registered for the report's Paths. Once capture is true, finally always
                    // disconnects and deletes this lease.
                    var created=await Api("diagnostics/connection",HttpMethod.Post,new JsonObject(),life.Token);createdLease=created["connection"]!["id"]!.ToString();capture=true;leaseLabels[createdLease]=WindowsDiagnosticEnvironment.Safe(ServerLabel(created["location"]!.AsObject(),null))+" · Temporary check";var configuration=created["configuration"]!;var temporaryOutbound="srv-"+created["location"]!["id"]!.ToString();leaseTags[temporaryOutbound]=createdLease;var temporaryNode=new TunnelOutbound(temporaryOutbound,configuration["host"]!.ToString(),configuration["port"]!.GetValue<int>(),configuration["method"]!.ToString(),configuration["password"]!.ToString());ConnectionsPolicy policy=new()
                    {Outbounds=new List<TunnelOutbound>{temporaryNode},Apps=new List<TunnelApp>{new("diagnostic","normal",new AppRoutingRules(new[]{"SyvoLio.Diagnostic.Unused.exe"}))}};
                    var diagnosticRequest=new TunStartRequest(policy,null,null,_referenceIp,null,DiagnosticOnly:true);
                    // Plain TCP to the node before any capture, so an unreachable node shows up
                    // apart from a routing fault.
                    await DiagnosticConnect("node-port:"+createdLease,"Direct node",temporaryNode.Host,temporaryNode.Port,false);
                    _troubleshootStage="Preparing routing… Windows may ask for permission. First preparation can take up to two minutes.";Changed?.Invoke();
                    // May bring up a Windows permission prompt. Cancelling it ends in the
                    // permission-needed row.
                    await _session.PrepareCaptureAsync(diagnosticRequest,life.Token);
                    var leaseObject=(await Api("connections/"+createdLease,cancellation:life.Token))["connection"]!;
                    // The lease is read again after the possibly long preparation. If it is no
                    // longer active, the check stops.
                    if(leaseObject["state"]!.ToString()!="active")throw new IOException("Diagnostic lease ended.");
                    var leaseExpires=leaseObject["expires"]!.GetValue<long>();
                    // The grant lasts until lease expiry. Its second bound is min(expiry, capture
                    // clock + 20): an expiry of 1000 with a clock of 900 gives 920, while an
                    // expiry of 910 gives 910.
                    diagnosticRequest=diagnosticRequest with{Grants=new[]{new CaptureGrant(temporaryOutbound,leaseExpires,Math.Min(leaseExpires,_captureTime()+20))}};
                    await _session.ConfirmDiagnosticAsync(diagnosticRequest,life.Token);
                    // Set before the helper check, so a later throw still leads finally to
                    // diagnose blocks and the verdict to treat the check as connected.
                    connected=true;
                    await CheckNormalPath("normal-helper",true);
                    // Any tunnel row that has not passed, or any failing driver row, stops the
                    // check before the real connect.
                    if(_diagnosticChecks.Any(c=>c.Id.StartsWith("tunnel-")&&c.State!="pass")||
                       _diagnosticChecks.Any(c=>c.Id.StartsWith("driver-")&&c.State=="fail"))
                        throw new IOException("Active tunnel or driver preflight did not pass.");
                    await _session.ConnectAsync(diagnosticRequest,life.Token);
                    }
                    // Everything from here on must finish within 30 seconds or be cancelled.
                    life.CancelAfter(TimeSpan.FromSeconds(30));
                    _troubleshootStage="Checking tunnel and app routing…";Changed?.Invoke();
                    // Adds one running tunnel row per existing lease id and checks that lease's node
                    // directly. Rows still running at the end become skipped.
                    var liveLeases=wasConnected?_liveApps.Values.DistinctBy(a=>a.LeaseId).ToArray():[];
                    await Task.WhenAll(liveLeases.Select(async app=>{
                        CheckResult(new DiagnosticCheck("tunnel-"+app.LeaseId,DiagnosticLabels.ServerName(LiveLocationLabel==null?"Current location":DiagnosticLabels.Safe(LiveLocationLabel(null))),"running","Temporarily refreshing tunnel and app routing…",[]));
                        await run.DirectNodeAsync(app);}));
                    await CheckNormalPath("normal-helper",false);
                    // Each lease's tunnel row is settled from that lease's own worker rows
                    // (tunnel-tcp:<lease> and so on): any fail fails it, all passing passes it.
                    foreach(var app in liveLeases)
                    {var own=_diagnosticChecks.Where(c=>c.Id.StartsWith("tunnel-")&&c.Id.EndsWith(":"+app.LeaseId)).ToArray();
                     var state=own.Any(c=>c.State=="fail")?"fail":own.Length>0&&own.All(c=>c.State=="pass")?"pass":"skipped";
                     CheckResult(_diagnosticChecks.First(c=>c.Id=="tunnel-"+app.LeaseId) with{State=state,Detail=state switch{"pass"=>"Tunnel and app routing refreshed.","fail"=>"Tunnel or app routing check failed for this lease.",_=>"The worker returned no tunnel result for this lease."}});}
                    block=await _session.DiagnoseBlockAsync();
                    coreHistory=await _session.CoreLogSummaryAsync();
                    // A firewall is blamed only when a blocker was seen at or after the start and
                    // some tunnel row failed. A null LastSeen compares as MinValue, so it never
                    // counts.
                    bool firewall=block.Blocker!=null&&(block.LastSeen??DateTimeOffset.MinValue)>=requestedAt&&_diagnosticChecks.Any(c=>c.Id.StartsWith("tunnel-")&&c.State=="fail");
                    CheckResult(new DiagnosticCheck("firewall","Firewall",firewall?"fail":"pass",firewall?WindowsDiagnosticEnvironment.Safe(block.Blocker)+" blocked SyvoLio traffic during this check.":block.Blocker==null?"No matching drop recorded; filtering is not ruled out.":"Recent drop from "+WindowsDiagnosticEnvironment.Safe(block.Blocker)+"; correlation with this probe is unconfirmed.",[]));
                    var recentCapture=ReadCaptureHealth(true,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    // The fresh reading is added when no earlier bad capture row exists, or when
                    // it is bad itself. An early bad row is therefore never followed by a later
                    // passing one.
                    var earlierBadCapture=_diagnosticChecks.Any(c=>c.Id=="capture-health"&&c.State is "fail" or "warning");
                    if(!earlierBadCapture||recentCapture.State is "fail" or "warning")CheckResult(recentCapture);
                }
                await Task.WhenAll(environmentTask,clockTask);
            }
            catch(AdministratorPermissionCancelledException){CheckResult(new DiagnosticCheck("permission-needed","Windows permission","fail","Windows permission was cancelled.",[]));}
            catch(UpdateRequiredException){CheckResult(new DiagnosticCheck("update-required","Update","fail","Update required; install the update to check the tunnel.",[]));}
            catch(ApiException ex)when(ex.StatusCode==HttpStatusCode.Unauthorized){CheckResult(new DiagnosticCheck("signin-required","Sign-in","fail","Sign-in expired; sign in again to check the tunnel.",[]));}
            catch(Exception ex){CheckResult(SkippedCheck("active-job","Tunnel","Check unavailable: "+ex.GetType().Name));}
        }
        finally{
            // Failures are ignored so that cleanup always goes ahead.
            try{await Task.WhenAll(environmentTask,clockTask,networkChecks);}catch{}
            // Diagnose while the signed-in worker still exists.
            if(!Banned&&emailAtStart==_email&&_session.Snapshot.WorkerPid!=null&&(connected||wasConnected)){
                // Reuses results from the try. Otherwise it fetches them here, which covers checks
                // that threw before the firewall step.
                block=block??await _session.DiagnoseBlockAsync();
                coreHistory=coreHistory??await _session.CoreLogSummaryAsync();
                bool firewall=block.Blocker!=null&&(block.LastSeen??DateTimeOffset.MinValue)>=requestedAt&&_diagnosticChecks.Any(c=>c.Id.StartsWith("tunnel-")&&c.State=="fail");
                if(firewall)CheckResult(new DiagnosticCheck("firewall","Firewall","fail",WindowsDiagnosticEnvironment.Safe(block.Blocker)+" blocked SyvoLio traffic during this check.",[]));
            }
            // Stops any running worker diagnostic job, limited to 3 seconds.
            try{using var cancel=new CancellationTokenSource(3000);await _session.DiagnosticAsync("cancel",cancel.Token);}catch{}
                // Normal traffic counts as broken when all four TCP rows failed or any
                // normal-helper row failed.
                bool normalPathBroken=new[]{"normal-reference","normal-reference-secondary","physical-reference","physical-secondary"}.All(id=>_diagnosticChecks.Any(c=>c.Id==id&&c.State=="fail"))||_diagnosticChecks.Any(c=>c.Id=="normal-helper"&&c.State=="fail");
            // Routing is turned off only when this check or an earlier session had it on. The gate
            // is taken here if it is not already held.
            if((wasConnected||capture)&&normalPathBroken)
            {if(!holdsGate){await _gate.WaitAsync();holdsGate=true;}
                await _session.DisconnectAsync();
                turnedOff=true;
                if(wasConnected)
                {
                    // A dead normal path cannot deliver its own leave command. Do it now and let
                    // the lease thread finish the reconciliation as soon as any SyvoLio path works.
                    CancelLeasePoll();ClearLive();DisableAll();_pendingAppsSync=true;_nextAppsSync=default;EnsureLeaseLoop();
                }
                // Shown instead of a send result. The report is built later in this block.
                _reportStatus="SyvoLio turned off · report will send when you're back online";
            }
            if(capture)
            {
                // The temporary capture is always removed first. A worker job is then polled every
                // 250 ms within 6 seconds, and its normal-helper result, renamed normal-after,
                // shows whether normal traffic works once capture is gone.
                await _session.DisconnectAsync();
                try{using var cancel=new CancellationTokenSource(6000);var job=await _session.DiagnosticAsync("start",cancel.Token);while(job?.State=="running"){await Task.Delay(250,cancel.Token);job=await _session.DiagnosticAsync("poll",cancel.Token);}var normal=job?.Leases.FirstOrDefault(l=>l.OutboundTag=="normal")?.Checks.FirstOrDefault(c=>c.Id=="normal-helper");if(normal!=null)CheckResult(normal with{Id="normal-after"});}catch{}
                // The lease is deleted only while the same account is signed in. Failures are
                // ignored after 3 seconds.
                if(createdLease!=null&&_token!=null&&emailAtStart==_email)
                {try{using var cancel=new CancellationTokenSource(3000);await Api("connections/"+createdLease,HttpMethod.Delete,cancellation:cancel.Token);}catch{}}
            }
            // Released after both disconnects, so no other connect can begin while routing is
            // being torn down.
            if(holdsGate)_gate.Release();
            if(!Banned&&emailAtStart==_email&&tokenAtStart==_token)
            {
                // Appends at most nine connection warning rows and the API log summary.
                _diagnosticChecks=_diagnosticChecks.Concat(ConnectionWarningChecks().Take(9)).Append(_apiLog.Summary()).ToArray();
                // Any row still marked running (for example, a refreshed tunnel cut off by the
                // 30-second limit) is reported as skipped.
                _diagnosticChecks=_diagnosticChecks.Select(c=>c.State=="running"?c with{State="skipped",Detail="Check cancelled or unavailable within its deadline."}:c).ToArray();
                var verdict=ActiveDiagnostics.Evaluate(connected,_diagnosticChecks,clock);
                // When routing was turned off, the explanation says only that normal apps failed.
                if(turnedOff&&verdict.Primary.Code=="normal-path-failed")
                    verdict=verdict with{Primary=verdict.Primary with{Explanation="The internet check failed for normal apps."}};
                // The finish time is the start time plus stopwatch time, so a wall-clock change
                // during the check does not move it.
                var result=ActiveDiagnostics.Result(_diagnosticChecks,verdict,turnedOff,requestedAt.Add(diagnosticTimer.Elapsed).ToUnixTimeSeconds());
                // One path per distinct lease id, each judged on its own lease's checks plus the
                // shared ones (ResultPaths in SyvoLioClient.DiagnosticRun.cs).
                run.connected=connected;run.clock=clock;run.turnedOff=turnedOff;
                result=result with{Paths=leaseTags.Values
                 .Distinct().Select(new ResultPaths{result=result,run=run}.Path).ToArray()};
                // Limits are applied once on the finished report. The rows shown afterwards are
                // taken back from it.
                _troubleshootReport=DiagnosticReports.Bound(new TroubleshootReport(2,Guid.NewGuid().ToString("N"),requestedAt.ToUnixTimeSeconds(),"0.0.18",connected,_diagnosticChecks,Array.Empty<TunnelEvidence>(),environment,block,coreHistory,verdict,clock,result));
                // Correlate/cap once on the immutable envelope, then display exactly the same rows.
                _diagnosticChecks=_troubleshootReport.Checks;
            }
            // Cleared, and the UI notified, even when no report was built.
            _troubleshootRunning=false;Changed?.Invoke();
        }
        // Runs after cleanup, whether or not a report was produced.
        await CompleteSupportReport();
    }
}
