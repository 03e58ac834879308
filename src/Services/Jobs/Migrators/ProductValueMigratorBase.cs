/*
 * Shared workflow for steps that derive one entity per distinct string value found in the staged
 * Shopify products. GetDistinctValuesAsync pages through the run's staged product records and
 * collects the trimmed, non-empty values. ExtractAsync reports only their count, while LoadAsync
 * hands each value to the subclass's LoadValueAsync and tallies the outcome in the step counters.
 * Both entry points throw MigrationStepSkippedException when IsActive returns false.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public abstract class ProductValueMigratorBase : EntityMigratorBase
{
    protected abstract string GetValue(JsonElement product);

    protected abstract Task<LoadResult> LoadValueAsync(MigrationContext context, string value);

    protected abstract bool IsActive(MigrationContext context);

    protected ProductValueMigratorBase(MigrationServices services) : base(services)
    {
    }

    protected async Task<IList<string>> GetDistinctValuesAsync(MigrationContext context)
    {
        // The set ignores case, so "Shirts" and "shirts" collapse into one entry, the first one
        // seen. The result comes out sorted.
        var values = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var lastId = 0;
        while (true)
        {
            await CheckRequestsAsync(context);
            // Fetches batches of up to 1000 records after lastId; an empty batch ends the loop.
            var batch = await _services.StagingService.GetBatchAsync(context.Run.Id, MigrationStepType.Products,
                new[] { ShopifyEntityType.Product }, lastId, 1000);
            if (!batch.Any())
                break;

            foreach (var staging in batch)
            {
                var value = GetValue(ShopifyJson.Parse(staging.Json))?.Trim();
                if (!string.IsNullOrEmpty(value))
                    values.Add(value);
            }

            // The last record's Id becomes the cursor for the next request.
            lastId = batch.Last().Id;
        }

        return values.ToList();
    }

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        if (!IsActive(context))
            throw new MigrationStepSkippedException("Product type creation mode is disabled.");

        await EndExtractAsync(context, (await GetDistinctValuesAsync(context)).Count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        if (!IsActive(context))
            throw new MigrationStepSkippedException("Product type creation mode is disabled.");

        // All counters are reset before loading, so a rerun of the step counts from zero.
        var step = context.Step;
        step.Status = MigrationStepStatus.Loading;
        step.Processed = 0;
        step.Succeeded = 0;
        step.Updated = 0;
        step.Skipped = 0;
        step.Failed = 0;
        await SaveStepAsync(context);
        foreach (var value in await GetDistinctValuesAsync(context))
        {
            await CheckRequestsAsync(context);
            // Cancellation propagates. Any other failure is counted and logged with the value, and
            // loading moves on to the next value.
            try
            {
                // Inserted counts as succeeded; any outcome other than Inserted or Updated counts
                // as skipped.
                switch ((await LoadValueAsync(context, value)).Outcome)
                {
                    case LoadOutcome.Inserted: step.Succeeded++; break;
                    case LoadOutcome.Updated: step.Updated++; break;
                    default: step.Skipped++; break;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                step.Failed++;
                await LogAsync(context, MigrationLogLevel.Error, value + ": " + exception.Message, exception.ToString());
            }
            step.Processed++;
            // Progress is saved every 50 values, for example after the 50th and the 100th. The
            // save after the loop covers the remainder.
            if (step.Processed % 50 == 0)
                await SaveStepAsync(context);
        }
        await SaveStepAsync(context);
    }
}
