/*
 * Estimates the local clock's offset from server time by timing requests to the health endpoint,
 * and runs one measurement at a time behind a semaphore. Measure reuses the stored result while
 * Fresh holds; otherwise it makes three attempts, passes the valid samples to
 * DiagnosticClocks.Best, and stamps the cache. Observe stores an offset supplied by its caller and
 * stamps the cache the same way.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using SyvoLio.Core;

namespace SyvoLio.Desktop;

sealed class ClockMeasurement(HttpClient api){
   readonly SemaphoreSlim _gate=new(1,1);
   /// <summary>
   /// The tick count and the wall-clock time are captured together each time a result is stored; a
   /// tick value of zero means nothing has been stored yet.
   /// </summary>
   long _at,_utc;

   public ClockEvidence? Evidence{get;private set;}
   public DiagnosticAttempt[] Attempts{get;private set;}=[];

   /// <summary>
   /// A stored result lasts 30 seconds without evidence or 10 minutes with it. It is dropped if
   /// wall time and tick time disagree by 250 ms or more, for example 10,000 ticks elapsed against
   /// 10,400 wall milliseconds.
   /// </summary>
   bool Fresh=>_at!=0&&Environment.TickCount64-_at<(Evidence is null?30000:600000)
      &&Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-_utc-(Environment.TickCount64-_at))<250;

   public void Observe(double offset){Evidence=new(offset,0,1);_at=Environment.TickCount64;_utc=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();}

   public async Task<ClockEvidence> Measure(bool force,CancellationToken token){
      await _gate.WaitAsync(token);
      try{
         if(!force&&Fresh)return Evidence!;
         List<ClockSample>samples=[];
         List<DiagnosticAttempt>attempts=[];
         for(int i=0;i<3;i++){//// Several attempts smooth out brief jitter.
            using var attempt=CancellationTokenSource.CreateLinkedTokenSource(token);
            attempt.CancelAfter(2000);
            using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(api.BaseAddress??SyvoLioClient.Server,"/api/health"));
            request.Headers.CacheControl=new(){NoCache=true,NoStore=true};
            var start=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var stopwatch=Stopwatch.StartNew();
            try{
               using var response=await api.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,attempt.Token);//// Both reads share one 2-second attempt limit.
               response.EnsureSuccessStatusCode();
               await using var stream=await response.Content.ReadAsStreamAsync(attempt.Token);
               var buffer=new byte[4097];
               // The extra byte lets a body of exactly 4096 bytes pass, while any longer body is
               // caught.
               int count=await stream.ReadAtLeastAsync(buffer,buffer.Length,false,attempt.Token);
               if(count>4096)throw new IOException("Time response too large.");//// The server response should be small.
               var body=JsonNode.Parse(buffer.AsSpan(0,count));
               double rtt=stopwatch.Elapsed.TotalMilliseconds;
               long? ms=body?["time_ms"]?.GetValue<long>();
               // The wall-clock time elapsed since start must match the stopwatch within 250 ms,
               // and a missing or non-positive time_ms also fails.
               if(ms is not>0||Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-start-rtt)>250)//// A Windows time change invalidates the sample.
                  throw new IOException("No stable time sample.");
               samples.Add(new(ms.Value,start,rtt));
               attempts.Add(new(true,rtt,"Server time received over normal-path HTTPS."));
            }catch(Exception error)when(error is HttpRequestException or OperationCanceledException or IOException or JsonException or InvalidOperationException or FormatException or OverflowException){
               // Only the caller's cancellation escapes; a 2-second attempt timeout is recorded as
               // a failure.
               token.ThrowIfCancellationRequested();
               attempts.Add(new(false,stopwatch.Elapsed.TotalMilliseconds,"Server time unavailable or the PC clock changed during this attempt."));
            }//// Keep going; some attempts may still succeed.
         }
         Evidence=DiagnosticClocks.Best(samples);
         Attempts=attempts.ToArray();
         // The stamp is set even when every attempt failed, so whatever Best returned for no
         // samples is also reused until it goes stale.
         _at=Environment.TickCount64;_utc=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
         return Evidence;
      }finally{_gate.Release();}
   }
}
