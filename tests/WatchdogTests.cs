/*
 * Seeds two runs, then runs the watchdog scheduled task once and checks both of its jobs. The
 * first run is left Running with an hour-old heartbeat. The second has been Completed for eight
 * days and still has a staging row and a 31-day-old log entry. The test expects the stale run to
 * be resumed to Completed, with its interruption and resume messages logged. It also expects the
 * finished run's staging rows and the old log entry to be gone.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class WatchdogTests
{
    [Fact]
    public async Task WatchdogInterruptsAndResumesStaleRunAndDeletesOldDataAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        using var scope = host.Services.CreateScope();
        var runService = host.Resolve<MigrationRunService>(scope);
        var stale = await runService.CreateRunAsync(1, MigrationRunMode.Normal, shop.Domain, [MigrationStepType.Locations], null);
        stale.Status = MigrationRunStatus.Running;
        // Backdating both the start and the heartbeat by an hour is what the test relies on for
        // the watchdog to treat this Running run as stale.
        stale.StartedOnUtc = stale.HeartbeatUtc = DateTime.UtcNow.AddHours(-1);
        await runService.UpdateRunAsync(stale);
        var finished = await runService.CreateRunAsync(1, MigrationRunMode.Normal, shop.Domain, [MigrationStepType.Locations], null);
        finished.Status = MigrationRunStatus.Completed;
        finished.FinishedOnUtc = DateTime.UtcNow.AddDays(-8);
        await runService.UpdateRunAsync(finished);
        // This staging row belongs to the run finished eight days ago, so its removal shows the
        // cleanup of finished runs.
        await host.Resolve<IRepository<MigrationStaging>>(scope).InsertAsync(new MigrationStaging { RunId = finished.Id, ShopifyGid = "gid://shopify/Location/1", Json = "{}" });
        await host.Resolve<IRepository<MigrationLog>>(scope).InsertAsync(new MigrationLog { RunId = finished.Id, Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-31) });

        var task = await host.Resolve<IScheduleTaskService>(scope).GetTaskByTypeAsync(ShopifyMigrationDefaults.WatchdogTask.Type);
        // The two flags force the task to run now and let a failure throw into the test.
        await host.Resolve<IScheduleTaskRunner>(scope).ExecuteAsync(task, true, true);
        // The resume goes on in the background, so the test waits for the run to settle before
        // reading its status.
        var resumed = await host.WaitAsync(stale.Id);

        Assert.Equal(MigrationRunStatus.Completed, resumed.Status);
        var messages = await host.QueryAsync($"SELECT \"Message\" FROM \"ZENDATRA_ShopifyMigration_Log\" WHERE \"RunId\" = {stale.Id}");
        Assert.Contains("Interrupted by watchdog.", messages);
        Assert.Contains("Watchdog resumed the interrupted run.", messages);
        Assert.Empty(await host.QueryAsync($"SELECT \"Id\" FROM \"ZENDATRA_ShopifyMigration_Staging\" WHERE \"RunId\" = {finished.Id}"));
        Assert.Empty(await host.QueryAsync("SELECT \"Id\" FROM \"ZENDATRA_ShopifyMigration_Log\" WHERE \"Message\" = 'old'"));
    }
}
