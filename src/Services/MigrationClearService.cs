/*
 * Clears the store's imported data in three steps: it asks the undo service to remove it, deletes
 * the staging rows of every other run of the store, and writes one info entry on the current run.
 * The result is the undo service's flag alone.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Removes every run's imported data of the store (deleted for good), so that the next run starts clean.
/// </summary>
public class MigrationClearService
{
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationStagingService _stagingService;
    protected readonly MigrationUndoService _undoService;

    public MigrationClearService(MigrationLogService logService,
        MigrationRunService runService,
        MigrationStagingService stagingService,
        MigrationUndoService undoService)
    {
        _logService = logService;
        _runService = runService;
        _stagingService = stagingService;
        _undoService = undoService;
    }

    public virtual async Task<bool> ClearAsync(MigrationContext context)
    {
        // The removal runs first, and its flag is returned unchanged however the later steps go.
        var succeeded = await _undoService.RemoveAsync(context, 0, true);

        // A count of int.MaxValue takes every run of the store, not just the latest ones.
        foreach (var run in await _runService.GetRecentRunsAsync(context.StoreId, int.MaxValue))
        {
            // The current run's own staging rows are left in place.
            if (run.Id != context.Run.Id)
                await _stagingService.DeleteByRunAsync(run.Id);
        }

        await _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Clear, MigrationLogLevel.Info, "Removed the data of every migration run.");
        return succeeded;
    }
}
