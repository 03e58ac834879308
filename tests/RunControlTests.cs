/*
 * Exercises the run controls on the settings page over HTTP: dry and normal start, undo, clear,
 * pause, cancel and resume. Each control redirects to the configure page's job panel, and
 * PostAndWaitAsync then waits on the newest run. Warehouse counts show what each run created or
 * removed. Runs are pushed into Running, Paused or Interrupted straight through the run service,
 * which gives the controls a run in each state.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class RunControlTests
{
    private const string Settings = "/Admin/ShopifyMigrationSettings/";

    /// <summary>Posts a run control and waits for the run it started (the newest).</summary>
    private static async Task<MigrationRun> PostAndWaitAsync(NopHost host, string action)
    {
        var response = await host.PostFormAsync(Settings + action);
        // A started run is reported by a redirect to the job panel anchor; the run's message
        // appears on that page.
        Assert.Equal($"{SettingsPageTests.Configure}#pnlZENDATRAJob", response.Headers.Location?.OriginalString);
        using var scope = host.Services.CreateScope();
        // The first of the recent runs is taken to be the one the control just started.
        return await host.WaitAsync((await host.Resolve<MigrationRunService>(scope).GetRecentRunsAsync(1, 1))[0].Id);
    }

    private static async Task<int> WarehouseCountAsync(NopHost host)
    {
        using var scope = host.Services.CreateScope();
        return (await host.Resolve<IRepository<Warehouse>>(scope).GetAllAsync()).Count;
    }

    [Fact]
    public async Task StartRunsTheStepsTheSettingsSelectThenUndoAndClearRemoveWhatRunsCreatedAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(settings =>
        {
            // Turns off every boolean Import flag except ImportLocations, so StartRun selects only
            // the locations step.
            foreach (var flag in typeof(ShopifyMigrationSettings).GetProperties().Where(property => property.Name.StartsWith("Import") && property.PropertyType == typeof(bool)))
                flag.SetValue(settings, flag.Name == nameof(ShopifyMigrationSettings.ImportLocations));
        });

        var dryRun = await PostAndWaitAsync(host, "StartRun?dryRun=true");
        // The dry run completes and records its selected steps, but it creates no warehouse.
        Assert.Equal((MigrationRunMode.DryRun, MigrationRunStatus.Completed, "Locations", 0), (dryRun.Mode, dryRun.Status, dryRun.SelectedSteps, await WarehouseCountAsync(host)));
        var run = await PostAndWaitAsync(host, "StartRun?dryRun=false");
        Assert.Equal((MigrationRunMode.Normal, MigrationRunStatus.Completed, 2), (run.Mode, run.Status, await WarehouseCountAsync(host)));
        var page = await host.Client.GetStringAsync(SettingsPageTests.Configure);
        Assert.Contains($"Run {run.Id} (Normal) has been started.", page);
        // The step row shows its name, its status and three counts, each 2 for the shop's two
        // locations.
        Assert.Contains($"<td>Locations</td><td>Completed</td><td>2</td><td>2</td><td>2</td>", page);
        Assert.Contains($"/Admin/ShopifyMigrationMap/List?runId={run.Id}", page);

        // Undo with hardDelete removes the run's warehouses and records the undone run's id in its
        // options JSON.
        var undo = await PostAndWaitAsync(host, $"UndoRun?runId={run.Id}&hardDelete=true");
        Assert.Equal((MigrationRunMode.Undo, MigrationRunStatus.Completed, 0), (undo.Mode, undo.Status, await WarehouseCountAsync(host)));
        Assert.Contains($"\"UndoRunId\": {run.Id}", undo.OptionsJson);
        // A fresh normal run recreates the warehouses so that Clear, which names no run, has
        // something to remove.
        await PostAndWaitAsync(host, "StartRun?dryRun=false");
        var clear = await PostAndWaitAsync(host, "ClearRun");
        Assert.Equal((MigrationRunMode.Clear, MigrationRunStatus.Completed, 0), (clear.Mode, clear.Status, await WarehouseCountAsync(host)));
    }

    [Fact]
    public async Task PauseCancelAndResumeActOnTheRunsStatusAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        using var scope = host.Services.CreateScope();
        var runService = host.Resolve<MigrationRunService>(scope);
        var settings = MigrationSettingsService.ToOptionsJson(await host.Resolve<MigrationSettingsService>(scope).LoadAsync());
        // Neither run is started by the job runner, so the controls act only on the stored
        // statuses.
        var running = await runService.CreateRunAsync(1, MigrationRunMode.Normal, shop.Domain, [MigrationStepType.Locations], settings);
        var paused = await runService.CreateRunAsync(1, MigrationRunMode.Normal, shop.Domain, [MigrationStepType.Locations], settings);
        running.Status = MigrationRunStatus.Running;
        await runService.UpdateRunAsync(running);
        paused.Status = MigrationRunStatus.Paused;
        paused.StartedOnUtc = DateTime.UtcNow;
        await runService.UpdateRunAsync(paused);

        // Pause and cancel on the Running run are recorded as requests, which are read back below
        // as (true, true).
        await host.PostFormAsync($"{Settings}PauseRun?runId={running.Id}");
        await host.PostFormAsync($"{Settings}CancelRun?runId={running.Id}");
        await host.PostFormAsync($"{Settings}ResumeRun?runId={paused.Id}");
        var resumed = await host.WaitAsync(paused.Id);
        // Once the run has completed, it can be neither resumed nor paused, and both refusals
        // appear as messages on the configure page.
        await host.PostFormAsync($"{Settings}ResumeRun?runId={paused.Id}");
        await host.PostFormAsync($"{Settings}PauseRun?runId={paused.Id}");

        Assert.Equal(MigrationRunStatus.Completed, resumed.Status);
        Assert.Equal((true, true), await runService.GetRequestsAsync(running.Id));
        var page = await host.Client.GetStringAsync(SettingsPageTests.Configure);
        Assert.Contains($"Run {paused.Id} cannot be resumed", page);
        Assert.Contains($"Run {paused.Id} is not running.", page);
        // An Interrupted run with a step in Extracting is cancelled outright, and both the run and
        // its step end as Cancelled.
        running.Status = MigrationRunStatus.Interrupted;
        await runService.UpdateRunAsync(running);
        var step = await runService.GetOrCreateStepAsync(running.Id, MigrationStepType.Locations);
        step.Status = MigrationStepStatus.Extracting;
        await runService.UpdateStepAsync(step);
        await host.PostFormAsync($"{Settings}CancelRun?runId={running.Id}");
        Assert.Equal(MigrationRunStatus.Cancelled, (await host.WaitAsync(running.Id)).Status);
        Assert.Equal(MigrationStepStatus.Cancelled, (await runService.GetStepsAsync(running.Id)).Single().Status);
    }
}
