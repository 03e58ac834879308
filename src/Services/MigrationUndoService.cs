using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Removes what a migration run created, by walking its map rows, latest kinds first; entities the run only
/// matched or updated are left in place, and only their map rows go.
/// </summary>
public class MigrationUndoService
{
    protected readonly IAddressService _addressService;
    protected readonly IWarehouseService _warehouseService;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationMapService _mapService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationRunService _runService;

    public MigrationUndoService(IAddressService addressService,
        IWarehouseService warehouseService,
        MigrationLogService logService,
        MigrationMapService mapService,
        MigrationRedirectService redirectService,
        MigrationRunService runService)
    {
        _addressService = addressService;
        _warehouseService = warehouseService;
        _logService = logService;
        _mapService = mapService;
        _redirectService = redirectService;
        _runService = runService;
    }

    /// <summary>Deletes the nopCommerce entity a map row points at (soft where nopCommerce soft-deletes it, unless a hard delete is asked).</summary>
    protected virtual async Task DeleteEntityAsync(MigrationMap map, bool hardDelete)
    {
        switch (map.NopEntityName)
        {
            case nameof(Warehouse):
                var warehouse = await _warehouseService.GetWarehouseByIdAsync(map.NopEntityId);
                if (warehouse == null)
                    break;

                await _warehouseService.DeleteWarehouseAsync(warehouse);
                if (await _addressService.GetAddressByIdAsync(warehouse.AddressId) is { } address)
                    await _addressService.DeleteAddressAsync(address);
                break;
        }
    }

    /// <summary>Removes what the run created (run 0: every run) in the run's store; true when nothing failed.</summary>
    public virtual async Task<bool> RemoveAsync(MigrationContext context, int runId, bool hardDelete)
    {
        var succeeded = true;
        var types = Enum.GetValues<ShopifyEntityType>().OrderByDescending(type => (int)type).ToArray();

        foreach (var type in types)
        {
            var afterId = 0;
            while (true)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                var maps = await _mapService.GetForUndoAsync(runId, context.StoreId, [type], afterId, ShopifyMigrationDefaults.SqlInChunk);
                if (!maps.Any())
                    break;

                foreach (var map in maps)
                {
                    try
                    {
                        if (map.CreatedByPlugin)
                            await DeleteEntityAsync(map, hardDelete);

                        await _mapService.DeleteAsync(map);
                    }
                    catch (Exception exception)
                    {
                        succeeded = false;
                        await _logService.LogAsync(context.Settings, context.Run.Id, context.Run.Mode == MigrationRunMode.Undo ? MigrationStepType.Undo : MigrationStepType.Clear,
                            MigrationLogLevel.Error, $"{map.EntityType} {map.ShopifyGid}: {exception.Message}", exception.ToString(), map.EntityType, map.ShopifyGid, map.NopEntityId);
                    }
                }

                afterId = maps[^1].Id;
            }
        }

        await _redirectService.DeleteByRunAsync(runId, context.StoreId);
        return succeeded;
    }

    /// <summary>Removes what the run named in the undo run's options created.</summary>
    public virtual async Task<bool> UndoAsync(MigrationContext context)
    {
        var (undoRunId, hardDelete) = MigrationUndoOptions.Read(context.Run.OptionsJson);
        var undone = await _runService.GetRunByIdAsync(undoRunId);
        if (undone == null || undone.Mode is MigrationRunMode.Undo or MigrationRunMode.Clear)
        {
            await _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Undo, MigrationLogLevel.Error, $"Run {undoRunId} cannot be undone.");
            return false;
        }

        var succeeded = await RemoveAsync(context, undoRunId, hardDelete);
        await _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Undo, MigrationLogLevel.Info,
            $"Removed what run {undoRunId} created ({(hardDelete ? "hard" : "soft")} delete).");
        return succeeded;
    }
}
