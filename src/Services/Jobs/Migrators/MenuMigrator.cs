/*
 * Imports the shop's navigation menus into nopCommerce menus in two phases. ExtractAsync pages the
 * Shopify menus into staging rows, replacing the rows staged earlier for this step. LoadAsync
 * hands each staged row to LoadMenuAsync, which creates or updates the menu and then rebuilds its
 * item tree depth first through SaveItemsAsync. FillItemAsync picks a route, entity or URL target
 * for each item, and GetShopPath decides whether a URL belongs to the shop so it can be rewritten
 * through a migration redirect. The migration map ties Shopify GIDs to nopCommerce ids, and items
 * that have left the Shopify menu are deleted after the tree is saved.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Domain.Menus;
using Nop.Services.Menus;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>Imports the storefront root menus with their nested item trees.</summary>
public class MenuMigrator(MigrationServices services, IMenuService menuService, MenuHelper menuHelper, MigrationRedirectService redirectService)
    : EntityMigratorBase(services)
{
    protected readonly IMenuService _menuService = menuService;
    protected readonly MenuHelper _menuHelper = menuHelper;
    protected readonly MigrationRedirectService _redirectService = redirectService;

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Menus;

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Staged rows from an earlier extract of this step are removed first, so running the
        // extract again does not stage each menu twice.
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

        var rows = new List<MigrationStaging>();
        await foreach (var page in _services.PagedReader.ReadPagesAsync(context.Settings, ShopifyQueries.Menus,
            "menus", null, ShopifyMigrationDefaults.PageSize, null, false, context.CancellationToken))
        {
            // rows.Count is passed as the row's sort order, which LoadMenuAsync later uses as the
            // display order of a newly inserted menu.
            rows.AddRange(page.Nodes.Select(menu => NewRow(context, ShopifyEntityType.Menu, ShopifyJson.Str(menu, "id"), null,
                rows.Count, menu.GetRawText())));
        }

        // All pages are collected in memory and written in one batch once paging finishes.
        await _services.StagingService.InsertBatchAsync(rows);
        await EndExtractAsync(context, rows.Count);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // Only staged rows of the Menu entity type are loaded; their items travel inside each
        // menu's JSON and are handled by LoadMenuAsync.
        await LoadRootsAsync(context, [ShopifyEntityType.Menu], ShopifyMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadMenuAsync(context, row, json));
    }

    /// <summary>Imports one menu shell together with every nested item.</summary>
    /// <param name="context">Run context.</param>
    /// <param name="row">Staging row.</param>
    /// <param name="json">Shopify payload.</param>
    /// <returns>The load outcome.</returns>
    protected async Task<LoadResult> LoadMenuAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var shopifyHandle = ShopifyJson.Str(json, "handle");
        // The name falls back from the single-line title to the handle and then to the GID, and is
        // cut to 400 characters.
        var title = HtmlHelper.SingleLine(ShopifyJson.Str(json, "title")) ?? shopifyHandle ?? row.ShopifyGid;
        var name = CommonHelper.EnsureMaximumLength(title, 400);
        // The hash is computed over the raw staged JSON, so any change in the payload, including
        // an item change, changes the hash.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
        var menu = map != null ? await _menuService.GetMenuByIdAsync(map.NopEntityId) : null;
        if (menu?.Deleted == true)
            menu = null; // Mapping points at a deleted menu, so it is imported again.

        // A mapped menu is skipped when it already has a stored hash and overwriting is off, or
        // when only changed content is updated and the stored hash equals the new one. A mapping
        // written with an empty hash never matches the first rule.
        if (menu != null && !string.IsNullOrEmpty(map!.ContentHash) && !settings.OverwriteExisting
            || settings.UpdateOnlyChanged && menu != null && string.Equals(map?.ContentHash, hash, StringComparison.OrdinalIgnoreCase))
            return LoadResult.Skipped(null, menu!.Id);

        var insert = menu == null;
        // The handle is compared ignoring case for the footer type, while the published test below
        // compares handles exactly; every handle except the footer one yields a top menu.
        var menuType = string.Equals(shopifyHandle, ShopifyMigrationDefaults.FooterMenuHandle, StringComparison.OrdinalIgnoreCase)
            ? MenuType.FooterMenu
            : MenuType.TopMenu;
        var published = shopifyHandle == ShopifyMigrationDefaults.MainMenuHandle || shopifyHandle == ShopifyMigrationDefaults.FooterMenuHandle;

        // These defaults apply only to a new menu; an existing menu keeps its type, CSS class and
        // display order.
        menu ??= new Menu { MenuTypeId = (int)menuType, CssClass = string.Empty, DisplayOrder = row.SortOrder, DisplayAllCategories = false, SubjectToAcl = false, Published = published };
        menu.Name = name;
        menu.LimitedToStores = settings.LimitToTargetStore;
        // An existing menu keeps its published flag unless admin-editable fields are to be
        // overwritten.
        if (insert || settings.OverwriteAdminEditableFields)
            menu.Published = published;

        if (insert)
        {
            await _menuService.InsertMenuAsync(menu);
            // The map is recorded straight after the insert with an empty hash; the real hash is
            // written only at the end, once all items are saved.
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Menu, row.ShopifyGid, "Menu", menu.Id, context.Run.Id, map?.CreatedByPlugin ?? true, shopifyHandle, 0, contentHash: string.Empty);

            // The storefront root menu is store scoped, so only one menu per type may carry that scope.
            if (published)
            {
                var pluginScoped = menuType == MenuType.TopMenu;
                // Only a top menu goes through the helper, and only when the helper reports the
                // store as empty; each other published top menu is then unpublished and logged.
                if (pluginScoped && await _menuHelper.IsEmptyStoreAsync(context.StoreId))
                {
                    var existing = await _menuHelper.GetMenusAsync(context.StoreId, MenuType.TopMenu);
                    foreach (var other in existing.NopMenus.Where(other => other.Id != menu.Id && other.Published))
                    {
                        if (await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, other, false))
                            await LogAsync(context, MigrationLogLevel.Info, $"Unpublished plugin-shopify menu '{other.Name}' replaced by '{name}'.", null, ShopifyEntityType.Menu, row.ShopifyGid, other.Id);
                    }
                }

                // Any other published menu of the same type left after that step is reported in
                // one warning listing their names; the new menu stays published.
                var clash = (await _menuService.GetAllMenusAsync(menuType, 0, true)).Where(other => other.Id != menu.Id && other.Published).ToList();
                if (clash.Any())
                    await WarnAsync(context, $"Published menu '{name}' was not marked for {menuType}; menus '{string.Join(", ", clash.Select(other => other.Name))}' still hold that store scope.", ShopifyEntityType.Menu, row.ShopifyGid, menu.Id);
            }
        }
        else
        {
            await _menuService.UpdateMenuAsync(menu);
        }

        // Store mapping runs after the insert or update, so the menu already has its id.
        await SaveStoreMappingAsync(context, menu);
        var existingItems = new Dictionary<string, MigrationMap>(StringComparer.Ordinal);
        if (!insert)
        {
            // Items share the Menu entity type with menus in the map and are told apart by the
            // MenuItem entity name and the parent menu id. A later map with the same GID replaces
            // an earlier one.
            foreach (var itemMap in (await _services.MapService.GetByTypeAsync(context.StoreId, ShopifyEntityType.Menu))
                .Where(item => item.NopEntityName == "MenuItem" && item.ParentNopEntityId == menu.Id))
                existingItems[itemMap.ShopifyGid] = itemMap;
        }
        // Filled by SaveItemsAsync with the id of every item it saves, at any depth.
        var kept = new HashSet<int>();
        var skipped = await SaveItemsAsync(context, menu, menuType, ShopifyJson.Arr(json, "items"), 0, existingItems, kept);

        // Stale items that were removed from the Shopify menu are deleted so a re-sync keeps the menu equal.
        foreach (var staleItem in existingItems.Values.Where(item => !kept.Contains(item.NopEntityId)))
        {
            var item = await _menuService.GetMenuItemByIdAsync(staleItem.NopEntityId);
            if (item != null)
                await _menuService.DeleteMenuItemAsync(item);
            await _services.MapService.DeleteAsync(staleItem);
        }

        var detail = new JsonObject
        {
            ["handle"] = shopifyHandle,
            ["isLiquid"] = ShopifyJson.Bool(json, "isLiquid"),
            ["skippedItems"] = skipped
        };
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Menu, row.ShopifyGid, "Menu",
            menu.Id, context.Run.Id, map?.CreatedByPlugin ?? true, shopifyHandle, 0, contentHash: hash, extraJson: detail.ToJsonString());

        return insert ? LoadResult.Inserted(menu.Id) : LoadResult.Updated(menu.Id);
    }

    /// <summary>Inserts or updates one menu item tree.</summary>
    /// <param name="context">Run context.</param>
    /// <param name="menu">Owning nopCommerce menu.</param>
    /// <param name="menuType">Menu type.</param>
    /// <param name="items">Shopify item payloads.</param>
    /// <param name="parentId">Parent menu item identifier.</param>
    /// <param name="existing">Imported menu items of the menu keyed by their Shopify GID, empty when it is newly imported.</param>
    /// <param name="kept">Collects the identifiers of menu items that are still part of the Shopify menu.</param>
    /// <returns>Number of items that could not be mapped to a destination.</returns>
    protected async Task<int> SaveItemsAsync(MigrationContext context, Menu menu, MenuType menuType, IEnumerable<JsonElement> items,
        int parentId, IDictionary<string, MigrationMap> existing, ISet<int> kept)
    {
        // Counts skipped items in this list and, through the recursion, in every level below it.
        var skipped = 0;
        // Only saved items take a position: for items A (skipped), B and C, B gets order 0 and C
        // gets 1.
        var displayOrder = 0;
        foreach (var item in items)
        {
            var gid = ShopifyJson.Str(item, "id");
            var title = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(ShopifyJson.Str(item, "title")) ?? string.Empty, 400);

            // An item without a GID, or one whose GID has no map, is built as a new item.
            var menuItem = !string.IsNullOrEmpty(gid) && existing.TryGetValue(gid, out var map)
                ? await _menuService.GetMenuItemByIdAsync(map.NopEntityId)
                : null;
            var isNew = menuItem == null;
            // These defaults apply only to new items; the menu type stays with the defaults set
            // here and is then chosen by FillItemAsync.
            menuItem ??= new MenuItem { MenuId = menu.Id, Published = true, SubjectToAcl = false, LimitedToStores = false, Template = MenuItemTemplate.Html };

            if (!await FillItemAsync(context, menuItem, item, menuType))
            {
                skipped++;
                await LogAsync(context, MigrationLogLevel.Info, $"Menu item '{title}' with Shopify target '{ShopifyJson.Str(item, "url")}' was skipped in menu '{menu.Name}'.", null, ShopifyEntityType.Menu, gid);
                // The recursion into this item's children is skipped too, so none of them are
                // saved, and children imported earlier are deleted as stale.
                continue;
            }

            menuItem.Title = title;
            menuItem.ParentId = parentId;
            menuItem.DisplayOrder = displayOrder++;
            if (isNew)
                await _menuService.InsertMenuItemAsync(menuItem);
            else
                await _menuService.UpdateMenuItemAsync(menuItem);

            kept.Add(menuItem.Id);
            if (!string.IsNullOrEmpty(gid))
                await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Menu, gid, "MenuItem", menuItem.Id, context.Run.Id, parentNopEntityId: menu.Id, extraJson: new JsonObject { ["title"] = ShopifyJson.Str(item, "title"), ["url"] = ShopifyJson.Str(item, "url") }.ToJsonString());

            // Top-level items get parent id 0, and each child list is saved under the item just
            // stored.
            skipped += await SaveItemsAsync(context, menu, menuType, ShopifyJson.Arr(item, "items"), menuItem.Id, existing, kept);
        }

        return skipped;
    }

    /// <summary>Fills the destination fields of a menu item from its Shopify target.</summary>
    /// <param name="context">Run context.</param>
    /// <param name="menuItem">Menu item about to be saved.</param>
    /// <param name="json">Shopify item payload.</param>
    /// <param name="menuType">Owning menu type.</param>
    /// <returns><c>True</c> when the item could be mapped.</returns>
    protected async Task<bool> FillItemAsync(MigrationContext context, MenuItem menuItem, JsonElement json, MenuType menuType)
    {
        // Targets are cleared first so an updated item whose Shopify type changed keeps no stale
        // route, entity or URL.
        menuItem.EntityId = null;
        menuItem.RouteName = null;
        menuItem.Url = null;

        var type = ShopifyJson.Str(json, "type");
        var resourceId = ShopifyJson.Str(json, "resourceId");
        var url = ShopifyJson.Str(json, "url");

        switch (type)
        {
            case ShopifyMigrationDefaults.MenuItemFrontpage:
                return SetRoute("Homepage");
            case ShopifyMigrationDefaults.MenuItemSearch:
                return SetRoute("ProductSearch");
            case ShopifyMigrationDefaults.MenuItemAllCollections:
                return SetRoute("AllCategories");
            case ShopifyMigrationDefaults.MenuItemCatalog:
                return SetRoute("AllProducts");
            case ShopifyMigrationDefaults.MenuItemBlog:
            case ShopifyMigrationDefaults.MenuItemArticle:
                return SetRoute("Blog");
            case ShopifyMigrationDefaults.MenuItemCollection:
            case ShopifyMigrationDefaults.MenuItemCollectionCreate:
                return await Entity(MenuItemType.Category, "Category");
            case ShopifyMigrationDefaults.MenuItemProduct:
                return await Entity(MenuItemType.Product, "Product");
            case ShopifyMigrationDefaults.MenuItemPage:
                if (!string.IsNullOrEmpty(resourceId))
                {
                    // A page links to the active slug of the mapped topic for language 0 as a
                    // root-relative URL; when the page is unmapped or has no slug, the item's
                    // plain URL is used.
                    var activeSlug = await _services.MapService.GetNopIdAsync(context.StoreId, resourceId) is > 0 and var nopId
                        ? await _services.UrlRecordService.GetActiveSlugAsync(nopId, "Topic", 0)
                        : null;
                    if (!string.IsNullOrEmpty(activeSlug))
                    {
                        menuItem.MenuItemType = MenuItemType.Url;
                        menuItem.Url = "/" + activeSlug;
                        return true;
                    }
                }
                return await Url(url);
            default:
                return await Url(url);
        }

        bool SetRoute(string routeName)
        {
            menuItem.MenuItemType = MenuItemType.RouteName;
            menuItem.RouteName = routeName;
            return true;
        }

        async Task<bool> Entity(MenuItemType itemType, string entityName)
        {
            // The map must point at the expected entity name, so a product GID mapped to something
            // other than a product falls back to the URL.
            var map = string.IsNullOrEmpty(resourceId) ? null : await _services.MapService.GetAsync(context.StoreId, resourceId);
            if (map != null && map.NopEntityId > 0 && map.NopEntityName == entityName)
            {
                menuItem.MenuItemType = itemType;
                menuItem.EntityId = map.NopEntityId;
                return true;
            }

            return await Url(url);
        }

        async Task<bool> Url(string? value)
        {
            // An item without an entity, route or URL target is reported as unmappable and skipped
            // by the caller.
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var path = GetShopPath(context, value);
            if (path != null)
            {
                // Redirects are looked up by path without the query: for
                // "/collections/shoes?page=2" the key is "/collections/shoes". Without a redirect,
                // the shop path replaces the absolute URL.
                var redirect = await _redirectService.FindAsync(context.StoreId, path.Split('?')[0]);
                value = redirect?.TargetUrl ?? path;
            }

            menuItem.MenuItemType = MenuItemType.Url;
            // External URLs are kept unchanged apart from being cut to 2000 characters.
            menuItem.Url = CommonHelper.EnsureMaximumLength(value, 2000);
            return true;
        }
    }

    /// <summary>Returns the path and query of an internal Shopify storefront URL.</summary>
    /// <param name="context">Run context.</param>
    /// <param name="url">Absolute or root-relative URL.</param>
    /// <returns>The path and query, or <c>null</c> for external URLs.</returns>
    protected static string? GetShopPath(MigrationContext context, string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;

        // A root-relative path is returned as it stands; a protocol-relative "//" URL is excluded
        // here and goes through the absolute parse instead.
        if (url.StartsWith('/') && !url.StartsWith("//"))
            return url;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        // Null or empty host entries are ignored; if none is set, every absolute URL counts as
        // external.
        var hosts = new[] { context.Shop?.MyshopifyDomain, context.Shop?.PrimaryDomainHost, context.Settings.ShopDomain };
        if (!hosts.Where(host => !string.IsNullOrEmpty(host)).Any(host => string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase)))
            return null;

        // PathAndQuery keeps the query but drops any fragment.
        return uri.PathAndQuery;
    }
}
