/*
 * Sorts the lines of two Shopify order bulk files into order, line item, shipping line,
 * fulfillment, refund, metafield and discount-application staging types, then prepares each batch
 * of staged orders for migration into nop orders. ExtractBulkFilesAsync runs both extractions and
 * uses the step's cursor to skip the first file once it has been recorded as done.
 * PrepareBatchAsync fills _children for the current batch, and GetChildren reads it, so
 * PrepareBatchAsync must run first for every batch. Two static helpers turn Shopify financial and
 * fulfillment states into nop payment and shipping statuses.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class OrderMigrator : EntityMigratorBase
{
    #region Classification

    /// <summary>
    /// A line from the `OrdersBulk1` file. Lines without a parent are orders; children
    /// are told apart by the type of their gid or, when they carry no gid, by their fields.
    /// </summary>
    protected static (ShopifyEntityType Type, string Gid) ClassifyFirstFileLine(
        JsonElement line,
        string gid,
        string parentGid)
    {
        // A line with no parent gid is a top-level record in this file, so it is always treated as
        // an order.
        if (string.IsNullOrEmpty(parentGid))
        {
            return (ShopifyEntityType.Order, gid);
        }

        if (string.IsNullOrEmpty(gid))
        {
            // A child without a gid that has a "title" is a line item, keyed by parent and title,
            // with sku as the fallback, so parent "P" and title "Hat" give "P:Hat".
            if (ShopifyJson.TryGet(line, "title", out _))
            {
                return (ShopifyEntityType.OrderLineItem, $"{parentGid}:{ShopifyJson.Str(line, "title") ?? ShopifyJson.Str(line, "sku")}");
            }

            // A gidless child with "displayTitle" or "shop" counts as a shipping line, and its key
            // is built from the parent gid and the sku.
            if (ShopifyJson.TryGet(line, "displayTitle", out _) || ShopifyJson.TryGet(line, "shop", out _))
            {
                return (ShopifyEntityType.OrderShippingLine, $"{parentGid}:{ShopifyJson.Str(line, "sku")}");
            }

            // A gidless child that matches neither shape is returned as Unknown along with its
            // empty gid.
            return (ShopifyEntityType.Unknown, gid);
        }

        // When a gid is present, the type segment of the gid decides the kind, and the line's
        // fields are not looked at.
        switch (ShopifyGid.TypeName(gid))
        {
            case "OrderLineItem":
                return (ShopifyEntityType.OrderLineItem, gid);
            case "ShippingLine":
                return (ShopifyEntityType.OrderShippingLine, gid);
            case "FulfillmentOrder":
                return (ShopifyEntityType.OrderFulfillment, gid);
            case "OrderRefund":
                return (ShopifyEntityType.OrderRefund, gid);
            default:
                // Gid types not listed above go to ShopifyGid.ToEntityType, which is given
                // OrderLineItem as its third argument.
                return (ShopifyGid.ToEntityType(gid, parentGid, ShopifyEntityType.OrderLineItem), gid);
        }
    }

    /// <summary>
    /// A line from the `OrdersBulk2` file. Metafields are recognized by the type of their
    /// gid; every other child is a discount application, keyed by its gid or, without one, by its
    /// parent and sort order.
    /// </summary>
    protected static (ShopifyEntityType Type, string Gid) ClassifySecondFileLine(
        JsonElement line,
        string gid,
        string parentGid)
    {
        // Top-level lines in the second file are marked Unknown, so only the first file produces
        // order records.
        if (string.IsNullOrEmpty(parentGid))
        {
            return (ShopifyEntityType.Unknown, gid);
        }

        // Any child whose gid type is not Metafield, including one with no gid, is a discount
        // application, and an empty gid becomes null.
        return ShopifyGid.TypeName(gid) switch
        {
            "Metafield" => (ShopifyEntityType.OrderMetafield, gid),
            _ => (ShopifyEntityType.OrderDiscountApplication,
                !string.IsNullOrEmpty(gid) ? gid : null)
        };
    }

    #endregion

    #region Fields

    protected readonly IAddressService _addressService;
    protected readonly ICustomerService _customerService;
    protected readonly ICustomNumberFormatter _customNumberFormatter;
    protected readonly IDiscountService _discountService;
    protected readonly IOrderService _orderService;
    protected readonly IProductAttributeFormatter _productAttributeFormatter;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IProductTemplateService _productTemplateService;
    protected readonly IShipmentService _shipmentService;

    /// <summary>
    /// Direct children of the orders loaded for the current batch, grouped by
    /// their parent's gid.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _children = [];

    #endregion

    #region Ctor

    public OrderMigrator(MigrationServices services,
        IAddressService addressService,
        ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter,
        IDiscountService discountService,
        IOrderService orderService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IProductTemplateService productTemplateService,
        IShipmentService shipmentService) : base(services)
    {
        _addressService = addressService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _discountService = discountService;
        _orderService = orderService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTemplateService = productTemplateService;
        _shipmentService = shipmentService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Extracts the first order file unless the step's cursor holds the marker, then the
    /// second order file.
    /// </summary>
    /// <returns>The number of staged orders.</returns>
    protected async Task<int> ExtractBulkFilesAsync(MigrationContext context, string filter)
    {
        // Either marker value skips the first file, so a resumed step does not extract it again.
        if (context.Step.ExtractCursor is not ("bulk:OrdersBulk1Done" or "bulk:OrdersBulk2"))
        {
            await ExtractBulkAsync(context, ShopifyQueries.OrdersBulk1(filter), ClassifyFirstFileLine, "OrdersBulk1",
                _firstFileTypes);
            // The marker is saved before the second extraction starts, so a failure there resumes
            // at the second file.
            context.Step.ExtractCursor = "bulk:OrdersBulk1Done";
            await SaveStepAsync(context);
        }

        await ExtractBulkAsync(context, ShopifyQueries.OrdersBulk2(filter), ClassifySecondFileLine, "OrdersBulk2",
            _secondFileTypes);

        // Only Order rows for this run and the Orders step are counted, not their children.
        return await _services.StagingService.CountAsync(context.Run.Id, MigrationStepType.Orders,
            [ShopifyEntityType.Order]);
    }

    /// <summary>
    /// Loads the direct children of the current batch's orders and warms the map cache with
    /// the order gids; the children of each order's child lines follow.
    /// </summary>
    protected async Task PrepareBatchAsync(MigrationContext context, IList<MigrationStaging> batch)
    {
        var runId = context.Run.Id;
        var orderGids = batch.Select(row => row.ShopifyGid).ToList();
        var children = (await _services.StagingService.GetChildrenAsync(runId, orderGids)).ToList();

        // Line items come from a connection (Nodes), while refunds and fulfillments come from
        // plain arrays (Arr), and their ids are the parents of the orders' grandchildren.
        var childGids = batch
            .Select(row => ShopifyJson.Parse(row.Json))
            .SelectMany(order => ShopifyJson.Nodes(order, "lineItems").Concat(ShopifyJson.Arr(order, "refunds")).Concat(ShopifyJson.Arr(order, "fulfillments")))
            .Select(item => ShopifyJson.Str(item, "id"))
            .Where(id => !string.IsNullOrEmpty(id))
            .ToList();

        // The second lookup runs only when at least one embedded child has an id.
        if (childGids.Any())
        {
            children.AddRange(await _services.StagingService.GetChildrenAsync(runId, childGids));
        }

        // The previous batch's map is replaced, and the null-forgiving key assumes that every
        // returned child row has a ParentGid.
        _children = children.GroupBy(row => row.ParentGid).ToDictionary(group => group.Key!, group => group.ToList());

        // The result is thrown away; the call is made only to load the order gids' map entries
        // ahead of use.
        await _services.MapService.GetManyAsync(context.StoreId, orderGids);
    }

    /// <summary>
    /// Snapshot of the staged children of a parent, keeping the source order.
    /// </summary>
    protected IList<JsonElement> GetChildren(JsonElement parent, string connection, ShopifyEntityType entityType)
    {
        // Children embedded in the parent's JSON come first, and staged rows of the requested type
        // are added after them, sorted by SortOrder.
        var nodes = ShopifyJson.Nodes(parent, connection).ToList();

        // With no parent id or no staged children, only the embedded nodes are returned, and
        // because the first item per gid is kept, an embedded child wins over a staged copy with
        // the same id, while gidless items collapse only when their raw JSON text is identical.
        if (!string.IsNullOrEmpty(ShopifyJson.Str(parent, "id")) && _children.TryGetValue(ShopifyJson.Str(parent, "id")!, out var staged))
        {
            nodes.AddRange(staged
                .Where(row => row.EntityType == entityType)
                .OrderBy(row => row.SortOrder)
                .Select(row => ShopifyJson.Parse(row.Json)));
        }

        // Keep only the first child for each gid.
        return nodes.GroupBy(item => ShopifyJson.Str(item, "id") ?? item.GetRawText()).Select(group => group.First()).ToList();
    }

    #endregion

    #region Order helpers

    /// <summary>
    /// Maps the Shopify financial status onto the nop payment status.
    /// </summary>
    public static PaymentStatus GetPaymentStatus(string? financialStatus)
    {
        // PARTIALLY_PAID becomes Authorized, and null or any value not listed here becomes
        // Pending.
        return financialStatus switch
        {
            "PAID" => PaymentStatus.Paid,
            "PARTIALLY_PAID" => PaymentStatus.Authorized,
            "REFUNDED" => PaymentStatus.Refunded,
            "PARTIALLY_REFUNDED" => PaymentStatus.PartiallyRefunded,
            "VOIDED" => PaymentStatus.Voided,
            _ => PaymentStatus.Pending,
        };
    }

    /// <summary>
    /// Maps the Shopify fulfillment state onto the nop shipping status.
    /// </summary>
    public static ShippingStatus GetShippingStatus(JsonElement order)
    {
        var displayFulfillmentStatus = ShopifyJson.Str(order, "displayFulfillmentStatus");
        // A missing requiresShipping counts as true, and this check comes before the status check,
        // so an order that does not need shipping never gets another status.
        if (!ShopifyJson.Bool(order, "requiresShipping", true))
        {
            return ShippingStatus.ShippingNotRequired;
        }

        switch (displayFulfillmentStatus)
        {
            case "FULFILLED":
                // Only fulfillments with status SUCCESS are counted, so failed or cancelled ones
                // cannot hold back Delivered.
                var successfulFulfillments = ShopifyJson.Arr(order, "fulfillments")
                    .Where(fulfillment => ShopifyJson.Str(fulfillment, "status") == "SUCCESS").ToList();

                // The order is Delivered only when there is at least one successful fulfillment
                // and each one shows DELIVERED or has a deliveredAt date, so with two successful
                // fulfillments where only one is delivered, the result is Shipped.
                return successfulFulfillments.Any() &&
                       successfulFulfillments.All(fulfillment =>
                           ShopifyJson.Str(fulfillment, "displayStatus") == "DELIVERED" ||
                           ShopifyJson.Date(fulfillment, "deliveredAt").HasValue)
                    ? ShippingStatus.Delivered
                    : ShippingStatus.Shipped;
            case "PARTIALLY_FULFILLED":
                return ShippingStatus.PartiallyShipped;
            // Any other display status, including a missing one, becomes NotYetShipped.
            default:
                return ShippingStatus.NotYetShipped;
        }
    }

    #endregion
}
