// Stand-in for nopCommerce's Nop.Core.Domain.Catalog, written from the plug-in's calls.
using Nop.Core.Configuration;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Catalog;

public partial class Product : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public string Name { get; set; }
    public string ShortDescription { get; set; }
    public string FullDescription { get; set; }
    public string AdminComment { get; set; }
    public string MetaKeywords { get; set; }
    public string MetaTitle { get; set; }
    public string MetaDescription { get; set; }
    public string Sku { get; set; }
    public string Gtin { get; set; }
    public int ProductTypeId { get; set; }
    public int ProductTemplateId { get; set; }
    public int VendorId { get; set; }
    public bool VisibleIndividually { get; set; }
    public bool AllowCustomerReviews { get; set; }
    public bool IsGiftCard { get; set; }
    public int GiftCardTypeId { get; set; }
    public decimal? OverriddenGiftCardAmount { get; set; }
    public bool IsShipEnabled { get; set; }
    public bool IsTaxExempt { get; set; }
    public int TaxCategoryId { get; set; }
    public int ManageInventoryMethodId { get; set; }
    public bool UseMultipleWarehouses { get; set; }
    public int WarehouseId { get; set; }
    public int StockQuantity { get; set; }
    public bool DisplayStockAvailability { get; set; }
    public bool DisplayStockQuantity { get; set; }
    public int MinStockQuantity { get; set; }
    public int LowStockActivityId { get; set; }
    public int NotifyAdminForQuantityBelow { get; set; }
    public int BackorderModeId { get; set; }
    public bool AllowBackInStockSubscriptions { get; set; }
    public int OrderMinimumQuantity { get; set; }
    public int OrderMaximumQuantity { get; set; }
    public bool AllowAddingOnlyExistingAttributeCombinations { get; set; }
    public decimal Price { get; set; }
    public decimal OldPrice { get; set; }
    public decimal ProductCost { get; set; }
    public bool MarkAsNew { get; set; }
    public decimal Weight { get; set; }
    public int DisplayOrder { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public bool SubjectToAcl { get; set; }
    public bool LimitedToStores { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }

    public ProductType ProductType
    {
        get => (ProductType)ProductTypeId;
        set => ProductTypeId = (int)value;
    }

    public GiftCardType GiftCardType
    {
        get => (GiftCardType)GiftCardTypeId;
        set => GiftCardTypeId = (int)value;
    }

    public ManageInventoryMethod ManageInventoryMethod
    {
        get => (ManageInventoryMethod)ManageInventoryMethodId;
        set => ManageInventoryMethodId = (int)value;
    }

    public LowStockActivity LowStockActivity
    {
        get => (LowStockActivity)LowStockActivityId;
        set => LowStockActivityId = (int)value;
    }

    public BackorderMode BackorderMode
    {
        get => (BackorderMode)BackorderModeId;
        set => BackorderModeId = (int)value;
    }
}

public partial class Category : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public string Name { get; set; }
    public string Description { get; set; }
    public int CategoryTemplateId { get; set; }
    public string MetaTitle { get; set; }
    public string MetaDescription { get; set; }
    public int ParentCategoryId { get; set; }
    public int PictureId { get; set; }
    public int PageSize { get; set; }
    public bool AllowCustomersToSelectPageSize { get; set; }
    public string PageSizeOptions { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public int DisplayOrder { get; set; }
    public bool LimitedToStores { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

public partial class ProductCategory : BaseEntity
{
    public int ProductId { get; set; }
    public int CategoryId { get; set; }
    public bool IsFeaturedProduct { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class Manufacturer : BaseEntity, ISlugSupported, IStoreMappingSupported
{
    public string Name { get; set; }
    public int ManufacturerTemplateId { get; set; }
    public int PageSize { get; set; }
    public bool AllowCustomersToSelectPageSize { get; set; }
    public string PageSizeOptions { get; set; }
    public bool Published { get; set; }
    public bool Deleted { get; set; }
    public bool LimitedToStores { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}

public partial class ProductManufacturer : BaseEntity
{
    public int ProductId { get; set; }
    public int ManufacturerId { get; set; }
    public bool IsFeaturedProduct { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class ProductTemplate : BaseEntity
{
}

public partial class CategoryTemplate : BaseEntity
{
}

public partial class ManufacturerTemplate : BaseEntity
{
}

public partial class ProductPicture : BaseEntity
{
    public int ProductId { get; set; }
    public int PictureId { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class ProductVideo : BaseEntity
{
    public int ProductId { get; set; }
    public int VideoId { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class ProductWarehouseInventory : BaseEntity
{
    public int ProductId { get; set; }
    public int WarehouseId { get; set; }
    public int StockQuantity { get; set; }
    public int ReservedQuantity { get; set; }
}

public partial class StockQuantityHistory : BaseEntity
{
    public int ProductId { get; set; }
    public int? CombinationId { get; set; }
    public int? WarehouseId { get; set; }
    public int QuantityAdjustment { get; set; }
    public int StockQuantity { get; set; }
    public string Message { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public partial class ProductTag : BaseEntity
{
    public string Name { get; set; }
}

public partial class ProductTagProductMapping : BaseEntity
{
    public int ProductId { get; set; }
    public int ProductTagId { get; set; }
}

public partial class ProductAttribute : BaseEntity
{
    public string Name { get; set; }
    public string Description { get; set; }
}

public partial class ProductAttributeMapping : BaseEntity
{
    public int ProductId { get; set; }
    public int ProductAttributeId { get; set; }
    public bool IsRequired { get; set; }
    public int AttributeControlTypeId { get; set; }
    public int DisplayOrder { get; set; }

    public AttributeControlType AttributeControlType
    {
        get => (AttributeControlType)AttributeControlTypeId;
        set => AttributeControlTypeId = (int)value;
    }
}

public partial class ProductAttributeValue : BaseEntity
{
    public int ProductAttributeMappingId { get; set; }
    public int AttributeValueTypeId { get; set; }
    public string Name { get; set; }
    public string ColorSquaresRgb { get; set; }
    public decimal WeightAdjustment { get; set; }
    public bool IsPreSelected { get; set; }
    public int DisplayOrder { get; set; }

    public AttributeValueType AttributeValueType
    {
        get => (AttributeValueType)AttributeValueTypeId;
        set => AttributeValueTypeId = (int)value;
    }
}

public partial class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }
    public string AttributesXml { get; set; }
    public int StockQuantity { get; set; }
    public bool AllowOutOfStockOrders { get; set; }
    public string Sku { get; set; }
    public string ManufacturerPartNumber { get; set; }
    public string Gtin { get; set; }
    public decimal? OverriddenPrice { get; set; }
    public int NotifyAdminForQuantityBelow { get; set; }
    public int MinStockQuantity { get; set; }
}

public partial class ProductAttributeCombinationPicture : BaseEntity
{
    public int ProductAttributeCombinationId { get; set; }
    public int PictureId { get; set; }
}

public partial class SpecificationAttribute : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class SpecificationAttributeOption : BaseEntity
{
    public int SpecificationAttributeId { get; set; }
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class ProductSpecificationAttribute : BaseEntity
{
    public int ProductId { get; set; }
    public int AttributeTypeId { get; set; }
    public int SpecificationAttributeOptionId { get; set; }
    public string CustomValue { get; set; }
    public bool AllowFiltering { get; set; }
    public bool ShowOnProductPage { get; set; }
    public int DisplayOrder { get; set; }

    public SpecificationAttributeType AttributeType
    {
        get => (SpecificationAttributeType)AttributeTypeId;
        set => AttributeTypeId = (int)value;
    }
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

public enum LowStockActivity
{
    Nothing = 0,
    DisableBuyButton = 1,
    Unpublish = 2
}

public enum BackorderMode
{
    NoBackorders = 0,
    AllowQtyBelow0 = 1,
    AllowQtyBelow0AndNotifyCustomer = 2
}

/// <summary>
/// nopCommerce's AttributeControlType also has RadioList, Checkboxes, TextBox and other controls,
/// but this stub has only these two. Any other stored AttributeControlTypeId still casts to the
/// enum, but it has no name here, and Enum.GetValues and Enum.IsDefined see only DropdownList and
/// ColorSquares.
/// </summary>
public enum AttributeControlType
{
    DropdownList = 1,
    ColorSquares = 40
}

public enum AttributeValueType
{
    Simple = 0,
    AssociatedToProduct = 10
}

/// <summary>
/// nopCommerce's enum also has CustomHtmlText and Hyperlink, which this stub omits. Those
/// AttributeTypeId values still cast here, but without a name, so ToString gives the bare number.
/// </summary>
public enum SpecificationAttributeType
{
    Option = 0,
    CustomText = 10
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
    public int DefaultCategoryPageSize { get; set; }
    public string DefaultCategoryPageSizeOptions { get; set; }
    public int DefaultManufacturerPageSize { get; set; }
    public string DefaultManufacturerPageSizeOptions { get; set; }
}
