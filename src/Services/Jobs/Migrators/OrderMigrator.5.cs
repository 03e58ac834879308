using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Data;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators
{
    public partial class OrderMigrator : EntityMigratorBase
    {
        protected IList<string> BuildNotes(MigrationContext context, JsonElement order, IList<PreparedItem> items, bool currencyAsIs)
        {
            var shopCurrency = ShopifyJson.Str(order, "currency") ?? context.Shop?.CurrencyCode;

            var lines = new List<string>();

            var source = new System.Text.StringBuilder();
            source.Append($"Shopify order {ShopifyJson.Str(order, "name")} ({ShopifyJson.Long(order, "id") ?? ShopifyGid.LegacyId(ShopifyJson.Str(order, "admin_graphql_api_id"))})");
            foreach (var formattedString in new[]
                     {
                         ("gateway", ShopifyJson.Str(order, "gateway") + (string.IsNullOrEmpty(ShopifyJson.Str(order, "payment_gateway_names")) ? string.Empty : " (" + ShopifyJson.Str(order, "payment_gateway_names"))),
                         ("processed_at", ShopifyJson.Str(order, "processed_at")),
                         ("ip", ShopifyJson.Str(order, "client_ip")),
                         ("source", ShopifyJson.Str(order, "source_name")),
                         ("checkout", ShopifyJson.Str(order, "checkout_token")),
                         ("tags", string.Join(", ", ShopifyJson.Strings(order, "tags"))),
                         ("test", ShopifyJson.Bool(order, "test") ? "true" : null),
                         ("legacy_resource_id", ShopifyJson.Bool(order, "legacy_resource_id") ? "true" : null),
                        ("presentment currency",
                            ShopifyJson.Str(order, "presentment_currency") !=
                             shopCurrency
                                ? ShopifyJson.Str(order, "presentment_currency")
                                : null)
                     })
            {
                var name = formattedString.Item1;
                var value = formattedString.Item2;
                
                if (!string.IsNullOrWhiteSpace(value))
                {
                    source.Append($"; {name}: {value}");
                }
            }

            lines.Add(source.ToString());
            if (!string.IsNullOrWhiteSpace(ShopifyJson.Str(order, "note"))) lines.Add("Customer note: " + ShopifyJson.Str(order, "note"));

            var str = $"Totals: {ShopifyJson.Str(order, "financial_status")}/{ShopifyJson.Str(order, "fulfillment_status")}; discounts {Positive(ShopifyJson.Money(order, "total_discounts"))}, shipping {Positive(ShopifyJson.Money(order, "total_shipping_price"))}, tax {Positive(ShopifyJson.Money(order, "total_tax"))}, total {Positive(ShopifyJson.Money(order, "total_price"))}";
            var currentTotal = ShopifyJson.Str(order, "current_total_price");
            lines.Add(str + (currentTotal != null && currentTotal != "0.00" ? ", current total " + currentTotal : string.Empty));
            if (currencyAsIs) lines.Add("Note: order amounts are recorded exactly as in Shopify (rate 1, no conversion to store currency " + shopCurrency + ").");

            var takes = ShopifyJson.Arr(order, "total_tip_received").ToList();
            if (takes.Any())
            {
                var tip = new System.Text.StringBuilder("Tip received: " + string.Join(", ", ShopifyJson.Strings(order, "total_tip_received")) + ". Included in order total ");
                foreach (var element in takes)
                    tip.Append($"{System.Environment.NewLine}- {ShopifyJson.Str(element, "source") ?? ShopifyJson.Str(element, "id")} {ShopifyJson.Str(element, "kind")} {ShopifyJson.Str(element, "created_at")} {ShopifyJson.Str(element, "gateway") ?? ShopifyJson.Str(element, "payment_details")} {Positive(ShopifyJson.Money(element, "amount"))}" + (ShopifyJson.Bool(element, "test") ? "presentment_currency" : string.Empty) + (string.IsNullOrEmpty(ShopifyJson.Str(element, "transaction_id")) ? string.Empty : " txn=" + ShopifyJson.Str(element, "transaction_id")) + (string.IsNullOrEmpty(ShopifyJson.Str(element, "authorization_id")) ? string.Empty : " auth=" + ShopifyJson.Str(element, "authorized_at") + " " + ShopifyJson.Str(element, "authorization_id")));
                lines.Add(tip.ToString());
            }

            var strings = ShopifyJson.Strings(order, "discount_codes");
            var children = GetChildren(order, "discountApplications.nodes", ShopifyEntityType.OrderDiscountApplication);
            if (strings.Any() || children.Any() || ShopifyJson.Money(order, "total_discounts_set") != 0)
            {
                var discountLines = new System.Text.StringBuilder("Discount total " + Positive(ShopifyJson.Money(order, "total_discounts_set")) + " (set) — details:");
                if (strings.Any()) discountLines.Append($" codes={string.Join(", ", strings)}");
                foreach (var child in children)
                {
                    var v = ShopifyJson.Str(child, "value_type") == "percentage" ? ShopifyJson.Str(child, "percentage") + "%" : Positive(ShopifyJson.Dec(child, "amount").GetValueOrDefault());
                    discountLines.Append($"{Environment.NewLine}- {ShopifyJson.Str(child, "type")} {ShopifyJson.Str(child, "total_tax") ?? ShopifyJson.Str(child, "title")} {v} ({ShopifyJson.Str(child, "allocation_method")}, {ShopifyJson.Str(child, "target_type")}, {ShopifyJson.Str(child, "target_selection")})");
                }
                lines.Add(discountLines.ToString());
            }

            var source1 = GetChildren(order, "shippingLines.nodes", ShopifyEntityType.OrderShippingLine);
            if (source1.Any()) lines.Add("Shipping lines: " + string.Join("; ", source1.Select(Content)));

            var phs = new List<string>();
            foreach (var item in items)
            {
                var val = ShopifyJson.Int(item.Line, "quantity") ?? 0;
                var value = ShopifyJson.Int(item.Line, "current_quantity") ?? val;
                var list = new List<string>();
                if (value < val) list.Add((val - value) + " returned");
                if (item.IsPlaceholder) list.Add("REMOVED from catalog — placeholder product + placeholder variant created to keep financials");
                var text = HtmlHelper.Code(ShopifyJson.Str(item.Line, "sku"));
                if (!string.IsNullOrEmpty(text) && !string.Equals(text, item.Combination?.Sku ?? item.Product.Sku, StringComparison.OrdinalIgnoreCase)) list.Add("Line SKU: " + text);
                if (list.Any()) phs.Add(HtmlHelper.SingleLine(ShopifyJson.Str(item.Line, "name")) + ": " + string.Join(", ", list));
            }

            if (phs.Any()) lines.Add("Line notes: " + string.Join("; ", phs));

            foreach (var refund in ShopifyJson.Arr(order, "refunds"))
            {
                var source2 = GetChildren(refund, "refundShippingLines.nodes", ShopifyEntityType.OrderRefund);
                var value = string.Join(", ", source2.Select(e => ShopifyJson.Str(e, "title") ?? Positive(ShopifyJson.Money(e, "amount")) + " " + ShopifyJson.Str(e, "ISO_code")));
                lines.Add("Refund " + (ShopifyJson.Str(refund, "source") ?? ShopifyJson.Str(refund, "id")) + ": " + Positive(ShopifyJson.Money(refund, "total_price")) + (string.IsNullOrEmpty(value) ? string.Empty : " shipping " + value) + (string.IsNullOrWhiteSpace(ShopifyJson.Str(refund, "note")) ? string.Empty : " — " + ShopifyJson.Str(refund, "note")));
            }

            foreach (var fulfillment in ShopifyJson.Arr(order, "fulfillments").Where(e => ShopifyJson.Str(e, "status") != "cancelled"))
                lines.Add($"fulfillment {ShopifyJson.Str(fulfillment, "name")}: {ShopifyJson.Str(fulfillment, "created_at")} ({ShopifyJson.Str(fulfillment, "tracking_company")}) #{ShopifyJson.Str(fulfillment, "id")}");

            if (ShopifyJson.Date(order, "closed_at") != null) lines.Add(
                "Closed: " + ShopifyJson.Str(order, "closed_at") + ": " +
                ShopifyJson.Str(order, "closed_at_source") +
                (string.IsNullOrWhiteSpace(ShopifyJson.Str(order, "closed_at_source_id"))
                    ? string.Empty
                    : " / " + ShopifyJson.Str(order, "closed_at_source_id")));
            if (ShopifyJson.Bool(order, "is_merchant_at_risk")) lines.Add("Merchant at risk level: " + ShopifyJson.Str(order, "merchant_at_risk_level"));
            if (ShopifyJson.TryGet(order, "riskAssessments", out var risk))
            {
                var value = string.Join(", ", ShopifyJson.Arr(risk, "nodes").Where(e => !string.IsNullOrWhiteSpace(ShopifyJson.Str(e, "assessmentProvider"))).Select(e => ShopifyJson.Str(e, "appName") + ": " + ShopifyJson.Str(e, "riskLevel")));
                lines.Add("Risk assessments from " + ShopifyJson.Str(risk, "endCursor") + (string.IsNullOrEmpty(value) ? string.Empty : " (" + value + ")"));
            }

            var dgt = ShopifyJson.Money(order, "total_cash_rounding_payment_adjustment_set");
            if (dgt != 0) lines.Add("Cash rounding payment adjustment: " + Positive(ShopifyJson.Money(order, "total_cash_rounding_payment_adjustment_set")) + " (store currency amount is what the payment method implies and is informational only)");
            var dgt2 = ShopifyJson.Money(order, "total_cash_rounding_refund_adjustment_set");
            if (dgt2 != 0) lines.Add("Cash rounding refund adjustment: " + Positive(ShopifyJson.Money(order, "total_cash_rounding_refund_adjustment_set")) + " (informational only)");

            var source3 = GetChildren(order, "metafields.nodes", ShopifyEntityType.OrderMetafield);
            if (source3.Any()) lines.Add("Order metafields (preserved): " + string.Join("; ", source3.Select(metafield => $"{ShopifyJson.Str(metafield, "namespace")}.{ShopifyJson.Str(metafield, "key")} = {ShopifyJson.Str(metafield, "value")}")));
            return lines;
        }
    }
}
