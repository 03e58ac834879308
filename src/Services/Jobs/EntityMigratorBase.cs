using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;

/// <summary>Shared building blocks for migration step implementations.</summary>
public abstract class EntityMigratorBase : IEntityMigrator
{
    protected readonly MigrationServices _services;

    protected EntityMigratorBase(MigrationServices services)
    {
        _services = services;
    }

    public abstract MigrationStepType StepType { get; }

    public virtual IEnumerable<string> RequiredScopes => MigrationSteps.GetRequiredScopes(StepType);

    public virtual MigrationStepType SourceStepType => StepType;

    public virtual ShopifyEntityType[]? RootEntityTypes => null;

    public virtual Task<int?> CountAsync(MigrationContext context) => Task.FromResult(context.GetCount(StepType).Count);

    public virtual async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        await EndExtractAsync(context);
    }

    public virtual Task LoadAsync(MigrationContext context) => Task.CompletedTask;

    public virtual Task PostLoadAsync(MigrationContext context) => Task.CompletedTask;

    #region Plumbing

    protected async Task SaveStepAsync(MigrationContext context)
    {
        await _services.RunService.UpdateStepAsync(context.Step);
        await HeartbeatAsync(context);
    }

    /// <summary>Persists the run's progress and reads the current pause / cancel requests, which a request may set meanwhile.</summary>
    protected async Task HeartbeatAsync(MigrationContext context)
    {
        (bool cancel, bool pause) = await _services.RunService.GetRequestsAsync(context.Run.Id);
        context.Run.CancelRequested = cancel;
        context.Run.PauseRequested = pause;
        context.Run.HeartbeatUtc = DateTime.UtcNow;
        context.LastHeartbeatUtc = DateTime.UtcNow;
        if (context.Step != null)
            context.Run.CurrentStepTypeId = context.Step.StepTypeId;

        await _services.RunService.UpdateProgressAsync(context.Run);
    }

    /// <summary>Poll-friendly request check that does not touch the database more than once every few seconds.</summary>
    protected async Task CheckRequestsAsync(MigrationContext context, bool force = false)
    {
        context.CancellationToken.ThrowIfCancellationRequested();

        if (!force && DateTime.UtcNow - context.LastRequestCheckUtc < TimeSpan.FromSeconds(5))
            return;

        context.LastRequestCheckUtc = DateTime.UtcNow;

        (bool cancel, bool pause) = await _services.RunService.GetRequestsAsync(context.Run.Id);

        if (cancel)
            throw new MigrationCancelledException();

        if (pause)
            throw new MigrationPausedException();
    }

    /// <summary>Stops the step when the failure rate exceeds the configured threshold once enough rows were processed.</summary>
    protected static void CheckErrorThreshold(MigrationContext context)
    {
        var step = context.Step;
        int threshold = context.Settings.FailOnErrorThresholdPercent;

        if (threshold <= 0 || threshold >= 100 || step.Processed < ShopifyMigrationDefaults.ErrorThresholdMinimumProcessed)
            return;

        var failurePercent = (decimal)step.Failed * 100 / step.Processed;
        if (failurePercent > threshold)
        {
            throw new MigrationStepAbortedException(
                $"{step.Failed} of {step.Processed} records failed, above the {threshold}% threshold.");
        }
    }

    protected Task LogAsync(
        MigrationContext context,
        MigrationLogLevel level,
        string message,
        string? details = null,
        ShopifyEntityType? entityType = null,
        string? shopifyGid = null,
        int nopEntityId = 0) =>
        _services.LogService.LogAsync(
            context.Settings,
            context.Run.Id,
            context.Step?.StepType,
            level,
            message,
            details,
            entityType,
            shopifyGid,
            nopEntityId);

    protected Task WarnAsync(MigrationContext context, string message, ShopifyEntityType? entityType = null, string? gid = null, int nopEntityId = 0) =>
        LogAsync(context, MigrationLogLevel.Warning, message, entityType: entityType, shopifyGid: gid, nopEntityId: nopEntityId);

    /// <summary>Logs a warning only once per step run.</summary>
    protected async Task WarnOnceAsync(MigrationContext context, string key, string message)
    {
        if (context.WarnedOnce.Add(key))
            await WarnAsync(context, message);
    }

    #endregion

    #region Extract helpers

    /// <summary>Marks an extract step as started. Preserves the resume point of a prior interrupted run.</summary>
    protected async Task BeginExtractAsync(MigrationContext context)
    {
        var step = context.Step;

        if (step.Status != MigrationStepStatus.Pending)
            return;

        step.Status = MigrationStepStatus.Extracting;
        step.StartedOnUtc ??= DateTime.UtcNow;
        step.Extracted = 0;
        step.ExtractCursor = null;
        step.BulkOperationId = null;
        step.Message = null;

        await SaveStepAsync(context);
    }

    protected async Task EndExtractAsync(MigrationContext context, int? extracted = null)
    {
        var step = context.Step;

        if (extracted.HasValue)
            step.Extracted = extracted.Value;

        step.Status = MigrationStepStatus.Extracted;
        step.Message = null;

        await SaveStepAsync(context);
    }

    /// <summary>True when a bulk operation should be used: an operation already in flight we are waiting on, or an estimated count above the bulk threshold.</summary>
    protected static bool ShouldUseBulk(MigrationContext context, MigrationStepType countStep)
    {
        var step = context.Step;

        if (step.ExtractCursor?.StartsWith("bulk:") == true)
            return true;

        if (step.Extracted > 0 || !string.IsNullOrEmpty(step.ExtractCursor))
            return false;

        (int? count, bool isBulk) = context.GetCount(countStep);

        if (isBulk)
            return true;

        if (count == null)
        {
            //  Collection types do not expose totalCount. The caller decides what is safe.
            return false;
        }

        if (count.Value > ShopifyMigrationDefaults.ForceBulkAbove)
            return true;

        return count.Value >= context.Settings.BulkThreshold;
    }

    protected static MigrationStaging NewRow(MigrationContext context, ShopifyEntityType entityType, string gid, string? parentGid, int sortOrder, string json) =>
        new()
        {
            RunId = context.Run.Id,
            StepType = context.Step.StepType,
            EntityType = entityType,
            ShopifyGid = ShopifyBulkOperationService.StagingGid(ShopifyGid.Normalize(gid)),
            ParentGid = ShopifyBulkOperationService.StagingGid(ShopifyGid.Normalize(parentGid)),
            SortOrder = sortOrder,
            Json = json ?? "{}",
            Status = StagingStatus.Pending,
            CreatedOnUtc = DateTime.UtcNow
        };

    /// <summary>
    /// Runs a bulk export, downloads its results into staging and returns the number of root rows written.
    /// Resumes an operation that is still running (for example after a restart) instead of starting a new one.
    /// </summary>
    protected async Task<int> ExtractBulkAsync(
        MigrationContext context,
        string bulkQuery,
        Func<JsonElement, string, string?, (ShopifyEntityType Type, string? Gid)> classify,
        string? phase = null,
        ShopifyEntityType[]? phaseTypes = null)
    {
        phase ??= StepType.ToString();
        var step = context.Step;
        var settings = context.Settings;
        var ct = context.CancellationToken;
        var timeout = TimeSpan.FromMinutes(Math.Max(5, settings.BulkOperationTimeoutMinutes));
        var phaseKey = "bulk:" + phase;

        //  Resume an operation that is still queued or running. A completed operation is kept
        //  for its URL only while the file has not expired, so a finished export does not have
        //  to be rebuilt after a restart. Starting a second bulk operation is not possible while
        //  one is in flight, and it would also discard work Shopify already did.
        BulkOperationInfo? operation = null;

        if (!string.IsNullOrEmpty(step.BulkOperationId) && step.ExtractCursor == phaseKey)
        {
            try
            {
                operation = await _services.BulkOperationService.GetAsync(settings, step.BulkOperationId, ct);
            }
            catch (ShopifyApiException)
            {
                operation = null;
            }

            if (operation?.IsFinished == true)
            {
                if (!operation.IsCompleted || step.BulkFileExpiresUtc < DateTime.UtcNow)
                    operation = null;
            }
        }

        //  An operation that fails with a transient error is started once more rather than
        //  surfacing as a failure.
        bool retried = false;

        while (true)
        {
            operation ??= await StartAndPollAsync();

            if (!operation.IsFinished)
            {
                operation = await _services.BulkOperationService.WaitAsync(
                    settings,
                    operation.Id,
                    timeout,
                    async polled =>
                    {
                        step.Message = $"{phase}: {polled.Status} ({polled.ObjectCount:N0} objects so far).";
                        await SaveStepAsync(context);
                        await CheckRequestsAsync(context);
                    },
                    true,
                    ct);
            }

            if (operation.IsCompleted)
                break;

            if (string.Equals(operation.ErrorCode, "ACCESS_DENIED", StringComparison.OrdinalIgnoreCase))
                throw new MigrationStepSkippedException(phase + " is not available to this app; it is migrated from storefront content instead.");

            if (retried || operation.ErrorCode is not ("INTERNAL_SERVER_ERROR" or "TIMEOUT"))
                break;

            retried = true;
            await WarnAsync(context, $"{phase} bulk operation {operation.Status} ({operation.ErrorCode}); starting once more.");
            operation = null;
        }

        //  A bulk operation that ran out of time still has a result file of everything it
        //  finished before stopping. Use the portion rather than losing the step.
        if (!operation.IsCompleted && !string.IsNullOrEmpty(operation.PartialDataUrl))
        {
            await WarnAsync(context, $"{phase} bulk operation {operation.Status} ({operation.ErrorCode}); using the partial result.");
            operation.Url = operation.PartialDataUrl;
        }
        else if (!operation.IsCompleted)
        {
            throw new ShopifyApiException($"{phase} bulk operation ended as {operation.Status}." +
                (string.IsNullOrEmpty(operation.ErrorCode) ? string.Empty : " " + operation.ErrorCode + "."));
        }

        //  Clear existing staging rows for this run + step before the results arrive.
        if (phaseTypes == null)
            await _services.StagingService.DeleteStepAsync(context.Run.Id, step.StepType);
        else
            await _services.StagingService.DeleteStepAsync(context.Run.Id, step.StepType, phaseTypes);

        //  Shopify deletes the result file after a while, so a run that outlives that has to
        //  run the operation again rather than trusting a stored URL.
        step.BulkFileUrl = operation.Url;
        step.BulkFileExpiresUtc = DateTime.UtcNow.Add(ShopifyMigrationDefaults.BulkFileLifetime);
        await SaveStepAsync(context);

        var roots = 0;

        if (!string.IsNullOrEmpty(operation.Url))
        {
            roots = await _services.BulkOperationService.DownloadToStagingAsync(
                operation.Url,
                context.Run.Id,
                step.StepType,
                classify,
                async (int count) =>
                {
                    step.Message = $"{phase}: staged {count:N0} records.";
                    await SaveStepAsync(context);
                    await CheckRequestsAsync(context);
                },
                ct);
        }

        step.Message = null;
        await SaveStepAsync(context);

        return roots;

        async Task<BulkOperationInfo> StartAndPollAsync()
        {
            var operationId = await _services.BulkOperationService.StartQueryAsync(settings, bulkQuery, timeout, ct);
            step.BulkOperationId = operationId;
            step.ExtractCursor = phaseKey;
            step.BulkFileUrl = null;
            step.BulkFileExpiresUtc = null;
            step.Message = $"{phase}: Shopify bulk operation started.";
            await SaveStepAsync(context);

            return new BulkOperationInfo { Id = operationId, Status = "CREATED" };
        }
    }

    /// <summary>Pages a connection directly, keeping the resume cursor updated so an interruption does not re-read from the start.</summary>
    protected async Task<int> ExtractPagedAsync(
        MigrationContext context,
        string query,
        string connectionPath,
        IDictionary<string, object?> variables = null,
        int pageSize = 100,
        Func<JsonElement, int, Task<IList<MigrationStaging>>> flatten = null,
        bool allowPartialErrors = false)
    {
        var step = context.Step;
        var roots = step.Extracted;

        //  The bulk: prefix is used while an operation is in flight; it is not a page cursor.
        if (step.ExtractCursor?.StartsWith("bulk:") == true)
            step.ExtractCursor = null;

        var replaceFirstPage = roots > 0 || !string.IsNullOrEmpty(step.ExtractCursor);

        while (true)
        {
            try
            {
                await foreach (var page in _services.PagedReader.ReadPagesAsync(
                                   context.Settings, query, connectionPath, variables, pageSize, step.ExtractCursor, allowPartialErrors, context.CancellationToken))
                {
                    var rows = new List<MigrationStaging>();

                    foreach (var node in page.Nodes)
                    {
                        rows.AddRange(await flatten(node, roots));
                        roots++;
                    }

                    //  A retried page that only partially committed before an interruption would
                    //  duplicate roots, so its rows are removed by GID before being written.
                    if (replaceFirstPage)
                    {
                        replaceFirstPage = false;

                        var pageGids = page.Nodes.Select(node => ShopifyBulkOperationService.StagingGid(ShopifyGid.Normalize(ShopifyJson.Str(node, "id"))!)).ToList();
                        var removed = await _services.StagingService.DeleteByGidsAsync(context.Run.Id, step.StepType, pageGids);

                        if (removed > 0)
                            await LogAsync(context, MigrationLogLevel.Info, $"Replaced {removed} rows from a partially completed page.");
                    }

                    await _services.StagingService.InsertBatchAsync(rows);

                    step.Extracted = roots;
                    step.ExtractCursor = page.EndCursor;
                    step.Message = $"Read {roots:N0} records.";
                    await SaveStepAsync(context);
                    await CheckRequestsAsync(context);
                }

                return roots;
            }
            catch (ShopifyApiException ex) when (ex.IsMaxCostExceeded && pageSize > 1)
            {
                //  A page can cost more than the query-cost ceiling even though a smaller one
                //  would not. Retry the page at half the size instead.
                pageSize = Math.Max(1, pageSize / 2);
                await LogAsync(context, MigrationLogLevel.Info, $"Page was too expensive; retrying with {pageSize}");
            }
        }
    }

    /// <summary>
    /// Pages the data directly unless bulk is requested and, when paging is rejected for cost,
    /// falls back to a bulk export of the same data rather than failing the step.
    /// </summary>
    protected async Task<int> ExtractWithFallbackAsync(MigrationContext context, bool useBulk, Func<Task<int>> bulk, Func<Task<int>> paged)
    {
        if (useBulk)
            return await bulk();

        try
        {
            return await paged();
        }
        catch (ShopifyApiException ex) when (ex.IsMaxCostExceeded)
        {
            //  Paging was rejected even at the smallest page size. Export the same data in
            //  bulk instead of failing the step.
            await LogAsync(context, MigrationLogLevel.Info, "Paging was too expensive; exporting in bulk instead.");

            await _services.StagingService.DeleteStepAsync(context.Run.Id, context.Step.StepType);
            context.Step.Extracted = 0;
            context.Step.ExtractCursor = null;

            await SaveStepAsync(context);

            return await bulk();
        }
    }

    /// <summary>Classifies a bulk-export line using the GID, with an optional parent pointer for children.</summary>
    protected static (ShopifyEntityType Type, string? Gid) ClassifyByGid(JsonElement line, string? gid, string? parentGid, ShopifyEntityType fallback)
    {
        var type = ShopifyGid.ToEntityType(gid, parentGid, fallback);
        return (type, gid);
    }

    #endregion

    #region Load helpers

    /// <summary>
    /// Generic load loop: reads pending staging rows of types this step owns, builds them with the supplied delegate, records the outcome and keeps the resume point up to date.
    /// </summary>
    protected async Task LoadRootsAsync(
        MigrationContext context,
        ShopifyEntityType[] rootTypes,
        int batchSize,
        Func<IList<MigrationStaging>, Task>? prepareBatch,
        Func<MigrationStaging, JsonElement, Task<LoadResult>> loadOne,
        MigrationStepType? sourceStep = null)
    {
        var step = context.Step;

        if (step.Status != MigrationStepStatus.Loading)
        {
            step.Status = MigrationStepStatus.Loading;
            step.Message = null;
            await SaveStepAsync(context);
        }

        while (true)
        {
            await CheckRequestsAsync(context, force: true);

            var batch = await _services.StagingService.GetPendingBatchAsync(
                context.Run.Id,
                sourceStep ?? step.StepType,
                rootTypes,
                step.LastStagingId,
                batchSize);

            if (!batch.Any())
                break;

            if (prepareBatch != null)
                await prepareBatch(batch);

            var processed = new List<MigrationStaging>();

            try
            {
                foreach (var row in batch)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();

                    try
                    {
                        var raw = ShopifyJson.Parse(row.Json);
                        var result = await loadOne(row, raw);

                        row.NopEntityId = result.NopEntityId;
                        row.Error = result.Message;

                        switch (result.Outcome)
                        {
                            case LoadOutcome.Inserted:
                                row.Status = StagingStatus.Loaded;
                                step.Succeeded++;
                                break;
                            case LoadOutcome.Updated:
                                row.Status = StagingStatus.Loaded;
                                step.Updated++;
                                break;
                            default:
                                row.Status = StagingStatus.Skipped;
                                step.Skipped++;
                                break;
                        }
                    }
                    catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (MigrationStepSkippedException)
                    {
                        //  A skip decided while preparing the step is not a record failure; it
                        //  has to reach the runner untouched or the step is marked failed.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        row.Status = StagingStatus.Failed;
                        row.Error = ex.Message;
                        step.Failed++;

                        await LogAsync(
                            context,
                            MigrationLogLevel.Error,
                            $"{row.EntityType} {row.ShopifyGid}: {ex.Message}",
                            ex + Environment.NewLine + Environment.NewLine + ShopifyGraphQlClient.Truncate(row.Json),
                            row.EntityType,
                            row.ShopifyGid);
                    }

                    step.Processed++;
                    step.LastStagingId = row.Id;
                    processed.Add(row);

                    if (DateTime.UtcNow - context.LastHeartbeatUtc > ShopifyMigrationDefaults.HeartbeatInterval)
                        await HeartbeatAsync(context);
                }
            }
            finally
            {
                //  Always persist what was processed; a cancellation or threshold abort must not re-run rows.
                await _services.StagingService.UpdateAsync(processed);
                await SaveStepAsync(context);
            }

            //  Checked after the batch is recorded so the failed rows remain on the staging table for review.
            CheckErrorThreshold(context);
        }
    }

    /// <summary>True when the resource should be created or updated given an existing mapping and the Shopify update timestamp.</summary>
    protected static bool ShouldUpdate(MigrationContext context, MigrationMap? map, DateTime? updatedAtUtc, string? contentHash)
    {
        if (map == null || string.IsNullOrEmpty(map.ContentHash))
            return true;

        if (!context.Settings.OverwriteExisting)
            return false;

        if (context.Settings.UpdateOnlyChanged && map.ShopifyUpdatedAtUtc.HasValue && updatedAtUtc.HasValue &&
            updatedAtUtc.Value <= map.ShopifyUpdatedAtUtc.Value && string.Equals(map.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>Publishes the entity to the target store when store limiting is enabled.</summary>
    protected async Task SaveStoreMappingAsync<TEntity>(MigrationContext context, TEntity entity)
        where TEntity : BaseEntity, Nop.Core.Domain.Stores.IStoreMappingSupported
    {
        if (!context.Settings.LimitToTargetStore || !entity.LimitedToStores)
            return;

        await _services.StoreMappingService.SaveStoreMappingsAsync(entity, new[] { context.StoreId });
    }

    /// <summary>Converts an amount from the snapshot's currency to the primary store currency.</summary>
    protected async Task<decimal> ToPrimaryAsync(MigrationContext context, decimal amount)
    {
        var rate = await context.GetOrAddAsync("rate|primary", async () =>
        {
            if (context.ShopCurrency == null || context.PrimaryCurrency == null || context.ShopCurrency.Id == context.PrimaryCurrency.Id)
                return 1m;

            return await _services.CurrencyService.ConvertToPrimaryStoreCurrencyAsync(1m, context.ShopCurrency);
        });

        return MoneyHelper.Round(amount * rate);
    }

    /// <summary>True when the snapshot currency could not be resolved and the configured policy blocks that.</summary>
    protected static bool IsCurrencyBlocked(MigrationContext context)
    {
        return context.ShopCurrency == null &&
               context.Settings.UnknownCurrencyMode == UnknownCurrencyMode.FailStep &&
               !string.IsNullOrEmpty(context.Shop?.CurrencyCode) &&
               !string.Equals(context.Shop.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Images

    /// <summary>Downloads the given image URLs with bounded parallelism, returning the bytes and content type for each resolved URL.</summary>
    protected async Task<IDictionary<string, (byte[]? Data, string? MimeType, string? Error)>> DownloadImagesAsync(
        MigrationContext context,
        IEnumerable<string> urls)
    {
        var maxBytes = context.Settings.SkipImagesLargerThanMb > 0
            ? (long)context.Settings.SkipImagesLargerThanMb * 1024 * 1024
            : 0;

        using var gate = new SemaphoreSlim(Math.Clamp(context.Settings.ImageDownloadParallelism, 1, 16));

        var tasks = urls
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct()
            .Select(async url =>
            {
                await gate.WaitAsync(context.CancellationToken);
                try
                {
                    return (url, await _services.FileDownloader.DownloadAsync(url, maxBytes, context.CancellationToken));
                }
                finally
                {
                    gate.Release();
                }
            })
            .ToList();

        var results = await Task.WhenAll(tasks);

        return results.ToDictionary(item => item.url, item => item.Item2);
    }

    /// <summary>Inserts an nopCommerce picture from already-downloaded bytes. The caller decides what to do with a download failure.</summary>
    protected async Task<Nop.Core.Domain.Media.Picture> InsertPictureAsync(byte[] bytes, string mimeType, string? name, string? alt)
    {
        var seo = await _services.PictureService.GetPictureSeNameAsync(CommonHelper.EnsureMaximumLength(name ?? "shopify-image", 100));
        alt = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(alt), 500);

        return await _services.PictureService.InsertPictureAsync(bytes, mimeType, seo, alt, alt);
    }

    #endregion
}
