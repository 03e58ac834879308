namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

/// <summary>Downloads Shopify files: bulk result files and media.</summary>
public class ShopifyFileDownloader
{
    protected readonly HttpClient _httpClient;

    public ShopifyFileDownloader(HttpClient httpClient)
    {
        _httpClient = httpClient;
        _httpClient.Timeout = TimeSpan.FromSeconds(ShopifyMigrationDefaults.BulkDownloadTimeoutSeconds);
    }

    /// <summary>Starts a download; the caller reads the content as a stream and disposes the response.</summary>
    public virtual async Task<HttpResponseMessage> GetFileAsync(string url, CancellationToken cancellationToken)
    {
        var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new ShopifyApiException($"The download of {url} failed with HTTP {(int)response.StatusCode}.");
        }

        return response;
    }

    /// <summary>Downloads a file; a failure or a file above <paramref name="maxBytes"/> (0: no limit) is returned as an error.</summary>
    public virtual async Task<(byte[]? Bytes, string? MimeType, string? Error)> DownloadAsync(string url, long maxBytes, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await GetFileAsync(url, cancellationToken);
            if (maxBytes > 0 && response.Content.Headers.ContentLength > maxBytes)
                return (null, null, $"{url} is larger than {maxBytes} bytes.");

            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            if (maxBytes > 0 && bytes.Length > maxBytes)
                return (null, null, $"{url} is larger than {maxBytes} bytes.");

            return (bytes, response.Content.Headers.ContentType?.MediaType, null);
        }
        catch (Exception exception) when (exception is HttpRequestException or ShopifyApiException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return (null, null, exception.Message);
        }
    }
}
