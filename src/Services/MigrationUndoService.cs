using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Blogs;
using Nop.Services.Common;
using Nop.Services.Media;
using Nop.Services.Menus;
using Nop.Services.Shipping;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Removes what a migration run created, by walking its map rows, latest kinds first; entities the run only
/// matched or updated are left in place, and only their map rows go.
/// </summary>
public class MigrationUndoService
{
    protected readonly IAddressService _addressService;
    protected readonly IBlogService _blogService;
    protected readonly IMenuService _menuService;
    protected readonly IPictureService _pictureService;
    protected readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
    protected readonly IRepository<UrlRecord> _urlRecordRepository;
    protected readonly ITopicService _topicService;
    protected readonly IWarehouseService _warehouseService;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationMapService _mapService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationRunService _runService;

    public MigrationUndoService(IAddressService addressService,
        IBlogService blogService,
        IMenuService menuService,
        IPictureService pictureService,
        IRepository<LocalizedProperty> localizedPropertyRepository,
        IRepository<UrlRecord> urlRecordRepository,
        ITopicService topicService,
        IWarehouseService warehouseService,
        MigrationLogService logService,
        MigrationMapService mapService,
        MigrationRedirectService redirectService,
        MigrationRunService runService)
    {
        _addressService = addressService;
        _blogService = blogService;
        _menuService = menuService;
        _pictureService = pictureService;
        _localizedPropertyRepository = localizedPropertyRepository;
        _urlRecordRepository = urlRecordRepository;
        _topicService = topicService;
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

            // content: topics, blog posts with comments, article images, menus and their items
            case nameof(Topic):
                if (await _topicService.GetTopicByIdAsync(map.NopEntityId) is { } topic)
                {
                    await _topicService.DeleteTopicAsync(topic);
                    await DeleteDependantsAsync(nameof(Topic), topic.Id);
                }
                break;
            case nameof(BlogPost):
                if (await _blogService.GetBlogPostByIdAsync(map.NopEntityId) is { } post)
                {
                    await _blogService.DeleteBlogPostAsync(post);
                    await DeleteDependantsAsync(nameof(BlogPost), post.Id);
                }
                break;
            case nameof(BlogComment):
                if (await _blogService.GetBlogCommentByIdAsync(map.NopEntityId) is { } comment)
                    await _blogService.DeleteBlogCommentAsync(comment);
                break;
            case ShopifyMigrationDefaults.UrlRecord.Picture:
                if (await _pictureService.GetPictureByIdAsync(map.NopEntityId) is { } picture)
                    await _pictureService.DeletePictureAsync(picture);
                break;
            case nameof(Menu):
                var menu = await _menuService.GetMenuByIdAsync(map.NopEntityId);
                if (menu == null)
                    break;

                if (hardDelete)
                {
                    await _menuService.DeleteMenuAsync(menu);
                    await DeleteDependantsAsync(nameof(Menu), menu.Id);
                }
                else
                {
                    menu.Deleted = true;
                    await _menuService.UpdateMenuAsync(menu);
                }
                break;
            case nameof(MenuItem):
                // an item may be gone with its menu or parent already; its localized values go all the same
                if (await _menuService.GetMenuItemByIdAsync(map.NopEntityId) is { } menuItem)
                    await _menuService.DeleteMenuItemAsync(menuItem);
                await DeleteDependantsAsync(nameof(MenuItem), map.NopEntityId);
                break;
        }
    }

    /// <summary>Removes the slugs and localized values of a deleted entity.</summary>
    protected virtual async Task DeleteDependantsAsync(string entityName, int entityId)
    {
        await _urlRecordRepository.DeleteAsync(record => record.EntityName == entityName && record.EntityId == entityId);
        await _localizedPropertyRepository.DeleteAsync(property => property.LocaleKeyGroup == entityName && property.EntityId == entityId);
    }

    /// <summary>Puts back what a run changed on an entity it did not create: a menu's published state, a topic's body.</summary>
    protected virtual async Task RestoreEntityAsync(MigrationMap map)
    {
        if (string.IsNullOrEmpty(map.ExtraJson) || JsonNode.Parse(map.ExtraJson) is not JsonObject extra)
            return;

        switch (map.NopEntityName)
        {
            case nameof(Menu) when extra["published"] is JsonValue published:
                if (await _menuService.GetMenuByIdAsync(map.NopEntityId) is { } menu)
                {
                    menu.Published = published.GetValue<bool>();
                    await _menuService.UpdateMenuAsync(menu);
                }
                break;
            case nameof(Topic) when extra["originalBody"] is JsonValue originalBody:
                if (await _topicService.GetTopicByIdAsync(map.NopEntityId) is { } topic)
                {
                    topic.Body = originalBody.GetValue<string>();
                    await _topicService.UpdateTopicAsync(topic);
                }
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
                        else
                            await RestoreEntityAsync(map);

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
