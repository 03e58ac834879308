/*
 * Every request goes through QueryAsync. On each attempt it takes a token from GetTokenAsync and
 * waits in PaceAsync on the cost last reported for the same credentials. It then sends through
 * SendAsync and decides whether to return or retry. Tokens and cost readings live in two static
 * dictionaries keyed by a hash of shop domain, client id and client secret, so all instances in
 * the process share them. QueryDataAsync wraps QueryAsync and turns an unusable response into a
 * ShopifyApiException.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

/// <summary>
/// Sends GraphQL requests to the Shopify Admin API: the access token (given, or obtained through client credentials and
/// cached until it expires), throttle pacing from the reported query cost, and retries of throttled and failed requests.
/// </summary>
public partial class ShopifyGraphQlClient
{
    /// <summary>
    /// Takes the bulk query text as the $q variable and returns the created operation or
    /// userErrors.
    /// </summary>
    public const string BulkCreateQuery = @"mutation BulkCreate($q: String!) { bulkOperationRunQuery(query: $q) { bulkOperation { id status createdAt } userErrors { field message } } }";

    /// <summary>
    /// Needs an operation gid as $id and reads it through node. CurrentBulkGetQuery below needs no
    /// variables.
    /// </summary>
    public const string BulkGetQuery = @"query BulkGet($id: ID!) { node(id: $id) { ... on BulkOperation { id status errorCode createdAt completedAt objectCount rootObjectCount fileSize url partialDataUrl type query } } }";

    public const string CurrentBulkGetQuery = @"query CurrentBulk { currentBulkOperation(type: QUERY) { id status errorCode createdAt completedAt objectCount rootObjectCount fileSize url partialDataUrl type query } }";

    public const string BulkCancelQuery = @"mutation BulkCancel($id: ID!) { bulkOperationCancel(id: $id) { bulkOperation { id status } userErrors { field message } } }";

    /// <summary>
    /// Client-credential tokens by TokenKey. A configured access token is never stored here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ShopifyToken> _tokens = new();
    /// <summary>
    /// The last throttle reading per TokenKey. It is overwritten by every response that carries
    /// extensions.cost, and PaceAsync reads it before the next request with the same credentials.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CostInfo> _costs = new();

    protected readonly HttpClient _httpClient;

    public ShopifyGraphQlClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // The timeout is set on the injected client itself, so it applies to every request sent
        // through it.
        _httpClient.Timeout = TimeSpan.FromSeconds(ShopifyMigrationDefaults.RequestTimeoutSeconds);
    }

    /// <summary>
    /// Captures the first read_ or write_ word. Example: "Requires read_orders access" gives
    /// read_orders.
    /// </summary>
    [GeneratedRegex(@"\b((?:read|write)_[a-z_]+)\b")]
    private static partial Regex ScopeRegex();

    /// <summary>The scope named in an access-denied message, e.g. <c>read_orders</c>.</summary>
    public static string ParseRequiredScope(string message) =>
        string.IsNullOrEmpty(message) ? null : ScopeRegex().Match(message) is { Success: true } match ? match.Groups[1].Value : null;

    /// <summary>
    /// Longer text keeps its first maxLength characters plus an ellipsis, so the result is
    /// maxLength + 1 long. Null and empty text pass through unchanged.
    /// </summary>
    public static string Truncate(string text, int maxLength) =>
        string.IsNullOrEmpty(text) || text.Length <= maxLength ? text : text[..maxLength] + "…";

    public static string Truncate(string text) => Truncate(text, ShopifyMigrationDefaults.MaxLoggedBodyLength);

    /// <summary>A stable SHA-256 hex hash.</summary>
    public static string GetHash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty))).ToLowerInvariant();

    protected static string BaseUrl(ShopifyMigrationSettings settings) => "https://" + MigrationSettingsService.NormalizeShopDomain(settings.ShopDomain);

    /// <summary>
    /// Because the secret is part of the key, changing it gives a new token and pacing entry. The
    /// hash keeps the raw secret out of the dictionary key.
    /// </summary>
    protected static string TokenKey(ShopifyMigrationSettings settings) =>
        GetHash($"{MigrationSettingsService.NormalizeShopDomain(settings.ShopDomain)}|{settings.ClientId}|{settings.ClientSecret}");

    /// <summary>The access token: the configured one, else one obtained with the client credentials (cached until shortly before it expires).</summary>
    public virtual async Task<(ShopifyToken token, string error)> GetTokenAsync(ShopifyMigrationSettings settings, bool forceRefresh, CancellationToken cancellationToken)
    {
        // A configured token bypasses the cache and gets no ExpiresOnUtc. QueryAsync never
        // refreshes it and returns a 401 with it as is.
        if (!string.IsNullOrWhiteSpace(settings.AccessToken))
            return (new ShopifyToken { AccessToken = settings.AccessToken.Trim(), Source = ShopifyTokenSource.AccessToken, ReceivedOnUtc = DateTime.UtcNow }, null);

        if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
            return (null, "Neither an access token nor client credentials are configured.");

        var key = TokenKey(settings);
        // forceRefresh only skips this lookup. A newly obtained token still overwrites the entry
        // below.
        if (!forceRefresh && _tokens.TryGetValue(key, out var cached) && cached.ExpiresOnUtc > DateTime.UtcNow)
            return (cached, null);

        try
        {
            using var response = await _httpClient.PostAsync(BaseUrl(settings) + ShopifyMigrationDefaults.TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = settings.ClientId.Trim(),
                ["client_secret"] = settings.ClientSecret.Trim()
            }), cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // A refused request is returned as an error, not thrown, with the body cut to 500
            // characters.
            if (!response.IsSuccessStatusCode)
                return (null, $"Shopify refused the client credentials (HTTP {(int)response.StatusCode}): {Truncate(body, 500)}");

            using var document = JsonDocument.Parse(body);
            var json = document.RootElement;
            var received = DateTime.UtcNow;
            // With expires_in 3600, the token counts as valid for one hour minus
            // TokenLifetimeMargin. A missing or non-positive expires_in uses DefaultTokenLifetime
            // instead.
            var lifetime = ShopifyJson.Int(json, "expires_in") is > 0 and var seconds
                ? TimeSpan.FromSeconds(seconds) - ShopifyMigrationDefaults.TokenLifetimeMargin
                : ShopifyMigrationDefaults.DefaultTokenLifetime;
            var token = new ShopifyToken
            {
                AccessToken = ShopifyJson.Str(json, "access_token"),
                Scope = ShopifyJson.Str(json, "scope"),
                ReceivedOnUtc = received,
                ExpiresOnUtc = received + lifetime,
                Source = ShopifyTokenSource.ClientCredentials
            };
            // This is checked before caching, so an empty token never lands in _tokens.
            if (string.IsNullOrEmpty(token.AccessToken))
                return (null, "Shopify returned no access token.");

            _tokens[key] = token;
            return (token, null);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Timeouts and transport or JSON failures become an error. When the caller's token is
            // cancelled, none of them is caught and the exception propagates.
            return (null, $"Shopify could not be reached: {exception.Message}");
        }
    }

    /// <summary>Waits while the last reported cost shows too few points left for a request like the last one.</summary>
    protected static async Task PaceAsync(string key, CancellationToken cancellationToken)
    {
        // With no reading yet, or a reading without a restore rate, there is no wait.
        if (!_costs.TryGetValue(key, out var cost) || cost.RestoreRate <= 0)
            return;

        // Estimated points now: the last available count plus what has been restored since it was
        // measured. It is not capped at MaximumAvailable.
        var restored = cost.CurrentlyAvailable + (DateTime.UtcNow - cost.MeasuredOnUtc).TotalSeconds * cost.RestoreRate;
        var needed = Math.Min(cost.RequestedQueryCost, ShopifyMigrationDefaults.MaxQueryCost);
        if (restored >= needed)
            return;

        // Example: 20 points available, measured 2 s ago, restore rate 50 per second gives 120
        // points. A last request costing 150 needs 30 more, so it waits 0.6 s, at most
        // MaxThrottleWaitSeconds.
        var wait = Math.Min((needed - restored) / cost.RestoreRate, ShopifyMigrationDefaults.MaxThrottleWaitSeconds);
        await Task.Delay(TimeSpan.FromSeconds(wait), cancellationToken);
    }

    /// <summary>Sends a query and returns the whole response; throttled and failed requests are retried.</summary>
    public virtual async Task<GraphQlResponse> QueryAsync(ShopifyMigrationSettings settings, string query, IDictionary<string, object> variables = null, CancellationToken cancellationToken = default)
    {
        var apiVersion = string.IsNullOrWhiteSpace(settings.ApiVersion) ? ShopifyMigrationDefaults.DefaultApiVersion : settings.ApiVersion.Trim();
        var url = BaseUrl(settings) + string.Format(ShopifyMigrationDefaults.GraphQlEndpointFormat, apiVersion);
        // The body is serialized once and reused on every attempt. Null variables are written as
        // JSON null.
        var requestBody = JsonSerializer.Serialize(new { query, variables });
        var key = TokenKey(settings);
        // refreshed allows one token refresh per call. throttled counts throttle retries
        // separately from attempt.
        var refreshed = false;
        var throttled = 0;

        for (var attempt = 1; ; attempt++)
        {
            // The token is asked for on every attempt, so one removed after a 401 is fetched
            // again.
            var (token, tokenError) = await GetTokenAsync(settings, false, cancellationToken);
            if (token == null)
                return new GraphQlResponse { Url = url, RequestBody = requestBody, Error = tokenError };

            await PaceAsync(key, cancellationToken);

            var result = await SendAsync(url, requestBody, token.AccessToken, cancellationToken);
            // The reading is stored before any retry decision, so the pacing and throttle wait
            // below use the newest one.
            if (result.Cost != null)
                _costs[key] = result.Cost;

            // Only a client-credentials token is dropped and fetched anew, and only once per call.
            // This retry does use up an attempt, because the loop increments attempt on continue.
            if (result.StatusCode == (int)HttpStatusCode.Unauthorized && token.Source == ShopifyTokenSource.ClientCredentials && !refreshed)
            {
                refreshed = true;
                _tokens.TryRemove(key, out _);
                continue;
            }

            // Throttle retries undo the increment through attempt--, so they do not count against
            // MaxAttemptsPerRequest. Once throttled reaches MaxThrottledAttempts, the result falls
            // through: a 429 is returned, and so is a throttled 200.
            if ((result.IsThrottled || result.StatusCode == (int)HttpStatusCode.TooManyRequests) && ++throttled < ShopifyMigrationDefaults.MaxThrottledAttempts)
            {
                var cost = result.Cost;
                // Example: a requested cost of 200 with 50 available at 50 per second waits 3 s.
                // Without a reading it waits 1 s. Either way the wait is clamped to between 1 s
                // and MaxThrottleWaitSeconds.
                var wait = cost?.RestoreRate > 0 ? (cost.RequestedQueryCost - cost.CurrentlyAvailable) / cost.RestoreRate : 1;
                await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(wait, 1, ShopifyMigrationDefaults.MaxThrottleWaitSeconds)), cancellationToken);
                attempt--;
                continue;
            }

            // StatusCode 0 means SendAsync got no response. It and 5xx are retried; anything else,
            // including a second 401, is returned.
            var transient = result.StatusCode is 0 or >= 500;
            if (!transient || attempt >= ShopifyMigrationDefaults.MaxAttemptsPerRequest)
                return result;

            // The backoff doubles: 2 s after attempt 1, 4 s after attempt 2, and so on.
            await Task.Delay(TimeSpan.FromSeconds(Math.Pow(2, attempt)), cancellationToken);
        }
    }

    /// <summary>
    /// HTTP, JSON and timeout failures are reported through StatusCode, Error and IsSuccess on the
    /// returned response instead of being thrown, unless the caller's token is cancelled.
    /// </summary>
    protected virtual async Task<GraphQlResponse> SendAsync(string url, string requestBody, string accessToken, CancellationToken cancellationToken)
    {
        var result = new GraphQlResponse { Url = url, RequestBody = requestBody };
        var watch = Stopwatch.StartNew();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(requestBody, Encoding.UTF8, "application/json") };
            request.Headers.Add("X-Shopify-Access-Token", accessToken);
            request.Headers.TryAddWithoutValidation("User-Agent", ShopifyMigrationDefaults.UserAgent);
            request.Headers.Accept.ParseAdd("application/json");

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            result.StatusCode = (int)response.StatusCode;
            result.Body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The duration covers sending and reading the body, not the JSON parsing below.
            result.DurationMs = (int)watch.ElapsedMilliseconds;

            // A non-success response keeps its body but gets no Data, Errors or Cost, so a 429
            // leaves the previous throttle reading in place.
            if (!response.IsSuccessStatusCode)
            {
                result.Error = $"Shopify responded with HTTP {result.StatusCode}: {Truncate(result.Body, 500)}";
                return result;
            }

            using var document = JsonDocument.Parse(result.Body);
            var root = document.RootElement;
            // Clone keeps Data usable after the document is disposed at the end of the try block.
            result.Data = root.TryGetProperty("data", out var data) ? data.Clone() : default;
            // GraphQL errors are collected but do not clear IsSuccess, so a 200 with errors still
            // counts as a success here.
            foreach (var error in ShopifyJson.Arr(root, "errors"))
            {
                result.Errors.Add(new GraphQlError
                {
                    Message = ShopifyJson.Str(error, "message"),
                    Code = ShopifyJson.Str(error, "extensions.code"),
                    Path = string.Join(".", ShopifyJson.Arr(error, "path").Select(part => part.ToString()))
                });
            }

            // Missing cost values become 0. A RestoreRate of 0 makes PaceAsync and the throttle
            // wait ignore this reading.
            if (ShopifyJson.Get(root, "extensions.cost") is { } cost)
            {
                result.Cost = new CostInfo
                {
                    RequestedQueryCost = (double)(ShopifyJson.Dec(cost, "requestedQueryCost") ?? 0),
                    ActualQueryCost = (double)(ShopifyJson.Dec(cost, "actualQueryCost") ?? 0),
                    MaximumAvailable = (double)(ShopifyJson.Dec(cost, "throttleStatus.maximumAvailable") ?? 0),
                    CurrentlyAvailable = (double)(ShopifyJson.Dec(cost, "throttleStatus.currentlyAvailable") ?? 0),
                    RestoreRate = (double)(ShopifyJson.Dec(cost, "throttleStatus.restoreRate") ?? 0),
                    MeasuredOnUtc = DateTime.UtcNow
                };
            }

            result.IsSuccess = true;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // StatusCode stays 0 when no response arrived, which QueryAsync retries. A parse
            // failure after a 200 keeps StatusCode 200 and is returned without a retry.
            result.Error = $"Shopify request failed: {exception.Message}";
        }

        return result;
    }

    /// <summary>Sends a query and returns its <c>data</c>; GraphQL errors throw unless partial errors are allowed.</summary>
    public virtual async Task<JsonElement> QueryDataAsync(ShopifyMigrationSettings settings, string query, IDictionary<string, object> variables = null,
        bool allowPartialErrors = false, CancellationToken cancellationToken = default)
    {
        var response = await QueryAsync(settings, query, variables, cancellationToken);
        // It also throws when data is missing or not an object, even with allowPartialErrors. With
        // allowPartialErrors, errors next to an object data are tolerated and the data is
        // returned.
        if (!response.IsSuccess || response.Data.ValueKind != JsonValueKind.Object || response.Errors.Any() && !allowPartialErrors)
            throw new ShopifyApiException(response.ErrorMessage, response);

        return response.Data;
    }
}
