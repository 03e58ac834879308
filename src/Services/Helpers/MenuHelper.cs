using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Menus;
using Nop.Data;
using Nop.Services.Menus;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;

/// <summary>
/// Decides which nopCommerce menus the migration may publish or unpublish: only in a store that holds nothing but
/// what the migration made, and only nopCommerce's own menus; every change is recorded so that an undo restores it.
/// </summary>
public class MenuHelper
{
    protected readonly IMenuService _menuService;
    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<Product> _productRepository;
    protected readonly MigrationMapService _mapService;

    public MenuHelper(IMenuService menuService, IRepository<Category> categoryRepository, IRepository<Product> productRepository, MigrationMapService mapService)
    {
        _menuService = menuService;
        _categoryRepository = categoryRepository;
        _productRepository = productRepository;
        _mapService = mapService;
    }

    protected async Task<HashSet<int>> GetCreatedIdsAsync(int storeId, ShopifyEntityType entityType, string nopEntityName) =>
        (await _mapService.GetByTypeAsync(storeId, entityType))
            .Where(map => map.CreatedByPlugin && map.NopEntityName == nopEntityName)
            .Select(map => map.NopEntityId).ToHashSet();

    /// <summary>True while the store's categories and products were all made by the migration (the merchant added none).</summary>
    public virtual async Task<bool> IsEmptyStoreAsync(int storeId)
    {
        var categories = await GetCreatedIdsAsync(storeId, ShopifyEntityType.Collection, nameof(Category));
        var products = await GetCreatedIdsAsync(storeId, ShopifyEntityType.Product, nameof(Product));

        return (await _categoryRepository.Table.Where(category => !category.Deleted).Select(category => category.Id).ToListAsync()).All(categories.Contains)
            && (await _productRepository.Table.Where(product => !product.Deleted).Select(product => product.Id).ToListAsync()).All(products.Contains);
    }

    /// <summary>The store's menus of the type: nopCommerce's own menus, which the migration may toggle, and the menus the migration made.</summary>
    public virtual async Task<(IList<Menu> NopMenus, IList<Menu> OtherMenus)> GetMenusAsync(int storeId, MenuType menuType)
    {
        var created = await GetCreatedIdsAsync(storeId, ShopifyEntityType.Menu, nameof(Menu));
        var menus = await _menuService.GetAllMenusAsync(menuType, storeId, true);

        return (menus.Where(menu => !created.Contains(menu.Id)).ToList(), menus.Where(menu => created.Contains(menu.Id)).ToList());
    }

    /// <summary>Publishes or unpublishes a menu and records the former state with the run; false when nothing changed.</summary>
    public virtual async Task<bool> SetPublishedAsync(int storeId, int runId, Menu menu, bool published)
    {
        if (menu.Published == published)
            return false;

        var gid = ShopifyMigrationDefaults.NopMenuGidPrefix + menu.Id;
        if (await _mapService.GetAsync(storeId, gid) == null)
            await _mapService.SaveAsync(storeId, ShopifyEntityType.Menu, gid, nameof(Menu), menu.Id, runId, false,
                extraJson: new JsonObject { ["published"] = menu.Published }.ToJsonString());

        menu.Published = published;
        await _menuService.UpdateMenuAsync(menu);
        return true;
    }
}
