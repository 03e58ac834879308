// Stand-in for nopCommerce's Nop.Core.Domain.Catalog, written from the plug-in's calls.
using Nop.Core.Configuration;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Catalog;

public partial class Product : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public string Name { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public bool LimitedToStores { get; set; }
}

public partial class Category : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public string Name { get; set; }
    public int ParentCategoryId { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public int DisplayOrder { get; set; }
    public bool LimitedToStores { get; set; }
}

public partial class ProductCategory : BaseEntity
{
    public int ProductId { get; set; }
    public int CategoryId { get; set; }
    public int DisplayOrder { get; set; }
}

public enum ProductUrlStructureType
{
    Product = 0,
    CategoryProduct = 10,
    ManufacturerProduct = 20
}

public partial class CatalogSettings : ISettings
{
    public int ProductUrlStructureTypeId { get; set; }
}
