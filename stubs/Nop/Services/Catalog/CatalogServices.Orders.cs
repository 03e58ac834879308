// Stand-in for nopCommerce's Nop.Services.Catalog members the discount and order steps use, written from the plug-in's calls.
using System.Net;
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IProductService
{
    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
    Task<DiscountProductMapping> GetDiscountAppliedToProductAsync(int productId, int discountId);
    Task InsertDiscountProductMappingAsync(DiscountProductMapping discountProductMapping);
}

public partial class ProductService
{
    /// <summary>Changes the stock of a product whose stock is managed per product, with a stock history entry.</summary>
    public virtual async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        // Only per-product stock is changed in this stub. nopCommerce also updates combination
        // stock when stock is managed by attributes, updates warehouse stock when the product uses
        // several warehouses, and applies the product's low-stock action.
        if (quantityToChange == 0 || product.ManageInventoryMethodId != (int)ManageInventoryMethod.ManageStock)
            return;

        product.StockQuantity += quantityToChange;
        await UpdateProductAsync(product);
        await AddStockQuantityHistoryEntryAsync(product, quantityToChange, product.StockQuantity, message: message);
    }

    public virtual async Task<DiscountProductMapping> GetDiscountAppliedToProductAsync(int productId, int discountId) =>
        await _discountProductMappingRepository.Table.FirstOrDefaultAsync(mapping => mapping.EntityId == productId && mapping.DiscountId == discountId);

    public virtual async Task InsertDiscountProductMappingAsync(DiscountProductMapping discountProductMapping) =>
        await _discountProductMappingRepository.InsertAsync(discountProductMapping);
}

public partial interface ICategoryService
{
    Task<DiscountCategoryMapping> GetDiscountAppliedToCategoryAsync(int categoryId, int discountId);
    Task InsertDiscountCategoryMappingAsync(DiscountCategoryMapping discountCategoryMapping);
}

public partial class CategoryService
{
    public virtual async Task<DiscountCategoryMapping> GetDiscountAppliedToCategoryAsync(int categoryId, int discountId) =>
        await _discountCategoryMappingRepository.Table.FirstOrDefaultAsync(mapping => mapping.EntityId == categoryId && mapping.DiscountId == discountId);

    public virtual async Task InsertDiscountCategoryMappingAsync(DiscountCategoryMapping discountCategoryMapping) =>
        await _discountCategoryMappingRepository.InsertAsync(discountCategoryMapping);
}

public partial interface IProductAttributeParser
{
    string AddGiftCardAttribute(string attributesXml, string recipientName, string recipientEmail, string senderName, string senderEmail, string giftCardMessage);
}

public partial class ProductAttributeParser
{
    /// <summary>Adds the gift card's recipient, sender and message to an attributes XML.</summary>
    public virtual string AddGiftCardAttribute(string attributesXml, string recipientName, string recipientEmail, string senderName, string senderEmail, string giftCardMessage)
    {
        var document = string.IsNullOrEmpty(attributesXml) ? new XDocument(new XElement("Attributes")) : XDocument.Parse(attributesXml);
        document.Root!.Elements("GiftCardInfo").Remove();
        document.Root.Add(new XElement("GiftCardInfo", new XElement("RecipientName", recipientName), new XElement("RecipientEmail", recipientEmail),
            new XElement("SenderName", senderName), new XElement("SenderEmail", senderEmail), new XElement("Message", giftCardMessage)));
        return document.Root.ToString(SaveOptions.DisableFormatting);
    }
}

public partial interface IProductAttributeFormatter
{
    Task<string> FormatAttributesAsync(Product product, string attributesXml);
}

/// <summary>Describes an attributes XML as nopCommerce shows it on an order line: "Name: value" lines and the gift card's sender and recipient.</summary>
public partial class ProductAttributeFormatter : IProductAttributeFormatter
{
    protected readonly IRepository<ProductAttribute> _productAttributeRepository;
    protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
    protected readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;

    public ProductAttributeFormatter(IRepository<ProductAttribute> productAttributeRepository,
        IRepository<ProductAttributeMapping> productAttributeMappingRepository,
        IRepository<ProductAttributeValue> productAttributeValueRepository)
    {
        _productAttributeRepository = productAttributeRepository;
        _productAttributeMappingRepository = productAttributeMappingRepository;
        _productAttributeValueRepository = productAttributeValueRepository;
    }

    public virtual async Task<string> FormatAttributesAsync(Product product, string attributesXml)
    {
        if (string.IsNullOrEmpty(attributesXml))
            return string.Empty;

        var root = XDocument.Parse(attributesXml).Root!;
        var lines = new List<string>();
        foreach (var element in root.Elements("ProductAttribute"))
        {
            var mapping = await _productAttributeMappingRepository.GetByIdAsync(int.TryParse((string)element.Attribute("ID"), out var mappingId) ? mappingId : 0);
            if (mapping == null)
                continue;

            var attribute = await _productAttributeRepository.GetByIdAsync(mapping.ProductAttributeId);
            foreach (var value in element.Elements("ProductAttributeValue").Select(item => item.Element("Value")?.Value))
            {
                // Any value that parses as a number is looked up as a value id, whatever the
                // attribute's control type; nopCommerce shows text typed into a text box as it was
                // entered.
                var name = int.TryParse(value, out var valueId) ? (await _productAttributeValueRepository.GetByIdAsync(valueId))?.Name ?? value : value;
                lines.Add($"{WebUtility.HtmlEncode(attribute?.Name)}: {WebUtility.HtmlEncode(name)}");
            }
        }

        if (product.IsGiftCard && root.Element("GiftCardInfo") is { } giftCard)
        {
            string Part(string name, string email) => WebUtility.HtmlEncode(string.IsNullOrEmpty(email) ? name : $"{name} <{email}>");
            // The "From" and "For" labels are fixed English text in this stub, while nopCommerce
            // takes them from locale resources.
            lines.Add("From: " + Part((string)giftCard.Element("SenderName"), (string)giftCard.Element("SenderEmail")));
            lines.Add("For: " + Part((string)giftCard.Element("RecipientName"), (string)giftCard.Element("RecipientEmail")));
        }

        return string.Join("<br />", lines);
    }
}
