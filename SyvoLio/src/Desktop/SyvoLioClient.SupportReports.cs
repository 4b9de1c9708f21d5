/*
 * Scores the router and outside-host checks from recent direct ICMP probes, and uploads the
 * signed-in user's queued troubleshooting reports one at a time. The upload loop works from an
 * email and token captured for each report, so a sign-out or account switch mid-send stops the
 * run. Retry state is kept in two places: persisted Unix-second deadlines in the queue and
 * in-memory tick-count deadlines. Only one flush runs at a time.
 */
using SyvoLio.Core;
using System.Text.Json;
namespace SyvoLio.Desktop;
internal sealed partial class SyvoLioClient : IAsyncDisposable
{
 async Task RunDiagnosticChecks(DateTimeOffset started, CancellationToken token)
 {
  // After 7.5 s, each "physical-" check takes up to the last three ICMP samples for its target
  // sent since the start. A missing latency counts as 2000 ms. One success means pass, three
  // failures mean fail, and anything else is skipped. For example, a failure and then a success
  // give "1/2 passed" and pass.
  await Task.Delay(7500,token);var samples=_samples.Snapshot(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).Where(s=>s.Method=="icmp"&&s.Time>=started.ToUnixTimeMilliseconds()).ToArray();foreach(var check in _diagnosticChecks.Where(c=>c.Id.StartsWith("physical-")).ToArray()){var target=check.Id["physical-".Length..];var attempts=samples.Where(s=>s.Target==target).TakeLast(3).ToArray();var all=attempts.Select(s=>new DiagnosticAttempt(s.Success,s.Latency??2000,s.Method=="icmp"?"ICMP":"TCP connect via physical adapter",null,null,null)).ToArray();var withAttempts=check with{State=attempts.Any(s=>s.Success)?"pass":attempts.Length>=3?"fail":"skipped",Attempts=all,Detail=attempts.Length==0?"No fresh physical probe available.":$"{attempts.Count(s=>s.Success)}/{attempts.Length} passed. "+(target=="router"?"ICMP may be filtered by the router.":"TCP connect, bypassing SyvoLio.")};CheckResult(withAttempts);}
 }
        async Task FlushSupportReports()
        {
            // Wait(0) does not block, so a flush already in progress makes this call return. The
            // semaphore is released in the outer finally only after it has been acquired.
            if(_token==null||_email==null||Banned||!_sendReports.Wait(0))return;
            try
            {
                foreach(var q in _supportQueue.Read().Where(q=>q.Owner==_email))
                {
                    // Unsupported and invalid reports are never retried. A report in "signin"
                    // waits until the token that was rejected has been replaced.
                    if(q.State is "unsupported" or "invalid" || q.NextAttemptAt>DateTimeOffset.UtcNow.ToUnixTimeSeconds() || _supportRetryAt.GetValueOrDefault(q.Report.Id)>Environment.TickCount64 || q.State=="signin"&&_supportRejectedToken.GetValueOrDefault(q.Report.Id)==_token)continue;
                    // After each await, these captured values are compared with the current ones,
                    // and the loop breaks instead of finishing under a different account.
                    var sendingEmail=_email;
                    var sendingToken=_token;
                    _sendingReport=true;
                    _sendingReportId=q.Report.Id;
                    Changed?.Invoke();
                    try
                    {
                        // Being linked to _life lets disposal cancel the request. The 6-second
                        // limit covers both the capabilities call and the upload.
                        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
                        timeout.CancelAfter(TimeSpan.FromSeconds(6));
                        if(q.Report.Format==2)
                        {
                            // Format-2 reports are sent only if the service lists "2" among its
                            // report formats.
                            var capabilities=await Api("diagnostics/capabilities",null,null,timeout.Token,true);
                            if(_email!=sendingEmail||_token!=sendingToken)break;
                            if(capabilities["report_formats"]?.AsArray().Any(v=>v?.ToString()=="2") is not true)
                            {
                                _supportQueue.Update(q with{State="unsupported"});
                                ReportStatus(q.Report.Id,sendingEmail,"Report needs a newer service. Copy it or retry after the service is updated.");
                                continue;
                            }
                        }
                        if(_email!=sendingEmail||_token!=sendingToken)break;
                        var result=await Api("support/reports",System.Net.Http.HttpMethod.Post,JsonSerializer.SerializeToNode(q.Report,SupportReportQueue.Json),timeout.Token,true);
                        if(_email!=sendingEmail||_token!=sendingToken)break;
                        // A mismatched id is handled by the general catch below, so the report
                        // stays queued.
                        if(result["id"]?.ToString()!=q.Report.Id)throw new IOException("Report acknowledgement did not match this run.");
                        _supportQueue.Delete(q.Report.Id);_supportRetryAt.Remove(q.Report.Id);_supportRejectedToken.Remove(q.Report.Id);
                        ReportStatus(q.Report.Id,sendingEmail,"Report sent");
                    }
                    catch(ApiException e)when(_email==sendingEmail&&_token==sendingToken)
                    {
                        if(e.StatusCode==System.Net.HttpStatusCode.TooManyRequests)
                        {
                            // Retry-After is clamped to between 1 s and 1 day, and defaults to
                            // 3600 s when absent. For example, 0 becomes 1 and 100000 becomes
                            // 86400.
                            var wait=Math.Clamp(e.RetryAfterSeconds??3600,1,86400);_supportRetryAt[q.Report.Id]=Environment.TickCount64+wait*1000L;_supportQueue.Update(q with{State="pending",NextAttemptAt=DateTimeOffset.UtcNow.ToUnixTimeSeconds()+wait});ReportStatus(q.Report.Id,sendingEmail,"Report limit reached — queued; retries after "+DateTimeOffset.Now.AddSeconds(wait).ToString("g"));
                        }
                        else if(e.StatusCode==System.Net.HttpStatusCode.Unauthorized)
                        {
                            // The token is remembered so the report is skipped until the user
                            // signs in again.
                            _supportRejectedToken[q.Report.Id]=sendingToken!;_supportQueue.Update(q with{State="signin"});ReportStatus(q.Report.Id,sendingEmail,"Sign in again to send the queued report. You can copy it now.");
                        }
                        else if(e.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.RequestEntityTooLarge or System.Net.HttpStatusCode.UnprocessableEntity)
                        {
                            _supportQueue.Update(q with{State="invalid"});ReportStatus(q.Report.Id,sendingEmail,"Report couldn't be accepted. Copy it instead.");
                        }
                        else if(e.StatusCode==System.Net.HttpStatusCode.NotFound&&q.Report.Format==2)
                        {
                            // A 404 for a format-2 report is treated like a missing capability.
                            _supportQueue.Update(q with{State="unsupported"});ReportStatus(q.Report.Id,sendingEmail,"Report needs a newer service. Copy it or retry after the service is updated.");
                        }
                        else ReportStatus(q.Report.Id,sendingEmail,QueuedStatus(q.Report));
                        // Any API error ends this flush, and later reports wait for the next one.
                        break;
                    }
                    catch (AccountBannedException) { break; }
                    catch (Exception) when (!Banned)
                    {
                        // The status is posted only if the same account is still signed in.
                        if(_email==sendingEmail&&_token==sendingToken)ReportStatus(q.Report.Id,sendingEmail,QueuedStatus(q.Report));break;
                    }
                    finally{_sendingReport=false;_sendingReportId=null;Changed?.Invoke();}
                }
            }
            catch(IOException e)
            {
                // This handler reports errors from outside the per-report handlers against the
                // current troubleshooting report.
                var r=_troubleshootReport;
                if(r!=null&&_email!=null)ReportStatus(r.Id,_email,e.Message);
            }
            finally{_sendReports.Release();}
        }
}
