/*
 * Scheduled maintenance task that works only while the plugin is installed. It loads settings once
 * and runs three passes in a fixed order: it marks stale running runs as interrupted and may
 * restart one, sends a batch of pending password recovery messages, then prunes old logs and
 * staging rows. Each pass has its own try/catch, so a failure goes to the platform log and the
 * later passes still run. The interrupt pass reads the job runner's busy state before it changes
 * any run.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs
{
    public class MigrationWatchdogTask : IScheduleTask
    {
        protected readonly ILogger _logger;
        protected readonly IPluginService _pluginService;
        protected readonly MigrationJobRunner _jobRunner;
        protected readonly MigrationLogService _logService;
        protected readonly MigrationRunService _runService;
        protected readonly MigrationSettingsService _settingsService;
        protected readonly MigrationStagingService _stagingService;
        protected readonly PasswordRecoveryService _passwordRecoveryService;

        public MigrationWatchdogTask(
            ILogger logger,
            IPluginService pluginService,
            MigrationJobRunner jobRunner,
            MigrationLogService logService,
            MigrationRunService runService,
            MigrationSettingsService settingsService,
            MigrationStagingService stagingService,
            PasswordRecoveryService passwordRecoveryService)
        {
            _logger = logger;
            _pluginService = pluginService;
            _jobRunner = jobRunner;
            _logService = logService;
            _runService = runService;
            _settingsService = settingsService;
            _stagingService = stagingService;
            _passwordRecoveryService = passwordRecoveryService;
        }

        protected async Task ResumeInterruptedRunsAsync(ShopifyMigrationSettings settings)
        {
            var jobRunning = await _jobRunner.IsRunningAsync();
            // Clamped to 1–60 minutes, so a setting of 0 becomes 1 minute and 240 becomes 60.
            var staleAfter = TimeSpan.FromMinutes(Math.Clamp(settings.StaleAfterMinutes, 1, 60));

            foreach (var run in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Running))
            {
                // The run the runner is currently executing is never marked, even if it looks
                // stale.
                if (!MigrationRunService.IsStale(run, staleAfter) || _jobRunner.CurrentRunId == run.Id)
                    continue;

                // When the runner is busy but reports no current run id, stale runs stay Running,
                // since the active one cannot be told apart.
                if (jobRunning && _jobRunner.CurrentRunId == 0)
                    continue;

                run.Status = MigrationRunStatus.Interrupted;
                run.LastError = "Interrupted by watchdog.";
                await _runService.UpdateRunAsync(run);
                await _logService.LogAsync(settings, run.Id, (MigrationStepType)run.CurrentStepTypeId, MigrationLogLevel.Warning, run.LastError);
            }

            // Uses the busy state captured before the loop, so nothing is started if the runner
            // was already busy.
            if (!settings.AutoResumeAfterRestart || jobRunning)
                return;

            // Runs whose store settings are disabled are skipped. A failed start moves on to the
            // next candidate, and the break limits each execution to at most one started run.
            foreach (var run in await _runService.GetRunsByStatusAsync(MigrationRunStatus.Interrupted))
            {
                var storeSettings = await _settingsService.LoadAsync(run.StoreId);
                if (!storeSettings.Enabled)
                    continue;

                if (await _jobRunner.TryStartAsync(run.Id))
                {
                    await _logService.LogAsync(settings, run.Id, null, MigrationLogLevel.Info, "Watchdog resumed the interrupted run.");
                    break;
                }
            }
        }

        protected async Task DeleteOldDataAsync(ShopifyMigrationSettings settings)
        {
            // A retention of zero or less turns log pruning off. A value of 30 deletes entries
            // older than the current UTC time minus 30 days.
            if (settings.LogRetentionDays > 0)
                await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));

            // Staging cleanup is switched off separately, so logs are still pruned when staging
            // retention is zero.
            if (settings.StagingRetentionDays <= 0)
                return;

            foreach (var run in await _runService.GetFinishedRunsAsync(DateTime.UtcNow.AddDays(-settings.StagingRetentionDays)))
            {
                // Delete is issued only for runs that still have staging rows.
                if (await _stagingService.CountAsync(run.Id) > 0)
                    await _stagingService.DeleteByRunAsync(run.Id);
            }
        }

        public async Task ExecuteAsync()
        {
            var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(ShopifyMigrationDefaults.SystemName);
            // A missing descriptor and an uninstalled plugin both stop the task here.
            if (plugin?.Installed != true)
                return;

            var settings = await _settingsService.LoadAsync();

            try
            {
                await ResumeInterruptedRunsAsync(settings);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"{ShopifyMigrationDefaults.SystemName} watchdog: {ex.Message}", ex);
            }

            try
            {
                // Batch size is held to 1–10000 whatever the stored value.
                await _passwordRecoveryService.SendPendingAsync(Math.Clamp(settings.PasswordRecoveryBatchSize, 1, 10000));
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"{ShopifyMigrationDefaults.SystemName} password recovery: {ex.Message}", ex);
            }

            try
            {
                await DeleteOldDataAsync(settings);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"{ShopifyMigrationDefaults.SystemName} cleanup: {ex.Message}", ex);
            }
        }
    }
}
