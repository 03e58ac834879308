/*
 * Builds the list of plain-text note lines stored with a migrated order, from the Shopify order
 * JSON and the already prepared line items. Sections follow a fixed order: a source header,
 * customer note, totals, currency notice, tips, discounts, shipping lines, per-line notes,
 * refunds, fulfillments, closing, risk, cash rounding and metafields. Most sections are added only
 * when their data is present or non-zero. Money is printed unsigned through Positive, and child
 * collections such as discount applications, shipping lines and metafields are read through
 * GetChildren with their entity type.
 */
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
        /// <summary>
        /// currencyAsIs adds a notice that amounts were kept at rate 1, and items supplies the
        /// per-line returned, placeholder and SKU remarks.
        /// </summary>
        protected IList<string> BuildNotes(MigrationContext context, JsonElement order, IList<PreparedItem> items, bool currencyAsIs)
        {
            // The order's own currency code wins over the shop's, and the result is used both to
            // hide an unchanged presentment currency and in the currency notice.
            var shopCurrency = ShopifyJson.Str(order, "currencyCode") ?? context.Shop?.CurrencyCode;

            var lines = new List<string>();

            var source = new System.Text.StringBuilder();
            // The header starts with the order name and legacy id; when legacyResourceId is
            // absent, the id is taken from the numeric tail of the order gid.
            source.Append($"Shopify order {ShopifyJson.Str(order, "name")} ({ShopifyJson.Long(order, "legacyResourceId") ?? ShopifyGid.LegacyId(ShopifyJson.Str(order, "id"))})");
            // Each pair becomes "; name: value" on the header. A false "test" flag, an empty tag
            // list or a presentment currency equal to shopCurrency gives null or an empty string,
            // so that pair is left out.
            foreach (var (name, value) in new[]
                     {
                         ("gateway", ShopifyJson.Str(order, "gateway") + (string.IsNullOrEmpty(ShopifyJson.Str(order, "paymentGatewayNames")) ? string.Empty : " (" + ShopifyJson.Str(order, "paymentGatewayNames") + ")")),
                         ("processed_at", ShopifyJson.Str(order, "processedAt")),
                         ("ip", ShopifyJson.Str(order, "clientIp")),
                         ("source", ShopifyJson.Str(order, "sourceName")),
                         ("checkout", ShopifyJson.Str(order, "checkout_token")),
                         ("tags", string.Join(", ", ShopifyJson.Strings(order, "tags"))),
                         ("test", ShopifyJson.Bool(order, "test") ? "true" : null),
                         ("legacy_resource_id", ShopifyJson.Bool(order, "legacyResourceId") ? "true" : null),
                        ("presentment currency",
                            ShopifyJson.Str(order, "presentmentCurrencyCode") !=
                             shopCurrency
                                ? ShopifyJson.Str(order, "presentmentCurrencyCode")
                                : null)
                     })
            {
                // Blank or whitespace-only values are skipped so the header carries no empty keys.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    source.Append($"; {name}: {value}");
                }
            }

            // The source header is always the first line, even when every optional pair was
            // skipped.
            lines.Add(source.ToString());
            if (!string.IsNullOrWhiteSpace(ShopifyJson.Str(order, "note"))) lines.Add("Customer note: " + ShopifyJson.Str(order, "note"));

            // Statuses come first, then discount, shipping, tax and total amounts as absolute
            // values, for example -5 printed as "5.00".
            var totals = $"Totals: {ShopifyJson.Str(order, "displayFinancialStatus")}/{ShopifyJson.Str(order, "displayFulfillmentStatus")}; discounts {Positive(ShopifyJson.Money(order, "totalDiscountsSet"))}, shipping {Positive(ShopifyJson.Money(order, "totalShippingPriceSet"))}, tax {Positive(ShopifyJson.Money(order, "totalTaxSet"))}, total {Positive(ShopifyJson.Money(order, "totalPriceSet"))}";
            var currentTotal = ShopifyJson.Str(order, "currentTotalPriceSet.shopMoney.amount");
            // The current total is compared as text, so it is appended only when present and not
            // the literal "0.00".
            lines.Add(totals + (currentTotal != null && currentTotal != "0.00" ? ", current total " + currentTotal : string.Empty));
            if (currencyAsIs) lines.Add("Note: order amounts are recorded exactly as in Shopify (rate 1, no conversion to store currency " + shopCurrency + ").");

            // Tips are listed only when the array has entries; each element then gets its own dash
            // line under the summary.
            var tips = ShopifyJson.Arr(order, "total_tip_received").ToList();
            if (tips.Any())
            {
                var tip = new System.Text.StringBuilder("Tip received: " + string.Join(", ", ShopifyJson.Strings(order, "total_tip_received")) + ". Included in order total ");
                foreach (var element in tips)
                    tip.Append($"{System.Environment.NewLine}- {ShopifyJson.Str(element, "source") ?? ShopifyJson.Str(element, "id")} {ShopifyJson.Str(element, "kind")} {ShopifyJson.Str(element, "created_at")} {ShopifyJson.Str(element, "gateway") ?? ShopifyJson.Str(element, "payment_details")} {Positive(ShopifyJson.Money(element, "amount"))}" + (ShopifyJson.Bool(element, "test") ? " (test)" : string.Empty) + (string.IsNullOrEmpty(ShopifyJson.Str(element, "transaction_id")) ? string.Empty : " txn=" + ShopifyJson.Str(element, "transaction_id")) + (string.IsNullOrEmpty(ShopifyJson.Str(element, "authorization_id")) ? string.Empty : " auth=" + ShopifyJson.Str(element, "authorized_at") + " " + ShopifyJson.Str(element, "authorization_id")));
                lines.Add(tip.ToString());
            }

            var discountCodes = ShopifyJson.Strings(order, "discountCodes");
            var discountApplications = GetChildren(order, "discountApplications.nodes", ShopifyEntityType.OrderDiscountApplication);
            // The discount block also appears for a non-zero discount total with no codes or
            // applications, and then holds only the header.
            if (discountCodes.Any() || discountApplications.Any() || ShopifyJson.Money(order, "totalDiscountsSet") != 0)
            {
                var discountLines = new System.Text.StringBuilder("Discount total " + Positive(ShopifyJson.Money(order, "totalDiscountsSet")) + " (set) — details:");
                if (discountCodes.Any()) discountLines.Append($" codes={string.Join(", ", discountCodes)}");
                foreach (var child in discountApplications)
                {
                    // A percentage value prints as the percentage plus "%", for example "10%"; any
                    // other value prints its absolute amount, and a missing amount prints "0.00".
                    var value = ShopifyJson.Str(child, "value.__typename") == "PricingPercentageValue" ? ShopifyJson.Str(child, "value.percentage") + "%" : Positive(ShopifyJson.Dec(child, "value.amount").GetValueOrDefault());
                    discountLines.Append($"{Environment.NewLine}- {ShopifyJson.Str(child, "__typename")} {ShopifyJson.Str(child, "code") ?? ShopifyJson.Str(child, "title")} {value} ({ShopifyJson.Str(child, "allocationMethod")}, {ShopifyJson.Str(child, "targetType")}, {ShopifyJson.Str(child, "targetSelection")})");
                }
                lines.Add(discountLines.ToString());
            }

            var shippingLines = GetChildren(order, "shippingLines.nodes", ShopifyEntityType.OrderShippingLine);
            // Every shipping line is rendered by DescribeShippingLine and the lines are joined
            // with "; ".
            if (shippingLines.Any()) lines.Add("Shipping lines: " + string.Join("; ", shippingLines.Select(DescribeShippingLine)));

            var lineNotes = new List<string>();
            foreach (var item in items)
            {
                // A missing quantity counts as 0, and a missing currentQuantity falls back to
                // quantity, so nothing is reported as returned.
                var quantity = ShopifyJson.Int(item.Line, "quantity") ?? 0;
                var currentQuantity = ShopifyJson.Int(item.Line, "currentQuantity") ?? quantity;
                var list = new List<string>();
                // For example, quantity 3 with currentQuantity 1 adds "2 returned".
                if (currentQuantity < quantity) list.Add((quantity - currentQuantity) + " returned");
                if (item.IsPlaceholder) list.Add("REMOVED from catalog — placeholder product + placeholder variant created to keep financials");
                var sku = HtmlHelper.Code(ShopifyJson.Str(item.Line, "sku"));
                // The line's SKU is noted only when it differs, ignoring case, from the variant
                // combination's SKU, or from the product's SKU when there is no combination.
                if (!string.IsNullOrEmpty(sku) && !string.Equals(sku, item.Combination?.Sku ?? item.Product.Sku, StringComparison.OrdinalIgnoreCase)) list.Add("Line SKU: " + sku);
                // A line gets a note only when at least one remark was collected; its name is
                // collapsed to a single line first.
                if (list.Any()) lineNotes.Add(HtmlHelper.SingleLine(ShopifyJson.Str(item.Line, "name")) + ": " + string.Join(", ", list));
            }

            if (lineNotes.Any()) lines.Add("Line notes: " + string.Join("; ", lineNotes));

            // One note line per refund, labelled by source or else id, with the refunded total and
            // any shipping refunds and refund note.
            foreach (var refund in ShopifyJson.Arr(order, "refunds"))
            {
                var refundShippingLines = GetChildren(refund, "refundShippingLines.nodes", ShopifyEntityType.OrderRefund);
                // Each refunded shipping line shows its title, or, when the title is missing, its
                // subtotal followed by the ISO code.
                var value = string.Join(", ", refundShippingLines.Select(e => ShopifyJson.Str(e, "title") ?? Positive(ShopifyJson.Money(e, "subtotalAmountSet")) + " " + ShopifyJson.Str(e, "ISO_code")));
                lines.Add("Refund " + (ShopifyJson.Str(refund, "source") ?? ShopifyJson.Str(refund, "id")) + ": " + Positive(ShopifyJson.Money(refund, "totalRefundedSet")) + (string.IsNullOrEmpty(value) ? string.Empty : " shipping " + value) + (string.IsNullOrWhiteSpace(ShopifyJson.Str(refund, "note")) ? string.Empty : " — " + ShopifyJson.Str(refund, "note")));
            }

            // Cancelled fulfillments are left out; each remaining one lists its creation time and
            // tracking companies.
            foreach (var fulfillment in ShopifyJson.Arr(order, "fulfillments").Where(e => ShopifyJson.Str(e, "status") != "CANCELLED"))
                lines.Add($"fulfillment {ShopifyJson.Str(fulfillment, "name")}: {ShopifyJson.Str(fulfillment, "createdAt")} ({string.Join(", ", ShopifyJson.Arr(fulfillment, "trackingInfo").Select(tracking => ShopifyJson.Str(tracking, "company")))}) #{ShopifyJson.Str(fulfillment, "id")}");

            // The closing line is written only when closedAt reads as a date; the source id is
            // appended after " / " when present.
            if (ShopifyJson.Date(order, "closedAt") != null) lines.Add(
                "Closed: " + ShopifyJson.Str(order, "closedAt") + ": " +
                ShopifyJson.Str(order, "closed_at_source") +
                (string.IsNullOrWhiteSpace(ShopifyJson.Str(order, "closed_at_source_id"))
                    ? string.Empty
                    : " / " + ShopifyJson.Str(order, "closed_at_source_id")));
            if (ShopifyJson.Bool(order, "is_merchant_at_risk")) lines.Add("Merchant at risk level: " + ShopifyJson.Str(order, "merchant_at_risk_level"));
            if (ShopifyJson.TryGet(order, "riskAssessments", out var risk))
            {
                // Only risk nodes with a non-blank assessmentProvider are listed, each as appName:
                // riskLevel.
                var value = string.Join(", ", ShopifyJson.Arr(risk, "nodes").Where(e => !string.IsNullOrWhiteSpace(ShopifyJson.Str(e, "assessmentProvider"))).Select(e => ShopifyJson.Str(e, "appName") + ": " + ShopifyJson.Str(e, "riskLevel")));
                lines.Add("Risk assessments from " + ShopifyJson.Str(risk, "endCursor") + (string.IsNullOrEmpty(value) ? string.Empty : " (" + value + ")"));
            }

            var cashRoundingPayment = ShopifyJson.Money(order, "total_cash_rounding_payment_adjustment_set");
            // Cash rounding adjustments are added only when non-zero and are printed unsigned.
            if (cashRoundingPayment != 0) lines.Add("Cash rounding payment adjustment: " + Positive(ShopifyJson.Money(order, "total_cash_rounding_payment_adjustment_set")) + " (store currency amount is what the payment method implies and is informational only)");
            var cashRoundingRefund = ShopifyJson.Money(order, "total_cash_rounding_refund_adjustment_set");
            if (cashRoundingRefund != 0) lines.Add("Cash rounding refund adjustment: " + Positive(ShopifyJson.Money(order, "total_cash_rounding_refund_adjustment_set")) + " (informational only)");

            var metafields = GetChildren(order, "metafields.nodes", ShopifyEntityType.OrderMetafield);
            // Metafields are listed as namespace.key = value, separated by "; ".
            if (metafields.Any()) lines.Add("Order metafields (preserved): " + string.Join("; ", metafields.Select(metafield => $"{ShopifyJson.Str(metafield, "namespace")}.{ShopifyJson.Str(metafield, "key")} = {ShopifyJson.Str(metafield, "value")}")));
            return lines;
        }

        /// <summary>A money amount for note text, without sign.</summary>
        protected static string Positive(decimal amount) => Math.Abs(amount).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>One shipping line for note text: title, code and price.</summary>
        protected static string DescribeShippingLine(JsonElement shippingLine) =>
            $"{ShopifyJson.Str(shippingLine, "title")} ({ShopifyJson.Str(shippingLine, "code")}) {Positive(ShopifyJson.Money(shippingLine, "discountedPriceSet"))}";
    }
}
