/*
 * Admin grid, export and delete actions for the table that links imported Shopify records to the
 * nopCommerce entities created from them. List builds the filter dropdowns, each with an "All"
 * entry whose value is zero. MapList, Export and the delete actions then receive that filter
 * model. MapList and Export both go through SearchAsync, so the grid and the CSV apply the same
 * filters. For each row, MapList adds a link into the Shopify admin and a link to the matching nop
 * edit page, both built by the static helpers.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;
using System.Text;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Controllers;

public class ShopifyMigrationMapController : BaseAdminController
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreService _storeService;
    /// <summary>
    /// Owns the map rows: it handles search, lookup by id and single or bulk delete.
    /// </summary>
    protected readonly MigrationMapService _mapService;
    /// <summary>
    /// Supplies each store's saved shop domain, which is needed to build Shopify admin links.
    /// </summary>
    protected readonly MigrationSettingsService _settingsService;

    public ShopifyMigrationMapController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        MigrationMapService mapService,
        MigrationSettingsService settingsService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _mapService = mapService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Gives the Shopify admin URL segment for an entity type. Types without their own admin page,
    /// such as variants, line items and addresses, fall to the default arm and return null, so no
    /// Shopify link is shown for them.
    /// </summary>
    protected static string? GetShopifyAdminPath(ShopifyEntityType entityType)
    {
        return entityType switch
        {
            ShopifyEntityType.Product => "products",
            ShopifyEntityType.Collection => "collections",
            ShopifyEntityType.Customer => "customers",
            ShopifyEntityType.Order => "orders",
            ShopifyEntityType.Page => "pages",
            ShopifyEntityType.Article => "articles",
            ShopifyEntityType.Blog => "blogs",
            ShopifyEntityType.Discount => "discounts",
            ShopifyEntityType.GiftCard => "gift_cards",
            ShopifyEntityType.Location => "locations",
            ShopifyEntityType.Menu => "menus",
            _ => null
        };
    }

    /// <summary>
    /// Maps the stored nop entity name to the admin controller that edits it. Child records share
    /// their parent's controller, for example OrderItem goes to Order. Any name not listed returns
    /// null and the grid shows no edit link.
    /// </summary>
    protected string? GetNopEditUrl(MigrationMap map)
    {
        string? controller = map.NopEntityName switch
        {
            "Product" => "Product",
            "ProductAttributeCombination" => "Product",
            "Category" => "Category",
            "Manufacturer" => "Manufacturer",
            "Customer" => "Customer",
            "Address" => "Customer",
            "Order" => "Order",
            "OrderItem" => "Order",
            "Topic" => "Topic",
            "NewsItem" => "News",
            "NewsComment" => "News",
            "BlogPost" => "Blog",
            "Discount" => "Promotion",
            "GiftCard" => "GiftCard",
            "Warehouse" => "Warehouse",
            "PluginMapping" => "ShopifyMigration",
            _ => null
        };

        if (controller == null)
        {
            return null;
        }

        // Child rows (variants, line items, addresses) resolve to their parent.
        var id = map.EntityType is ShopifyEntityType.ProductVariant or ShopifyEntityType.CustomerAddress
            or ShopifyEntityType.OrderLineItem && map.ParentNopEntityId > 0
            ? map.ParentNopEntityId
            : map.NopEntityId;

        // PluginMapping rows always link by ParentNopEntityId, even when it is zero.
        return map.NopEntityName == "PluginMapping"
            ? Url.Content($"~/Admin/{controller}/Edit/{map.ParentNopEntityId}")
            : Url.Content($"~/Admin/{controller}/Edit/{id}");
    }

    /// <summary>
    /// Turns the grid's zero or negative selections into null, which means no filter on that field,
    /// before calling the map service. Store 0 and entity type 0 come from the "All" dropdown
    /// entries.
    /// </summary>
    protected async Task<IPagedList<MigrationMap>> SearchAsync(MapSearchModel searchModel, int pageIndex, int pageSize)
    {
        return await _mapService.SearchAsync(
            searchModel.StoreId <= 0 ? null : searchModel.StoreId,
            searchModel.EntityTypeId <= 0 ? null : searchModel.EntityTypeId,
            searchModel.RunId > 0 ? searchModel.RunId : null,
            searchModel.SearchText,
            pageIndex,
            pageSize);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        // The one "All" label is used for both dropdowns with value "0", which SearchAsync reads
        // as unfiltered.
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");

        var model = new MapSearchModel
        {
            RunId = runId is > 0 ? runId : null
        };

        model.SetGridPageSize();
        // Unknown is excluded from the enum list so it cannot be chosen as a filter.
        model.AvailableEntityTypes = (await ShopifyEntityType.Product.ToSelectListAsync(false, [(int)ShopifyEntityType.Unknown]))
            .Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableEntityTypes.Insert(0, new SelectListItem(allText, "0"));

        model.AvailableStores.Add(new SelectListItem(allText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));
        }

        return View("~/Plugins/MelveVo.Plugin.Misc.ShopifyMigrationToolkit/Areas/Admin/Views/Map/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> MapList(MapSearchModel searchModel)
    {
        // The grid sends a 1-based page number, while the service expects a 0-based index. Page 1
        // becomes index 0.
        var maps = await SearchAsync(searchModel, searchModel.Page - 1, searchModel.PageSize);

        // Resolve names and store domains once per page, not once per row.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);
        // Caches the normalized shop domain per store id while a page is built, so settings load
        // once per store rather than once per row.
        var shopDomains = new Dictionary<int, string>();

        var model = await new MapListModel().PrepareToGridAsync(searchModel, maps, () =>
            maps.SelectAwait(async map =>
            {
                if (!shopDomains.TryGetValue(map.StoreId, out var shopDomain))
                {
                    shopDomain = MigrationSettingsService.NormalizeShopDomain((await _settingsService.LoadAsync(map.StoreId)).ShopDomain);
                    shopDomains[map.StoreId] = shopDomain;
                }

                // Gids with the plugin's nop-menu prefix stand for menus the plugin created
                // itself. They have no Shopify record, so they get no admin link.
                var adminPath = map.ShopifyGid.StartsWith(ShopifyMigrationDefaults.NopMenuGidPrefix, StringComparison.Ordinal)
                    ? null
                    : GetShopifyAdminPath(map.EntityType);
                // Reduces the domain to the store handle that admin.shopify.com URLs use:
                // "acme.myshopify.com" becomes "acme". An empty domain gives null, and then no
                // link is built.
                var storeHandle = string.IsNullOrEmpty(shopDomain) ? null : shopDomain.Replace(".myshopify.com", string.Empty);

                return new MapModel
                {
                    Id = map.Id,
                    EntityTypeId = map.EntityTypeId,
                    EntityType = await _localizationService.GetLocalizedEnumAsync(map.EntityType),
                    ShopifyGid = map.ShopifyGid,
                    ShopifyLegacyId = map.ShopifyLegacyId,
                    ShopifyAdminUrl = adminPath != null && map.ShopifyLegacyId > 0 && storeHandle != null
                        ? $"https://admin.shopify.com/store/{storeHandle}/{adminPath}/{map.ShopifyLegacyId}"
                        : null,
                    Handle = map.Handle,
                    NopEntityName = map.NopEntityName,
                    NopEntityId = map.NopEntityId,
                    NopEditUrl = GetNopEditUrl(map),
                    CreatedByPlugin = map.CreatedByPlugin,
                    StoreName = stores.GetValueOrDefault(map.StoreId),
                    RunId = map.RunId,
                    UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(map.UpdatedOnUtc, DateTimeKind.Utc)
                };
            }));

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        // An unknown id still returns Result true, so deleting a row that is already gone succeeds
        // silently.
        var map = await _mapService.GetByIdAsync(id);
        if (map is not null)
        {
            await _mapService.DeleteAsync(map);
        }

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // An empty or missing selection returns 204 and deletes nothing.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        await _mapService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Export(MapSearchModel searchModel)
    {
        // Uses page 0 with int.MaxValue as the page size, so the export holds every row that
        // matches the current filters, not just the visible page.
        var maps = await SearchAsync(searchModel, 0, int.MaxValue);

        var builder = new StringBuilder();
        // The header order must match the field order appended below for each row.
        builder.AppendLine("Id,StoreId,EntityType,ShopifyGid,ShopifyLegacyId,Handle,NopEntityName,NopEntityId,ParentNopEntityId,CreatedByPlugin,RunId,ShopifyUpdatedAtUtc,UpdatedOnUtc,ExtraJson");

        foreach (var map in maps)
        {
            // Numbers and dates are written in invariant culture, with dates in round-trip "o"
            // form, so the output does not depend on the server locale. Text fields go through Csv
            // to be quoted.
            builder.AppendLine(string.Join(",",
                map.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                map.StoreId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Csv(map.EntityType.ToString()),
                Csv(map.ShopifyGid),
                map.ShopifyLegacyId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Csv(map.Handle),
                Csv(map.NopEntityName),
                map.NopEntityId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                map.ParentNopEntityId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                map.CreatedByPlugin ? "true" : "false",
                map.RunId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Csv(map.ShopifyUpdatedAtUtc?.ToString("o", System.Globalization.CultureInfo.InvariantCulture)),
                Csv(map.UpdatedOnUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture)),
                Csv(map.ExtraJson)));
        }

        // A UTF-8 byte order mark is put first so spreadsheet programs read non-ASCII titles and
        // handles as UTF-8.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(builder.ToString())).ToArray();
        return File(bytes, "text/csv", "migration-map.csv");
    }

    /// <summary>
    /// Null becomes an empty, unquoted field. Any other value is always wrapped in quotes, with
    /// inner quotes doubled: a"b becomes "a""b".
    /// </summary>
    internal static string Csv(string? value)
    {
        if (value == null)
        {
            return string.Empty;
        }

        // Spreadsheet formula-injection guard: imported titles/handles are attacker-controlled.
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            // With the apostrophe prefix, =SUM(A1) is exported as "'=SUM(A1)", so the spreadsheet
            // shows it as text.
            value = "'" + value;
        }

        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
