/*
 * Turns one staged Shopify order into a nopCommerce order, or completes one that an earlier load
 * left unfinished. LoadOrderAsync drops test and cancelled orders according to the settings. It
 * then reads the order's map to choose between skip, a full update through UpdateOrderAsync, or a
 * rebuild. It prepares line items before the Order so the subtotals come from them, then inserts
 * the order, items, notes, shipments, discount usage and stock changes in that order. The map is
 * saved twice: first with an empty content hash right after the insert, then with the real hash at
 * the end. The hash therefore marks a load that ran to completion.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using LinqToDB;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Imports Shopify orders as complete nopCommerce orders: line items with every money field,
/// notes, shipments, discount usage and optional stock adjustment.
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// Returns Skipped, Updated or Inserted with the nop order id. Side effects land in nop tables,
    /// the migration map and the shared context.Bag.
    /// </summary>
    protected async Task<LoadResult> LoadOrderAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        // Orders without a "name" are reported and mapped under their GID instead.
        var orderName = ShopifyJson.Str(json, "name") ?? row.ShopifyGid;

        // Test orders are skipped unless explicitly opted in.
        if (ShopifyJson.Bool(json, "test") && !settings.ImportTestOrders)
            return LoadResult.Skipped("Shopify test order (setting disabled)");

        // Cancelled orders skipped unless explicitly opted in.
        var cancelled = ShopifyJson.Date(json, "cancelledAt");
        // A cancelledAt date alone marks the order as cancelled here; the status fields are not
        // consulted for this skip.
        if (cancelled != null && !settings.ImportCancelledOrders)
            return LoadResult.Skipped("Cancelled order (setting disabled)");

        // updatedAt and the hash of the staged JSON feed ShouldUpdate below and are written into
        // the final map save, so the next run can tell whether the source changed.
        var updatedAt = ShopifyJson.Date(json, "updatedAt");
        var contentHash = MigrationMapService.GetContentHash(row.Json);

        // A map that points at a missing or soft-deleted order counts as no order at all. The
        // order is then inserted afresh, and the map is overwritten with the new id.
        var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
        var existing = map is not null ? await _orderService.GetOrderByIdAsync(map.NopEntityId) : null;
        var update = existing is not null && !existing.Deleted;
        if (update)
        {
            // When ShouldUpdate says nothing changed, the existing id is still returned so the
            // caller keeps the link.
            if (!ShouldUpdate(context, map, updatedAt, contentHash))
                return LoadResult.Skipped(null, existing!.Id);
            // A non-empty hash means an earlier load finished, and UpdateOrderAsync takes over. An
            // empty hash is what the post-insert map save writes. In that case the code falls
            // through and reruns the item, note, shipment and discount steps against the existing
            // order.
            if (!string.IsNullOrEmpty(map!.ContentHash))
                return await UpdateOrderAsync(context, existing, row, json);
            // Only this partly-loaded path logs; the completed-update path returns above without a
            // log line.
            await LogAsync(context, MigrationLogLevel.Info, $"Updating order {orderName} from an older migration run before catalogue sync.", null, ShopifyEntityType.Order, row.ShopifyGid, existing!.Id);
        }

        // --- Per-store choices ------------------------------------------
        var pricesIncludeTax = settings.PricesIncludeTaxMode switch
        {
            PricesIncludeTaxMode.IncludeTax => true,
            PricesIncludeTaxMode.ExcludeTax => false,
            _ => ShopifyJson.Bool(json, "taxesIncluded")
        };
        // A missing requiresShipping counts as physical. A false value later sets
        // ShippingNotRequired and leaves the shipping address out.
        var physical = ShopifyJson.Bool(json, "requiresShipping", true);

        // Warn once when the shop currency has no matching currency in the store.
        var foreignShopCurrency = context.ShopCurrency is null
            && !string.Equals(context.Shop?.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase);
        // The warning fires only when no shop currency is mapped and the shop's code differs from
        // the primary currency's code, compared case-insensitively. The same flag is passed on to
        // BuildNotes.
        if (foreignShopCurrency)
            await WarnOnceAsync(context, "shop-currency-multi", $"(You are running with {context.Shop?.CurrencyCode} as your currency, but you don't have any currency in the mapping settings. Default rate will be used instead.)");

        // --- Customer ---------------------------------------------------
        var customer = await GetCustomerAsync(context, json);

        // --- Line items: prepared BEFORE the order so subtotals are exact ---
        var items = await PrepareItemsAsync(context, json, pricesIncludeTax);

        // --- Order row ------------------------------------------------
        Order? order;
        // On the partly-loaded path, the existing row is kept untouched: totals, addresses,
        // statuses and the order number are not recomputed.
        if (update)
        {
            order = existing!;
        }
        else
        {
            // Billing falls back to the shipping address. If both are missing, SaveAddressAsync
            // inserts a dash-named placeholder in the shop's country. Shipping falls back to
            // billing in turn.
            var billing = json.Get("billingAddress") ?? json.Get("shippingAddress");
            var billingAddress = await SaveAddressAsync(context, billing, json, customer);
            var shippingAddress = physical
                ? await SaveAddressAsync(context, json.Get("shippingAddress") ?? billing, json, customer)
                : null;

            // Each shipping line contributes its discounted price when discountedPriceSet is
            // present, even when that price is zero. For example, original 5.00 and discounted
            // 0.00 adds 0.00.
            var shippingLines = GetChildren(json, "shippingLines", ShopifyEntityType.OrderShippingLine);
            var totalShipping = shippingLines.Sum(line => line.Get("discountedPriceSet").HasValue
                ? line.Money("discountedPriceSet")
                : line.Money("originalPriceSet"));
            // Shipping tax is summed across every shipping line's tax lines. Whether it is added
            // to or taken from the shipping total depends on pricesIncludeTax.
            var shippingTax = shippingLines.Sum(line => Sum(line.Arr("taxLines"), "priceSet"));
            // Because && binds tighter than ||, this reads as: (source contains both "pickup" and
            // "local") or code contains "pickup" or title contains "pickup", all case-insensitive.
            // A single match on any shipping line makes the whole order a pickup.
            var pickup = shippingLines.Any(line =>
                (line.Str("source") ?? string.Empty).Contains("pickup", StringComparison.OrdinalIgnoreCase) &&
                (line.Str("source") ?? string.Empty).Contains("local", StringComparison.OrdinalIgnoreCase) ||
                (line.Str("code") ?? string.Empty).Contains("pickup", StringComparison.OrdinalIgnoreCase) ||
                (line.Str("title") ?? string.Empty).Contains("pickup", StringComparison.OrdinalIgnoreCase));
            // totalTax is converted to primary currency for OrderTax; the grouping below only
            // builds the TaxRates text.
            var totalTax = json.Money("totalTaxSet");
            var taxLines = new List<string>();
            // The group key is the percentage: a fractional "rate" times 100, else
            // "ratePercentage", else 0. A null rate stays null through the multiply, so it falls
            // through. Example: rates 0.2 and 20 both key to 20, and lines of 3.333 and 1.667 give
            // "20.0000:5.0000".
            foreach (var rateGroup in json.Arr("taxLines").GroupBy(line => line.Dec("rate") * 100m ?? line.Dec("ratePercentage") ?? 0m))
            {
                var taxAmount = await ToPrimaryAsync(context, rateGroup.Sum(line => line.Money("priceSet")));
                taxLines.Add($"{rateGroup.Key.ToString("0.0000", CultureInfo.InvariantCulture)}:{taxAmount.ToString("0.0000", CultureInfo.InvariantCulture)}");
            }
            var totalDiscounts = json.Money("totalDiscountsSet");
            var orderTotalSource = json.PresentmentMoney("totalPriceSet") ?? 0m;
            var orderTotalPrimary = await ToPrimaryAsync(context, json.Money("totalPriceSet"));
            // The rate is the source total over the primary total, rounded to 8 places. For
            // example, presentment 120 against primary 100 gives 1.2. When either total is zero or
            // the presentment amount is missing, the rate is 1.
            var rate = orderTotalSource > 0 && orderTotalPrimary > 0 ? Math.Round(orderTotalSource / orderTotalPrimary, 8) : 1m;
            var transactionGateway = json.Arr("transactions").Select(transaction => transaction.Str("gateway")).FirstOrDefault(gateway => !string.IsNullOrEmpty(gateway));
            // The gateway comes from the first paymentGatewayNames entry, then the first non-empty
            // transaction gateway, then "Unknown".
            var gateway = json.Strings("paymentGatewayNames").FirstOrDefault() ?? transactionGateway ?? "Unknown";
            // The four values are stored on the payment side and hidden from the customer. The
            // order id uses legacyResourceId when present, otherwise the numeric id taken from the
            // GID.
            var customValues = new CustomValues
            {
                new("shopify_order_name", orderName, CustomValueDisplayLocation.Payment, displayToCustomer: false),
                new("shopify_order_id", (json.Long("legacyResourceId") ?? ShopifyGid.LegacyId(row.ShopifyGid)).ToString(CultureInfo.InvariantCulture), CustomValueDisplayLocation.Payment, displayToCustomer: false),
                new("shopify_note", json.Str("note") ?? string.Empty, CustomValueDisplayLocation.Payment, displayToCustomer: false),
                new("Shopify Tags", string.Join(", ", json.Strings("tags")), CustomValueDisplayLocation.Payment, displayToCustomer: false)
            };
            // Each checkout attribute becomes an HTML-encoded "key: value". They are joined with
            // spaces into CheckoutAttributeDescription, and CheckoutAttributesXml stays empty.
            var checkoutAttributes = json.Arr("customAttributes")
                .Select(attribute => $"{HtmlHelper.Encode(attribute.Str("key"))}: {HtmlHelper.Encode(attribute.Str("value"))}")
                .ToList();

            // The subtotals are sums of the prepared item prices, which are already converted and
            // already net of line discounts. That is why OrderDiscount and the subtotal discounts
            // are zero. PickupAddressId reuses the shipping address.
            order = new Order
            {
                OrderGuid = Guid.NewGuid(),
                StoreId = context.StoreId,
                CustomerId = customer.Id,
                BillingAddressId = billingAddress.Id,
                ShippingAddressId = shippingAddress?.Id,
                PickupInStore = pickup && physical,
                PickupAddressId = pickup && physical ? shippingAddress?.Id : null,
                CustomerCurrencyCode = json.Str("presentmentCurrencyCode") ?? json.Str("currencyCode") ?? context.PrimaryCurrency?.CurrencyCode!,
                CurrencyRate = rate,
                CustomerTaxDisplayType = pricesIncludeTax ? TaxDisplayType.IncludingTax : TaxDisplayType.ExcludingTax,
                VatNumber = string.Empty,
                OrderSubtotalInclTax = items.Sum(item => item.Item.PriceInclTax),
                OrderSubtotalExclTax = items.Sum(item => item.Item.PriceExclTax),
                OrderSubTotalDiscountInclTax = 0m,
                OrderSubTotalDiscountExclTax = 0m,
                OrderShippingInclTax = await ToPrimaryAsync(context, pricesIncludeTax ? totalShipping : totalShipping + shippingTax),
                OrderShippingExclTax = await ToPrimaryAsync(context, pricesIncludeTax ? totalShipping - shippingTax : totalShipping),
                PaymentMethodAdditionalFeeInclTax = 0m,
                PaymentMethodAdditionalFeeExclTax = 0m,
                TaxRates = string.Join(string.Empty, taxLines.Select(rate => $"{rate};")),
                OrderTax = await ToPrimaryAsync(context, totalTax),
                OrderDiscount = 0m,
                OrderTotal = orderTotalPrimary,
                RewardPointsHistoryEntryId = null,
                RedeemedRewardPointsEntryId = null,
                CheckoutAttributeDescription = string.Join(" ", checkoutAttributes),
                CheckoutAttributesXml = string.Empty,
                CustomerLanguageId = CustomerMigrator.GetLanguageId(context, json.Str("customerLocale")) ?? context.DefaultLanguage?.Id ?? 0,
                AffiliateId = 0,
                CustomerIp = json.Str("clientIp"),
                PaymentMethodSystemName = settings.PaymentMethodFromGateway
                    ? CommonHelper.EnsureMaximumLength(ShopifyMigrationDefaults.PaymentMethodGatewayPrefix + gateway, 400)
                    : ShopifyMigrationDefaults.PaymentMethodSystemName,
                ShippingMethod = string.Join(", ", shippingLines.Select(line => line.Str("title")).Where(title => !string.IsNullOrWhiteSpace(title))),
                ShippingRateComputationMethodSystemName = ShopifyMigrationDefaults.ShippingRateComputationMethodSystemName,
                CustomValuesXml = customValues.SerializeToXml(),
                SubscriptionTransactionId = null,
                Deleted = false,
                CreatedOnUtc = json.Date("processedAt") ?? json.Date("createdAt") ?? DateTime.UtcNow
            };

            // SetStatusesAsync runs first, so the ShippingNotRequired override for non-physical
            // orders replaces whatever shipping status it set.
            await SetStatusesAsync(context, order, json);
            if (!physical)
                order.ShippingStatus = ShippingStatus.ShippingNotRequired;

            // CustomOrderNumber must be unique. A Shopify order name can collide with an existing nop
            // order, so a source marker is appended in that case. The map below still stores the
            // original name.
            var customOrderNumber = GetCustomOrderNumber(context, json);
            // If the number is blank, nothing is checked here; one is generated after the insert
            // instead.
            if (!string.IsNullOrEmpty(customOrderNumber))
            {
                if (await _orderService.GetOrderByCustomOrderNumberAsync(customOrderNumber) is not null)
                {
                    // Example: number "1001" already used and legacy id 42 give "1001-SH42". The
                    // suffixed number is not looked up again.
                    var safeNumber = $"{customOrderNumber}-SH{json.Long("legacyResourceId") ?? ShopifyGid.LegacyId(row.ShopifyGid)}";
                    await WarnAsync(context, $"Shopify order number '{customOrderNumber}' already exists in nopCommerce; order {orderName} is saved as {safeNumber}", ShopifyEntityType.Order, row.ShopifyGid);
                    customOrderNumber = safeNumber;
                }
                order.CustomOrderNumber = customOrderNumber;
            }
            else
            {
                // Left blank here; a number is generated right after the insert.
                order.CustomOrderNumber = string.Empty;
            }

            // order.Id is assigned by this insert. Everything below depends on it: the map, the
            // generated number, items, notes and usage rows.
            await _orderService.InsertOrderAsync(order);

            // Map the order right after the insert so a later failure still leaves a re-runnable map.
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Order, row.ShopifyGid, nameof(Order), order.Id, context.Run.Id, createdByPlugin: true,
                handle: orderName, contentHash: string.Empty);

            // Orders without a Shopify number get one from the nop number formatter.
            if (string.IsNullOrEmpty(order.CustomOrderNumber))
            {
                // The formatter receives the inserted order, so this runs after the insert and
                // costs a second update of the row.
                order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
                await _orderService.UpdateOrderAsync(order);
            }

            // A cross-check against Shopify's total: with tax included, subtotal plus shipping;
            // otherwise the excluded subtotal plus excluded shipping plus tax. For example, 90 +
            // 10 against a total of 100.04 passes, while 100.10 warns with a 0.10 difference.
            var lineTotal = pricesIncludeTax
                ? order.OrderSubtotalInclTax + order.OrderShippingInclTax
                : order.OrderSubtotalExclTax + order.OrderShippingExclTax + order.OrderTax;
            if (Math.Abs(lineTotal - order.OrderTotal) > 0.05m)
                await WarnAsync(context, $"Order '{orderName}' line items do not match Shopify's declared total ({(order.OrderTotal - lineTotal).ToString("0.00", CultureInfo.InvariantCulture)} difference; taxes{(pricesIncludeTax ? string.Empty : " not")} included; line total {lineTotal.ToString("0.00", CultureInfo.InvariantCulture)}; shop total {order.OrderTotal.ToString("0.00", CultureInfo.InvariantCulture)}).", ShopifyEntityType.Order, row.ShopifyGid, order.Id);
        }

        // This set holds the keys of lines inserted in this call. Stock is adjusted only for lines
        // it contains.
        var insertedItems = new HashSet<string>(StringComparer.Ordinal);

        // On update, load the items already stored so they are not inserted twice.
        var existingItems = update
            ? await _orderService.GetOrderItemsAsync(order.Id)
            : new List<OrderItem>();

        // Items are inserted in the order the line items were prepared.
        foreach (var prepared in items)
        {
            OrderItem item = prepared.Item;

            // Skips if item is already persisted in DB.
            if (update && !string.IsNullOrEmpty(prepared.LineGid) && await _services.MapService.GetAsync(context.StoreId, prepared.LineGid) is { } itemMap && existingItems.Any(x => x.Id == itemMap.NopEntityId))
                continue;

            // The item is only linked to the order here, since the order id did not exist when the
            // items were prepared.
            item.OrderId = order.Id;
            await _orderService.InsertOrderItemAsync(item);
            // Each line's map records the order as its parent entity.
            if (!string.IsNullOrEmpty(prepared.LineGid))
                await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.OrderLineItem, prepared.LineGid, nameof(OrderItem), item.Id, context.Run.Id, createdByPlugin: true, parentNopEntityId: order.Id);

            // Track inserted lines by Shopify line id, falling back to the item guid.
            insertedItems.Add(prepared.LineGid ?? item.OrderItemGuid.ToString());
        }

        // On update, only add brand-new notes (skip entirely if the order already has any — don't
        // stack duplicates on every run).
        if (settings.ImportOrderNotes && (!update || !(await _orderService.GetOrderNotesByOrderIdAsync(order.Id)).Any()))
        {
            // Every note is private and dated with the order's creation time, not the import time.
            foreach (var note in BuildNotes(context, json, items, foreignShopCurrency))
                await _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = order.CreatedOnUtc });
        }

        // Shipments are saved on both the insert path and the partly-loaded path.
        await SaveShipmentsAsync(context, order, json);

        // Discount usage: one entry per mapped discount code; on update, codes already recorded
        // for this order are skipped.
        if (settings.RecordDiscountUsage)
        {
            // Codes are de-duplicated case-insensitively and found by their map handle. Codes with
            // no map, or whose discount no longer exists, are passed over without a warning.
            foreach (var code in ShopifyJson.Strings(json, "discountCodes").Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var discountMap = await _services.MapService.GetByHandleAsync(context.StoreId, ShopifyEntityType.DiscountCode, code);
                if (discountMap is null)
                    continue;

                var discount = await _discountService.GetDiscountByIdAsync(discountMap.NopEntityId);
                if (discount is null)
                    continue;
                // Only the count matters, so a single-row page is enough to tell whether usage is
                // already recorded.
                if (update && (await _discountService.GetAllDiscountUsageHistoryAsync(discountId: discountMap.NopEntityId, orderId: order.Id, pageIndex: 0, pageSize: 1)).TotalCount > 0)
                    continue;

                await _discountService.InsertDiscountUsageHistoryAsync(new DiscountUsageHistory
                {
                    DiscountId = discountMap.NopEntityId,
                    OrderId = order.Id,
                    CreatedOnUtc = order.CreatedOnUtc
                });
            }
        }

        // Adjust inventory only for lines inserted by this run — never for items skipped because
        // they were already present on an update rerun.
        if (settings.AdjustStockOnOrderImport && order.OrderStatus != OrderStatus.Cancelled)
        {
            // Only lines inserted in this call whose product uses plain ManageStock are adjusted,
            // and never for a cancelled order.
            foreach (var prepared in items.Where(item => insertedItems.Contains(item.LineGid ?? item.Item.OrderItemGuid.ToString()) && item.Product is not null && item.Product.ManageInventoryMethodId == (int)ManageInventoryMethod.ManageStock))
            {
                // Quantity is read from the raw line rather than from the item, which floors it at
                // 1. A missing or zero quantity therefore moves no stock.
                var quantity = prepared.Line.Int("quantity") ?? 0;
                if (quantity <= 0)
                    continue;

                // Passing the item's AttributesXml lets the adjustment reach the attribute
                // combination's stock rather than only the product's.
                await _productService.AdjustInventoryAsync(prepared.Product!, -quantity, prepared.Item.AttributesXml, $"Shopify order import {orderName}");
            }
        }

        // The counter rises by one per order with any placeholder line, not once per placeholder
        // line.
        if (items.Any(item => item.IsPlaceholder))
            context.Bag["ordersWithPlaceholders"] = context.Bag.TryGetValue("ordersWithPlaceholders", out var n) && n is int c ? c + 1 : 1;
        // "runStartedAt" ends up holding the earliest order CreatedOnUtc seen so far; a later
        // order never replaces it.
        if (!context.Bag.TryGetValue("runStartedAt", out var startObj) || startObj is not DateTime run || order.CreatedOnUtc < run)
            context.Bag["runStartedAt"] = order.CreatedOnUtc;

        // legacyResourceId and the gateway may be null here, and are stored as JSON nulls.
        var dataSnapshot = new System.Text.Json.Nodes.JsonObject {
            ["name"]=orderName,
            ["sourceOrderNumber"]=json.Long("legacyResourceId"),
            ["gateway"]=json.Strings("paymentGatewayNames").FirstOrDefault(),
            ["financialStatus"]=json.Str("displayFinancialStatus")
        };
        // This second save writes updatedAt and the real content hash over the empty-hash save.
        // The next run then takes the ShouldUpdate and UpdateOrderAsync route for this order.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Order, row.ShopifyGid, nameof(Order), order.Id, context.Run.Id, createdByPlugin: true, handle: orderName, updatedAt: updatedAt, contentHash: contentHash, extraJson: dataSnapshot.ToJsonString());
        // The partly-loaded path reports Updated even though it reused the order row.
        return update ? LoadResult.Updated(order.Id) : LoadResult.Inserted(order.Id);
    }
}
