using FluentMigrator.Runner;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using System.Text.Json;
using System.Transactions;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Imports each Shopify order as a Nop order.
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Picks the Nop order status. Cancelled orders are Cancelled. Orders that are paid, partially refunded or refunded and at the same time
    /// shipped, delivered or not requiring shipping are Complete. Orders still pending payment and not yet shipped stay Pending while they are
    /// not closed; everything else is Processing.
    /// </summary>
    public static OrderStatus GetOrderStatus(JsonElement order, PaymentStatus paymentStatus, ShippingStatus shippingStatus)
    {
        if (ShopifyJson.Date(order, "cancelledAt") is not null)
        {
            return OrderStatus.Cancelled;
        }

        if ((paymentStatus == PaymentStatus.Paid || paymentStatus == PaymentStatus.PartiallyRefunded || paymentStatus == PaymentStatus.Refunded)
            && (shippingStatus == ShippingStatus.ShippingNotRequired || shippingStatus == ShippingStatus.Shipped || shippingStatus == ShippingStatus.Delivered))
        {
            return OrderStatus.Complete;
        }

        if (paymentStatus == PaymentStatus.Pending && shippingStatus == ShippingStatus.NotYetShipped && !ShopifyJson.Bool(order, "closed", true))
        {
            return OrderStatus.Pending;
        }

        return OrderStatus.Processing;
    }

    /// <summary>
    /// Sums a Money bag across line items.
    /// </summary>
    protected static decimal Sum(IEnumerable<JsonElement> items, string moneyBag) => items.Select(item => ShopifyJson.Money(item, moneyBag)).Sum();

    /// <summary>
    /// Returns the custom order number, or null when Nop numbers the order. The shop's order number prefix/suffix and a leading '#' are
    /// stripped from the Shopify name; a blank result falls back to the legacy id.
    /// </summary>
    protected static string GetCustomOrderNumber(MigrationContext context, JsonElement order)
    {
        var shopifyName = ShopifyJson.Str(order, "name") ?? ShopifyJson.Str(order, "legacyResourceId") ?? string.Empty;
        switch (context.Settings.OrderNumberMode)
        {
            case OrderNumberMode.ShopifyNameAsIs:
                return shopifyName;
            case OrderNumberMode.NopGenerated:
                return null;
        }

        var suffix = shopifyName;
        var shopPrefix = context.Shop?.OrderNumberFormatPrefix;
        var shopSuffix = context.Shop?.OrderNumberFormatSuffix;
        if (!string.IsNullOrEmpty(shopPrefix) && suffix.StartsWith(shopPrefix, StringComparison.Ordinal))
        {
            suffix = suffix[shopPrefix.Length..];
        }

        if (!string.IsNullOrEmpty(shopSuffix) && suffix.EndsWith(shopSuffix, StringComparison.Ordinal))
        {
            suffix = suffix[..^shopSuffix.Length];
        }

        suffix = suffix.TrimStart('#').Trim();
        if (string.IsNullOrEmpty(suffix))
        {
            suffix = ShopifyJson.Str(order, "legacyResourceId") ?? ShopifyGid.LegacyId(ShopifyJson.Str(order, "id")).ToString();
        }

        return context.Settings.OrderNumberPrefix?.Trim() + suffix;
    }

    /// <summary>
    /// Resolves the buyer. The mapped Shopify customer is used first; otherwise a guest mapped by the email (or by the order id when there
    /// is no valid email), then an existing account with that email, and finally a newly created guest customer, which is then mapped.
    /// </summary>
    protected async Task<Customer> GetCustomerAsync(MigrationContext context, JsonElement order)
    {
        var customerGid = ShopifyJson.Str(order, "customer.id");
        if (!string.IsNullOrEmpty(customerGid))
        {
            var customerId = await _services.MapService.GetNopIdAsync(context.StoreId, customerGid);
            var byId = customerId > 0 ? await _customerService.GetCustomerByIdAsync(customerId) : null;
            if (byId is not null && !byId.Deleted)
            {
                return byId;
            }

            await WarnOnceAsync(context, "customers", "Order buyer customer is missing - falling back to email matching");
        }

        var email = ShopifyJson.Str(order, "email")?.Trim().ToLowerInvariant();
        var legacyId = ShopifyJson.Long(order, "legacyResourceId") ?? ShopifyGid.LegacyId(ShopifyJson.Str(order, "id"));
        var hasEmail = !string.IsNullOrEmpty(email) && CommonHelper.IsValidEmail(email);
        if (!hasEmail)
        {
            await WarnOnceAsync(context, "customers", "Order has no real email - using a synthetic guest account");
            email = $"order-{legacyId}@{ShopifyMigrationDefaults.PlaceholderEmailDomain}";
        }

        // A hash of the email (not the order legacy id) so repeated orders bought under the same
        // email share one guest account.
        var gid = ShopifyMigrationDefaults.GuestEmailGidPrefix + (hasEmail ? ShopifyGraphQlClient.GetHash(email) : $"order-{legacyId}");
        var map = await _services.MapService.GetAsync(context.StoreId, gid);
        var customer = map is not null ? await _customerService.GetCustomerByIdAsync(map.NopEntityId) : null;
        if (customer is not null && !customer.Deleted)
        {
            return customer;
        }

        var createdByPlugin = true;
        customer = hasEmail ? await _customerService.GetCustomerByEmailAsync(email) : null;
        if (customer is not null && !customer.Deleted && await _customerService.IsRegisteredAsync(customer))
        {
            // A real account already owns the email - leave it and its password untouched.
            createdByPlugin = false;
        }
        else
        {
            var shipping = ShopifyJson.Get(order, "shippingAddress") ?? ShopifyJson.Get(order, "billingAddress");
            var (firstName, lastName) = shipping is not null
                ? (ShopifyJson.Str(shipping.Value, "firstName"), ShopifyJson.Str(shipping.Value, "lastName"))
                : NameHelper.Split(null);

            customer = await _customerService.InsertGuestCustomerAsync();
            customer.FirstName = firstName;
            customer.LastName = lastName;
            customer.Phone = ShopifyJson.Str(order, "phone");
            customer.RegisteredInStoreId = context.StoreId;
            customer.CreatedOnUtc = ShopifyJson.Date(order, "createdAt") ?? DateTime.UtcNow;
            customer.LastActivityDateUtc = ShopifyJson.Date(order, "processedAt") ?? customer.CreatedOnUtc;
            customer.AdminComment = "Guest imported for a Shopify order migration (sign-in disabled)" + (hasEmail ? $" - {email}" : string.Empty);
            await _customerService.UpdateCustomerAsync(customer);
        }

        await _services.MapService.SaveAsync(
            context.StoreId,
            ShopifyEntityType.Customer,
            gid,
            "guest-customer",
            customer.Id,
            context.Run.Id,
            createdByPlugin,
            email,
            0,
            null,
            null,
            null);

        return customer;
    }

    /// <summary>
    /// Hidden/unpublished catalog product standing in for a line whose product was deleted from Shopify. Mapped once per SKU (or a hash of
    /// the SKU or name when the SKU is missing or too long) so repeated lines share it.
    /// </summary>
    protected async Task<Product> GetPlaceholderProductAsync(MigrationContext context, JsonElement line)
    {
        var sku = HtmlHelper.Code(ShopifyJson.Str(line, "sku"));
        var name = HtmlHelper.SingleLine(ShopifyJson.Str(line, "name") ?? ShopifyJson.Str(line, "title")) ?? "Deleted product";
        var key = !string.IsNullOrEmpty(sku) && sku.Length <= 100 ? sku : ShopifyGraphQlClient.GetHash(string.IsNullOrEmpty(sku) ? name : sku)[..32];

        var gid = ShopifyMigrationDefaults.DeletedVariantGidPrefix + key;
        var map = await _services.MapService.GetAsync(context.StoreId, gid);
        var product = map is not null ? await _productService.GetProductByIdAsync(map.NopEntityId) : null;
        if (product is not null && !product.Deleted)
        {
            return product;
        }

        product = new Product
        {
            ProductType = ProductType.SimpleProduct,
            ProductTemplateId = await context.GetOrAddAsync(
                "deleted-products-template",
                async () => (await _productTemplateService.GetAllProductTemplatesAsync()).FirstOrDefault()?.Id ?? 0),
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            Sku = CommonHelper.EnsureMaximumLength(ShopifyMigrationDefaults.PlaceholderSkuPrefix + key, 400),
            AdminComment = "Placeholder for product \"" + sku + "\" which had been deleted in Shopify - stores nothing but keeps the order's legacy price and item total.",
            Price = MoneyHelper.Round(await ToPrimaryAsync(context, ShopifyJson.Money(line, "originalUnitPriceSet"))),
            Published = false,
            VisibleIndividually = false,
            IsShipEnabled = ShopifyJson.Bool(line, "requiresShipping", true),
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow,
        };
        await _productService.InsertProductAsync(product);

        await _services.MapService.SaveAsync(
            context.StoreId,
            ShopifyEntityType.Product,
            gid,
            "deleted-product",
            product.Id,
            context.Run.Id,
            true,
            key,
            0,
            null,
            null,
            null);

        return product;
    }

    public override MigrationStepType StepType => MigrationStepType.Orders;
}
