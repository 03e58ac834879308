/*
 * Moves Shopify discounts into nopCommerce discounts in two phases. ExtractAsync pages through
 * Shopify discount nodes and stages each node's raw JSON as one row. LoadAsync passes each staged
 * row to LoadDiscountAsync, which skips unsupported or unchanged discounts and then calls
 * SaveDiscountAsync once per coupon code, or once for an automatic discount. SaveDiscountAsync
 * finds or creates the Discount through the map service, fills its fields from the JSON, saves it
 * and then adds product or category mappings. Finally the node GID is mapped to the first saved
 * discount, together with a content hash used to detect changes on later runs.
 */
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Discounts;
using Nop.Services.Catalog;
using Nop.Services.Discounts;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>Extracts Shopify price rules / discount codes and loads them as nopCommerce <see cref="Discount" />
/// records. Basic amount/percentage discounts are translated with the original code.</summary>
public class DiscountMigrator : EntityMigratorBase
{
    protected readonly ICategoryService _categoryService;
    protected readonly IDiscountService _discountService;
    protected readonly IProductService _productService;

    public DiscountMigrator(MigrationServices services, ICategoryService categoryService, IDiscountService discountService,
        IProductService productService)
        : base(services)
    {
        _categoryService = categoryService;
        _discountService = discountService;
        _productService = productService;
    }

    /// <summary>
    /// Builds the admin comment as one line per fact. Optional facts (summary, channels, combine
    /// flags, limits, warnings) are written only when the JSON has them.
    /// </summary>
    protected static string Describe(JsonElement discount)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Migrated from Shopify discount '{ShopifyJson.Str(discount, "title")}', status {ShopifyJson.Str(discount, "status")}");
        if (!string.IsNullOrEmpty(ShopifyJson.Str(discount, "summary"))) { sb.AppendLine($"Shopify summary: {ShopifyJson.Str(discount, "summary")}"); }
        sb.AppendLine($"Created {ShopifyJson.Str(discount, "createdAt")}");
        if (ShopifyJson.Strings(discount, "channels").Any()) { sb.AppendLine($"Channels: {string.Join(", ", ShopifyJson.Strings(discount, "channels"))}"); }
        if (ShopifyJson.TryGet(discount, "combinesWith", out var combine))
        {
            sb.AppendLine($"Combines with product discounts: {ShopifyJson.Bool(combine, "productDiscounts")}, order discounts: {ShopifyJson.Bool(combine, "orderDiscounts")}, shipping discounts: {ShopifyJson.Bool(combine, "shippingDiscounts")}");
        }
        // Only the two basic discount types get an AppliesTo line; any other type name adds
        // nothing here.
        var type = ShopifyJson.Str(discount, "__typename");
        if (type == ShopifyQueries.DiscountCodeBasicTypeName)
        {
            sb.AppendLine($"AppliesTo: {ShopifyJson.Str(discount, "customerGets.items.__typename")}; OncePerOrder: {ShopifyJson.Bool(discount, "oncePerOrder")}");
        }
        else if (type == ShopifyQueries.DiscountAutomaticBasicTypeName)
        {
            sb.AppendLine($"AppliesTo: {ShopifyJson.Str(discount, "customerGets.items.__typename")}");
        }
        // BoolN is used only to test whether the field exists, so a missing field adds no line,
        // while an explicit false still prints "false".
        if (ShopifyJson.BoolN(discount, "appliesOncePerCustomer") is not null) { sb.AppendLine($"Once per customer: {ShopifyJson.Bool(discount, "appliesOncePerCustomer")}"); }
        if (ShopifyJson.Int(discount, "usageLimit") is not null) { sb.AppendLine($"Usage limit: {ShopifyJson.Int(discount, "usageLimit")}"); }
        if (ShopifyJson.Int(discount, "asyncUsageCount") is not null) { sb.AppendLine($"Shopify usage count: {ShopifyJson.Int(discount, "asyncUsageCount")} (captured for audit only)"); }
        if (ShopifyJson.Bool(discount, "applicableToAllProducts"))
        {
            sb.AppendLine("WARNING: This Shopify discount applies to ALL products. The imported nopCommerce discount has no product scope; restrict it to all products manually or attach it to categories/products.");
        }
        // The sample note is written only when the flag is exactly true; a null flag is treated
        // like false.
        if (ShopifyJson.TryGet(discount, "products", out var products) && ShopifyJson.BoolN(products, "hasAnyRelationshipOutsideSample") == true)
        {
            sb.AppendLine("Note: Not all Shopify-mapped products were captured in the import sample. Verify product/category scope on the nopCommerce discount after migration.");
        }
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>Creates the <see cref="Discount" />, its product/category assignments and (for codes) coupon code.</summary>
    protected async Task<(Discount Discount, bool Created)> SaveDiscountAsync(MigrationContext context, string nodeGid,
        JsonElement discountJson, string? code, string? codeGid)
    {
        // Creates or updates one Discount. The map key is the code GID when one is given, so each
        // coupon code of a Shopify discount becomes its own nopCommerce discount, while an
        // automatic discount is keyed by its node GID.
        var type = ShopifyJson.Str(discountJson, "__typename") ?? "";
        // Title fallback: the single-line Shopify title, else the code, else the node GID.
        var title = HtmlHelper.SingleLine(ShopifyJson.Str(discountJson, "title")) ?? code ?? nodeGid;
        var start = ShopifyJson.Date(discountJson, "startsAt");
        var end = ShopifyJson.Date(discountJson, "endsAt");
        var codeSpecificGid = codeGid ?? nodeGid;

        var map = await _services.MapService.GetAsync(context.StoreId, codeSpecificGid);
        // If there is no map row, or the mapped id yields no discount, a new Discount is built and
        // later inserted.
        var discount = map?.NopEntityId is int id ? await _discountService.GetDiscountByIdAsync(id) : null;
        var created = discount is null;
        discount ??= new Discount();

        // Only a warning is written; the code is still cut to 100 characters when CouponCode is
        // set below.
        if (!string.IsNullOrEmpty(code) && code.Length > 100)
        {
            await WarnAsync(context, $"Shopify discount code '{code}' is longer than 100 characters and cannot become a nopCommerce coupon code.", ShopifyEntityType.DiscountCode, codeGid);
        }

        // Example: title "Summer" with code "SUMMER10" gives "Summer (SUMMER10)", while title
        // "summer10" with code "SUMMER10" gives just "summer10". The result is capped at 200
        // characters.
        discount.Name = CommonHelper.EnsureMaximumLength(string.IsNullOrEmpty(code) || string.Equals(title, code, StringComparison.OrdinalIgnoreCase) ? title : $"{title} ({code})", 200);
        discount.RequiresCouponCode = !string.IsNullOrEmpty(code);
        discount.CouponCode = string.IsNullOrEmpty(code) ? null : CommonHelper.EnsureMaximumLength(code, 100);
        discount.AdminComment = Describe(discountJson);
        discount.StartDateUtc = start;
        discount.EndDateUtc = end;
        // Only status EXPIRED makes the discount inactive; every other status stays active, and
        // the start and end dates set the active window.
        discount.IsActive = ShopifyJson.Str(discountJson, "status") != "EXPIRED";
        // The discount is cumulative if it may combine with any one of the three Shopify discount
        // classes.
        discount.IsCumulative = ShopifyJson.Bool(discountJson, "combinesWith.productDiscounts") || ShopifyJson.Bool(discountJson, "combinesWith.shippingDiscounts") || ShopifyJson.Bool(discountJson, "combinesWith.orderDiscounts");
        // These fields are reset on every save, so an update also overwrites values edited by
        // hand.
        discount.MaximumDiscountedQuantity = null;
        discount.VendorId = null;
        discount.AppliedToSubCategories = false;

        var usageLimit = ShopifyJson.Int(discountJson, "usageLimit");
        var appliesOncePerCustomer = ShopifyJson.Bool(discountJson, "appliesOncePerCustomer");
        // A positive usage limit wins over the once-per-customer flag. Example: usageLimit 50 with
        // appliesOncePerCustomer true gives NTimesOnly with 50 uses, and the per-customer rule is
        // dropped.
        if (usageLimit is > 0)
        {
            discount.DiscountLimitation = DiscountLimitationType.NTimesOnly;
            discount.LimitationTimes = usageLimit.Value;
        }
        else if (appliesOncePerCustomer)
        {
            discount.DiscountLimitation = DiscountLimitationType.NTimesPerCustomer;
            discount.LimitationTimes = 1;
        }
        else
        {
            discount.DiscountLimitation = DiscountLimitationType.Unlimited;
            discount.LimitationTimes = 0;
        }


        // Free shipping becomes a 100% shipping discount. The optional Shopify maximum shipping
        // price is converted through ToPrimaryAsync and stored as the cap.
        if (type == ShopifyQueries.DiscountCodeFreeShippingTypeName || type == ShopifyQueries.DiscountAutomaticFreeShippingTypeName)
        {
            discount.DiscountType = DiscountType.AssignedToShipping;
            discount.UsePercentage = true;
            discount.DiscountPercentage = 100m;
            discount.MaximumDiscountAmount = ShopifyJson.Dec(discountJson, "maximumShippingPrice.amount") is { } maximumShipping
                ? await ToPrimaryAsync(context, maximumShipping)
                : null;
        }
        else
        {
            // Product targets map to SKU discounts and collection targets to category discounts;
            // any other target applies to the order subtotal.
            discount.DiscountType = ShopifyJson.Str(discountJson, "customerGets.items.__typename") switch
            {
                "DiscountProducts" => DiscountType.AssignedToSkus,
                "DiscountCollections" => DiscountType.AssignedToCategories,
                _ => DiscountType.AssignedToOrderSubTotal
            };
            if (ShopifyJson.Str(discountJson, "customerGets.value.__typename") == "DiscountAmount")
            {
                discount.UsePercentage = false;
                // A missing amount gives 0 before it is converted.
                discount.DiscountAmount = await ToPrimaryAsync(context, ShopifyJson.Dec(discountJson, "customerGets.value.amount.amount") ?? 0m);
                discount.DiscountPercentage = decimal.Zero;
            }
            else
            {
                discount.UsePercentage = true;
                // The Shopify value is multiplied by 100 and rounded to 4 places. Example: 0.15
                // becomes 15.0000; a missing value becomes 0.
                discount.DiscountPercentage = Math.Round((ShopifyJson.Dec(discountJson, "customerGets.value.percentage") ?? 0m) * 100m, 4);
                discount.DiscountAmount = decimal.Zero;
            }
            discount.MaximumDiscountAmount = null;
        }

        // The map row is written only after the insert, because the insert is what assigns
        // discount.Id.
        if (created)
        {
            await _discountService.InsertDiscountAsync(discount);
            await _services.MapService.SaveAsync(context.StoreId, codeGid is null ? ShopifyEntityType.Discount : ShopifyEntityType.DiscountCode,
                codeSpecificGid, nameof(Discount), discount.Id, context.Run.Id, map?.CreatedByPlugin ?? true, code, 0, null, string.Empty);
        }
        else { await _discountService.UpdateDiscountAsync(discount); }

        if (discount.DiscountType == DiscountType.AssignedToSkus)
        {
            // Product and variant GIDs are both looked up in the same map. Distinct removes
            // repeats, and an id of 0 (no mapping found) is skipped.
            var productGids = ShopifyJson.Nodes(discountJson, "customerGets.items.products").Select(product => ShopifyJson.Str(product, "id")).ToList();
            var variantGids = ShopifyJson.Nodes(discountJson, "customerGets.items.productVariants").Select(variant => ShopifyJson.Str(variant, "id")).ToList();
            if (variantGids.Any())
            {
                await WarnOnceAsync(context, $"dvariants_{nodeGid}", $"Shopify discount '{title}' targets product variants. Current nopCommerce product-discount mappings are product-level, so variant targets are imported as product targets.");
            }
            foreach (var gid in productGids.Concat(variantGids).Where(gid => !string.IsNullOrEmpty(gid)).Distinct())
            {
                var productNopId = await _services.MapService.GetNopIdAsync(context.StoreId, gid!);
                // Before inserting, the code checks whether the product mapping already exists, so
                // a rerun adds no duplicates. Existing mappings that are no longer in Shopify are
                // never removed.
                if (productNopId != 0 && await _productService.GetDiscountAppliedToProductAsync(productNopId, discount.Id) is null)
                {
                    await _productService.InsertDiscountProductMappingAsync(new DiscountProductMapping { DiscountId = discount.Id, EntityId = productNopId });
                }
            }
        }
        else if (discount.DiscountType == DiscountType.AssignedToCategories)
        {
            // Collections resolve to nopCommerce categories through the map; unmapped or already
            // linked categories are skipped.
            foreach (var gid in ShopifyJson.Nodes(discountJson, "customerGets.items.collections").Select(collection => ShopifyJson.Str(collection, "id"))
                         .Where(gid => !string.IsNullOrEmpty(gid)))
            {
                var categoryNopId = await _services.MapService.GetNopIdAsync(context.StoreId, gid!);
                if (categoryNopId != 0 && await _categoryService.GetDiscountAppliedToCategoryAsync(categoryNopId, discount.Id) is null)
                {
                    await _categoryService.InsertDiscountCategoryMappingAsync(new DiscountCategoryMapping { DiscountId = discount.Id, EntityId = categoryNopId });
                }
            }
        }

        // For code discounts the code's map row is saved again on every call, updates included,
        // passing the run id and the startsAt date.
        if (codeGid is not null)
        {
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.DiscountCode, codeGid, nameof(Discount), discount.Id, context.Run.Id,
                map?.CreatedByPlugin ?? true, code, 0, ShopifyJson.Date(discountJson, "startsAt"), null);
        }
        return (discount, created);
    }

    public override MigrationStepType StepType => MigrationStepType.Discounts;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Requests 50 discount nodes per page and stages one Discount row per node, holding the
        // node's raw JSON; the row count is passed to EndExtractAsync.
        var count = await ExtractPagedAsync(context, ShopifyQueries.DiscountsPaged, "discountNodes",
            new Dictionary<string, object?>(),
            50, (node, position) => Task.FromResult<IList<MigrationStaging>>(new List<MigrationStaging>
            {
                NewRow(context, ShopifyEntityType.Discount, ShopifyJson.Str(node, "id"), null, position, node.GetRawText())
            }));
        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Loads only staged Discount rows, in default-sized batches.
        await LoadRootsAsync(context, new[] { ShopifyEntityType.Discount }, ShopifyMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadDiscountAsync(context, row, json));
    }

    protected async Task<LoadResult> LoadDiscountAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        // The discount sits under the "discount" property. If it is missing, a default element is
        // used, so the missing case reaches the type check below.
        var discountJson = ShopifyJson.Get(json, "discount") ?? default;
        var typeName = ShopifyJson.Str(discountJson, "__typename");
        var title = ShopifyJson.Str(discountJson, "title") ?? row.ShopifyGid;

        // Free-shipping, Bxgy and untyped discounts are warned about and skipped.
        if (typeName is ShopifyQueries.DiscountAutomaticFreeShippingTypeName or ShopifyQueries.DiscountCodeFreeShippingTypeName
                or "DiscountCodeBxgy" or "DiscountAutomaticBxgy"
            || string.IsNullOrEmpty(typeName))
        {
            await WarnAsync(context, $"Skipping Shopify discount '{title}' (unsupported type '{typeName}').", ShopifyEntityType.Discount, row.ShopifyGid);
            return LoadResult.Skipped(typeName + " discounts are not supported");
        }
        // Customer-context discounts are deferred when IsCurrencyBlocked reports that the
        // migration is blocked by currency.
        if (ShopifyJson.Str(discountJson, "context") == "CUSTOMER" && IsCurrencyBlocked(context))
        {
            return LoadResult.Skipped("Customer-specific Shopify discount deferred because catalog prices were converted and cannot be rewritten safely.");
        }
        var hash = MigrationMapService.GetContentHash(row.Json);
        var updatedAt = ShopifyJson.Date(discountJson, "updatedAt");
        var nodeMap = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
        // A discount is skipped as unchanged only if it is mapped, the mapped discount still
        // exists and ShouldUpdate rejects the updatedAt/hash pair; otherwise it is saved again.
        if (nodeMap is not null && await _discountService.GetDiscountByIdAsync(nodeMap.NopEntityId) is not null
            && !ShouldUpdate(context, nodeMap, updatedAt, hash))
        {
            return LoadResult.Skipped(null, nodeMap.NopEntityId);
        }

        // Type names starting with "DiscountCode" are coupon discounts; every other type name is
        // automatic and gets no coupon.
        var isCode = typeName!.StartsWith("DiscountCode", StringComparison.Ordinal);
        Discount? first = null;
        var created = false;
        if (isCode)
        {
            var codes = ShopifyJson.Nodes(discountJson, "codes").Where(code => !string.IsNullOrWhiteSpace(ShopifyJson.Str(code, "code"))).ToList();
            // The declared count comes from codesCount when present, else from the codes actually
            // fetched.
            var declared = ShopifyJson.Int(discountJson, "codesCount.count") ?? codes.Count;
            var max = Math.Max(1, settings.MaxCodesPerDiscount);
            // Example: 500 declared, 250 fetched and a maximum of 100 gives a warning that reports
            // 500 codes and 100 imported. The setting is raised to at least 1.
            if (declared > codes.Count || codes.Count > max)
            {
                await WarnAsync(context, $"Shopify discount '{title}' has {declared} codes; {Math.Min(max, codes.Count)} were imported per the MaxCodesPerDiscount setting.", ShopifyEntityType.Discount, row.ShopifyGid);
            }
            foreach (var code in codes.Take(max))
            {
                // A code without an id is keyed as the node GID plus "#" plus the code text.
                var codeGid = ShopifyJson.Str(code, "id") ?? $"{row.ShopifyGid}#{ShopifyJson.Str(code, "code")}";
                var (discount, wasCreated) = await SaveDiscountAsync(context, row.ShopifyGid, discountJson, ShopifyJson.Str(code, "code")!.Trim(), codeGid);
                first ??= discount;
                // The result counts as an insert if any code created a new discount.
                created |= wasCreated;
            }
            // Only blank codes were present, so nothing was saved.
            if (first is null) { return LoadResult.Skipped("Discount has no codes"); }
        }
        else
        {
            (first, created) = await SaveDiscountAsync(context, row.ShopifyGid, discountJson, null, null);
        }

        // The node GID maps to the first code's discount and stores updatedAt and the hash that
        // ShouldUpdate compares on the next run.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Discount, row.ShopifyGid, nameof(Discount), first.Id, context.Run.Id,
            nodeMap?.CreatedByPlugin ?? true, null, 0, updatedAt, hash);
        return created ? LoadResult.Inserted(first.Id) : LoadResult.Updated(first.Id);
    }
}
