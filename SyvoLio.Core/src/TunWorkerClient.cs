/*
 * The desktop's side of the worker channel. The desktop hosts a named pipe with a random name,
 * starts the installed worker elevated with that name and its own process id, and waits until the
 * worker connects; the worker checks that the pipe's server is that process. Each request is one
 * frame, a 4-byte little-endian length and UTF-8 JSON, answered by one reply frame with the same
 * id. Requests are sent one at a time; a failed or cancelled exchange breaks the channel, because
 * a half-read frame cannot be resumed, and later requests fail at once.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;

namespace SyvoLio.Core;

public interface ITunWorkerClient : IAsyncDisposable
{
    int? WorkerPid { get; }
    Task<TunReply> RequestAsync(string command, TunStartRequest? start = null,
        CancellationToken cancellation = default, string? method = null);
}

public sealed class TunWorkerClient : ITunWorkerClient
{
    public const int Version = 7;
    /// <summary>
    /// Replies carry at most a status with ten apps, probes and a diagnostic job; anything larger
    /// is refused rather than allocated.
    /// </summary>
    public const int MaximumFrame = 4 * 1024 * 1024;
    private readonly Stream _pipe;
    private readonly SemaphoreSlim _exchange = new(1, 1);
    private bool _broken;

    public int? WorkerPid { get; }

    private TunWorkerClient(Stream pipe, int? workerPid)
    {
        _pipe = pipe;
        WorkerPid = workerPid;
    }

    public static Task<ITunWorkerClient> LaunchAsync(CancellationToken token) => HostAsync(name =>
    {
        try
        {
            return Process.Start(new ProcessStartInfo(TunRuntime.WorkerPath)
            {
                UseShellExecute = true,
                Verb = "runas",
                // The worker is a console program; it runs without a window on the user's desktop.
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "--pipe " + name + " --desktop " + Environment.ProcessId
            }) ?? throw new IOException("Windows could not start the networking worker.");
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223)
        {
            throw new AdministratorPermissionCancelledException();
        }
    }, token);

    /// <summary>
    /// Hosts the pipe and waits up to 30 s for the worker that start launches; a worker that exits
    /// first fails the launch. start may return null when the worker is not a child process.
    /// </summary>
    internal static async Task<ITunWorkerClient> HostAsync(Func<string, Process?> start, CancellationToken token)
    {
        var name = "SyvoLio-" + Environment.ProcessId + "-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12));
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
            wait.CancelAfter(TimeSpan.FromSeconds(30));
            var connected = pipe.WaitForConnectionAsync(wait.Token);
            using var worker = start(name);
            var exited = worker is null ? Task.Delay(Timeout.Infinite, wait.Token) : worker.WaitForExitAsync(wait.Token);
            if (await Task.WhenAny(connected, exited).ConfigureAwait(false) != connected)
            {
                token.ThrowIfCancellationRequested();
                throw new IOException("The networking worker stopped before it connected.");
            }
            await connected.ConfigureAwait(false);
            return new TunWorkerClient(pipe, worker?.Id);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new TimeoutException("The networking worker did not connect.");
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task<TunReply> RequestAsync(string command, TunStartRequest? start = null,
        CancellationToken cancellation = default, string? method = null)
    {
        await _exchange.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            if (_broken) throw new IOException("The networking worker channel is closed.");
            _broken = true;
            var id = Guid.NewGuid().ToString("N");
            await WriteFrame(_pipe, new TunRequest(Version, id, command, start, method), cancellation).ConfigureAwait(false);
            var reply = await ReadFrame<TunReply>(_pipe, cancellation).ConfigureAwait(false)
                ?? throw new IOException("The networking worker closed the channel.");
            if (reply.Version != Version || reply.Id != id) throw new IOException("The networking worker answered out of turn.");
            _broken = false;
            return reply;
        }
        finally
        {
            _exchange.Release();
        }
    }

    /// <summary>
    /// Writes one frame; shared with the worker so both ends frame the same way.
    /// </summary>
    public static async Task WriteFrame<T>(Stream stream, T value, CancellationToken token)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(value);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one frame; null when the stream ends cleanly before a frame starts.
    /// </summary>
    public static async Task<T?> ReadFrame<T>(Stream stream, CancellationToken token) where T : class
    {
        var head = new byte[4];
        var read = 0;
        while (read < head.Length)
        {
            var count = await stream.ReadAsync(head.AsMemory(read), token).ConfigureAwait(false);
            if (count == 0)
            {
                if (read == 0) return null;
                throw new EndOfStreamException();
            }
            read += count;
        }
        var length = BinaryPrimitives.ReadInt32LittleEndian(head);
        if (length is < 2 or > MaximumFrame) throw new IOException("Invalid worker frame.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(body) ?? throw new IOException("Invalid worker frame.");
    }

    public async ValueTask DisposeAsync()
    {
        _broken = true;
        await _pipe.DisposeAsync().ConfigureAwait(false);
    }
}
