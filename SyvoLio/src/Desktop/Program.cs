/*
 * Starts the app as one instance per Windows user, optionally in one of three VM test modes that
 * need an output directory. A second launch signals a per-user event and exits, and the running
 * instance then restores its window. Sessions are stored encrypted for the current user and
 * discarded when unreadable or expired.
 */
using System.Net;
using System.Text.Json;

namespace SyvoLio.Desktop;

static class Program
{
  [STAThread]
  static int Main(string[] args)
  {
    try{
      var tests=new[]{Array.IndexOf(args,"--connect-smoke"),Array.IndexOf(args,"--connect-soak"),Array.IndexOf(args,"--route-smoke")}.Count(i=>i>=0);
      if(tests>1)throw new ArgumentException("Choose one VM test mode.");
      // With at most one test flag present, the largest index is that flag's position, or -1 when
      // none is given.
      var testOutputArgument=Math.Max(Array.IndexOf(args,"--route-smoke"),Math.Max(Array.IndexOf(args,"--connect-smoke"),Array.IndexOf(args,"--connect-soak")));
      string? testOutput=testOutputArgument<0?null:
        args.ElementAtOrDefault(testOutputArgument+1)??throw new ArgumentException("Give the test mode an output directory.");
      // The soak length sits after the output directory and is clamped to 1–30, so "--connect-soak
      // out 90" gives 30; a missing or non-numeric value gives 0.
      var soakSeconds=Array.IndexOf(args,"--connect-soak")is>=0
        &&int.TryParse(args.ElementAtOrDefault(Array.IndexOf(args,"--connect-soak")+2),out var parsedSeconds)
        ?Math.Clamp(parsedSeconds,1,30):0;
      if(testOutput!=null){
        SyvoLio.Core.TunRuntime.RequireInstalled(true);
        using var current=System.Diagnostics.Process.GetCurrentProcess();
        current.PriorityClass=System.Diagnostics.ProcessPriorityClass.BelowNormal;
      }
      ApplicationConfiguration.Initialize();
      // Both kernel object names include the user's SID, so each Windows user gets a separate
      // instance.
      var owner=System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
      using var activate=new EventWaitHandle(false,EventResetMode.AutoReset,@"Local\SyvoLio-Show-"+owner);
      using var mutex=new Mutex(false,@"Local\SyvoLio-"+owner);
      // An abandoned mutex still grants ownership, so an instance that exited without releasing it
      // does not block startup.
      var owned=false;try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}
      if(!owned){activate.Set();return 0;}
      try{
        // The tray flag is ignored in test modes.
        using var form=new SyvoLioForm(testOutput,soakSeconds,testOutput==null&&args.Contains("--tray"),
          Array.IndexOf(args,"--route-smoke")>=0);
        RegisteredWaitHandle? activationWait=null;
        // BeginInvoke needs a window handle, so the wait is registered only once it exists, and
        // ??= keeps a recreated handle from registering twice.
        form.HandleCreated+=(_,_)=>activationWait??=ThreadPool.RegisterWaitForSingleObject(activate,(_,_)=>{
          try{form.BeginInvoke(form.RestoreWindow);}catch(InvalidOperationException){}
        },null,-1,false);
        // Unregistering after the message loop stops further callbacks into the disposed form.
        try{Application.Run(form);}finally{activationWait?.Unregister(null);}
        return form.TestExitCode;
      }finally{mutex.ReleaseMutex();}
    }catch(Exception ex){
      // Any startup failure, including bad test arguments, is shown in a message box and gives
      // exit code 1.
      MessageBox.Show(ex.Message,"SyvoLio could not start",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;
    }
  }
}

sealed record RememberedSession(string Token,string Email,long ExpiresAt);
sealed class RememberedSessionStore(string directory)
{
  static readonly byte[] Entropy=System.Text.Encoding.UTF8.GetBytes("SyvoLio.Desktop.remembered-session.v1");
  readonly string _path=Path.Combine(directory,"session.dat");
  public RememberedSession? Load()
  {
    try
    {
      var protectedBytes=File.ReadAllBytes(_path);
      var plain=System.Security.Cryptography.ProtectedData.Unprotect(
        protectedBytes,Entropy,System.Security.Cryptography.DataProtectionScope.CurrentUser);
      var session=JsonSerializer.Deserialize<RememberedSession>(plain);
      // ExpiresAt is in Unix seconds and must lie in the future.
      if(session is not null&&!string.IsNullOrWhiteSpace(session.Token)
        &&!string.IsNullOrWhiteSpace(session.Email)
        &&session.ExpiresAt>DateTimeOffset.UtcNow.ToUnixTimeSeconds())return session;
    }
    catch(System.Security.Cryptography.CryptographicException){}
    catch(JsonException){}
    catch(FileNotFoundException){return null;}
    // Corrupt, incomplete or expired data is deleted so it is not read again; a missing file
    // returns null without deleting.
    Delete();
    return null;
  }
  public void Save(RememberedSession session)
  {
    var protectedBytes=System.Security.Cryptography.ProtectedData.Protect(
      JsonSerializer.SerializeToUtf8Bytes(session),Entropy,
      System.Security.Cryptography.DataProtectionScope.CurrentUser);
    // Writing a temporary file and then moving it over the target keeps a partial write from
    // replacing a good session.
    File.WriteAllBytes(_path+".tmp",protectedBytes);
    File.Move(_path+".tmp",_path,true);
  }
  public void Delete()
  {
    File.Delete(_path);
    File.Delete(_path+".tmp");
  }
}
/// <summary>
/// A blank message falls back to the base default message, while Reason keeps the text as given.
/// </summary>
sealed class AccountBannedException(string message):IOException(string.IsNullOrWhiteSpace(message)?null:message)
{public string Reason{get;}=message;}
sealed class ApiException(HttpStatusCode statusCode,string message,string? code=null,
  string? gameId=null,int? maxApps=null):IOException(message)
{
  public HttpStatusCode StatusCode{get;}=statusCode;public string? Code{get;}=code;
  public int? RetryAfterSeconds{get;init;}public string? GameId{get;}=gameId;
  public int? MaxApps{get;}=maxApps;
}
sealed record RouteEndpoint(string Region,string City,string CountryCode,string Provider,string Host,int Port=443,bool SyvoLioServer=false,string? Country=null);
sealed record RouteQuality(double? Median,double? Jitter,double Loss)
{
  /// <summary>
  /// For a median of 40 and jitter of 5 the score is 45; it is null if either is missing.
  /// </summary>
  public double? Score=>Median is null||Jitter is null?null:Median.Value+Jitter.Value;
  /// <summary>
  /// With no median the result is "No answer" whatever the loss; otherwise loss above 20 makes it
  /// "Unstable".
  /// </summary>
  public string Status=>Median is not null?Loss>20?"Unstable":"Stable":"No answer";
}
