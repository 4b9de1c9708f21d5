/*
 * Checks that the local core answers on loopback by sending its version request with the bearer
 * secret, and fails if the response headers do not arrive within 1.5 s or the status is an error
 * other than 404.
 */
using System.Net.Http.Headers;

namespace SyvoLio.Networking;

internal static class CoreController
{
    internal static async Task Check(HttpClient http, int port, string secret, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source adds a 1500 ms cap while still honouring the caller's token.
        deadline.CancelAfter(1500);
        using var message = new HttpRequestMessage(
            HttpMethod.Get, "http://127.0.0.1:" + port + "/version");
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        using var response = await http.SendAsync(
            message, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // A 404 is accepted as a reachable core; any other non-success status throws.
        if (response.StatusCode != System.Net.HttpStatusCode.NotFound) response.EnsureSuccessStatusCode();
    }
}
