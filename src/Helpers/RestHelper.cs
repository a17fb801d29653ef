using TalviVex.Models;

namespace TalviVex.Helpers;

/// <summary>Forwards local calls to the cloud server.</summary>
public interface IRestHelper
{
    /// <summary>Fetches url and hands its body to the caller as the file fileName (its last segment).</summary>
    Task<IResult> Download(string url, string fileName, CancellationToken cancellationToken);

    /// <summary>Posts body as JSON to Config.ServerUrl + path and returns the server's answer.</summary>
    Task<ApiResponseBase> Post<T>(string path, T body, CancellationToken cancellationToken);
}

public class RestHelper : IRestHelper
{
    private readonly HttpClient _http = OutboundHttp.CreateClient(TimeSpan.FromMinutes(5));
    private readonly Config _config;

    public RestHelper(Config config)
    {
        _config = config;
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-QUATEZO-Proxy", AppVersion.Value);
    }

    public async Task<IResult> Download(string url, string fileName, CancellationToken cancellationToken)
    {
        // Streamed rather than buffered; the response is released with its content stream.
        var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            return Results.StatusCode((int)response.StatusCode);
        }

        var contentType = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
        return Results.Stream(await response.Content.ReadAsStreamAsync(cancellationToken), contentType, Path.GetFileName(fileName));
    }

    public async Task<ApiResponseBase> Post<T>(string path, T body, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(_config.ServerUrl + path, body, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ApiResponseBase>(cancellationToken) ?? new ApiResponseBase();
    }
}
