/*
 * STAND-IN for the SyvoLio control server (not the real service), for local runs and tests of the
 * desktop client. This file starts Kestrel on loopback only, reads the settings, and maps every
 * endpoint the desktop calls onto ControlState (ControlState.cs), which does the work in memory
 * from the seed data in data.json. It never calls another machine.
 *
 * Start:  dotnet run --project stubs/ControlServer -- --urls http://127.0.0.1:5080
 * Settings (command line, --name value or --name=value):
 *   --urls                       loopback URL(s) only (default http://127.0.0.1:5080)
 *   --data                       seed file (default: data.json beside the program)
 *   --clock-offset-ms            shifts the stand-in's clock (health time_ms, lease times, skew check); default 0
 *   --clock-skew-tolerance-ms    X-SyvoLio-Client-Time beyond this gives 409 clock_skew; default 30000
 *   --lease-seconds, --max-apps  override data.json's lease_seconds and max_apps
 *   --renew-on-poll              GET connections/{id} renews an active lease; default true
 *   --report-limit, --report-window-seconds   new support reports per token per window; default 5 per 3600
 *   --listen-endpoints           TCP accept-and-close on the data file's addresses; default true
 *   --minimum-client-version     older X-SyvoLio-Version gets 426 update_required; default none
 *   --maintenance                every /api/v1 call gets 503 maintenance; default false
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlServerStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var config = builder.Configuration;

// Loopback only: the desktop and the tests reach the stand-in on this machine, nothing else does.
var urls = config["urls"] ?? "http://127.0.0.1:5080";
foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
{
    var host = new Uri(url).Host.Trim('[', ']');
    if (host != "localhost" && !(IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip)))
        throw new InvalidOperationException($"The control-server stand-in binds to loopback only; '{url}' is not.");
}
builder.WebHost.UseUrls(urls);

var data = SeedData.Load(config["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
var settings = new Settings(
    ClockOffsetMs: config.GetValue("clock-offset-ms", 0L),
    ClockSkewToleranceMs: config.GetValue("clock-skew-tolerance-ms", 30000L),
    LeaseSeconds: Math.Clamp(config.GetValue("lease-seconds", data.LeaseSeconds), 1, 31536000),
    MaxApps: Math.Clamp(config.GetValue("max-apps", data.MaxApps), 0, 10),
    RenewOnPoll: config.GetValue("renew-on-poll", true),
    ReportLimit: Math.Max(0, config.GetValue("report-limit", 5)),
    ReportWindowSeconds: Math.Max(1, config.GetValue("report-window-seconds", 3600)));
var minimumVersion = config["minimum-client-version"] is { Length: > 0 } minimum ? Version.Parse(minimum) : null;
var maintenance = config.GetValue("maintenance", false);

builder.Services.AddSingleton(provider => new ControlState(data, settings, provider.GetRequiredService<ILoggerFactory>().CreateLogger("ControlServer")));
if (config.GetValue("listen-endpoints", true))
    builder.Services.AddHostedService(provider => new EndpointListeners(
        provider.GetRequiredService<ControlState>().Endpoints, provider.GetRequiredService<ILoggerFactory>().CreateLogger("Listeners")));

var app = builder.Build();
var state = app.Services.GetRequiredService<ControlState>();
var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("ControlServer");
log.LogInformation("stand-in control server on {Urls}; clock offset {Offset} ms, lease {Lease} s, max apps {MaxApps}",
    urls, settings.ClockOffsetMs, settings.LeaseSeconds, settings.MaxApps);

// One line per call, then the switches that answer every /api/v1 call alike.
app.Use(async (context, next) =>
{
    await next();
    log.LogInformation("{Method} {Path} -> {Status}", context.Request.Method, context.Request.Path, context.Response.StatusCode);
});
app.Use(async (context, next) =>
{
    var path = context.Request.Path;
    if (path.StartsWithSegments("/api/v1") && maintenance)
    {
        await Send(context, Reply.Error(503, "maintenance", "SyvoLio is updating its server.", retryAfter: 30)).ExecuteAsync(context);
        return;
    }
    if (path.StartsWithSegments("/api/v1") && !path.StartsWithSegments("/api/v1/update") && minimumVersion is not null
        && !(Version.TryParse(context.Request.Headers["X-SyvoLio-Version"].ToString(), out var version) && version >= minimumVersion))
    {
        await Send(context, Reply.Error(426, "update_required", "Update required to turn on apps.")).ExecuteAsync(context);
        return;
    }
    await next();
});

// ---- Open endpoints ------------------------------------------------------------------------------

// ClockMeasurement reads time_ms (Unix ms, > 0) from a body of at most 4096 bytes.
app.MapGet("/api/health", (HttpContext c) => Send(c, Reply.Ok(new JsonObject { ["time_ms"] = state.NowMs, ["status"] = "ok" })));
// The older troubleshooter's reachability probe expects 204 No Content.
app.MapGet("/api/download", () => Results.NoContent());

app.MapGet("/assets/artwork/{name}", (HttpContext c, string name) =>
{
    var (bytes, denied) = state.ArtworkFor(Bearer(c), name);
    return bytes is null ? Send(c, denied!) : Results.Bytes(bytes, "image/png");
});

// ---- The desktop's API (Api in SyvoLioClient.Api.cs: /api/v1/ + path, Authorization: Bearer) -----

var api = app.MapGroup("/api/v1");
api.MapPost("/auth/login", (HttpContext c) => WithBody(c, 4096, state.Login));
api.MapGet("/me", (HttpContext c) => Send(c, state.Me(Bearer(c))));
api.MapDelete("/session", (HttpContext c) => Send(c, state.Logout(Bearer(c))));
api.MapGet("/bootstrap", (HttpContext c) => Send(c, state.Bootstrap(Bearer(c))));
api.MapGet("/catalog", (HttpContext c) => Send(c, state.Catalog(Bearer(c))));
api.MapPut("/apps", (HttpContext c) => WithBody(c, 65536, body => state.PutApps(Bearer(c), ClientTime(c), body)));
api.MapGet("/connections/{id}", (HttpContext c, string id) => Send(c, state.GetConnection(Bearer(c), id)));
api.MapDelete("/connections/{id}", (HttpContext c, string id) => Send(c, state.DeleteConnection(Bearer(c), id)));
api.MapPost("/diagnostics/connection", (HttpContext c) => Send(c, state.DiagnosticConnection(Bearer(c), ClientTime(c))));
api.MapGet("/diagnostics/leases", (HttpContext c) => Send(c, state.DiagnosticLeases(Bearer(c))));
api.MapGet("/diagnostics/capabilities", (HttpContext c) => Send(c, state.Capabilities(Bearer(c))));
// SupportReportQueue caps a report at 64 KiB; the limit leaves room for the JSON round trip.
api.MapPost("/support/reports", (HttpContext c) => WithBody(c, 80 * 1024, body => state.SubmitReport(Bearer(c), body)));
api.MapGet("/route-targets", (HttpContext c) => Send(c, state.RouteTargets()));
// UpdateService accepts only an envelope signed with the built-in key, which the stand-in does not
// hold; the desktop treats this answer as a failed check and keeps running.
api.MapGet("/update", (HttpContext c) => Send(c, Reply.Error(404, "no_update", "No update is published by this stand-in.")));
api.MapFallback("{*path}", (HttpContext c) => Send(c, Reply.Error(404, "not_found", "No such endpoint.")));

// ---- Stand-in hooks for tests (not part of the service's API) ----------------------------------

var hooks = app.MapGroup("/stand-in");
hooks.MapGet("/state", (HttpContext c) => Send(c, state.Snapshot()));
hooks.MapPost("/accounts/{email}/ban", (HttpContext c, string email) => WithBody(c, 4096,
    body => state.SetBan(email, body["reason"] is JsonValue r && r.TryGetValue<string>(out var reason) && reason.Trim().Length > 0 ? reason : "No reason was given.")));
hooks.MapDelete("/accounts/{email}/ban", (HttpContext c, string email) => Send(c, state.SetBan(email, null)));
hooks.MapPost("/servers/{id}", (HttpContext c, string id) => WithBody(c, 4096, body => state.SetServer(id, body)));
hooks.MapPost("/connections/{id}/stats", (HttpContext c, string id) => WithBody(c, 4096, body => state.SetStats(id, body)));

app.Run();

// ---- HTTP helpers ----------------------------------------------------------------------------

static IResult Send(HttpContext context, Reply reply)
{
    context.Response.Headers.CacheControl = "no-store";
    if (reply.RetryAfter is { } seconds) context.Response.Headers.RetryAfter = seconds.ToString(CultureInfo.InvariantCulture);
    return reply.Body is null ? Results.StatusCode(reply.Status) : Results.Json(reply.Body, statusCode: reply.Status);
}

static string? Bearer(HttpContext context) =>
    AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization.ToString(), out var header)
    && header.Scheme.Equals("Bearer", StringComparison.OrdinalIgnoreCase) && header.Parameter is { Length: > 0 } token ? token : null;

static string? ClientTime(HttpContext context) =>
    context.Request.Headers.TryGetValue("X-SyvoLio-Client-Time", out var value) ? value.ToString() : null;

/// <summary>
/// Reads a JSON object body of at most limit bytes (413 beyond, 400 when it is not an object),
/// hands it on and writes the reply itself, so it also serves as a plain RequestDelegate.
/// </summary>
static async Task WithBody(HttpContext context, int limit, Func<JsonObject, Reply> handle)
{
    using var buffer = new MemoryStream();
    var chunk = new byte[8192];
    int read;
    while ((read = await context.Request.Body.ReadAsync(chunk, context.RequestAborted)) > 0)
    {
        buffer.Write(chunk, 0, read);
        if (buffer.Length > limit)
        {
            await Send(context, Reply.Error(413, "too_large", "The request is too large.")).ExecuteAsync(context);
            return;
        }
    }
    JsonObject? body;
    try { body = buffer.Length == 0 ? null : JsonNode.Parse(buffer.ToArray()) as JsonObject; }
    catch (JsonException) { body = null; }
    var reply = body is null ? Reply.Error(400, "invalid_request", "The body must be a JSON object.") : handle(body);
    await Send(context, reply).ExecuteAsync(context);
}
