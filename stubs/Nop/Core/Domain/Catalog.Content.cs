// Stand-in for nopCommerce's Nop.Core.Domain.Catalog: the entities the plug-in's translation step localizes.
using Nop.Core.Domain.Localization;

namespace Nop.Core.Domain.Catalog;

public partial class Product : ILocalizedEntity
{
}

public partial class Category : ILocalizedEntity
{
}

public partial class ProductAttribute : ILocalizedEntity
{
}

public partial class ProductAttributeMapping : ILocalizedEntity
{
}

public partial class ProductAttributeValue : ILocalizedEntity
{
}
