/*
 * Re-applies a staged Shopify order to an order that already exists in nopCommerce. Statuses are
 * set and saved first, then shipments are saved, then an optional internal note records the repeat
 * migration, and finally the Shopify-to-nop map entry is refreshed. The class also holds two fixed
 * groups of order-related entity types and the record that carries one prepared line item.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// First group of order entity types: the order itself with its line items, shipping lines,
    /// fulfillments and refunds.
    /// </summary>
    protected static readonly ShopifyEntityType[] _firstFileTypes =
    {
        ShopifyEntityType.Order,
        ShopifyEntityType.OrderLineItem,
        ShopifyEntityType.OrderShippingLine,
        ShopifyEntityType.OrderFulfillment,
        ShopifyEntityType.OrderRefund
    };

    /// <summary>
    /// Second group of order entity types: discount applications and metafields.
    /// </summary>
    protected static readonly ShopifyEntityType[] _secondFileTypes =
    {
        ShopifyEntityType.OrderDiscountApplication,
        ShopifyEntityType.OrderMetafield
    };

    protected async Task<LoadResult> UpdateOrderAsync(MigrationContext context,
        Order order,
        MigrationStaging row,
        JsonElement json)
    {
        // Statuses are only set on the entity here, so the update call on the next line is what
        // persists them.
        await SetStatusesAsync(context, order, json);
        await _orderService.UpdateOrderAsync(order);

        // The count only affects the note text: zero leaves the "Shipments processed" suffix out.
        var shipmentCount = await SaveShipmentsAsync(context, order, json);

        if (context.Settings.ImportOrderNotes)
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = $"Repeat migration. Updated from Shopify order " +
                       $"#{ShopifyJson.Str(json, "name")} {ShopifyJson.Str(json, "id")}" +
                       $"{(shipmentCount > 0 ? $". Shipments processed: {shipmentCount}." : string.Empty)}",
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        // Written after the order and its shipments are saved, storing the order's "name" as
        // handle plus the staged row's updatedAt and content hash.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Order, row.ShopifyGid, "Order", order.Id, context.Run.Id,
            createdByPlugin: true,
            handle: ShopifyJson.Str(json, "name"),
            parentNopEntityId: 0,
            updatedAt: ShopifyJson.Date(json, "updatedAt"),
            contentHash: MigrationMapService.GetContentHash(row.Json));

        return LoadResult.Updated(order.Id);
    }

    /// <summary>
    /// True only when the transaction's "kind" is one of the given kinds (case-sensitive) and its
    /// "status" is SUCCESS in any case; e.g. kind "SALE" with status "success" against kinds SALE
    /// and CAPTURE gives true.
    /// </summary>
    internal static bool HasKinds(JsonElement transaction, params string[] kinds)
    {
        return kinds.Contains(ShopifyJson.Str(transaction, "kind")) &&
               string.Equals(ShopifyJson.Str(transaction, "status"), "SUCCESS", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Bundles one order item with its Shopify line gid and JSON, the resolved product and
    /// attribute combination, and whether that product is a placeholder.
    /// </summary>
    protected record PreparedItem(OrderItem Item,
        string LineGid,
        JsonElement Line,
        Product Product,
        bool IsPlaceholder,
        ProductAttributeCombination Combination);
}
