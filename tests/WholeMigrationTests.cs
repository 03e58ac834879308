using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

/// <summary>Whole migrations started from the configuration page, against the sample shop.</summary>
public class WholeMigrationTests
{
    private const string Runs = "/Admin/ShopifyMigrationSettings/";

    /// <summary>What the migration writes into nopCommerce: one count per table.</summary>
    private const string Snapshot = @"SELECT string_agg(t || ':' || n, ' ' ORDER BY t) FROM (
        SELECT 'Product' t, count(*) n FROM ""Product"" WHERE NOT ""Deleted"" UNION ALL SELECT 'Category', count(*) FROM ""Category"" WHERE NOT ""Deleted""
        UNION ALL SELECT 'Customer', count(*) FROM ""Customer"" WHERE NOT ""Deleted""
        UNION ALL SELECT 'Order', count(*) FROM ""Order"" WHERE NOT ""Deleted"" UNION ALL SELECT 'Shipment', count(*) FROM ""Shipment"" s JOIN ""Order"" o ON o.""Id"" = s.""OrderId"" WHERE NOT o.""Deleted""
        UNION ALL SELECT 'Discount', count(*) FROM ""Discount"" UNION ALL SELECT 'GiftCard', count(*) FROM ""GiftCard"" UNION ALL SELECT 'Warehouse', count(*) FROM ""Warehouse""
        UNION ALL SELECT 'Topic', count(*) FROM ""Topic"" UNION ALL SELECT 'BlogPost', count(*) FROM ""BlogPost"" UNION ALL SELECT 'MenuItem', count(*) FROM ""MenuItem""
        UNION ALL SELECT 'Redirect', count(*) FROM ""ZENDATRA_ShopifyMigration_Redirect"") counts";

    /// <summary>
    /// The run read back is the newest one after the post, so the posted action must be what
    /// produced it; with wait false it is returned at once, possibly before any step has begun.
    /// </summary>
    private static async Task<MigrationRun> PostAsync(NopHost host, string action, bool wait = true)
    {
        await host.PostFormAsync(Runs + action);
        using var scope = host.Services.CreateScope();
        var run = (await host.Resolve<MigrationRunService>(scope).GetRecentRunsAsync(1, 1))[0];
        return wait ? await host.WaitAsync(run.Id) : run;
    }

    /// <summary>Waits until the run has started its steps.</summary>
    private static async Task WaitRunningAsync(NopHost host, int runId)
    {
        using var scope = host.Services.CreateScope();
        // Polls at most 100 times, 100 ms apart, about ten seconds, until the current step reaches
        // Locations; if that never happens it returns without failing and the caller's assertions
        // decide.
        for (var i = 0; i < 100 && (await host.Resolve<MigrationRunService>(scope).GetRunByIdAsync(runId)).CurrentStepTypeId < (int)MigrationStepType.Locations; i++)
            await Task.Delay(100);
    }

    private static async Task<NopHost> StartAsync(TestShop shop, bool everyStep = false)
    {
        var host = await NopHost.StartAsync(shop);
        using var scope = host.Services.CreateScope();
        // A second published language, de-DE, gives the translation steps a language to write
        // into.
        await host.Resolve<IRepository<Language>>(scope).InsertAsync(new Language { Name = "Deutsch", LanguageCulture = "de-DE", UniqueSeoCode = "de", Published = true, DisplayOrder = 2 });
        // One flag switches gift cards, translations and option translations on or off together,
        // so only the first test runs every step.
        await host.ConfigureAsync(settings => settings.ImportGiftCards = settings.ImportTranslations = settings.ImportOptionTranslations = everyStep);
        return host;
    }

    [Fact]
    public async Task EveryStepThenUndoSoftAndHardThenClearAndARunThatStartsCleanAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await StartAsync(shop, true);

        var run = await PostAsync(host, "StartRun?dryRun=false");

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        var steps = JsonNode.Parse(run.SummaryJson)!["steps"]!.AsArray();
        // With every optional import on, the summary must list 17 steps, each Completed with no
        // failed records.
        Assert.Equal(17, steps.Count);
        Assert.All(steps, step => Assert.Equal(("Completed", 0), (step!["status"]!.GetValue<string>(), step["failed"]!.GetValue<int>())));
        // Snapshot's string_agg orders by table name, which is why the expected counts read
        // alphabetically, for example BlogPost before Category.
        const string migrated = "BlogPost:3 Category:6 Customer:5 Discount:4 GiftCard:2 MenuItem:11 Order:2 Product:3 Redirect:23 Shipment:1 Topic:15 Warehouse:2";
        Assert.Equal(migrated, (await host.QueryAsync(Snapshot)).Single());
        var page = await host.Client.GetStringAsync(Runs + "Configure");
        Assert.Contains("<td>Products</td><td>Completed</td><td>3</td><td>3</td><td>3</td>", page);
        Assert.Contains("<td>Orders</td><td>Completed</td><td>2</td><td>2</td><td>2</td>", page);
        Assert.Contains("<td>Translations</td><td>Completed</td><td></td><td>12</td><td>12</td>", page);

        Assert.Equal(MigrationRunStatus.Completed, (await PostAsync(host, $"UndoRun?runId={run.Id}&hardDelete=false")).Status);
        // A soft undo only flags products and orders as Deleted, but it must empty the mapping
        // table so the next run starts without links to them.
        Assert.Empty(await host.QueryAsync(@"SELECT ""Id"" FROM ""Product"" WHERE NOT ""Deleted"" UNION ALL SELECT ""Id"" FROM ""Order"" WHERE NOT ""Deleted"" UNION ALL SELECT ""Id"" FROM ""ZENDATRA_ShopifyMigration_Map"""));
        var second = await PostAsync(host, "StartRun?dryRun=false");
        Assert.Equal(MigrationRunStatus.Completed, (await PostAsync(host, $"UndoRun?runId={second.Id}&hardDelete=true")).Status);
        // This count has no Deleted filter, so the 3 rows left are the ones the soft undo only
        // flagged; the hard undo removed the second run's rows outright.
        Assert.Equal(["3"], await host.QueryAsync(@"SELECT count(*) FROM ""Product"""));

        Assert.Equal(MigrationRunStatus.Completed, (await PostAsync(host, "ClearRun")).Status);
        var clean = await PostAsync(host, "StartRun?dryRun=false");
        Assert.Equal(MigrationRunStatus.Completed, clean.Status);
        // After ClearRun a fresh run must rebuild exactly the same counts as the first run.
        Assert.Equal(migrated, (await host.QueryAsync(Snapshot)).Single());
    }

    [Fact]
    public async Task DryRunExtractsLogsSamplesAndChangesNoDataAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await StartAsync(shop);
        var before = await host.QueryAsync(Snapshot);

        var run = await PostAsync(host, "StartRun?dryRun=true");

        Assert.Equal((MigrationRunMode.DryRun, MigrationRunStatus.Completed), (run.Mode, run.Status));
        // A dry run must leave every counted table as it was; only the log shows what would have
        // been imported.
        Assert.Equal(before, await host.QueryAsync(Snapshot));
        Assert.Contains(await host.QueryAsync($@"SELECT ""Message"" FROM ""ZENDATRA_ShopifyMigration_Log"" WHERE ""RunId"" = {run.Id}"),
            message => message.StartsWith("Dry run — 3 staged 'Product' row(s)"));
    }

    [Fact]
    public async Task PausedRunResumesWithoutDuplicatesAndCancelledRunEndsCancelledAsync()
    {
        // bulk operations that take a while, so that the pause and the cancel reach the runs before they end
        await using var shop = await TestShop.StartAsync("--Shopify:BulkDelayMilliseconds=500");
        await using var host = await StartAsync(shop);

        // Not waiting lets the pause arrive while the slowed bulk operations are still running.
        var run = await PostAsync(host, "StartRun?dryRun=false", false);
        await WaitRunningAsync(host, run.Id);
        await host.PostFormAsync($"{Runs}PauseRun?runId={run.Id}");
        Assert.Equal(MigrationRunStatus.Paused, (await host.WaitAsync(run.Id)).Status);
        await host.PostFormAsync($"{Runs}ResumeRun?runId={run.Id}");
        Assert.Equal(MigrationRunStatus.Completed, (await host.WaitAsync(run.Id)).Status);
        // Products 3 and orders 2 match a single full import; customers leave out only the admin
        // account. Equal counts show that resuming did not insert a second copy.
        Assert.Equal(["3|4|2"], await host.QueryAsync(@"SELECT (SELECT count(*) FROM ""Product"") || '|' || (SELECT count(*) FROM ""Customer"" WHERE ""Email"" <> 'admin@yourstore.com' OR ""Email"" IS NULL) || '|' || (SELECT count(*) FROM ""Order"")"));

        var cancelled = await PostAsync(host, "StartRun?dryRun=false", false);
        await WaitRunningAsync(host, cancelled.Id);
        await host.PostFormAsync($"{Runs}CancelRun?runId={cancelled.Id}");
        Assert.Equal(MigrationRunStatus.Cancelled, (await host.WaitAsync(cancelled.Id)).Status);
    }

    [Fact]
    public async Task RunCutOffByStoppingTheHostIsInterruptedAndResumedByTheWatchdogAfterRestartAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await StartAsync(shop);
        // The host is restarted mid-run, so the run is left without a live worker.
        var run = await PostAsync(host, "StartRun?dryRun=false", false);
        await WaitRunningAsync(host, run.Id);

        await host.RestartAsync(shop);

        // After the restart the run must be found Interrupted rather than still Running.
        Assert.Equal(MigrationRunStatus.Interrupted, (await host.WaitAsync(run.Id)).Status);
        using var scope = host.Services.CreateScope();
        var task = await host.Resolve<IScheduleTaskService>(scope).GetTaskByTypeAsync(ShopifyMigrationDefaults.WatchdogTask.Type);
        await host.Resolve<IScheduleTaskRunner>(scope).ExecuteAsync(task, true, true);
        Assert.Equal(MigrationRunStatus.Completed, (await host.WaitAsync(run.Id)).Status);
        // Three products means the resumed run added nothing twice.
        Assert.Equal(["3"], await host.QueryAsync(@"SELECT count(*) FROM ""Product"""));
    }

    [Fact]
    public async Task StepWhoseFailuresPassTheThresholdStopsWithItsMessageAsync()
    {
        await using var shop = await TestShop.StartAsync(data =>
        {
            // Adds 25 redirects whose paths carry a NUL character, and the test expects each of
            // them to fail. 25 failures pass 10% whenever fewer than 225 other redirects succeed:
            // 25 of 250 would be exactly 10%.
            for (var i = 0; i < 25; i++)
                data["urlRedirects"]!.AsArray().Add(new JsonObject { ["id"] = $"gid://shopify/UrlRedirect/{9000 + i}", ["path"] = $"/broken\0{i}", ["target"] = "/" });
        });
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(settings => settings.FailOnErrorThresholdPercent = 10);

        // Only the Redirects step runs here, started through the host rather than the
        // configuration page.
        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Redirects);

        // Passing the threshold fails the step, but the run as a whole still ends as
        // CompletedWithErrors.
        Assert.Equal(MigrationRunStatus.CompletedWithErrors, run.Status);
        using var scope = host.Services.CreateScope();
        var step = (await host.Resolve<MigrationRunService>(scope).GetStepsAsync(run.Id)).Single(item => item.StepType == MigrationStepType.Redirects);
        Assert.Equal(MigrationStepStatus.Failed, step.Status);
        Assert.Matches(@"^\d+ of \d+ records failed, above the 10% threshold\.$", step.LastError);
    }
}
