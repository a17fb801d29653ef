namespace TalviVex.Helpers;

/// <summary>HTTP clients for calls to the cloud server, and a brief retry for network blips.</summary>
public static class OutboundHttp
{
    private const int Attempts = 3;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);

    public static HttpClient CreateClient(TimeSpan timeout) => new() { Timeout = timeout };

    /// <summary>
    /// Runs the call again on a transport failure (HttpRequestException, or a timeout while the
    /// caller's token is live) and rethrows the last one. Any other exception, and the caller's
    /// cancellation, pass straight through.
    /// </summary>
    public static async Task<T> WithRetryAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken, ILogger? logger = null)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await action(cancellationToken);
            }
            catch (Exception ex) when (attempt < Attempts
                && (ex is HttpRequestException || ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
            {
                logger?.LogDebug(ex, "Attempt {Attempt} failed; trying again", attempt);
                await Task.Delay(RetryDelay * attempt, cancellationToken);
            }
        }
    }
}
