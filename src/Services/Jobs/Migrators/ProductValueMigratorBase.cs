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

    protected abstract System.Threading.Tasks.Task<LoadResult> LoadValueAsync(MigrationContext context, string value);

    protected abstract bool IsActive(MigrationContext context);

    protected ProductValueMigratorBase(MigrationServices services) : base(services)
    {
    }

    protected async System.Threading.Tasks.Task<System.Collections.Generic.IList<string>> GetDistinctValuesAsync(MigrationContext context)
    {
        var values = new System.Collections.Generic.SortedSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var lastId = 0;
        while (true)
        {
            await CheckRequestsAsync(context);
            var batch = await _services.StagingService.GetBatchAsync(context.Run.Id, Domain.MigrationStepType.Products,
                new[] { Domain.ShopifyEntityType.Product }, lastId, 1000);
            if (!batch.Any())
                break;

            foreach (var staging in batch)
            {
                var value = GetValue(ShopifyJson.Parse(staging.Json))?.Trim();
                if (!string.IsNullOrEmpty(value))
                    values.Add(value);
            }

            lastId = batch.Last().Id;
        }

        return values.ToList();
    }

    public override async System.Threading.Tasks.Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        if (!IsActive(context))
            throw new MigrationStepSkippedException("Product type creation mode is disabled.");

        await EndExtractAsync(context, (await GetDistinctValuesAsync(context)).Count);
    }

    public override async System.Threading.Tasks.Task LoadAsync(MigrationContext context)
    {
        if (!IsActive(context))
            throw new MigrationStepSkippedException("Product type creation mode is disabled.");

        var step = context.Step;
        step.Status = Domain.MigrationStepStatus.Loading;
        step.Processed = 0;
        step.Succeeded = 0;
        step.Updated = 0;
        step.Skipped = 0;
        step.Failed = 0;
        await SaveStepAsync(context);
        foreach (var value in await GetDistinctValuesAsync(context))
        {
            await CheckRequestsAsync(context);
            try
            {
                switch ((await LoadValueAsync(context, value)).Outcome)
                {
                    case LoadOutcome.Inserted: step.Succeeded++; break;
                    case LoadOutcome.Updated: step.Updated++; break;
                    default: step.Skipped++; break;
                }
            }
            catch (System.Exception exception) when (exception is not System.OperationCanceledException)
            {
                step.Failed++;
                await LogAsync(context, Domain.MigrationLogLevel.Error, value + ": " + exception.Message, exception.ToString());
            }
            step.Processed++;
            if (step.Processed % 50 == 0)
                await SaveStepAsync(context);
        }
        await SaveStepAsync(context);
    }
}
