/*
 * Fetches a signed update envelope from the configured server, verifies its Ed25519 signature over
 * the raw manifest bytes, and only then parses and checks product, channel, version order,
 * download address and metadata into a VerifiedUpdate. Check runs this with a 20-second limit and
 * a 64 KiB body cap. Download re-checks the same fields before moving work to a background task.
 * Seal hashes a finished installer and hands it back still open, and Launch starts it elevated.
 * The key, origin and running version are fixed at construction and used by every check.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SyvoLio.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SyvoLio.Desktop;

internal sealed partial class UpdateService
{
	/// <summary>
	/// Installer size ceiling of 300 MiB (314,572,800 bytes), enforced in both Verify and Download.
	/// </summary>
	internal const long MaximumSize = 300L * 1024 * 1024;
	private readonly HttpClient _http;
	private readonly byte[] _publicKey;
	private readonly Uri _origin;
	private readonly ReleaseVersion _running;
	private readonly Func<HttpMessageHandler> _handlerFactory;
	private readonly UpdateDownloadOptions _downloadOptions;

	/// <summary>
	/// Supplies a built-in 32-byte key, the client's server origin and the running version string.
	/// </summary>
	internal UpdateService(HttpClient http) : this(http, Convert.FromBase64String(
		"d5NgvYfcVaR76u/bN86ZfXDBTY2CLglcLPlNIitC1aw="), SyvoLioClient.Server,
		"0.0.18")
	{
	}

	internal UpdateService(HttpClient http, byte[] publicKey, Uri origin, string running,
		Func<HttpMessageHandler>? handlerFactory = null,
		UpdateDownloadOptions? downloadOptions = null)
	{
		// Ed25519 public keys are exactly 32 bytes, so any other length is rejected before a
		// verifier is built.
		if (publicKey.Length != 32)
			throw new ArgumentException("Expected an Ed25519 public key.");
		// Handlers from the default factory bypass any proxy, never follow redirects and stop
		// trying to connect after 10 seconds.
		_handlerFactory = handlerFactory ?? delegate
		{
			return new SocketsHttpHandler
			{
				UseProxy = false,
				AllowAutoRedirect = false,
				ConnectTimeout = TimeSpan.FromSeconds(10),
			};
		};
		_downloadOptions = downloadOptions ?? new UpdateDownloadOptions();
		_http = http;
		// Copied so that later writes to the caller's array cannot change the key that signatures
		// are checked against.
		_publicKey = publicKey.ToArray();
		_origin = origin;
		_running = ReleaseVersion.Parse(running);
	}

	internal async Task<UpdateCheck> Check(CancellationToken token)
	{
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
		timeout.CancelAfter(TimeSpan.FromSeconds(20));
		token = timeout.Token;
		using HttpRequestMessage request = new(HttpMethod.Get,
			new Uri(_origin, "/api/v1/update?include_release_notes=true"));
		request.Headers.Add("X-SyvoLio-Version", "0.0.18");
		request.Headers.CacheControl = new CacheControlHeaderValue
		{
			NoCache = true,
			NoStore = true
		};
		using HttpResponseMessage response = await _http.SendAsync(request,
				HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
		response.EnsureSuccessStatusCode();
		// A body over 65,536 bytes throws before any JSON parsing.
		byte[] body = await ReadBounded(response.Content, 64 * 1024, token).ConfigureAwait(false);
		using JsonDocument document = JsonDocument.Parse(body);
		// Passing false lets a manifest for the running version pass, so the reply can still
		// report it. Older versions still throw.
		VerifiedUpdate value = Verify(document.RootElement, false);
		// Unsigned top-level notes replace the signed ones only if they are a string of at most
		// 4000 Unicode scalar values.
		if (document.RootElement.TryGetProperty("release_notes", out JsonElement notes) &&
			notes.ValueKind == JsonValueKind.String)
		{
			string? text = notes.GetString();
			if (text != null && text.EnumerateRunes().Count() <= 4000)
				value = value with { Notes = text };
		}

		// When the verified version equals the running one, no update is offered, but its version
		// and required flag are still returned.
		bool newer = ReleaseVersion.Parse(value.Version).CompareTo(_running) > 0;
		return new UpdateCheck(
			newer ? value : null,
			document.RootElement.TryGetProperty("required", out JsonElement required) &&
			required.GetBoolean(),
			value.Version);
	}

	internal VerifiedUpdate Verify(JsonElement envelope, bool requireNewer = true)
	{
		if (envelope.GetProperty("format").GetInt32() != 1)
			throw new IOException("Unsupported update format.");
		byte[] manifestBytes = Convert.FromBase64String(
			envelope.GetProperty("manifest").GetString()!);
		byte[] signature = Convert.FromBase64String(
			envelope.GetProperty("signature").GetString()!);
		// Ed25519 signatures are exactly 64 bytes, and the manifest is capped at 24,000 bytes
		// before verification.
		if (manifestBytes.Length > 24_000 || signature.Length != 64)
			throw new IOException("Invalid update signature.");
		Ed25519Signer verifier = new();
		verifier.Init(false,
			new Ed25519PublicKeyParameters(_publicKey, 0));
		// The signature covers the exact decoded bytes, so nothing is parsed until they are proven
		// authentic.
		verifier.BlockUpdate(manifestBytes, 0, manifestBytes.Length);
		if (!verifier.VerifySignature(signature))
			throw new IOException("Invalid update signature.");
		using JsonDocument document = JsonDocument.Parse(manifestBytes);
		JsonElement root = document.RootElement;
		// Repeated top-level names are refused so each field read below has a single value.
		if (root.EnumerateObject().Select(p => p.Name).Distinct().Count()
			 != root.EnumerateObject().Count())
			throw new IOException("Duplicate update fields.");
		if (root.GetProperty("format").GetInt32() != 1 ||
			 root.GetProperty("product").GetString() != "SyvoLio" ||
			 root.GetProperty("channel").GetString() != "release")
			 throw new IOException("Unexpected update product or channel.");
		string version = root.GetProperty("version").GetString()!;
		ReleaseVersion parsed = ReleaseVersion.Parse(version);
		// A version below the running one always fails. A version equal to it fails only when
		// requireNewer is set.
		if (parsed.CompareTo(_running) < 0 ||
			(requireNewer && parsed.CompareTo(_running) <= 0))
			throw new IOException("The update is not newer than this SyvoLio installation.");
		// UriKind.Absolute makes a relative string throw here.
		Uri url = new(root.GetProperty("url").GetString()!, UriKind.Absolute);
		if (!TrustedUrl(url, version))
			throw new IOException("Untrusted update download URL.");
		long size = root.GetProperty("size").GetInt64();
		string checksum = root.GetProperty("sha256").GetString()!;
		string notes = root.GetProperty("notes").GetString()!;
		long published = root.GetProperty("published").GetInt64();
		// The size must be 1 to MaximumSize, and the checksum must be exactly 64 hex digits of
		// either case.
		if (size is < 1 or > MaximumSize ||
			!Regex.IsMatch(checksum, "\\A[0-9a-fA-F]{64}\\z") ||
			notes.EnumerateRunes().Count() > 4000 ||
			published < 0)
			throw new IOException("Invalid update metadata.");
		return new VerifiedUpdate(version, url, checksum, size, notes, published);
	}

	/// <summary>
	/// The download must share scheme, IDN host and port with the origin, carry no user info, query
	/// or fragment, and have exactly the setup path built from this version.
	/// </summary>
	private bool TrustedUrl(Uri url, string version) => url.IsAbsoluteUri &&
		url.Scheme == _origin.Scheme && url.IdnHost == _origin.IdnHost &&
		url.Port == _origin.Port &&
		url.UserInfo.Length == 0 && url.Query.Length == 0 && url.Fragment.Length == 0 &&
		url.AbsolutePath == "/downloads/SyvoLio-Setup-" + version + ".exe";

	internal static FileStream Seal(string path, string sha256)
	{
		// FileShare.Read lets others read but refuses writers while the stream is open, so the
		// hashed bytes stay in place until the caller disposes it.
		FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		try
		{
			// The comparison takes the same time however many bytes match, and FromHexString
			// accepts upper or lower case.
			if (!CryptographicOperations.FixedTimeEquals(
				System.Security.Cryptography.SHA256.HashData(file),
				Convert.FromHexString(sha256)))
				throw new IOException("Installer SHA-256 mismatch.");
			return file;
		}
		catch
		{
			// On a mismatch or read failure the handle is closed before rethrowing. On success the
			// caller owns the open stream.
			file.Dispose();
			throw;
		}
	}

	internal static Process Launch(string path, bool silent = false)
	{
		// With shell execute, the runas verb asks for elevation. /S is added only when silent, and
		// /UPDATEPID passes this process id.
		return Process.Start(new ProcessStartInfo(path)
		{
			UseShellExecute = true,
			Verb = "runas",
			Arguments = (silent ? "/S " : "") + "/UPDATEPID=" +
				Environment.ProcessId
		}) ?? throw new IOException("Windows could not start SyvoLio Setup.");
	}

	private static async Task<byte[]> ReadBounded(HttpContent content, int maximum,
		CancellationToken token)
	{
		using MemoryStream output = new();
		using Stream input = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
		byte[] buffer = new byte[4096];
		int read;
		while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) != 0)
		{
			// Checked before writing, so the buffer never exceeds the cap. With a 65,536 cap, a
			// 4096-byte read after 63,488 bytes would reach 67,584 and throws.
			if (output.Length + read > maximum)
				throw new IOException("Update metadata is too large.");
			output.Write(buffer, 0, read);
		}

		return output.ToArray();
	}

	sealed record DownloadState(int Format, string Version, string Url, long Size,
		string Sha256, bool Ranged, long[] Completed);

	sealed class RangeUnsupportedException : IOException
	{
	}

	sealed class InvalidDownloadException(string message) : IOException(message)
	{
	}

	sealed class Segment
	{
		internal readonly long Start;
		internal readonly long Length;
		internal long Completed;
		internal long SampleBytes;
		internal double Rate;
		internal double SlowSince = -1;
		internal double AttemptStarted;
		internal CancellationTokenSource? Attempt;
		internal readonly Queue<(double Seconds, long Bytes)> Samples = new();

		/// <summary>
		/// SampleBytes starts at the bytes already completed, so rate samples count from the resume
		/// point.
		/// </summary>
		public Segment(long start, long length, long completed)
		{
			Start = start;
			Length = length;
			Completed = completed;
			SampleBytes = completed;
		}
	}

	internal async Task<string> Download(VerifiedUpdate update, string directory,
		CancellationToken token, Action<UpdateProgress>? progress = null)
	{
		// The update must be strictly newer here, because one accepted by Check with requireNewer
		// false may equal the running version.
		if (ReleaseVersion.Parse(update.Version).CompareTo(_running) <= 0 ||
			update.Size is < 1 or > MaximumSize ||
			!Regex.IsMatch(update.Sha256, "\\A[0-9a-fA-F]{64}\\z") ||
			!TrustedUrl(update.Url, update.Version))
			throw new IOException("Invalid update download metadata.");
		return await Task.Run(() => DownloadCore(update, directory, token, progress),
			token).ConfigureAwait(false);
	}

	/// <summary>
	/// End(i) equals Start(i + 1), so the ranges tile the file with no gap or overlap. For size 10
	/// and count 3 they are 0–3, 3–6 and 6–10.
	/// </summary>
	private static long Start(int i, int count, long size) => size * i / count;
	private static long End(int i, int count, long size) => size * (i + 1) / count;

	private static void RefuseLink(string path)
	{
		// Symbolic links and junctions both carry the reparse-point attribute, so either one is
		// refused.
		if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
			throw new IOException("Redirected update path refused.");
	}
}
