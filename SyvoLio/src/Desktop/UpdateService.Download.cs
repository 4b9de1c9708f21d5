/*
 * Downloads a verified installer into the updates folder and checks it. A file at or above the
 * parallel threshold is fetched as several byte ranges at once; a smaller one, or one from a server
 * that ignores Range, as one stream. Progress is kept in a state file beside the partial download,
 * so a ranged download stopped by a timeout, a cancellation or a crash resumes where each range
 * stopped. Each range reconnects after a stall or when it runs far slower than the others, and
 * gives up after the configured number of attempts without progress. The finished file must have
 * the manifest's size and SHA-256 before it gets its final name; a mismatch deletes it.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyvoLio.Desktop;

internal sealed partial class UpdateService
{
	private async Task<string> DownloadCore(VerifiedUpdate update, string directory,
		CancellationToken token, Action<UpdateProgress>? progress)
	{
		Directory.CreateDirectory(directory);
		RefuseLink(directory);
		string target = Path.Combine(directory, "SyvoLio-Setup-" + update.Version + ".exe");
		string partial = target + ".partial", statePath = target + ".state";
		// A finished installer from an earlier attempt is reused only while it still matches.
		if (File.Exists(target))
		{
			RefuseLink(target);
			if (new FileInfo(target).Length == update.Size && Matches(target, update.Sha256))
				return target;
			File.Delete(target);
		}
		DownloadState state = LoadState(statePath, partial, update) ?? Fresh(update, true);
		using HttpClient http = new(_handlerFactory()) { Timeout = Timeout.InfiniteTimeSpan };
		while (true)
		{
			try
			{
				state = await Fetch(http, update, partial, statePath, state, token, progress).ConfigureAwait(false);
				break;
			}
			catch (RangeUnsupportedException) when (state.Ranged)
			{
				// The server answered a range with the whole file: start over as one stream.
				state = Fresh(update, false);
			}
		}
		progress?.Invoke(new UpdateProgress(update.Size, update.Size, 0, true));
		if (!Matches(partial, update.Sha256))
		{
			File.Delete(partial);
			File.Delete(statePath);
			throw new InvalidDownloadException("Installer SHA-256 mismatch.");
		}
		File.Move(partial, target, true);
		File.Delete(statePath);
		return target;
	}

	/// <summary>
	/// The file's SHA-256 against the manifest's, compared in constant time.
	/// </summary>
	private static bool Matches(string path, string sha256)
	{
		using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		return CryptographicOperations.FixedTimeEquals(SHA256.HashData(file), Convert.FromHexString(sha256));
	}

	/// <summary>
	/// Ranged downloads of at least ParallelThreshold bytes use Segments ranges (1 to 16); every
	/// other download uses one.
	/// </summary>
	private DownloadState Fresh(VerifiedUpdate update, bool ranged)
	{
		int count = ranged && update.Size >= _downloadOptions.ParallelThreshold
			? Math.Clamp(_downloadOptions.Segments, 1, 16) : 1;
		return new DownloadState(1, update.Version, update.Url.ToString(), update.Size, update.Sha256,
			ranged, new long[count]);
	}

	/// <summary>
	/// A saved state is resumed only when it is ranged, describes this exact update, has sane
	/// progress per range and its partial file has the full length. Anything else deletes both
	/// files and gives null.
	/// </summary>
	private static DownloadState? LoadState(string statePath, string partial, VerifiedUpdate update)
	{
		try
		{
			if (File.Exists(statePath) && File.Exists(partial))
			{
				RefuseLink(statePath);
				RefuseLink(partial);
				if (new FileInfo(statePath).Length <= 64 * 1024 &&
					JsonSerializer.Deserialize<DownloadState>(File.ReadAllBytes(statePath)) is { } state &&
					state.Format == 1 && state.Ranged && state.Version == update.Version &&
					state.Url == update.Url.ToString() && state.Size == update.Size &&
					string.Equals(state.Sha256, update.Sha256, StringComparison.OrdinalIgnoreCase) &&
					state.Completed is { Length: >= 1 and <= 16 } completed &&
					completed.Select((done, i) => done >= 0 && done <= End(i, completed.Length, update.Size) - Start(i, completed.Length, update.Size)).All(ok => ok) &&
					new FileInfo(partial).Length == update.Size)
					return state;
			}
		}
		catch (JsonException) { }
		File.Delete(partial);
		File.Delete(statePath);
		return null;
	}

	private static void SaveState(string statePath, DownloadState state)
	{
		File.WriteAllBytes(statePath + ".tmp", JsonSerializer.SerializeToUtf8Bytes(state));
		File.Move(statePath + ".tmp", statePath, true);
	}

	/// <summary>
	/// Fetches every unfinished range into the partial file while sampling each range's rate four
	/// times a second: progress is reported, the state is saved about once a second, and a range
	/// slower than a quarter of the others' median for SlowDuration (after Warmup) is reconnected.
	/// A fatal error in one range stops the others. Returns the final state.
	/// </summary>
	private async Task<DownloadState> Fetch(HttpClient http, VerifiedUpdate update, string partial,
		string statePath, DownloadState state, CancellationToken token, Action<UpdateProgress>? progress)
	{
		using (FileStream create = new(partial, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
			create.SetLength(update.Size);
		RefuseLink(partial);
		int count = state.Completed.Length;
		Segment[] segments = [.. Enumerable.Range(0, count).Select(i => new Segment(Start(i, count, update.Size),
			End(i, count, update.Size) - Start(i, count, update.Size), state.Completed[i]))];
		using var file = File.OpenHandle(partial, FileMode.Open, FileAccess.Write, FileShare.None, FileOptions.Asynchronous);
		using CancellationTokenSource run = CancellationTokenSource.CreateLinkedTokenSource(token);
		Stopwatch clock = Stopwatch.StartNew();
		bool ranged = state.Ranged;
		DownloadState Current() => state with { Ranged = ranged, Completed = [.. segments.Select(s => Interlocked.Read(ref s.Completed))] };

		async Task RunSegment(Segment segment)
		{
			try
			{
				for (int failures = 0; Interlocked.Read(ref segment.Completed) < segment.Length;)
				{
					long before = Interlocked.Read(ref segment.Completed);
					using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(run.Token);
					lock (segment) { segment.Attempt = attempt; segment.AttemptStarted = clock.Elapsed.TotalSeconds; segment.SlowSince = -1; }
					try
					{
						await FetchRange(segment, attempt).ConfigureAwait(false);
					}
					catch (Exception error) when (!run.IsCancellationRequested &&
						error is HttpRequestException or OperationCanceledException or IOException &&
						error is not (InvalidDownloadException or RangeUnsupportedException))
					{
						// Only attempts that moved nothing count toward the limit.
						failures = Interlocked.Read(ref segment.Completed) > before ? 0 : failures + 1;
						if (failures > _downloadOptions.Retries) throw;
						await Task.Delay(_downloadOptions.Backoff * Math.Pow(2, Math.Min(failures, 5)), run.Token).ConfigureAwait(false);
					}
					finally { lock (segment) segment.Attempt = null; }
				}
			}
			catch when (!run.IsCancellationRequested) { run.Cancel(); throw; }
		}

		async Task FetchRange(Segment segment, CancellationTokenSource attempt)
		{
			long from = segment.Start + Interlocked.Read(ref segment.Completed), to = segment.Start + segment.Length - 1;
			using HttpRequestMessage request = new(HttpMethod.Get, update.Url);
			if (ranged) request.Headers.Range = new RangeHeaderValue(from, to);
			// Headers, and later every read, must arrive within the stall timeout.
			attempt.CancelAfter(_downloadOptions.StallTimeout);
			using HttpResponseMessage response = await http.SendAsync(request,
				HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false);
			if (response.StatusCode == HttpStatusCode.PartialContent && ranged)
			{
				if (response.Content.Headers.ContentRange is not { From: { } start, To: { } end } range ||
					start != from || end != to || range.Length is { } total && total != update.Size)
					throw new InvalidDownloadException("The update server returned the wrong range.");
			}
			else if (response.StatusCode == HttpStatusCode.OK)
			{
				// A whole-file answer fits only a single range that has not started.
				if (ranged && (count > 1 || from != 0)) throw new RangeUnsupportedException();
				ranged = false;
			}
			else if ((int)response.StatusCode >= 500 || response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests)
				throw new HttpRequestException("Update download failed.", null, response.StatusCode);
			else
				throw new InvalidDownloadException($"Update download failed (HTTP {(int)response.StatusCode}).");
			if (response.Content.Headers.ContentLength is { } length && length != to - from + 1)
				throw new InvalidDownloadException("The update server returned the wrong size.");
			await using Stream stream = await response.Content.ReadAsStreamAsync(attempt.Token).ConfigureAwait(false);
			byte[] buffer = new byte[81920];
			while (Interlocked.Read(ref segment.Completed) < segment.Length)
			{
				attempt.CancelAfter(_downloadOptions.StallTimeout);
				long done = Interlocked.Read(ref segment.Completed);
				int read = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, segment.Length - done)),
					attempt.Token).ConfigureAwait(false);
				if (read == 0) throw new IOException("The update download ended early.");
				await RandomAccess.WriteAsync(file, buffer.AsMemory(0, read), segment.Start + done, attempt.Token).ConfigureAwait(false);
				Interlocked.Add(ref segment.Completed, read);
			}
		}

		void Sample()
		{
			double now = clock.Elapsed.TotalSeconds;
			foreach (Segment segment in segments)
			{
				long done = Interlocked.Read(ref segment.Completed);
				segment.Samples.Enqueue((now, done));
				while (segment.Samples.Count > 1 && now - segment.Samples.Peek().Seconds > 3) segment.Samples.Dequeue();
				var (first, firstBytes) = segment.Samples.Peek();
				segment.Rate = now > first ? (done - firstBytes) / (now - first) : 0;
			}
			Segment[] active = [.. segments.Where(s => s.Attempt is not null && Interlocked.Read(ref s.Completed) < s.Length)];
			foreach (Segment segment in active)
			{
				double median = active.Where(s => s != segment).Select(s => s.Rate).Order().ElementAtOrDefault((active.Length - 2) / 2);
				lock (segment)
				{
					if (active.Length < 2 || now - segment.AttemptStarted < _downloadOptions.Warmup.TotalSeconds || segment.Rate >= median / 4)
						segment.SlowSince = -1;
					else if (segment.SlowSince < 0) segment.SlowSince = now;
					else if (now - segment.SlowSince >= _downloadOptions.SlowDuration.TotalSeconds) { segment.Attempt?.Cancel(); segment.SlowSince = -1; }
				}
			}
			progress?.Invoke(new UpdateProgress(segments.Sum(s => Interlocked.Read(ref s.Completed)), update.Size,
				segments.Sum(s => s.Rate), false));
		}

		Task work = Task.WhenAll(segments.Select(RunSegment));
		double saved = 0;
		try
		{
			while (await Task.WhenAny(work, Task.Delay(250, CancellationToken.None)).ConfigureAwait(false) != work)
			{
				Sample();
				if (ranged && clock.Elapsed.TotalSeconds - saved >= 1) { SaveState(statePath, Current()); saved = clock.Elapsed.TotalSeconds; }
			}
			await work.ConfigureAwait(false);
		}
		finally
		{
			// Saved on every outcome, so a ranged download resumes from here; a single stream cannot.
			if (ranged) SaveState(statePath, Current());
			else File.Delete(statePath);
		}
		Sample();
		return Current();
	}
}
