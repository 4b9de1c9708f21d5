/*
 * Sends the desktop client's signed-in JSON requests to the service and changes two stored
 * preferences, a game's chosen location and its app entries. Api builds each request with auth,
 * cache and optional client-time headers under a linked timeout, then turns error responses into
 * typed exceptions for maintenance, bans, required updates and clock skew. Every failure is logged
 * and passed to Diagnostic before it is rethrown. RemoveAppPreference and SelectLocation change
 * Preferences first, then apply and save, and restore the earlier value if either step throws.
 */
namespace SyvoLio.Desktop;

using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed partial class SyvoLioClient : IAsyncDisposable
{
    async Task RemoveAppPreference(string gameId)
    {
        // ToList takes a separate copy, so the removal below cannot alter the snapshot used to
        // undo it.
        var previous = Preferences.ConnectionApps.ToList();
        Preferences.ConnectionApps.RemoveAll(a => a.GameId == gameId);
        try
        {
            await RemoveLocally(gameId);
            SavePreferences();
        }
        catch
        {
            // The earlier app list is restored only while the account is not banned; when Banned
            // is set, the removal stays in memory and the exception still propagates.
            if (!Banned) Preferences.ConnectionApps = previous;
            throw;
        }
    }

    async Task SelectLocation(string gameId, string choice)
    {
        var game = CatalogGame(gameId);
        // "auto" skips the check against the game's supported locations; any other choice must
        // match a supported Id, or nothing is changed.
        if (choice != "auto" && !Supported(game).Any(s => s.Id == choice))
            throw new ArgumentException("This location isn't available for this game.");
        // A null here means the game had no stored location, so undoing the change removes the key
        // instead of storing null.
        string? previous = Preferences.Locations.GetValueOrDefault(gameId);
        Preferences.Locations[gameId] = choice;
        try
        {
            // The new location is applied at once only when the game already has a connection app;
            // otherwise it is just saved for later.
            if (Preferences.ConnectionApps.Any(a => a.GameId == gameId))
                await ApplyDesired(null, true, false, null);
            SavePreferences();
        }
        catch
        {
            if (previous == null) Preferences.Locations.Remove(gameId);
            else Preferences.Locations[gameId] = previous;
            throw;
        }
    }

    async Task<JsonObject> Api(string path, HttpMethod? method = null, object? body = null,
        CancellationToken cancellation = default, bool clientTime = false)
    {
        // A POST to auth/login runs under _life rather than _networkLife and skips both ban checks,
        // so signing in is still possible after a ban.
        var creatingSession = path == "auth/login" && method == HttpMethod.Post;
        if (!creatingSession) RequireNotBanned();
        HttpStatusCode? status = null;
        try
        {
            using var request = new HttpRequestMessage(method ?? HttpMethod.Get, "/api/v1/" + path);
            request.Headers.Add("X-SyvoLio-Version", "0.0.18");
            request.Headers.Add("X-SyvoLio-Shared-Node", "1");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            // The client-time header is sent only for PUT apps and for POST connections or
            // diagnostics/connection, and only when the caller asks for it.
            if (clientTime && (path == "apps" && method == HttpMethod.Put
                || (path == "connections" || path == "diagnostics/connection") && method == HttpMethod.Post))
                request.Headers.Add("X-SyvoLio-Client-Time",
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture));
            if (_token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            if (body != null)
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                cancellation, creatingSession ? _life.Token : _networkLife.Token);
            // The timeout is 110 seconds for PUT apps and 15 seconds for everything else. It is
            // linked with the caller's token and the lifetime token, so whichever fires first
            // cancels the request.
            timeout.CancelAfter(TimeSpan.FromSeconds(path == "apps" && method == HttpMethod.Put ? 110 : 15));
            using var response = await _api.SendAsync(request, timeout.Token);
            status = response.StatusCode;

            // A Retry-After delta is used first. A Retry-After date becomes seconds from now, and
            // it can be negative if the date has already passed.
            double? retryAfter = response.Headers.RetryAfter?.Delta?.TotalSeconds;
            if (retryAfter == null && response.Headers.RetryAfter?.Date is { } retryDate)
                retryAfter = (retryDate - DateTimeOffset.UtcNow).TotalSeconds;

            var text = response.StatusCode == HttpStatusCode.NoContent
                ? "{}"
                : await response.Content.ReadAsStringAsync(timeout.Token);

            JsonObject json;
            try
            {
                // Bodies that are not valid JSON, are not an object, or are the literal null all
                // throw here and land in the catch below.
                json = JsonNode.Parse(text)!.AsObject();
            }
            catch
            {
                if (response.StatusCode == HttpStatusCode.UpgradeRequired)
                    throw new UpdateRequiredException("Update required to turn on apps — Install update");
                if (!response.IsSuccessStatusCode)
                    throw new ApiException(response.StatusCode, Fallback(response.StatusCode), null, null, null)
                        { RetryAfterSeconds = RetrySeconds(retryAfter) };
                // Reached only for a success status whose body cannot be read as an object.
                throw new IOException("SyvoLio had a problem. Please try again shortly.");
            }

            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.Conflict
                    && json["detail"] is JsonObject conflict
                    && conflict["code"]?.ToString() == "clock_skew"
                    && conflict["offset_ms"] is JsonValue offset
                    && offset.TryGetValue<long>(out var offsetMs)
                    && Math.Abs((double)offsetMs) <= 253402300799999d)
                {
                    _clock.Observe(offsetMs);
                    throw new ClockSkewException(_clock.Evidence);
                }
                if (response.StatusCode == HttpStatusCode.UpgradeRequired)
                    throw new UpdateRequiredException("Update required to turn on apps — Install update");
                if (response.StatusCode == HttpStatusCode.Forbidden && json["code"]?.ToString() == "account_banned")
                {
                    var ban = new AccountBannedException(
                        json["reason"] is JsonValue reasonValue && reasonValue.TryGetValue<string>(out var reason)
                            && !string.IsNullOrWhiteSpace(reason)
                            ? reason
                            : "No reason was provided.");
                    await HandleBan(ban);
                    throw ban;
                }

                string? code = json["code"] is JsonValue codeValue && codeValue.TryGetValue<string>(out var codeText)
                    ? codeText
                    : null;
                var fallback = Fallback(response.StatusCode);
                string message;
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable && code == "maintenance")
                    message = "SyvoLio is still updating its server. Please try again shortly.";
                else if ((int)response.StatusCode >= 400)
                    message = json["detail"] is JsonValue detailValue && detailValue.TryGetValue<string>(out var detail)
                        && !string.IsNullOrWhiteSpace(detail)
                        ? detail
                        : fallback;
                else
                    message = fallback;
                throw new ApiException(response.StatusCode, message, code,
                    json["game_id"]?.ToString(), json["max_apps"]?.GetValue<int>())
                    { RetryAfterSeconds = RetrySeconds(retryAfter) };
            }

            // The ban state is checked again after a successful reply, because it may have changed
            // while the request was in flight.
            if (!creatingSession) RequireNotBanned();
            ObserveUpdateVersion(json);
            return json;
        }
        catch (Exception ex)
        {
            // The line records the status, which is null if no response arrived, and whether
            // cancellation came from the caller's token or _life.
            var line = _apiLog.Write(path, ex, status, cancellation.IsCancellationRequested || _life.IsCancellationRequested);
            Diagnostic?.Invoke(line);
            throw;
        }

        static string Fallback(HttpStatusCode code) =>
            (int)code >= 500 ? "SyvoLio had a problem. Trying again." : "SyvoLio had a problem. Please try again shortly.";

        // The value is rounded up and clamped to 1 to 86400. For example, 0.2 becomes 1, -5
        // becomes 1, and 100000 becomes 86400.
        static int? RetrySeconds(double? seconds) =>
            seconds.HasValue ? (int)Math.Clamp(Math.Ceiling(seconds.Value), 1d, 86400d) : null;
    }
}
