/*
 * STAND-IN part of the WebView2 replacement (see WebView2.cs): the loopback HTTP server that shows
 * the page in a real browser. Not part of WebView2. Bound to 127.0.0.1 only, on a free port.
 *
 *   GET  /                          302 to the navigated page (a placeholder that reloads until then)
 *   GET  /<hostName>/<path>         a file of the folder mapped to hostName; paths that would leave
 *                                   the folder are refused. HTML gets the shim's script tag added
 *                                   right after <head> (before any page script runs).
 *   GET  /__webview/<token>/shim.js the window.chrome.webview shim
 *   POST /__webview/<token>/post    body = the JSON of one chrome.webview.postMessage(obj) -> 204;
 *                                   raises CoreWebView2.WebMessageReceived with that text
 *   GET  /__webview/<token>/events  Server-Sent Events: each PostWebMessageAsJson is one unnamed
 *                                   event whose data is the JSON (the shim dispatches a MessageEvent
 *                                   with data = the parsed value); a later Navigate is an event
 *                                   named "navigate" whose data is the address to open.
 * The token is random per run and only appears in the served HTML. Requests must name the server
 * itself as Host (127.0.0.1:<port> or localhost:<port>). Every response closes its connection.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Serves mapped folders and a two-way message channel to a browser over loopback HTTP,
    /// handling one request per connection. AcceptAsync passes each connection to ServeAsync, which
    /// reads one request with ReadRequestAsync, checks the Host header and routes it through
    /// RouteAsync. Each open events request registers an unbounded channel in _pages and streams
    /// its frames until the browser disconnects. Post and Navigate write frames into every
    /// registered channel under _gate. While no page is connected, posted frames wait in _pending,
    /// capped at 32, and the next page to connect receives them first. Page posts are checked as
    /// JSON and passed to the received callback; the event raised from them is dispatched in
    /// WebView2.cs.
    /// </summary>
    internal sealed class LoopbackPage : IDisposable
    {
        private const int PendingLimit = 32;          // host messages kept while no page is connected (the last ones)
        private const int HeaderLimit = 64 * 1024;
        private const int BodyLimit = 16 * 1024 * 1024;

        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource _stop = new();
        private readonly string _api = "/__webview/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + "/";
        private readonly Action<string> _received;
        private readonly Func<bool> _contextMenus;
        private readonly object _gate = new();
        private readonly Dictionary<string, string> _folders = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<Channel<string>> _pages = [];
        private readonly Queue<string> _pending = new();
        private string? _start;

        public LoopbackPage(Action<string> received, Func<bool> contextMenus)
        {
            _received = received;
            _contextMenus = contextMenus;
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(AcceptAsync);
        }

        public int Port { get; }
        public string Address => $"http://127.0.0.1:{Port}/";

        public void Map(string hostName, string folderPath)
        {
            lock (_gate) _folders[hostName.ToLowerInvariant()] = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        }

        public void Navigate(string uri)
        {
            // WebView2 loads the given address in its own view. This only records the rewritten
            // address for the redirect from / and pushes it to pages that are already connected.
            // With no page connected, nothing opens until a browser requests /.
            var target = Rewrite(uri);
            lock (_gate)
            {
                _start = target;
                foreach (var page in _pages) page.Writer.TryWrite(Frame(target, "navigate"));
            }
        }

        public void Post(string json)
        {
            var frame = Frame(Rewrite(json), null);
            lock (_gate)
            {
                if (_pages.Count == 0)
                {
                    _pending.Enqueue(frame);
                    while (_pending.Count > PendingLimit) _pending.Dequeue();
                }
                foreach (var page in _pages) page.Writer.TryWrite(frame);
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
            lock (_gate) foreach (var page in _pages) page.Writer.TryComplete();
        }

        // Each mapped https://hostName (followed by /, ", ?, # or the end) becomes http://127.0.0.1:port/hostName.
        private string Rewrite(string text)
        {
            string[] hosts;
            lock (_gate) hosts = [.. _folders.Keys];
            foreach (var host in hosts)
                text = Regex.Replace(text, "https?://" + Regex.Escape(host) + "(?=[/\"?#]|$)", Address + host, RegexOptions.IgnoreCase);
            return text;
        }

        private static string Frame(string data, string? eventName)
        {
            var frame = new StringBuilder();
            if (eventName is not null) frame.Append("event: ").Append(eventName).Append('\n');
            foreach (var line in data.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')) frame.Append("data: ").Append(line).Append('\n');
            return frame.Append('\n').ToString();
        }

        private async Task AcceptAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
                catch (Exception) when (_stop.IsCancellationRequested) { return; }
                catch (SocketException) { continue; }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using var _ = client;
            try
            {
                var stream = client.GetStream();
                var request = await ReadRequestAsync(stream);
                if (request is not { } r) return;
                var host = r.Headers.GetValueOrDefault("host", "");
                if (host != $"127.0.0.1:{Port}" && host != $"localhost:{Port}")
                    await RespondAsync(stream, 421, "Misdirected Request", "text/plain", "wrong Host"u8.ToArray());
                else if (r.Method != "GET" && r.Method != "POST")
                    await RespondAsync(stream, 405, "Method Not Allowed", "text/plain", []);
                else
                    await RouteAsync(stream, r.Method, r.Path, r.Body);
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
            {
                // The browser went away.
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"WebView2 stand-in: {e.GetType().Name}: {e.Message}");
            }
        }

        private async Task RouteAsync(Stream stream, string method, string path, byte[] body)
        {
            if (path == "/")
            {
                string? start;
                lock (_gate) start = _start;
                if (start is not null) await RespondAsync(stream, 302, "Found", null, [], ("Location", start));
                else await RespondAsync(stream, 200, "OK", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
                    "<!doctype html><meta http-equiv=\"refresh\" content=\"1\"><p>WebView2 stand-in: nothing navigated yet.</p>"));
            }
            else if (path == _api + "shim.js" && method == "GET")
                await RespondAsync(stream, 200, "OK", "text/javascript; charset=utf-8", Encoding.UTF8.GetBytes(Shim()));
            else if (path == _api + "post" && method == "POST")
            {
                var json = Encoding.UTF8.GetString(body);
                try { using var _ = JsonDocument.Parse(json); }
                catch (JsonException) { await RespondAsync(stream, 400, "Bad Request", "text/plain", "not JSON"u8.ToArray()); return; }
                _received(json);
                await RespondAsync(stream, 204, "No Content", null, []);
            }
            else if (path == _api + "events" && method == "GET")
                await EventsAsync(stream);
            else if (method == "GET" && Resolve(path) is { } file)
            {
                if (!File.Exists(file)) { await RespondAsync(stream, 404, "Not Found", "text/plain", "not found"u8.ToArray()); return; }
                var type = ContentType(file);
                var bytes = await File.ReadAllBytesAsync(file, _stop.Token);
                if (type.StartsWith("text/html")) bytes = Inject(bytes);
                await RespondAsync(stream, 200, "OK", type, bytes);
            }
            else await RespondAsync(stream, 404, "Not Found", "text/plain", "not found"u8.ToArray());
        }

        // /<hostName>/<path> -> a file path inside the mapped folder, or null (unmapped or outside the folder).
        private string? Resolve(string path)
        {
            var parts = path.TrimStart('/').Split('/', 2);
            if (parts.Length != 2) return null;
            string? folder;
            lock (_gate) _folders.TryGetValue(parts[0], out folder);
            if (folder is null) return null;
            var relative = Uri.UnescapeDataString(parts[1]);
            if (relative.Length == 0 || relative.Contains(':') || relative.Contains('\0') || relative.StartsWith('/') || relative.StartsWith('\\')) return null;
            var full = Path.GetFullPath(Path.Combine(folder, relative));
            return full.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        private byte[] Inject(byte[] html)
        {
            var text = Encoding.UTF8.GetString(html);
            var tag = $"<script src=\"{_api}shim.js\"></script>";
            var head = Regex.Match(text, @"<head(\s[^>]*)?>", RegexOptions.IgnoreCase);
            text = head.Success ? text.Insert(head.Index + head.Length, tag) : tag + text;
            return Encoding.UTF8.GetBytes(text);
        }

        private string Shim() => $$"""
            // WebView2 stand-in: window.chrome.webview over loopback HTTP (not WebView2).
            (() => {
              const api = '{{_api}}';
              const target = new EventTarget();
              let queue = Promise.resolve();
              const events = new EventSource(api + 'events');
              events.onmessage = (e) => {
                let data;
                try { data = JSON.parse(e.data); } catch (err) { console.error('chrome.webview stand-in: bad message', err); return; }
                target.dispatchEvent(new MessageEvent('message', { data }));
              };
              events.addEventListener('navigate', (e) => { location.href = e.data; });
              window.chrome = window.chrome || {};
              window.chrome.webview = {
                postMessage(message) {
                  const body = JSON.stringify(message);
                  if (body === undefined) throw new TypeError('chrome.webview.postMessage: not serializable to JSON');
                  queue = queue.then(() => fetch(api + 'post', { method: 'POST', headers: { 'Content-Type': 'application/json' }, body }))
                    .catch((err) => console.error('chrome.webview stand-in: postMessage failed', err));
                },
                addEventListener: (type, listener, options) => target.addEventListener(type, listener, options),
                removeEventListener: (type, listener, options) => target.removeEventListener(type, listener, options),
              };
              if (!{{(_contextMenus() ? "true" : "false")}}) window.addEventListener('contextmenu', (e) => e.preventDefault());
            })();
            """;

        private async Task EventsAsync(Stream stream)
        {
            var page = Channel.CreateUnbounded<string>();
            await WriteAsync(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\n\r\nretry: 1000\n\n");
            lock (_gate)
            {
                while (_pending.TryDequeue(out var frame)) page.Writer.TryWrite(frame);
                _pages.Add(page);
            }
            // The browser sends nothing more: a finished read means it closed the connection.
            var closed = stream.ReadAsync(new byte[1], _stop.Token).AsTask();
            Task<bool>? more = null;
            try
            {
                while (true)
                {
                    more ??= page.Reader.WaitToReadAsync(_stop.Token).AsTask();
                    var done = await Task.WhenAny(more, closed, Task.Delay(TimeSpan.FromSeconds(15), _stop.Token));
                    if (done == closed || _stop.IsCancellationRequested) return;
                    var text = new StringBuilder(": keep-alive\n\n");
                    if (done == more)
                    {
                        if (!await more) return;
                        more = null;
                        text.Clear();
                        while (page.Reader.TryRead(out var frame)) text.Append(frame);
                    }
                    await WriteAsync(stream, text.ToString());
                }
            }
            finally
            {
                lock (_gate)
                {
                    // What this page had not been sent yet waits for the next page when it was the last one.
                    _pages.Remove(page);
                    if (_pages.Count == 0) while (page.Reader.TryRead(out var frame)) _pending.Enqueue(frame);
                }
            }
        }

        private static async Task<(string Method, string Path, Dictionary<string, string> Headers, byte[] Body)?> ReadRequestAsync(Stream stream)
        {
            var buffer = new byte[HeaderLimit];
            int filled = 0, end;
            while ((end = IndexOf(buffer, filled, "\r\n\r\n"u8)) < 0)
            {
                if (filled == buffer.Length) return null;
                var n = await stream.ReadAsync(buffer.AsMemory(filled));
                if (n == 0) return null;
                filled += n;
            }
            var lines = Encoding.Latin1.GetString(buffer, 0, end).Split("\r\n");
            var start = lines[0].Split(' ');
            if (start.Length != 3) return null;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            var length = int.TryParse(headers.GetValueOrDefault("content-length"), out var l) ? l : 0;
            if (length < 0 || length > BodyLimit) return null;
            var body = new byte[length];
            var have = Math.Min(length, filled - (end + 4));
            Array.Copy(buffer, end + 4, body, 0, have);
            await stream.ReadExactlyAsync(body.AsMemory(have));
            return (start[0], start[1].Split('?', '#')[0], headers, body);
        }

        private static int IndexOf(byte[] buffer, int count, ReadOnlySpan<byte> value) => buffer.AsSpan(0, count).IndexOf(value);

        private static async Task RespondAsync(Stream stream, int status, string reason, string? type, byte[] body, params (string Name, string Value)[] extra)
        {
            var head = new StringBuilder($"HTTP/1.1 {status} {reason}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n");
            if (type is not null) head.Append($"Content-Type: {type}\r\n");
            foreach (var (name, value) in extra) head.Append($"{name}: {value}\r\n");
            await WriteAsync(stream, head.Append("\r\n").ToString());
            await stream.WriteAsync(body);
            await stream.FlushAsync();
        }

        private static async Task WriteAsync(Stream stream, string text)
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(text));
            await stream.FlushAsync();
        }

        private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".js" or ".mjs" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".ico" => "image/x-icon",
            ".woff2" => "font/woff2",
            ".txt" => "text/plain; charset=utf-8",
            _ => "application/octet-stream",
        };
    }
}
