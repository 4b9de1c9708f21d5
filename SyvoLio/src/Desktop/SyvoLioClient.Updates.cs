/*
 * Tracks update availability for the interface and builds per-app status and TCP diagnostics.
 * UpdateLoop runs CheckUpdates on a timer, while server version hints and required-update errors
 * also lead into CheckUpdatesCore, and every check passes through _updateCheckGate one at a time.
 * CheckUpdatesCore sets the checking flag and a completion source, rejects versions below the
 * highest one stored in preferences, and raises Changed so that UpdateState is read again.
 * ConnectionAppState merges live, fallback, lease, counter and error state for each app, and
 * DiagnosticConnect opens a TCP connection that can be pinned to the physical adapter.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using SyvoLio.Core;
namespace SyvoLio.Desktop;
internal sealed partial class SyvoLioClient:IAsyncDisposable{
 /// <summary>
 /// The control server: an absolute http or https address in the SYVOLIO_SERVER environment
 /// variable overrides the built-in one. Read once, so the API client, artwork, clock checks and
 /// update origin all use the same address.
 /// </summary>
 public static readonly Uri Server=Uri.TryCreate(Environment.GetEnvironmentVariable("SYVOLIO_SERVER"),UriKind.Absolute,out var configured)&&configured.Scheme is "http" or "https"?configured:new("https://server.example");
 /// <summary>
 /// Install is offered only when the client is not banned, an update is known, no session is open,
 /// nothing is busy and no installer has been launched yet.
 /// </summary>
 internal bool CanInstallUpdate=>!Banned&&_availableUpdate is not null&&
  !_session.HasSession&&!_busy&&!_updateLaunched;
 object UpdateState()=>new{
  version=_availableUpdate?.Version,notes=_availableUpdate?.Notes,required=_updateRequired,
  canInstall=CanInstallUpdate,installing=_installing,checking=_checkingUpdates,lastCheck=_lastUpdateCheck,
  checkMessage=UpdateCheckMessage,manualEnabled=_updateCheckError is not null,
  progress=_updateProgress is null?null:new{
   downloaded=_updateProgress.Downloaded,total=_updateProgress.Total,
   bytesPerSecond=_updateProgress.BytesPerSecond,verifying=_updateProgress.Verifying},
  error=_updateError is not null,
  blockedReason=_session.HasSession||_busy&&!_installing?"Disconnect first to update":_installing?"Starting download…":
   _updateError??(_updateRequired?"This update is required":null)};
 /// <summary>
 /// Each version is returned at most once, because the shown set is kept in preferences; a failed
 /// save is swallowed, so the notice still appears now but may repeat after a restart.
 /// </summary>
 internal string? TakeUpdateNotice(){var version=AvailableUpdateVersion;
	  if(version is null||Preferences.UpdateNoticesShown.Contains(version))return null;
	  Preferences.UpdateNoticesShown.Add(version);
	  try{SavePreferences();}catch{}return version;}
 /// <summary>
 /// The ??= makes repeated calls share one loop.
 /// </summary>
 internal void StartUpdates()=>_updateLoop??=UpdateLoop();
 /// <summary>
 /// The loop checks first and then waits; a cancellation from _life ends it quietly, and any other
 /// cancellation propagates.
 /// </summary>
 async Task UpdateLoop(){try{while(!_life.IsCancellationRequested){
	  await CheckUpdates();await Task.Delay(NextUpdateInterval(),_life.Token);}}catch(OperationCanceledException)
	  when(_life.IsCancellationRequested){}}
 /// <summary>
 /// The delay is uniform between 30 and 60 minutes; for example, NextDouble 0.5 gives 45 minutes.
 /// </summary>
 internal static TimeSpan NextUpdateInterval()=>TimeSpan.FromMinutes(30+Random.Shared.NextDouble()*30);
 void ObserveUpdateVersion(JsonObject data){
  if(Banned||data["latest_version"] is not JsonValue v||!v.TryGetValue<string>(out var version))return;ReleaseVersion parsed;
  try{parsed=ReleaseVersion.Parse(version);}catch(FormatException){return;}
	  // Versions at or below the fixed floor, or no newer than the last hint, are ignored, so a
	  // repeated hint for the same version triggers only one extra check.
	  if(parsed.CompareTo(ReleaseVersion.Parse("0.0.18"))<=0||parsed.CompareTo(_latestUpdateHint)<=0)return;
  // Each hint check is chained onto the previous one, so hint checks run in order and never
  // overlap each other.
  _latestUpdateHint=parsed;_hintUpdateCheck=CheckHintAfter(_hintUpdateCheck);
 }
 async Task CheckHintAfter(Task? previous){try{if(previous is not null)await previous;
	  // Unlike CheckUpdates, this waits for the gate instead of skipping, so a hint that arrives
	  // during a scheduled check still gets its own check afterward.
	  await _updateCheckGate.WaitAsync(_life.Token);try{if(!Banned&&!_life.IsCancellationRequested)
	  await CheckUpdatesCore(_life.Token);}finally{_updateCheckGate.Release();}}catch(
  OperationCanceledException)when(_life.IsCancellationRequested){}
 }
 internal Task ManualCheckUpdates(){var now=DateTimeOffset.UtcNow;
  // A click during a running check gets that check's completion instead of starting another.
  if(_checkingUpdates)return _updateCheckCompletion!.Task;
  // Clicks within two seconds of the last manual check are dropped; for example, clicks at 0s and
  // 1.5s run one check.
  if(_lastManualUpdateCheck is {} previous&&now-previous<TimeSpan.FromSeconds(2))return Task.CompletedTask;
  _lastManualUpdateCheck=now;return CheckUpdates();}
 internal async Task CheckUpdates(CancellationToken token=default){
  // WaitAsync(0) takes the gate only if it is free, so a scheduled check is skipped entirely while
  // another check runs.
  if(Banned||!await _updateCheckGate.WaitAsync(0,token))return;
  try{await CheckUpdatesCore(token);}finally{_updateCheckGate.Release();}}
 /// <summary>
 /// Returns true only when the reported version is strictly below the stored highest. For example,
 /// with 1.2.0 stored, a reported 1.1.9 gives true, while 1.3.0 becomes the new stored value and
 /// gives false.
 /// </summary>
 bool Rollback(string seen){if(seen is null)return false;var value=ReleaseVersion.Parse(seen);ReleaseVersion? highest=null;
  // An unparseable stored value counts as absent and is overwritten.
  try{if(Preferences.HighestUpdateSeen is {} h)highest=ReleaseVersion.Parse(h);}catch(FormatException){}
  if(highest is not null&&value.CompareTo(highest)<0)return true;
  if(highest is null||value.CompareTo(highest)>0){Preferences.HighestUpdateSeen=seen;try{SavePreferences();}catch(IOException){}}return false;}
	 async Task CheckUpdatesCore(CancellationToken token){
	  // A fresh completion for each run lets ManualCheckUpdates await the check that is in
	  // progress.
	  if(Banned)return;var completion=_updateCheckCompletion=new(TaskCreationOptions.RunContinuationsAsynchronously);
	  _checkingUpdates=true;_updateCheckError=null;Changed?.Invoke();
	  // The linked token cancels on client shutdown, on caller cancellation or on network
	  // teardown.
	  try{using var checking=CancellationTokenSource.CreateLinkedTokenSource(_life.Token,token,_networkLife.Token);
	  var check=await _updates.Check(checking.Token);if(Banned)return;
		  // On rollback the offer is cleared, but the required flag still follows the server.
		  if(Rollback(check.Seen)){_availableUpdate=null;_updateRequired=check.Required;
		   Diagnostic?.Invoke("update-rollback-ignored: "+check.Seen+" < "+Preferences.HighestUpdateSeen);
		   Changed?.Invoke();return;}
	  _availableUpdate=check.Available;_updateRequired=check.Required;Changed?.Invoke();}
	  catch(Exception e)when(e is not OutOfMemoryException){
	   // Failures during shutdown are logged but not shown; the message also turns on
	   // manualEnabled in UpdateState.
	   if(!Banned&&!_life.IsCancellationRequested)_updateCheckError="Update check failed. Try again later.";
	   Diagnostic?.Invoke("update-check-failed: "+e.GetType().Name);
	  }finally{
	   // This runs on every path, including early returns, so the checking flag and any waiters
	   // are always released.
	   _checkingUpdates=false;_lastUpdateCheck=DateTimeOffset.UtcNow;Changed?.Invoke();completion.TrySetResult();
	  }}
 async Task HandleUpdateRequired(UpdateRequiredException error,CancellationToken token=default)
 { StopReconnect(error.Message);_updateRequired=true;_notice=_signInNotice=error.Message;Changed?.Invoke();
  // CheckUpdatesCore replaces _updateRequired with the server's answer, so the flag is set again
  // afterward to keep the app blocked.
  await _updateCheckGate.WaitAsync(token);try{await CheckUpdatesCore(token);}finally{_updateCheckGate.Release();}
  _updateRequired=true;Changed?.Invoke();}
 internal async Task<bool> InstallUpdate()
 { if(!CanInstallUpdate)throw new InvalidOperationException(_session.HasSession||_busy
   ?"Disconnect first to update.":"No verified update is available.");var launched=false;
  // The result stays false unless InstallUpdateAsync completes through Guard and returns true.
  await Guard(async()=>launched=await InstallUpdateAsync());return launched;
 }
 /// <summary>
 /// Returns true unless the app has a fallback entry and also an enabled connection preference.
 /// </summary>
 bool ReconnectReady(string id)=>!_fallbackApps.ContainsKey(id)||!Preferences.ConnectionApps.Any(a=>a.GameId==id&&a.Enabled);
 sealed class WorkerPolicyException(Exception error):IOException
  ("The remaining routing policy could not be applied.",error);
 object ConnectionAppState(ConnectionAppPreference a){
	  // Disabled apps never show live or fallback data.
	  var live=a.Enabled?_liveApps.GetValueOrDefault(a.GameId!):null;
	  var fallback=a.Enabled?_fallbackApps.GetValueOrDefault(a.GameId!):null;
	  // This is true when no snapshot entry for the app reports Captured as true, including when
	  // Apps is null.
	  var uncaptured=_session.Snapshot.Apps?.FirstOrDefault(c=>c.GameId==a.GameId)?.Captured!=true;
	  var counters=_appTraffic.GetValueOrDefault(a.GameId!);
	  var game=_games.FirstOrDefault(g=>g["id"]!.ToString()==a.GameId);
	  return new{
	   id=a.GameId,
	   name=live?.Name??fallback?.Name??game?["name"]?.ToString()??"Unavailable app",
	   enabled=a.Enabled,active=Connected&&live is not null&&!uncaptured,
	   state=live is null?"stopped":_session.Snapshot.State.ToString().ToLowerInvariant(),
	   reconnectable=a.Enabled&&_reconnectApps.Contains(a.GameId!)&&ReconnectPermitted,
	   canReconnect=fallback is not null||
	    (live is not null&&(uncaptured||!Connected)),
		   reason=_appErrors.GetValueOrDefault(a.GameId!)??
		    (live is not null&&(uncaptured||!Connected)?_session.Snapshot.Detail:null),
		   location=live?.Location??fallback?.Location,traffic=_serverWaiting?_serverWaitMessage:
		    a.Enabled&&live is not null&&_leases.GetValueOrDefault(live.LeaseId)?.Failures>0?ServerBusyMessage:null,
	   hardwareBlocked=
	    _appErrors.GetValueOrDefault(a.GameId!)?.Contains("Update required",StringComparison.Ordinal)==true,
		   clockBlocked=live is not null&&ClockGuard.Blocked(_clock.Evidence),
		   silentFailure=live is not null&&_silentTunnels.TryGetValue(a.GameId!,out var silent)&&silent.Tunnel.Alert,
   latency=GameLatencyState(live),
   leaseId=live?.LeaseId,serverId=live?.ServerId??fallback?.ServerId,
	   uploadBytes=a.Enabled?counters.Upload:0,downloadBytes=a.Enabled?counters.Download:0,
	   uploadRate=live is null?0:counters.UploadRate,downloadRate=live is null?0:counters.DownloadRate,
	   history=a.Enabled?_trafficHistory.GetValueOrDefault(a.GameId!)?.Snapshot(
	    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())??[]:[],
    trafficEpoch=!a.Enabled?null:_session.Snapshot.StartedAt?.ToUnixTimeMilliseconds()};}
	 /// <summary>
	 /// True only when the report's owner equals the current _email.
	 /// </summary>
	 bool OwnedBySignedInAccount(QueuedSupportReport q)=>q.Owner==_email;
	 const SocketOptionName UnicastInterface=(SocketOptionName)31;
	 async Task DiagnosticConnect(string id,string title,string ip,int port,
	  bool physical=false)=>await CheckNetwork(id,title,async ct=>{
	  using var socket=new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
	  // In physical mode the socket binds to the adapter's first IPv4 address on an ephemeral
	  // port; First throws if the adapter has none.
	  if(physical){var path=PhysicalAdapter.FindPath()??throw new IOException("No physical adapter/default route.");
	   var local=path.Adapter.GetIPProperties().UnicastAddresses.First(a=>a.Address.AddressFamily==
	    AddressFamily.InterNetwork).Address;socket.Bind(new IPEndPoint(local,0));
	   // The option receives the adapter's IPv4 interface index converted to network byte order.
	   socket.SetSocketOption(SocketOptionLevel.IP,UnicastInterface,
	    IPAddress.HostToNetworkOrder(path.Adapter.GetIPProperties().GetIPv4Properties().Index));}
	  // Success only means the TCP handshake completed within the diagnostic's token.
	  await socket.ConnectAsync(IPAddress.Parse(ip),port,ct);
	  return physical?"TCP reply on bound physical adapter.":"TCP reply on ordinary routing table.";});
}
