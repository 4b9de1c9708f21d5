/*
 * Turns a stream of latency samples into warnings about spikes that repeat at a steady interval.
 * Detect keeps the last 31 minutes of usable samples and builds one time-ordered line per target.
 * FindPattern finds spike events in each line and checks that they recur regularly. Detect then
 * takes the pattern with the most events as an anchor and merges patterns that match its interval
 * and timing. From the targets involved it picks a likely location and next step, then ranks the
 * warnings.
 */
namespace SyvoLio.Core;

public static class ConnectionWarnings
{
    /// <summary>
    /// Averages the two middle values, so [1,2,3,4] gives 2.5; an empty input gives 0.
    /// </summary>
    private static double Median(IEnumerable<double> source)
    {
        var sorted=source.Order().ToArray();
        return sorted.Length==0?0:(sorted[(sorted.Length-1)/2]+sorted[sorted.Length/2])/2;
    }

    public static ConnectionWarning[] Detect(IEnumerable<DirectSample> source,long now)
    {
        // Failed samples are kept even without a latency. Successful ones need a finite,
        // non-negative latency. Each of up to 12 targets keeps only samples using its newest
        // sample's method, one per timestamp, in time order.
        var lines=source.Where(s=>s.Time<=now&&s.Time>=now-TimeSpan.FromMinutes(31).TotalMilliseconds&&(!s.Success||(s.Latency is {} l&&l>=0&&double.IsFinite(l)))).GroupBy(s=>s.Target).Take(12).Select(group=>{var latest=group.MaxBy(s=>s.Time);return group.Where(s=>s.Method==latest.Method).DistinctBy(s=>s.Time).OrderBy(s=>s.Time).ToArray();}).Where(line=>line.Length>0).ToArray();
        var patterns=lines.Select(FindPattern).OfType<Pattern>().ToList();
        var result=new List<ConnectionWarning>();
        while(patterns.Count>0){var anchor=patterns.OrderByDescending(p=>p.Events.Length).First();var related=patterns.Where(p=>p.Method==anchor.Method||p.Target=="router"||anchor.Target=="router").Where(p=>Math.Abs(p.Interval-anchor.Interval)<=anchor.Interval*.1&&p.Events.Count(e=>anchor.Events.Any(a=>Math.Abs(a.Start-e.Start)<=1500))>=p.Events.Length*.8).ToArray();foreach(var p in related)patterns.Remove(p);var targets=related.Select(p=>p.Target).Order().ToArray();
            // The connection is blamed when router samples exist within 1.5 s of at least 80% of
            // the anchor's events, even if those router samples were normal.
            bool router=targets.Contains("router"),reference=targets.Contains("reference");int servers=targets.Count(t=>t.StartsWith("server:",StringComparison.Ordinal));var routerLine=lines.FirstOrDefault(line=>line[0].Target=="router");bool connection=routerLine is not null&&anchor.Events.Count(e=>routerLine.Any(s=>Math.Abs(s.Time-e.Start)<=1500))>=anchor.Events.Length*.8;
            // Router involvement wins. If every line spiked it is local, otherwise it is the
            // router path. Reference plus at least one server means shared paths. The reference
            // alone or servers alone get their own wording.
            string where,check;if(!router){if(!reference||servers<=0){(where,check)=!reference?(servers==1?anchor.Label+" path":"several SyvoLio paths","Try another SyvoLio location."):("the reference path","Compare another reference before changing your connection.");}else{(where,check)=(connection?"the internet connection":"shared paths (router samples unavailable)","Contact your ISP if the spikes continue.");}}else{(where,check)=(targets.Length==lines.Length?"this PC, Wi-Fi or router":"the router path","Try Ethernet, or pause cloud sync and update apps.");}
            // The interval is in seconds, so interval*2500 is 2.5 intervals in ms. At 60 s that is
            // 150000, so the 180000 floor applies.
            var events=related.SelectMany(p=>p.Events).ToArray();var last=events.Max(e=>e.Start);var first=events.Min(e=>e.Start);var interval=Median(related.Select(p=>p.Interval));var ended=now-last>Math.Max(180000,interval*2500);var peaks=events.Where(e=>e.Peak is not null);double? highest=peaks.Any()?peaks.Max(e=>e.Peak):null;
            // Each event's duration is (End-Start)/1000+1 seconds, at least 1. Confidence is the
            // weakest member's.
            result.Add(new(targets[0]+":"+Math.Round(interval),where,targets,interval,highest,Median(events.Select(e=>Math.Max(1,(e.End-e.Start)/1000d+1))),related.Min(p=>p.Confidence),anchor.Events.Length,first,last,ended,check));
        }
        // Ongoing warnings (Ended false) sort before ended ones, then by confidence.
        return result.OrderBy(w=>w.Ended).ThenByDescending(w=>w.Confidence).Take(12).ToArray();
    }

    private static Pattern? FindPattern(DirectSample[] samples)
    {
        var events=new List<Spike>();var active=new Queue<DirectSample>();Spike? current=null;
        foreach(var sample in samples)
        {
            while(active.TryPeek(out var old)&&sample.Time-old.Time>60000)active.Dequeue();
            // The baseline is the successful latencies from the previous 60 s, not counting the
            // current sample.
            var baselineWindow=active.Where(s=>s.Success&&s.Latency is not null).Select(s=>s.Latency!.Value).ToArray();
            bool abnormal=false;double strength=0;
            // With baseline 40 and median deviation 5, the threshold is max(20,15)=20. A latency
            // of 60 is abnormal with strength 0.5. A failure always counts, with strength 1.
            if(baselineWindow.Length>=15){var baseline=Median(baselineWindow);var error=Median(baselineWindow.Select(v=>Math.Abs(v-baseline)));var threshold=Math.Max(20,3*error);abnormal=!sample.Success||sample.Latency>baseline+threshold;strength=!sample.Success?1:Math.Min(1,(sample.Latency!.Value-baseline)/(threshold*2));}
            if(abnormal)
            {
                // Abnormal samples within 1.5 s of the current event extend it and raise its peak
                // and strength.
                if(current is not null&&sample.Time-current.End<=1500)current=current with{End=sample.Time,Peak=sample.Latency is {} latency?Math.Max(current.Peak??0,latency):current.Peak,Strength=Math.Max(current.Strength,strength)};
                else{if(current is not null)events.Add(current);current=new(sample.Time,sample.Time,sample.Success?sample.Latency:null,strength);}
            }
            else if(current is not null){events.Add(current);current=null;}
            active.Enqueue(sample);
        }
        if(current is not null)events.Add(current);
        // Events longer than 15 s are not counted as spikes.
        var spikes=events.Where(e=>e.End-e.Start<=15000).ToArray();
        if(spikes.Length<5||spikes[^1].Start-spikes[0].Start<300000)return null;
        // Starts from the last six events and reaches back until they span at least five minutes.
        int firstIndex=Math.Max(0,spikes.Length-6);while(firstIndex>0&&spikes[^1].Start-spikes[firstIndex].Start<300000)firstIndex--;spikes=spikes[firstIndex..];
        var gaps=spikes.Zip(spikes.Skip(1),(a,b)=>(b.Start-a.Start)/1000.0).ToArray();var interval=Median(gaps);
        // Gaps are in seconds; the median must be between 5 and 301 and is capped at 300.
        if(interval is<5 or>301)return null;interval=Math.Min(interval,300);
        var errors=gaps.Select(g=>Math.Abs(g-interval)/interval).ToArray();var fit=errors.Count(e=>e<=.1)/(double)errors.Length;
        // At least 80% of gaps must be within 10% of the interval, and no event may last over half
        // of it.
        if(fit<.8||spikes.Any(e=>(e.End-e.Start)/1000.0>interval/2))return null;
        var valid=samples.Where(s=>s.Time>=spikes[0].Start&&s.Time<=spikes[^1].Start).ToArray();var spacing=Median(samples.Zip(samples.Skip(1),(a,b)=>(double)(b.Time-a.Time)).Where(g=>g>0&&g<=2000));
        // The spikes must span enough samples. A 600 s span at 1000 ms spacing needs at least 510
        // samples.
        if(spacing<=0||valid.Length<.85*((spikes[^1].Start-spikes[0].Start)/spacing))return null;
        double score=50+15*fit+10*Math.Max(0,1-Median(errors)/.1)+Math.Min(15,(spikes.Length-4)*7.5)+5*Median(spikes.Select(e=>e.Strength));
        int confidence=(int)Math.Round(score+5*Math.Min(1,(spikes[^1].Start-spikes[0].Start)/600000d));
        // Patterns with few events or any loose gap stay below 90.
        if(spikes.Length<6||fit<.9||errors.Max()>.1)confidence=Math.Min(89,confidence);
        return new(samples[0].Target,samples[^1].Label,samples[0].Method,samples,spikes,interval,Math.Clamp(confidence,0,100));
    }

    private sealed record Spike(long Start,long End,double? Peak,double Strength);
    private sealed record Pattern(string Target,string Label,string Method,DirectSample[] Samples,Spike[] Events,double Interval,int Confidence);
}
