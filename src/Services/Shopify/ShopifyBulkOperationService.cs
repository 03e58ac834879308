using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

/// <summary>
/// API exception with GraphQL-specific information
/// </summary>
public class ShopifyApiException : Exception
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ShopifyApiException"/> class.
    /// </summary>
    /// <param name="message">Message.</param>
    /// <param name="response">Response.</param>
    /// <param name="innerException">Inner exception.</param>
    public ShopifyApiException(string message, GraphQlResponse response = null, Exception innerException = null)
        : base(message, innerException)
    {
        Response = response;
        Errors = response?.Errors ?? [];
        RequiredScope = response?.RequiredScope;
    }
    /// <summary>
    /// Response.
    /// </summary>
    public GraphQlResponse Response { get; }
    /// <summary>
    /// Errors.
    /// </summary>
    public IList<GraphQlError> Errors { get; }
    /// <summary>
    /// Required scope.
    /// </summary>
    public string RequiredScope { get; }
    /// <summary>
    /// Is a throttle error.
    /// </summary>
    public bool IsThrottled => Response?.IsThrottled ?? false;
    /// <summary>
    /// Is a maximum cost exceeded error.
    /// </summary>
    public bool IsMaxCostExceeded => Response?.IsMaxCostExceeded ?? false;
    /// <summary>
    /// Is an access denied error.
    /// </summary>
    public bool IsAccessDenied => Response?.IsAccessDenied ?? false;
}

/// <summary>
/// Orchestrates a Shopify BULK_OPERATIONS export: start → poll to completion → stream the JSONL result into staging.
/// Bulk query text is irreducibly typed per entity, so callers pass it in — this service owns the protocol.
/// </summary>
/// <param name="stagingService">Staging service</param>
/// <param name="fileDownloader">File downloader</param>
/// <param name="client">Shopify GraphQL client</param>
public class ShopifyBulkOperationService(
        MigrationStagingService stagingService,
        ShopifyFileDownloader fileDownloader,
        ShopifyGraphQlClient client)
{
    /// <summary>
    /// Staging service.
    /// </summary>
    protected readonly MigrationStagingService _stagingService = stagingService;
    /// <summary>
    /// File downloader.
    /// </summary>
    protected readonly ShopifyFileDownloader _fileDownloader = fileDownloader;
    /// <summary>
    /// GraphQL client.
    /// </summary>
    protected readonly ShopifyGraphQlClient _client = client;

    /// <summary>
    /// Projects a <c>bulkOperation { … }</c> GraphQL element onto a <see cref="BulkOperationInfo"/>.
    /// </summary>
    /// <param name="element">Element.</param>
    protected static BulkOperationInfo ParseOperation(JsonElement? element)
    {
        if (!element.HasValue || element.Value.ValueKind != JsonValueKind.Object)
            return null;
        var operation = element.Value;
        return new BulkOperationInfo
        {
            Id = ShopifyJson.Str(operation, "id"),
            Status = ShopifyJson.Str(operation, "status"),
            ErrorCode = ShopifyJson.Str(operation, "errorCode"),
            ObjectCount = ShopifyJson.Long(operation, "objectCount") ?? 0,
            RootObjectCount = ShopifyJson.Long(operation, "rootObjectCount") ?? 0,
            FileSize = ShopifyJson.Long(operation, "fileSize") ?? 0,
            Url = ShopifyJson.Str(operation, "url"),
            PartialDataUrl = ShopifyJson.Str(operation, "partialDataUrl"),
            Query = ShopifyJson.Str(operation, "query"),
            CreatedAtUtc = ShopifyJson.Date(operation, "createdAt"),
            CompletedAtUtc = ShopifyJson.Date(operation, "completedAt")
        };
    }

    /// <summary>
    /// Whitespace-normalised query comparison
    /// </summary>
    /// <param name="first">First.</param>
    /// <param name="second">Second.</param>
    protected static bool IsSameQuery(string first, string second)
    {
        static string normalize(string query)
        {
            return string.Join(" ", query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;

        return string.Equals(normalize(first), normalize(second), StringComparison.Ordinal);
    }

    /// <summary>
    /// Poll interval.
    /// </summary>
    /// <param name="elapsed">Elapsed.</param>
    protected static TimeSpan GetPollInterval(TimeSpan elapsed)
    {
        if (elapsed < TimeSpan.FromMinutes(1))
            return ShopifyMigrationDefaults.BulkPollIntervalFast;

        if (elapsed >= TimeSpan.FromMinutes(10))
            return ShopifyMigrationDefaults.BulkPollIntervalLong;

        return ShopifyMigrationDefaults.BulkPollIntervalSlow;
    }

    /// <summary>
    /// Starts a bulk query. Only one bulk operation may run at a time per shop: when the start
    /// mutation is rejected because one is already in flight (a previous run that lost track of it,
    /// a cancel/timeout race, or a prior import on the same store), adopt that operation instead of
    /// failing — but only when it is actually running the same <paramref name="bulkQuery"/>.
    /// </summary>
    /// <param name="settings">Settings.</param>
    /// <param name="bulkQuery">Bulk query.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public virtual async Task<string> StartQueryAsync(ShopifyMigrationSettings settings, string bulkQuery, TimeSpan timeout, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            var data = await _client.QueryDataAsync(settings, ShopifyGraphQlClient.BulkCreateQuery, new Dictionary<string, object>
            {
                ["q"] = bulkQuery
            }, false, cancellationToken);
            var userErrors = ShopifyJson.Arr(data, "bulkOperationRunQuery.userErrors").Select(error => ShopifyJson.Str(error, "message")).Where(message => !string.IsNullOrEmpty(message)).ToList();
            var created = ShopifyJson.Str(data, "bulkOperationRunQuery.bulkOperation.id");
            if (!userErrors.Any() && !string.IsNullOrEmpty(created))
                return created;

            if (!userErrors.Any(message => message.Contains("already", StringComparison.OrdinalIgnoreCase) || message.Contains("in progress", StringComparison.OrdinalIgnoreCase)) || attempt >= 3)
                throw new ShopifyApiException("Shopify rejected the Bulk Operation: " + string.Join(" / ", userErrors.DefaultIfEmpty("Unknown error")));

            var running = await GetCurrentAsync(settings, cancellationToken);
            if (running != null && !running.IsFinished && IsSameQuery(running.Query, bulkQuery))
                return running.Id;

            if (running != null && !running.IsFinished)
                await WaitAsync(settings, running.Id, timeout, null, false, cancellationToken);
            else
                await Task.Delay(ShopifyMigrationDefaults.BulkPollIntervalSlow, cancellationToken);
        }
    }

    /// <summary>
    /// Gets a single bulk operation by id.
    /// </summary>
    /// <param name="settings">Settings.</param>
    /// <param name="id">Id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public virtual async Task<BulkOperationInfo> GetAsync(ShopifyMigrationSettings settings, string id, CancellationToken cancellationToken)
    {
        var data = await _client.QueryDataAsync(settings, ShopifyGraphQlClient.BulkGetQuery, new Dictionary<string, object> { ["id"] = id }, false, cancellationToken);
        return ParseOperation(ShopifyJson.Get(data, "node"));
    }

    /// <summary>
    /// Gets the shop's current bulk operation.
    /// </summary>
    /// <param name="settings">Settings.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public virtual async Task<BulkOperationInfo> GetCurrentAsync(ShopifyMigrationSettings settings, CancellationToken cancellationToken)
    {
        try
        {
            var data = await _client.QueryDataAsync(settings, ShopifyGraphQlClient.CurrentBulkGetQuery, null, false, cancellationToken);
            return ParseOperation(ShopifyJson.Get(data, "currentBulkOperation"));
        }
        catch (ShopifyApiException)
        {
            return null;
        }
    }

    /// <summary>
    /// Polls an operation until it finishes, the timeout elapses, or cancellation is requested.
    /// </summary>
    /// <param name="settings">Settings.</param>
    /// <param name="id">Id.</param>
    /// <param name="timeout">Timeout.</param>
    /// <param name="onPoll">Callback invoked with each poll result, e.g. to emit progress.</param>
    /// <param name="cancelOnTimeout">When the timeout elapses, cancel the still-running bulk operation so it does not leak past this run.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public virtual async Task<BulkOperationInfo> WaitAsync(ShopifyMigrationSettings settings, string id, TimeSpan timeout, Func<BulkOperationInfo, Task> onPoll, bool cancelOnTimeout, CancellationToken cancellationToken)
    {
        var started = DateTime.UtcNow;
        while (true)
        {
            var operation = await GetAsync(settings, id, cancellationToken) ??
                            throw new ShopifyApiException("Bulk operation not found or timed out: " + id);
            if (onPoll != null)
                await onPoll(operation);
            if (operation.IsFinished)
                return operation;

            var elapsed = DateTime.UtcNow - started;
            if (elapsed > timeout)
            {
                if (cancelOnTimeout)
                    await CancelAsync(settings, id, cancellationToken);
                throw new ShopifyApiException($"Bulk operation {id} did not finish (status: {operation.Status}) within {timeout.TotalMinutes:0} minutes." + (cancelOnTimeout ? " It was cancelled." : string.Empty));
            }
            await Task.Delay(GetPollInterval(elapsed), cancellationToken);
        }
    }

    /// <summary>
    /// Requests cancellation of a bulk operation (best effort).
    /// </summary>
    /// <param name="settings">Settings.</param>
    /// <param name="id">Id.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public virtual async Task CancelAsync(ShopifyMigrationSettings settings, string id, CancellationToken cancellationToken)
    {
        try
        {
            await _client.QueryDataAsync(settings, ShopifyGraphQlClient.BulkCancelQuery, new Dictionary<string, object> { ["id"] = id }, true, cancellationToken);
        }
        catch (ShopifyApiException)
        {
            // Cancel is best effort (the operation may already be finished in SHOPIFY).
        }
    }

    /// <summary>
    /// Streams a bulk result JSONL file into staging. The bulk line shape is NOT guaranteed to be
    /// <c>{ "id", "__parentId" }</c>: Product media/options are filtered sub-connections and
    /// ProductVariant's metafields can be filtered, so both live buckets must be recognized.
    /// Line numbers are assigned in result order — the importer re-sorts on those, so the ordering
    /// required by the pricelist/option semantics survives staging. Progress is reported every
    /// <c>StagingInsertBatch</c> inserted lines.
    /// </summary>
    /// <param name="url">Url.</param>
    /// <param name="runId">Run id.</param>
    /// <param name="stepType">Step type.</param>
    /// <param name="classify">Maps a JSONL line onto an entity and a staging grouping key (or a <c>null</c> entity to skip it).</param>
    /// <param name="onBatch">
    /// Optional callback invoked after each staging batch with the cumulative count of ROOT objects
    /// (staged lines with no parent gid, i.e. COUNT(*) WHERE ParentGid IS NULL — no double counting).
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public virtual async Task<int> DownloadToStagingAsync(string url, int runId, MigrationStepType stepType, Func<JsonElement, string, string, (ShopifyEntityType Entity, string ShopifyGid)> classify, Func<int, Task> onBatch, CancellationToken cancellationToken)
    {
        // Linked source: the overall cancellation token plus an idle timer covering the whole
        // download pipeline (download, stream, parse, staging insert). The timer is reset after
        // every line and every insert batch, so it measures inactivity, not total read time —
        // a stalled stream or a hung staging insert surfaces as a named timeout instead of an
        // opaque OperationCanceledException.
        var idleTimeout = TimeSpan.FromSeconds(ShopifyMigrationDefaults.BulkDownloadTimeoutSeconds);
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        idle.CancelAfter(idleTimeout);
        try
        {
            using var response = await _fileDownloader.GetFileAsync(url, idle.Token);
            await using var stream = await response.Content.ReadAsStreamAsync(idle.Token);
            using var reader = new StreamReader(stream, Encoding.UTF8);

            var batch = new List<MigrationStaging>();
            var lineNumber = 0;
            var roots = 0;
            string line;
            while ((line = await reader.ReadLineAsync(idle.Token)) != null)
            {
                idle.CancelAfter(idleTimeout);
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                var sortOrder = ++lineNumber;
                using var document = JsonDocument.Parse(line);
                var json = document.RootElement;
                var gid = ShopifyGid.Normalize(ShopifyJson.Str(json, "id"));
                var parentGid = ShopifyGid.Normalize(ShopifyJson.Str(json, "__parentId"));

                var (entity, shopifyGid) = classify(json, gid, parentGid);
                if (entity == ShopifyEntityType.Unknown)
                    continue;
                if (string.IsNullOrEmpty(parentGid))
                    roots++;

                batch.Add(new MigrationStaging
                {
                    RunId = runId,
                    StepType = stepType,
                    EntityType = entity,
                    ShopifyGid = StagingGid(shopifyGid ?? gid ?? $"{parentGid ?? "root"}#{sortOrder}"),
                    ParentGid = StagingGid(parentGid),
                    SortOrder = sortOrder,
                    Json = line,
                    Status = StagingStatus.Pending,
                    CreatedOnUtc = DateTime.UtcNow
                });

                if (batch.Count >= ShopifyMigrationDefaults.StagingInsertBatch)
                {
                    await _stagingService.InsertBatchAsync(batch);
                    batch.Clear();
                    if (onBatch != null)
                        await onBatch(roots);
                    idle.CancelAfter(idleTimeout);
                }
            }

            await _stagingService.InsertBatchAsync(batch);
            if (onBatch != null)
                await onBatch(roots);

            return roots;
        }
        catch (OperationCanceledException exception) when (idle.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new ShopifyApiException($"No data was received from Shopify for {ShopifyMigrationDefaults.BulkDownloadTimeoutSeconds} seconds (download/staging stalled).", null, exception);
        }
    }

    /// <summary>
    /// Maps a Shopify gid onto a stagable key (ASCII, ≤255 chars) by hashing the overlong ones.
    /// </summary>
    /// <param name="gid">Gid.</param>
    public static string StagingGid(string gid)
    {
        return string.IsNullOrEmpty(gid) || gid.Length <= ShopifyMigrationDefaults.GidMaxLength ? gid : "gid-hash:" + ShopifyGraphQlClient.GetHash(gid);
    }
}

/// <summary>
/// Bulk operation
/// </summary>
public class BulkOperationInfo
{
    /// <summary>
    /// Id.
    /// </summary>
    public string Id { get; set; }
    /// <summary>
    /// Status.
    /// </summary>
    public string Status { get; set; }
    /// <summary>
    /// Error code.
    /// </summary>
    public string ErrorCode { get; set; }
    /// <summary>
    /// Object count.
    /// </summary>
    public long ObjectCount { get; set; }
    /// <summary>
    /// Root object count.
    /// </summary>
    public long RootObjectCount { get; set; }
    /// <summary>
    /// File size.
    /// </summary>
    public long FileSize { get; set; }
    /// <summary>
    /// Download url to the JSONL file.
    /// </summary>
    public string Url { get; set; }
    /// <summary>
    /// Partial data url (set for FAILED operations).
    /// </summary>
    public string PartialDataUrl { get; set; }
    /// <summary>
    /// Query.
    /// </summary>
    public string Query { get; set; }
    /// <summary>
    /// Created at utc.
    /// </summary>
    public DateTime? CreatedAtUtc { get; set; }
    /// <summary>
    /// Completed at utc.
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
    /// <summary>
    /// Is finished.
    /// </summary>
    public bool IsFinished => Status is "COMPLETED" or "FAILED" or "CANCELED" or "EXPIRED";
    /// <summary>
    /// Is completed.
    /// </summary>
    public bool IsCompleted => Status == "COMPLETED";
}
