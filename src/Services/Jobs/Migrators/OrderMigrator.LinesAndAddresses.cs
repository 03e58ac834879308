using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Shopify orders into nopCommerce orders.
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Preloads the maps the orders reference and loads the staged orders in batches.
    /// </summary>
    public override async Task LoadAsync(MigrationContext context)
    {
        if (IsCurrencyBlocked(context))
            throw new MigrationStepSkippedException("Nop Orders carry one CurrencyRate for every money column and " +
                "exchange rates cannot be migrated, so a shop in " + context.Shop?.CurrencyCode + " cannot become an " +
                "Order: run the step once as a new migration of a shop whose orders are in the store's own currency");

        // Warned once here, before the batches queue, because the same numbers come back for every order they touch.
        if (context.Settings.OrderNumberMode == OrderNumberMode.ShopifyNumber && string.IsNullOrWhiteSpace(context.Settings.OrderNumberPrefix))
        {
            await WarnOnceAsync(context, "PrefixBlankForShopify",
                "Order number prefix is blank while the numbering mode keeps Shopify's number: two shops have a " +
                "#1001, and once the Order IDs are restarted they collide in the admin's order number search");
        }

        foreach (var type in new[] { ShopifyEntityType.ProductVariant, ShopifyEntityType.Product, ShopifyEntityType.Customer, ShopifyEntityType.Location, ShopifyEntityType.DiscountCode })
            await _services.MapService.PreloadAsync(context.StoreId, type);

        await LoadRootsAsync(context, [ShopifyEntityType.Order], ShopifyMigrationDefaults.LoadBatchOrders,
            batch => PrepareBatchAsync(context, batch), (row, json) => LoadOrderAsync(context, row, json));
    }

    #region Lines

    /// <summary>
    /// Converts each of the order's lines into an unsaved OrderItem: the attributes XML (plus the gift-card
    /// attributes for a gift card), the formatted description, and the price columns.
    /// </summary>
    /// <returns>The items with the knowledge each needs afterwards: which GID it came from and the product behind it.</returns>
    protected async Task<IList<PreparedItem>> PrepareItemsAsync(MigrationContext context, JsonElement order, bool taxesIncluded)
    {
        var settings = context.Settings;
        var items = new List<PreparedItem>();

        foreach (var line in GetChildren(order, "lineItems", ShopifyEntityType.OrderLineItem))
        {
            var lineGid = ShopifyJson.Str(line, "id");
            var quantity = Math.Max(1, ShopifyJson.Int(line, "quantity") ?? 1);

            // The variant's map names either its combination or its product.
            Product product = null;
            ProductAttributeCombination combination = null;
            var isPlaceholder = false;

            var variantMap = await _services.MapService.GetAsync(context.StoreId, ShopifyJson.Str(line, "variant.id"));
            if (variantMap != null)
            {
                product = await _productService.GetProductByIdAsync(variantMap.ParentNopEntityId > 0 ? variantMap.ParentNopEntityId : variantMap.NopEntityId);

                if (variantMap.NopEntityName == nameof(ProductAttributeCombination))
                    combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(variantMap.NopEntityId);
            }

            // Without a product from the variant, the line's own product reference is used.
            product ??= await _services.MapService.GetNopIdAsync(context.StoreId, ShopifyJson.Str(line, "product.id")) is var productId && productId > 0
                ? await _productService.GetProductByIdAsync(productId) : null;

            if (product == null)
            {
                if (!settings.PlaceholderProductsForDeletedVariants)
                {
                    await WarnAsync(context, FormattableString.Invariant(
                        $"Line {ShopifyJson.Str(line, "id")} of order {ShopifyJson.Str(order, "id")} named a product that no longer has a migration record: the line was not migrated and its subtotal isn't in the order"),
                        ShopifyEntityType.OrderLineItem, lineGid);
                    continue;
                }

                product = await GetPlaceholderProductAsync(context, line);
                isPlaceholder = true;
            }

            // The line's money, its tax and its discount allocations.
            var unitMoney = ShopifyJson.Money(line, "originalUnitPriceSet");
            var lineMoney = ShopifyJson.Money(line, "originalTotalSet");

            // A zero line total is rebuilt from the unit price.
            if (lineMoney == 0)
                lineMoney = unitMoney * quantity;

            var taxAmount = Sum(ShopifyJson.Arr(line, "taxLines"), "priceSet");
            var discountAmount = ShopifyJson.Arr(line, "discountAllocations").Sum(allocation => ShopifyJson.Money(allocation, "allocatedAmountSet"));

            var lineAfterDiscount = lineMoney - discountAmount;
            var unitTax = taxAmount / quantity;

            // When tax is included the unit price already contains it, and the excluded unit is the same unit
            // minus the unit's share of the tax.
            var unitIncl = taxesIncluded ? unitMoney : unitMoney + unitTax;
            var unitExcl = taxesIncluded ? unitMoney - unitTax : unitMoney;

            // The discount is scaled from the side the line's prices are given on to the other side.
            var priceIncl = taxesIncluded ? lineAfterDiscount : lineAfterDiscount + taxAmount;
            var priceExcl = taxesIncluded ? lineAfterDiscount - taxAmount : lineAfterDiscount;

            var discountIncl = taxesIncluded ? discountAmount
                : lineAfterDiscount != 0 ? discountAmount * (lineAfterDiscount + taxAmount) / lineAfterDiscount : discountAmount;
            var discountExcl = taxesIncluded
                ? lineAfterDiscount != 0 ? discountAmount * (lineAfterDiscount - taxAmount) / lineAfterDiscount : discountAmount : discountAmount;

            var attributesXml = combination?.AttributesXml ?? string.Empty;
            var customAttributes = ShopifyJson.Arr(line, "customAttributes").Select(attribute =>
                (Key: ShopifyJson.Str(attribute, "key") ?? string.Empty, Value: ShopifyJson.Str(attribute, "value") ?? string.Empty)).ToList();

            // A gift card line gets its recipient, sender and message from the line's custom attributes.
            var isGiftCard = ShopifyJson.Bool(line, "isGiftCard", false) && product.IsGiftCard;

            if (isGiftCard)
            {
                attributesXml = _productAttributeParser.AddGiftCardAttribute(attributesXml,
                    customAttributes.FirstValue("recipient-name") ?? customAttributes.FirstValue("Recipient") ?? string.Empty,
                    customAttributes.FirstValue("recipient-email") ?? customAttributes.FirstValue("Recipient email") ?? string.Empty,
                    customAttributes.FirstValue("sender-name") ?? customAttributes.FirstValue("From") ?? string.Empty,
                    customAttributes.FirstValue("sender-email") ?? string.Empty,
                    customAttributes.FirstValue("message") ?? string.Empty);
            }

            var description = string.IsNullOrEmpty(attributesXml) ? null : await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml);

            // The line's custom attributes are appended to the description unless the line's properties are hidden.
            if (string.IsNullOrWhiteSpace(description))
                description = HtmlHelper.Encode(ShopifyJson.Str(line, "name"));

            foreach (var (key, value) in customAttributes.Where(attribute => !ShopifyJson.Bool(line, "properties.hidden", false)))
            {
                description += (string.IsNullOrEmpty(description) ? string.Empty : "<br />") + HtmlHelper.Encode(key) + ": " + HtmlHelper.Encode(value);
            }

            // A line without a weight leaves the item's weight empty.
            decimal? weight = null;
            if (ShopifyJson.Dec(line, "weight.value") is { } sourceWeight)
                weight = (await _services.WeightHelper.ToBaseWeightAsync(sourceWeight, ShopifyJson.Str(line, "weight.unit"))).Weight;

            items.Add(new PreparedItem(new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                ProductId = product.Id,
                Quantity = quantity,
                UnitPriceInclTax = await ToPrimaryAsync(context, unitIncl),
                UnitPriceExclTax = await ToPrimaryAsync(context, unitExcl),
                PriceInclTax = await ToPrimaryAsync(context, priceIncl),
                PriceExclTax = await ToPrimaryAsync(context, priceExcl),
                DiscountAmountInclTax = await ToPrimaryAsync(context, discountIncl),
                DiscountAmountExclTax = await ToPrimaryAsync(context, discountExcl),
                OriginalProductCost = product.ProductCost,
                AttributeDescription = description,
                AttributesXml = attributesXml,
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = null,
                ItemWeight = weight,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null,
            }, lineGid, line, product, isPlaceholder, combination));
        }

        return items;
    }

    #endregion

    #region Addresses

    /// <summary>
    /// Builds the address from the given Shopify address or, when there is none, a dash-named placeholder in the
    /// shop's country, fills in the order's phone when the address has none, and inserts it.
    /// </summary>
    protected async Task<Address> SaveAddressAsync(MigrationContext context, JsonElement? address, JsonElement order, Customer customer)
    {
        var email = ShopifyJson.Str(order, "email") ?? customer.Email;

        var nopAddress = address != null
            ? await _services.AddressHelper.BuildAsync(address.Value, email, customer.FirstName + " " + customer.LastName,
                (key, message) => WarnOnceAsync(context, key, message))
            : new Address
            {
                FirstName = NameHelper.OrDash(customer.FirstName),
                LastName = NameHelper.OrDash(customer.LastName),
                Email = email,
                CountryId = (await _services.AddressHelper.GetCountryAsync(context.Shop?.CountryCode))?.Id,
                CreatedOnUtc = DateTime.UtcNow,
            };

        if (string.IsNullOrEmpty(nopAddress.PhoneNumber))
            nopAddress.PhoneNumber = ShopifyJson.Str(order, "phone");

        await _addressService.InsertAddressAsync(nopAddress);
        return nopAddress;
    }

    #endregion
}
