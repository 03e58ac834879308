// Stand-in for nopCommerce's Nop.Core.Domain.Catalog members the customer and order steps use, written from the plug-in's calls.
// The catalog branch declares the same members; at merge keep one declaration of each.
namespace Nop.Core.Domain.Catalog;

public partial class Product
{
    public string AdminComment { get; set; }
    public string Sku { get; set; }
    public int ProductTypeId { get; set; }
    public int ProductTemplateId { get; set; }
    public bool VisibleIndividually { get; set; }
    public bool IsGiftCard { get; set; }
    public bool IsShipEnabled { get; set; }
    public int ManageInventoryMethodId { get; set; }
    public int StockQuantity { get; set; }
    public int OrderMinimumQuantity { get; set; }
    public int OrderMaximumQuantity { get; set; }
    public decimal Price { get; set; }
    public decimal ProductCost { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    public ProductType ProductType
    {
        get => (ProductType)ProductTypeId;
        set => ProductTypeId = (int)value;
    }
}

public partial class ProductTemplate : BaseEntity
{
    public string Name { get; set; }
}

public partial class ProductAttribute : BaseEntity
{
    public string Name { get; set; }
}

public partial class ProductAttributeMapping : BaseEntity
{
    public int ProductId { get; set; }
    public int ProductAttributeId { get; set; }
}

public partial class ProductAttributeValue : BaseEntity
{
    public int ProductAttributeMappingId { get; set; }
    public string Name { get; set; }
}

public partial class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }
    public string AttributesXml { get; set; }
    public string Sku { get; set; }
}

public enum ProductType
{
    SimpleProduct = 5,
    GroupedProduct = 10
}

public enum GiftCardType
{
    Virtual = 0,
    Physical = 1
}

public enum ManageInventoryMethod
{
    DontManageStock = 0,
    ManageStock = 1,
    ManageStockByAttributes = 2
}
