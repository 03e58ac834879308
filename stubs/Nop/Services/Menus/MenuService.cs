// Stand-in for nopCommerce's Nop.Services.Menus, written from the plug-in's calls.
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Menus;

public partial interface IMenuService
{
    Task<IList<Menu>> GetAllMenusAsync(MenuType? menuType = null, int storeId = 0, bool showHidden = false);
    Task<Menu> GetMenuByIdAsync(int menuId);
    Task InsertMenuAsync(Menu menu);
    Task UpdateMenuAsync(Menu menu);
    Task DeleteMenuAsync(Menu menu);
    Task<MenuItem> GetMenuItemByIdAsync(int menuItemId);
    Task InsertMenuItemAsync(MenuItem menuItem);
    Task UpdateMenuItemAsync(MenuItem menuItem);
    Task DeleteMenuItemAsync(MenuItem menuItem);
}

public partial class MenuService : IMenuService
{
    protected readonly IRepository<Menu> _menuRepository;
    protected readonly IRepository<MenuItem> _menuItemRepository;
    protected readonly IRepository<StoreMapping> _storeMappingRepository;

    public MenuService(IRepository<Menu> menuRepository, IRepository<MenuItem> menuItemRepository, IRepository<StoreMapping> storeMappingRepository)
    {
        _menuRepository = menuRepository;
        _menuItemRepository = menuItemRepository;
        _storeMappingRepository = storeMappingRepository;
    }

    public virtual async Task<IList<Menu>> GetAllMenusAsync(MenuType? menuType = null, int storeId = 0, bool showHidden = false)
    {
        var typeId = (int?)menuType;
        return await _menuRepository.GetAllAsync(query => query
            .Where(menu => !menu.Deleted && (typeId == null || menu.MenuTypeId == typeId) && (showHidden || menu.Published)
                && (storeId == 0 || !menu.LimitedToStores || _storeMappingRepository.Table.Any(mapping =>
                    mapping.EntityName == nameof(Menu) && mapping.EntityId == menu.Id && mapping.StoreId == storeId)))
            .OrderBy(menu => menu.DisplayOrder).ThenBy(menu => menu.Id));
    }

    public virtual async Task<Menu> GetMenuByIdAsync(int menuId) => await _menuRepository.GetByIdAsync(menuId);

    public virtual async Task InsertMenuAsync(Menu menu) => await _menuRepository.InsertAsync(menu);

    public virtual async Task UpdateMenuAsync(Menu menu) => await _menuRepository.UpdateAsync(menu);

    /// <summary>Deletes the menu with its items.</summary>
    public virtual async Task DeleteMenuAsync(Menu menu)
    {
        await _menuItemRepository.DeleteAsync(item => item.MenuId == menu.Id);
        await _menuRepository.DeleteAsync(menu);
    }

    public virtual async Task<MenuItem> GetMenuItemByIdAsync(int menuItemId) => await _menuItemRepository.GetByIdAsync(menuItemId);

    public virtual async Task InsertMenuItemAsync(MenuItem menuItem) => await _menuItemRepository.InsertAsync(menuItem);

    public virtual async Task UpdateMenuItemAsync(MenuItem menuItem) => await _menuItemRepository.UpdateAsync(menuItem);

    /// <summary>Deletes the item with its children.</summary>
    public virtual async Task DeleteMenuItemAsync(MenuItem menuItem)
    {
        foreach (var child in await _menuItemRepository.GetAllAsync(query => query.Where(item => item.ParentId == menuItem.Id)))
            await DeleteMenuItemAsync(child);

        await _menuItemRepository.DeleteAsync(menuItem);
    }
}
