/*
 * Words a failed control-server call for the user. Message is shown while RetryServerAction is
 * still retrying, Final once it has given up. An ApiException keeps the server's own text; network
 * failures and timeouts get fixed sentences, so no exception detail reaches the interface.
 */
using System.Net.Http;

namespace SyvoLio.Desktop;

internal static class ApiFailure
{
    private const string ServerRetrying = "SyvoLio had a problem. Trying again.";

    /// <summary>For example, a refused connection reads "Can't reach SyvoLio. Trying again."</summary>
    internal static string Message(Exception error) => error switch
    {
        ApiException api => api.Message,
        HttpRequestException => "Can't reach SyvoLio. Trying again.",
        TimeoutException or OperationCanceledException => "SyvoLio is slow to answer. Trying again.",
        _ => ServerRetrying
    };

    /// <summary>
    /// The server's generic 5xx text, which promises another try, becomes a plain request to try
    /// later; any other server text is kept.
    /// </summary>
    internal static string Final(Exception error) => error switch
    {
        ApiException api => api.Message == ServerRetrying ? "SyvoLio had a problem. Please try again shortly." : api.Message,
        HttpRequestException => "Couldn't reach SyvoLio. Check your connection and try again.",
        TimeoutException or OperationCanceledException => "SyvoLio didn't answer in time. Please try again shortly.",
        _ => "SyvoLio had a problem. Please try again shortly."
    };
}
