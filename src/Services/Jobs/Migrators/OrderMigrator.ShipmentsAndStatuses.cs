/*
 * Creates Nop shipments from a Shopify order's successful fulfillments and fills in the order's
 * statuses and payment transaction fields from the same JSON. SaveShipmentsAsync needs the saved
 * order's Id and the line items already mapped to order items, and it maps each fulfillment it
 * creates so that a later run skips it. SetStatusesAsync sets payment and shipping status before
 * the order status, because GetOrderStatus reads both. Card numbers and CVV are blanked on every
 * call.
 */
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    #region Utilities

    /// <summary>
    /// Returns the number of shipments created, which is 0 when shipment creation is turned off in
    /// the settings.
    /// </summary>
    protected async Task<int> SaveShipmentsAsync(MigrationContext context, Order order, JsonElement json)
    {
        if (!context.Settings.CreateShipmentsFromFulfillments)
            return 0;

        var created = 0;
        // Order items are loaded at most once, and only when a not-yet-mapped successful
        // fulfillment is found.
        IList<OrderItem> orderItems = null;
        foreach (var fulfillment in ShopifyJson.Arr(json, "fulfillments")
            .Where(fulfillment => ShopifyJson.Str(fulfillment, "status") == "SUCCESS"))
        {
            var fulfillmentGid = ShopifyJson.Str(fulfillment, "id");
            // A fulfillment whose gid is already mapped was imported earlier, so it is skipped; an
            // empty gid is not checked and goes on to import.
            if (!string.IsNullOrEmpty(fulfillmentGid) && await _services.MapService.GetAsync(context.StoreId, fulfillmentGid) != null)
                continue;
            orderItems ??= await _orderService.GetOrderItemsAsync(order.Id);
            var lines = new List<(OrderItem Item, int Quantity)>();
            foreach (var line in GetChildren(fulfillment, "fulfillmentLineItems", ShopifyEntityType.OrderFulfillment))
            {
                // Each fulfillment line is matched to an order item through the id mapping of its
                // Shopify line item; unmatched lines are dropped.
                var orderItemId = await _services.MapService.GetNopIdAsync(context.StoreId, ShopifyJson.Str(line, "lineItem.id"));
                var item = orderItems.FirstOrDefault(item => item.Id == orderItemId);
                // Quantity is at least 1, so a missing or zero quantity ships one unit.
                if (item != null)
                    lines.Add((item, Math.Max(1, ShopifyJson.Int(line, "quantity") ?? 1)));
            }

            // A fulfillment with no matched order items creates no shipment and is not mapped.
            if (!lines.Any())
                continue;

            // Non-blank tracking numbers are joined with ", " and cut to 400 characters.
            var trackingNumbers = ShopifyJson.Arr(fulfillment, "trackingInfo")
                .Select(tracking => ShopifyJson.Str(tracking, "number"))
                .Where(number => !string.IsNullOrWhiteSpace(number))
                .ToList();
            var statusName = ShopifyJson.Str(fulfillment, "displayStatus");
            var shipment = new Shipment
            {
                OrderId = order.Id,
                TrackingNumber = CommonHelper.EnsureMaximumLength(string.Join(", ", trackingNumbers), 400)
            };
            // Weight is the sum of item weight times quantity, with a missing weight counted as 0;
            // for example 0.5 × 2 + 1.2 × 1 = 2.2.
            shipment.TotalWeight = lines.Sum(line => line.Item.ItemWeight.GetValueOrDefault() * line.Quantity);
            shipment.ShippedDateUtc = ShopifyJson.Date(fulfillment, "createdAt");
            // The delivery date is deliveredAt, or else updatedAt when the display status is
            // DELIVERED.
            shipment.DeliveryDateUtc = ShopifyJson.Date(fulfillment, "deliveredAt") ?? (statusName == "DELIVERED" ? ShopifyJson.Date(fulfillment, "updatedAt") : null);
            shipment.ReadyForPickupDateUtc = statusName == "READY_FOR_PICKUP" ? ShopifyJson.Date(fulfillment, "updatedAt") : null;
            shipment.AdminComment = $"Shopify fulfillment {ShopifyJson.Str(fulfillment, "name")} ({ShopifyJson.Long(fulfillment, "legacyResourceId") ?? ShopifyGid.LegacyId(fulfillmentGid)}), status {statusName}" +
                (ShopifyJson.Arr(fulfillment, "trackingInfo").Any() ? "; tracking company " + string.Join(", ", ShopifyJson.Arr(fulfillment, "trackingInfo")
                    .Select(tracking => ShopifyJson.Str(tracking, "company")).Where(company => !string.IsNullOrEmpty(company))) : string.Empty) +
                (string.IsNullOrEmpty(ShopifyJson.Str(fulfillment, "id")) ? string.Empty : "; notification state " + ShopifyJson.Str(fulfillment, "id"));
            shipment.CreatedOnUtc = ShopifyJson.Date(fulfillment, "createdAt") ?? DateTime.UtcNow;
            // The shipment is inserted before its items, its tracking URL attribute and its
            // mapping, all of which need its Id.
            await _shipmentService.InsertShipmentAsync(shipment);

            // Every item in this shipment gets the warehouse mapped from the fulfillment's
            // location.
            var warehouseId = await _services.MapService.GetNopIdAsync(context.StoreId, ShopifyJson.Str(fulfillment, "location.id"));
            foreach (var (item, quantity) in lines)
                await _shipmentService.InsertShipmentItemAsync(new ShipmentItem
                {
                    ShipmentId = shipment.Id,
                    OrderItemId = item.Id,
                    Quantity = quantity,
                    WarehouseId = warehouseId
                });

            var trackingUrl = ShopifyJson.Arr(fulfillment, "trackingInfo").Select(tracking => ShopifyJson.Str(tracking, "url"))
                .FirstOrDefault(url => !string.IsNullOrWhiteSpace(url));
            if (!string.IsNullOrEmpty(trackingUrl))
                await _services.GenericAttributeService.SaveAttributeAsync(shipment, ShopifyMigrationDefaults.ShipmentTrackingUrlAttribute, trackingUrl);
            // The mapping is saved last, so a failure earlier in this loop leaves the fulfillment
            // unmapped and it is tried again on the next run.
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.OrderFulfillment, fulfillmentGid,
                nameof(Shipment), shipment.Id, context.Run.Id, parentNopEntityId: order.Id);
            created++;
        }

        return created;
    }

    protected async Task SetStatusesAsync(MigrationContext context, Order order, JsonElement json)
    {
        // Payment and shipping status are set first because the order status on the next lines is
        // derived from both.
        order.PaymentStatus = GetPaymentStatus(ShopifyJson.Str(json, "displayFinancialStatus"));
        order.ShippingStatus = GetShippingStatus(json);
        order.OrderStatus = GetOrderStatus(json, order.PaymentStatus, order.ShippingStatus);
        // The refunded total is converted with ToPrimaryAsync like the other order amounts.
        order.RefundedAmount = await ToPrimaryAsync(context, ShopifyJson.Money(json, "totalRefundedSet"));

        var transactions = ShopifyJson.Arr(json, "transactions").ToList();
        var authorization = transactions.LastOrDefault(transaction => HasKinds(transaction, "AUTHORIZATION"));
        // LastOrDefault on JsonElement returns a default element whose ValueKind is Undefined, so
        // the Object check tells whether a matching transaction was found.
        if (authorization.ValueKind == JsonValueKind.Object)
        {
            order.AuthorizationTransactionId = ShopifyGid.LegacyId(ShopifyJson.Str(authorization, "id")).ToString(CultureInfo.InvariantCulture);
            order.AuthorizationTransactionCode = ShopifyJson.Str(authorization, "authorizationCode") ?? ShopifyJson.Str(authorization, "transactions");
            order.AuthorizationTransactionResult = ShopifyJson.Str(authorization, "status");
        }

        // The most recent transaction matched for CAPTURE or SALE supplies the capture id and
        // result.
        var capture = transactions.LastOrDefault(transaction => HasKinds(transaction, "CAPTURE", "SALE"));
        if (capture.ValueKind == JsonValueKind.Object)
        {
            order.CaptureTransactionId = ShopifyGid.LegacyId(ShopifyJson.Str(capture, "id")).ToString(CultureInfo.InvariantCulture);
            order.CaptureTransactionResult = ShopifyJson.Str(capture, "status");
        }

        var pay = transactions.FirstOrDefault(transaction => HasKinds(transaction, "SALE", "CAPTURE"));
        // The paid date comes from the first sale or capture; without one it falls back to the
        // order's processedAt, but only for paid or refunded statuses, and otherwise it is null.
        order.PaidDateUtc = pay.ValueKind == JsonValueKind.Object
            ? (ShopifyJson.Date(pay, "processedAt") ?? ShopifyJson.Date(pay, "createdAt"))
            : (order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded || order.PaymentStatus == PaymentStatus.Refunded
                ? ShopifyJson.Date(json, "processedAt")
                : null);

        // Card details come only from the first transaction whose kind is SALE.
        var card = transactions.FirstOrDefault(transaction => ShopifyJson.Str(transaction, "kind") == "SALE" &&
            HasKinds(transaction, "REFUND", "CAPTURE", "SALE"));
        if (card.ValueKind == JsonValueKind.Object)
        {
            order.CardType = ShopifyJson.Str(card, "paymentDetails.company");
            order.CardName = ShopifyJson.Str(card, "paymentDetails.name");
            order.MaskedCreditCardNumber = ShopifyJson.Str(card, "paymentDetails.number");
            order.CardExpirationMonth = ShopifyJson.Str(card, "paymentDetails.expirationMonth");
            order.CardExpirationYear = ShopifyJson.Str(card, "paymentDetails.expirationYear");
        }

        // Storing card numbers is switched off, and the number and CVV fields are cleared whatever
        // the transactions held.
        order.AllowStoringCreditCardNumber = false;
        order.CardNumber = string.Empty;
        order.CardCvv2 = string.Empty;
    }

    #endregion
}
