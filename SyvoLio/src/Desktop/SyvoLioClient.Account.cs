/*
 * Runs the desktop client's account, library and routing state against the control server. Every
 * server call goes through Api (SyvoLioClient.Api.cs), which sends the bearer token under a time
 * limit and turns a 403 account_banned reply into an AccountBannedException. Sign-in and session restore set
 * the token, then RefreshCore loads the profile, bootstrap settings and catalog into the library
 * cache. A ban clears that state and cancels _networkLife, which every network wait links to.
 * Preferences are read and repaired in the constructor before any other call, and StartMonitoring
 * starts each background loop at most once.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

internal sealed partial class SyvoLioClient : IAsyncDisposable
{
        /// <summary>
        /// Builds a display label, preferring the catalog entry from _servers over the passed
        /// location. For example, with serverId "fra" absent from _servers and a location of name
        /// "Europe", city "Frankfurt", the region is "Europe" and the city is "Frankfurt". With
        /// neither a city nor an id, the city falls back to "Server".
        /// </summary>
        internal string ServerLabel(JsonNode? location, string? serverId = null)
        {
                // An explicit serverId overrides the id inside the location.
                string? id=serverId??location?["id"]?.ToString();
                var route=_servers.FirstOrDefault(s=>s?["id"]?.ToString()==id);
                // Takes the first name that is not blank, so a blank catalog name falls through to
                // the location's name.
                var region=new[]{route?["name"]?.ToString(),location?["name"]?.ToString()}.FirstOrDefault(n=>!string.IsNullOrWhiteSpace(n));
                var server=route??location;
                var city=server?["city"]?.ToString()??id??"Server";
                return LocationSelection.Label(region,city,server?["country_code"]?.ToString())!;
        }

        /// <summary>
        /// Builds a client whose worker start is deferred: with deferStartupWorker set,
        /// _networkingPrepared starts true, so PrepareNetworking never runs routing preflight or
        /// session preparation for this instance.
        /// </summary>
        internal static SyvoLioClient ForVerification(string directory)
        {
                TunRuntime.RequireInstalled(true);
                return new SyvoLioClient(ApiClient(),directory,RoutingBackend.RequireAvailable,deferStartupWorker:true);
        }
        /// <summary>
        /// The control server's client, as the main window and ForVerification use it.
        /// </summary>
        internal static HttpClient ApiClient()
        {
                // Proxies and redirects are off, and the connect limit is 8 seconds. Each Api call
                // still applies its own 15 second limit (110 for PUT apps) on top of the 120 second client timeout.
                return new HttpClient(new SocketsHttpHandler{UseProxy=false,AllowAutoRedirect=false,ConnectTimeout=TimeSpan.FromSeconds(8)}){BaseAddress=Server,Timeout=TimeSpan.FromSeconds(120)};
        }

        private Dictionary<string,LiveConnectionApp> _liveApps=[];
        private Dictionary<string,LiveConnectionLease> _leases=[];
        private readonly Dictionary<string,LiveConnectionApp> _fallbackApps=[];
        private readonly Dictionary<string,string> _appErrors=[];
        private readonly HashSet<string> _reconnectApps=[];
        /// <summary>
        /// Holds the last byte counters per app, the time they were taken and the derived upload
        /// and download rates.
        /// </summary>
        private readonly Dictionary<string,(ulong Upload,ulong Download,long Time,double UploadRate,double DownloadRate)> _appTraffic=[];
        private readonly Dictionary<string,AppTrafficHistory> _trafficHistory=[];
        private readonly Dictionary<string,(string LeaseId,SilentTunnel Tunnel)> _silentTunnels=[];
        /// <summary>
        /// Replaced by the bootstrap value in RefreshCore and clamped there to 0 through 10.
        /// </summary>
        private int _maxApps=10;
        private JsonArray _serverApps=new();
        private string _serverWaitMessage="SyvoLio had a problem. Trying again.";
        private readonly CancellationTokenSource _life=new();
        /// <summary>
        /// Single-permit gate, so at most one holder runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate=new(1,1);
        public bool SignedIn=>_token is not null&&!_restoring;
        internal bool Banned=>_banReason is not null;
        private void RequireNotBanned(){if(Banned)throw new AccountBannedException(_banReason);}
        public bool CanEditRouting=>!_session.HasSession&&!_busy;
        private JsonArray _games=new(),_servers=new();
        /// <summary>
        /// Lease length in seconds. It stays 900 until a bootstrap reply supplies a value.
        /// </summary>
        private int _leaseSeconds=900;
        private readonly DirectSamples _samples=new();
        private readonly ConnectionWarningNotice _connectionWarningNotice=new();
        private readonly ProbeScheduler _localProbes=new();
        private readonly Dictionary<string,long>_workerProbeSeen=[];
        /// <summary>
        /// The latency monitor's probe methods and time spans; a saved value outside them falls
        /// back to its default, and the page cannot set one.
        /// </summary>
        internal static readonly string[] MonitorMethods=["icmp","tcp","https"];
        internal static readonly int[] MonitorMinutes=[1,3,5,15];
        /// <summary>
        /// Default reference target used for latency checks until bootstrap supplies a validated
        /// name and public IPv4 address.
        /// </summary>
        private string _referenceName="Cloudflare";
        private string _referenceIp="1.1.1.1";
        private TrafficStats _lastStats=new(0,0);
        private readonly ConcurrentDictionary<string,(string Key,GameDirectSample[]Samples)> _gameDirect=[];
        private readonly Dictionary<string,(Task Task,long StartedAt)> _gameProbeTasks=[];
        /// <summary>
        /// Allows at most two game probes to run at once.
        /// </summary>
        private readonly SemaphoreSlim _gameProbeSlots=new(2,2);
        private readonly Dictionary<string,long> _supportRetryAt=[];
        private readonly Dictionary<string,string> _supportRejectedToken=[];
        private readonly SemaphoreSlim _sendReports=new(1,1);
        private DiagnosticCheck[] _diagnosticChecks=[];
        private string _reportStatus="";

        // Protects lease events while bulk actions are collecting their original worker state.
        private readonly object _diagnosticLock=new();
        /// <summary>
        /// Holds the lease each app had before a bulk action began, and which apps that action has
        /// already seen. Both are guarded by _diagnosticLock.
        /// </summary>
        private readonly Dictionary<string,string>_diagnosticOriginalLeases=[];
        private readonly HashSet<string>_diagnosticSeenApps=[];
        private string _troubleshootStage="Checking…";
        private string _updatesDirectory="";
        private readonly SemaphoreSlim _updateCheckGate=new(1,1);
        /// <summary>
        /// The optional parameters replace the clock, delays, probes, randomness and worker
        /// session. Each one that is omitted gets the default built-in behaviour.
        /// </summary>
        internal SyvoLioClient(HttpClient api,string? preferencesDirectory,Action routingPreflight,UpdateService? updates=null,Action<string>? launchUpdate=null,ITunnelSession? session=null,
                LocationLatency? latencies=null,Func<string>? deviceId=null,TimeSpan? leaseInterval=null,TimeSpan? actionRetryWindow=null,
                Func<ProbeEndpoint,CancellationToken,Task<TargetProbe>>? directProbe=null,Func<TimeSpan,CancellationToken,Task>? leaseDelay=null,
                Func<long>?captureTime=null,bool deferStartupWorker=false,TimeProvider? libraryClock=null,Func<double>? libraryRandom=null){
                // _networkLife is linked to _life, so disposal also cancels network work. A ban
                // cancels only _networkLife and leaves the background loops on _life running.
                _networkLife=CancellationTokenSource.CreateLinkedTokenSource(_life.Token);_api=api;_clock=new ClockMeasurement(api);_routingPreflight=routingPreflight;_latencies=latencies??new LocationLatency(null,null);
                _deviceId=deviceId??TunRuntime.DeviceId;_leaseInterval=leaseInterval??TimeSpan.FromSeconds(5);
                // The capture time defaults to Unix seconds in UTC.
                _leaseDelay=leaseDelay??((interval,token)=>Task.Delay(interval,token));_captureTime=captureTime??(()=>DateTimeOffset.UtcNow.ToUnixTimeSeconds());_networkingPrepared=deferStartupWorker;
                _actionRetryWindow=actionRetryWindow??TimeSpan.FromSeconds(20);_directProbe=directProbe;
                var directory=preferencesDirectory??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SyvoLio");_updates=updates??new UpdateService(_api);_updatesDirectory=Path.Combine(directory,"updates");_launchUpdate=launchUpdate??(path=>{using(UpdateService.Launch(path,false)){}});_remembered=new RememberedSessionStore(directory);_supportQueue=new SupportReportQueue(directory);_apiLog=new ClientApiLog(directory);
                // The saved library is loaded here, so cached games and servers are available
                // before any sign-in.
                _library=new LibraryCache(directory);_libraryClock=libraryClock??TimeProvider.System;_librarySchedule=new LibraryRefreshSchedule(_libraryClock,libraryRandom??Random.Shared.NextDouble);LoadLibrary();
                Directory.CreateDirectory(directory);
                _preferencesPath=Path.Combine(directory,"preferences.json");
                // A missing file silently gives defaults. Any other read or parse failure also
                // gives defaults, but sets a notice for the user.
                try{Preferences=DesktopPreferences.Read(File.ReadAllText(_preferencesPath));}catch(FileNotFoundException){Preferences=new();}
                catch{Preferences=new();_notice="Settings couldn't load. Using defaults.";}
                // A ban stored in preferences survives restarts and cancels network work before
                // anything else can start.
                _banReason=Preferences.AccountBanReason;
                if(Banned)_networkLife.Cancel();
                Preferences.UpdateNoticesShown??=[];Preferences.Locations??=[];Preferences.RouteRegions??=["Europe"];Preferences.RouteAccuracy??="high";Preferences.RouteProtocol??="auto";
                // Keeps at most 128 distinct hidden probe targets that pass ValidProbeTarget.
                Preferences.HiddenProbeTargets=[.. (Preferences.HiddenProbeTargets??[]).Where(ValidProbeTarget).Distinct().Take(128)];
                // Every tunnel starts disabled: a restart never restores a live real-IP window.
                Preferences.ConnectionApps=[.. (Preferences.ConnectionApps??[]).Where(a=>a is not null&&!string.IsNullOrWhiteSpace(a.GameId)&&a.GameId.Length<=64).DistinctBy(a=>a.GameId).Take(10).Select(a=>a with{Enabled=false})];
                // Unknown probe methods fall back to icmp, and durations other than 1, 3, 5 or 15
                // fall back to 3.
                if(!MonitorMethods.Contains(Preferences.Method))Preferences.Method="icmp";
                if(!MonitorMinutes.Contains(Preferences.Minutes))Preferences.Minutes=3;
                // The profile is forced to one value and saved right away, so the file on disk
                // matches what is used.
                if(Preferences.Profile!="shadowsocks-2022"){Preferences.Profile="shadowsocks-2022";SavePreferences();}
                _session=session??new TunnelSession();
                // Forwards session changes to this client's Changed event, and worker diagnostics
                // to the API log.
                _session.Changed+=_=>Changed?.Invoke();
                _session.WorkerDiagnostic+=_apiLog.Append;
        }
        /// <summary>
        /// Fetches route candidates from the server. A list longer than 500 entries, or one that is
        /// not an array, is rejected as a whole. A malformed or unsafe entry is skipped one at a
        /// time.
        /// </summary>
        public async Task<IReadOnlyList<RouteEndpoint>> LoadRouteTargets(CancellationToken token=default)
        {
                try{
                        var nodes=(await Api("route-targets",null,null,token))["targets"]as JsonArray;
                        if(nodes is null||nodes.Count>500)throw new IOException("Invalid route target list.");
                        var targets=new List<RouteEndpoint>();
                        foreach(var node in nodes.OfType<JsonObject>()){
                                try{var target=new RouteEndpoint(node["region"]!.GetValue<string>(),node["city"]!.GetValue<string>(),node["country_code"]!.GetValue<string>(),node["provider"]!.GetValue<string>(),node["host"]!.GetValue<string>(),node["port"]!.GetValue<int>(),false,node["country"]!.GetValue<string>());if(RouteOptimizer.IsSafeEndpoint(target))targets.Add(target);}catch(Exception ex)when(ex is InvalidOperationException or FormatException or NullReferenceException){}
                        }
                        // Removes duplicates by case-insensitive host and port, keeping the first.
                        // For example, "A.example:443" and "a.example:443" collapse to one entry.
                        return targets.DistinctBy(e=>(e.Host.ToLowerInvariant(),e.Port)).ToArray();
                }
                catch(OperationCanceledException)when(token.IsCancellationRequested){throw;}
                catch(Exception ex)when(ex is HttpRequestException or IOException or OperationCanceledException or JsonException or InvalidOperationException){
                        throw new IOException(RouteTargetsError, ex);
                }
        }
        /// <summary>
        /// Every region in RouteOptimizer.Regions gets a key, with 0 when no selected target falls
        /// in it. Server locations are included only while signed in.
        /// </summary>
        public async Task<IReadOnlyDictionary<string,int>> RouteTargetCounts(CancellationToken token=default)
        {
                var selected=RouteOptimizer.SelectedTargets(RouteOptimizer.Regions,await LoadRouteTargets(token),SignedIn?Servers():[]);
                return RouteOptimizer.Regions.ToDictionary(region=>region,region=>selected.Count(t=>t.Region==region));
        }
        /// <summary>
        /// Region, accuracy and protocol are validated before any network call. A banned account
        /// throws before measuring.
        /// </summary>
        public async Task<RouteResult> MeasureRoute(RouteOptimizer optimizer,IEnumerable<string>regions,CancellationToken token,Action<RouteProgress>?progress=null,string accuracy="high",string protocol="auto")
        {
                RequireNotBanned();
                // The linked source lets a ban, through _networkLife, stop a measurement that is
                // already running.
                using var measuring=CancellationTokenSource.CreateLinkedTokenSource(token,_networkLife.Token);
                var selected=RouteOptimizer.SelectRegions(regions);RouteOptimizer.ValidateAccuracy(accuracy);RouteOptimizer.ValidateProtocol(protocol);var candidates=await LoadRouteTargets(measuring.Token);return await optimizer.Measure(selected,measuring.Token,progress,candidates,SignedIn?Servers():[],accuracy,protocol);
        }
        /// <summary>
        /// Each loop is started only if its task is still null, so repeated calls do not start
        /// duplicates.
        /// </summary>
        public void StartMonitoring()
        {
                if(_probes is null)_probes=ProbeLoopAsync();
                if(_reportLoop is null)_reportLoop=SupportReportLoop();
                if(_clockLoop is null)_clockLoop=ClockLoop();
                if(_libraryLoop is null)_libraryLoop=LibraryLoop();
        }
        /// <summary>
        /// Restores a remembered sign-in. It does nothing while banned or already signed in.
        /// </summary>
        public Task RestoreSession()=>Guard(async()=>{
                if(Banned)return;
                if(SignedIn) return;
                _banReason=_signInNotice=null;RememberedSession? saved;
                try{saved=_remembered.Load();}
                catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){_signInNotice="Couldn't open saved sign-in. Reopen SyvoLio or sign in again.";return;}
                if(saved is null) return;
                // Cached data is already useful; the server refresh confirms the token without hiding the library.
                var cached=LoadLibrary();_restoring=!cached;_token=saved.Token;_email=saved.Email;_remember=true;Changed?.Invoke();
                try{
                        // This path calls RefreshCore with its default, so it is the one refresh
                        // that resets location choices the catalog no longer offers.
                        await RefreshCore();await CheckClock(true,default);_remember=true;
                        await PrepareNetworking();
                }
                catch(AccountBannedException){throw;}
                catch(UpdateRequiredException) {throw;}
                catch(ApiException ex) when(ex.StatusCode==System.Net.HttpStatusCode.Unauthorized){_remembered.Delete();ClearSignIn();_signInNotice="Saved sign-in expired. Sign in again.";}
                catch(Exception ex) when(ex is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException){
                        // With a cache, the user stays signed in on the saved token and library.
                        // Without one, the sign-in is cleared.
                        if(cached) {_notice="Refresh failed. Showing your saved library.";}
                        else {ClearSignIn();_signInNotice="Couldn't restore sign-in. Check your connection, retry saved sign-in, or sign in again.";}
                }
                finally{_restoring=false;}
        });
        /// <summary>
        /// Drops the in-memory account, catalog and report state. It leaves preferences and the
        /// remembered-session file alone.
        /// </summary>
        private void ClearSignIn(){ClearReconnect();CancelClockAction();_remember=false;_token=_email=_displayName=null;_games=[];_servers=[];_troubleshootReport=null;_diagnosticChecks=[];_reportStatus="";}
        /// <summary>
        /// Records the ban in preferences, tears down account and tunnel state, and disables every
        /// app.
        /// </summary>
        private async Task HandleBan(AccountBannedException error)
        {
                _banReason=Preferences.AccountBanReason=error.Reason;
                _notice=_signInNotice=null;
                ClearSignIn();
                // Stops retries that started before the response and cancels network waits already in flight.
                _networkLife.Cancel();_leaseLife?.Cancel();CancelLeasePoll();
                Preferences.ConnectionApps=[.. Preferences.ConnectionApps.Select(a=>a with{Enabled=false})];
                ClearLive();_serverWaiting=false;_localProbes.Clear();_workerProbeSeen.Clear();
                // Attaches a handler that reads the pending probe task's exception, so dropping
                // the task does not leave a fault unobserved.
                if(_workerProbes is{} pending)pending.ContinueWith(t=>_=t.Exception,TaskContinuationOptions.OnlyOnFaulted);_workerProbes=null;_workerProbeMethod=null;_workerProbeSession=null;
                _appErrors.Clear();
                _appTraffic.Clear();
                _trafficHistory.Clear();
                PruneProbeSamples();
                // The nested finally blocks make sure that DisableAll, deleting the saved sign-in,
                // and the Changed notice all run even when an earlier step throws.
                try{await _session.DisconnectAsync();}
                finally
                {
                        try{DisableAll();}
                        finally
                        {
                                try{_remembered.Delete();}
                                finally{Changed?.Invoke();}
                        }
                }
        }
        public async Task Login(string email,string password,bool remember=false)
        {
                // Checks lengths before any network call: an email of at most 254 characters, and
                // a password of 1 to 256 characters.
                if(string.IsNullOrWhiteSpace(email)||email.Length>254||password.Length<1||password.Length>256)throw new ArgumentException("Enter an email and password.");
                await Guard(async()=>{
                        // Clears a stored ban so a new attempt can reach the server. If the server
                        // still reports a ban, the 403 throws again from Api.
                        _banReason=Preferences.AccountBanReason=null;_notice=_signInNotice=null;
                        var result=await Api("auth/login",HttpMethod.Post,new JsonObject{["email"]=email.Trim(),["password"]=password,["install_id"]=_deviceId()});
                        // A ban cancelled _networkLife for good; the server has just accepted this
                        // account, so network work gets a fresh lifetime.
                        if(_networkLife.IsCancellationRequested)_networkLife=CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
                        // Remember is only set on the field here, and the saved session is not
                        // written in this method.
                        _token=result["token"]!.GetValue<string>();_email=result["user"]!["email"]!.GetValue<string>();ReadDisplayName(result["user"]);_remember=remember;
                        await RefreshLoginUpdateNotice();
                        Changed?.Invoke();
                        await PrepareNetworking();
                });
        }
        public Task Refresh()=>RefreshLibrary(false);
        /// <summary>
        /// A manual refresh always runs. An automatic one skips when signed out, banned or not yet
        /// due. Neither resets location choices.
        /// </summary>
        private Task RefreshLibrary(bool automatic)=>Guard(async()=>{if(automatic&&(!SignedIn||Banned||!_librarySchedule.Due))return;await RefreshCore(false);});
        private async Task LibraryLoop()
        {
                try{while(!_life.IsCancellationRequested){
                        // Ticks once a second on the injectable clock, so tests can advance time.
                        await Task.Delay(TimeSpan.FromSeconds(1),_libraryClock,_life.Token);
                        // A failed automatic refresh shows a notice instead of ending the loop.
                        // Only shutdown ends it.
                        if(SignedIn&&!Banned&&_librarySchedule.Due){try{await RefreshLibrary(true);}catch when(!_life.IsCancellationRequested){_notice="Refresh failed. Showing your saved library.";Changed?.Invoke();}}
                }}catch(OperationCanceledException)when(_life.IsCancellationRequested){}
        }
        private async Task PrepareNetworking()
        {
                // The flag is set before the attempt, so a failed preparation is not retried later
                // in the same client.
                if(_networkingPrepared) return;
                _networkingPrepared=true;
                try{
                        _routingPreflight();
                        await _session.PrepareAsync(_networkLife.Token);
                }
                catch(OperationCanceledException)when(_life.IsCancellationRequested){throw;}
                catch(Exception ex){if(_session.WorkerNotice is null)_notice=ex.Message;}
        }
        /// <summary>
        /// Requires a signed-in token. It loads the profile, bootstrap settings and catalog, then
        /// re-measures server latencies.
        /// </summary>
        private async Task RefreshCore(bool normalizeLocations=true)
        {
                RequireLogin();
                _libraryRefreshing=true;
                Changed?.Invoke();
                try{
                        ReadDisplayName(await Api("me",null,null,_life.Token));
                        var bootstrap=await Api("bootstrap",null,null,_life.Token);
                        var reference=bootstrap["health"]?["reference"];
                        var referenceValue=reference?["ip"]?.GetValue<string>()??"1.1.1.1";
                        var referenceName=reference?["name"]?.GetValue<string>()?.Trim()??"Cloudflare";
                        // Rejects a reference that is not a valid public IPv4 address, or whose
                        // trimmed name is empty, longer than 40 runes, or holds control, format or
                        // angle-bracket characters.
                        if(!SyvoLio.Core.PublicIPv4.IsValid(referenceValue)||referenceName.EnumerateRunes().Count()is<1or>40||referenceName.Any(c=>char.IsControl(c)||char.GetUnicodeCategory(c)==System.Globalization.UnicodeCategory.Format||c is'<'or'>'))throw new IOException("Reference check settings are invalid. Send a report.");
                        if(_referenceIp!=referenceValue||_referenceName!=referenceName){
                                // The IP is switched first so that ApplyWorker uses it. It is
                                // restored if applying fails, and the name changes only after a
                                // successful apply.
                                var previousIp=_referenceIp;_referenceIp=referenceValue;
                                try{
                                        if(_session.HasSession&&Connected)await ApplyWorker(_liveApps,_leases,_fallbackApps.Values);
                                }catch{_referenceIp=previousIp;throw;}
                                _referenceName=referenceName;
                                // Old reference samples were measured against the previous target,
                                // so they are discarded.
                                _samples.ClearTarget("reference");_localProbes.Clear();
                        }
                        // For example, a max_apps of 25 becomes 10, a missing value becomes 10,
                        // and -1 becomes 0.
                        _maxApps=Math.Clamp((int?)(bootstrap["features"]?["connections"]?["max_apps"])??10,0,10);
                        // Bounded to between 1 second and one 365-day year, defaulting to 900.
                        _leaseSeconds=Math.Clamp((int?)(bootstrap["lease_seconds"]) ?? 900,1,31536000);
                        var response=await Api("catalog",null,null,_life.Token);
                        // The cache returns the stored catalog, and _games and _servers are read
                        // from it rather than from the raw response.
                        var cached=await _library.Replace(response,_api,_token,_networkLife.Token);
                        _games=cached["games"]!.AsArray();_servers=cached["servers"]!.AsArray();
                        bool changed=false;
                        foreach(var game in _games.OfType<JsonObject>()){var gid=game["id"]!.ToString();
                                // A saved location the game no longer offers is reset to "auto",
                                // and the preferences are saved once after the loop.
                                if(normalizeLocations&&Preferences.Locations.TryGetValue(gid,out var choice)&&choice!="auto"&&!Supported(game).Any(s=>s.Id==choice)){Preferences.Locations[gid]="auto";changed=true;}}
                        if(changed)SavePreferences();
                        await _latencies.Measure(Servers(),true,_networkLife.Token);
                } finally {_librarySchedule.Reset();_libraryRefreshing=false;Changed?.Invoke();}
        }
        /// <summary>
        /// Keeps the trimmed display name only when it is 1 to 40 runes long. A non-string value,
        /// or a value that is blank after trimming, gives null.
        /// </summary>
        private void ReadDisplayName(JsonNode? user)=>_displayName=user?["display_name"] is JsonValue value&&value.TryGetValue<string>(out var name)&&name.Trim().EnumerateRunes().Count()is >=1 and<=40?name.Trim():null;
        /// <summary>
        /// Builds a new array from the current server list on every call.
        /// </summary>
        internal TunnelLocation[] Servers()=>[.. _servers.Select(TunnelLocation.FromJson)];
        }
