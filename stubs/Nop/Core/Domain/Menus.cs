// Stand-in for nopCommerce's Nop.Core.Domain.Menus, written from the plug-in's calls.
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Menus;

public partial class Menu : BaseEntity, ILocalizedEntity, IStoreMappingSupported
{
    public string Name { get; set; }
    public int MenuTypeId { get; set; }
    public string CssClass { get; set; }
    public int DisplayOrder { get; set; }
    public bool DisplayAllCategories { get; set; }
    public bool SubjectToAcl { get; set; }
    public bool LimitedToStores { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }

    public MenuType MenuType
    {
        get => (MenuType)MenuTypeId;
        set => MenuTypeId = (int)value;
    }
}

public partial class MenuItem : BaseEntity, ILocalizedEntity, IStoreMappingSupported
{
    public int MenuId { get; set; }
    public int? ParentId { get; set; }
    public string Title { get; set; }
    public string Url { get; set; }
    public string RouteName { get; set; }
    public int? EntityId { get; set; }
    public int MenuItemTypeId { get; set; }
    public int TemplateId { get; set; }
    public int DisplayOrder { get; set; }
    public bool Published { get; set; }
    public bool SubjectToAcl { get; set; }
    public bool LimitedToStores { get; set; }

    public MenuItemType MenuItemType
    {
        get => (MenuItemType)MenuItemTypeId;
        set => MenuItemTypeId = (int)value;
    }

    public MenuItemTemplate Template
    {
        get => (MenuItemTemplate)TemplateId;
        set => TemplateId = (int)value;
    }
}

public enum MenuType
{
    TopMenu = 10,
    FooterMenu = 20,
    Category = 30
}

public enum MenuItemType
{
    Url = 10,
    RouteName = 20,
    Category = 30,
    Product = 40,
    Topic = 50,
    Manufacturer = 60,
    Vendor = 70
}

public enum MenuItemTemplate
{
    Simple = 10,
    Html = 20
}
