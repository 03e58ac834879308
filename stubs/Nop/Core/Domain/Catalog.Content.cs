// Stand-in for nopCommerce's Nop.Core.Domain.Catalog: the members the plug-in's translation step uses (localized names and descriptions, product attributes).
using Nop.Core.Domain.Localization;

namespace Nop.Core.Domain.Catalog;

public partial class Product : ILocalizedEntity
{
    public string FullDescription { get; set; }
    public string MetaTitle { get; set; }
    public string MetaDescription { get; set; }
}

public partial class Category : ILocalizedEntity
{
    public string Description { get; set; }
    public string MetaTitle { get; set; }
    public string MetaDescription { get; set; }
}

public partial class ProductAttribute : BaseEntity, ILocalizedEntity
{
    public string Name { get; set; }
}

public partial class ProductAttributeMapping : BaseEntity, ILocalizedEntity
{
    public int ProductAttributeId { get; set; }
}

public partial class ProductAttributeValue : BaseEntity, ILocalizedEntity
{
    public string Name { get; set; }
}
