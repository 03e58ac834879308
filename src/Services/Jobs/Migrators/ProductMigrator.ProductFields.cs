/*
 * Copies product-level fields from a Shopify product's JSON onto a nopCommerce product, and
 * decides whether a matched nop product may be reused. FillProductAsync derives name,
 * descriptions, SEO fields, admin comment, price, weight, gift-card, shipping, tax, SKU and
 * inventory settings, calling IsPublished and GetWeightAsync along the way. The first variant
 * supplies price, cost and weight, and also SKU and barcode for single-variant products. For
 * existing products it returns before the block of creation defaults. ProductMigrationStage holds
 * the keys used for warnings and for the cached default template id.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Shopify products into nopCommerce products.
/// </summary>
public partial class ProductMigrator : EntityMigratorBase
{
    /// <summary>
    /// Decides whether a product matched in nopCommerce is safe to claim for the current Shopify product: it is
    /// unless an existing map links that nop product to a different Shopify product. Warns once on a refusal so
    /// the admin can see and resolve the collision.
    /// </summary>
    protected virtual async Task<bool> CanMatchProductAsync(MigrationContext context, Product candidate, string productGid, string sku)
    {
        // Looks up the map row that points at this nop product id under the Product entity type.
        var map = await _services.MapService.GetByNopIdAsync(context.StoreId, ShopifyEntityType.Product, candidate.Id, null);
        // The only case that refuses is a Product map row with a different gid, compared
        // ordinally. No map, a map for another entity, or the same gid all allow the match.
        if (map is null || map.NopEntityName != nameof(Product) || string.Equals(map.ShopifyGid, productGid, StringComparison.Ordinal))
            return true;

        // The warning key is the collision prefix plus the SKU, so collisions are grouped per SKU.
        await WarnOnceAsync(context, $"{ProductMigrationStage.CollisionWarningPrefix}{sku}",
            $"Product SKU '{sku}' ('{candidate.Name}', nopCommerce product {candidate.Id}) is already mapped to Shopify product '{map.ShopifyGid}', so it was not reused for this Shopify product.");
        return false;
    }
    /// <summary>Whether a Shopify product should be published, honouring the publish-mode setting.</summary>
    protected static bool IsPublished(MigrationContext context, JsonElement json)
    {
        var status = ShopifyJson.Str(json, "status");
        // Under the default mode, ACTIVE products are published, DRAFT products only if they carry
        // a publishedAt date, and any other status is unpublished.
        return context.Settings.ProductPublishMode switch
        {
            ProductPublishMode.AllUnpublished => false,
            ProductPublishMode.AllPublished => true,
            _ => status == "ACTIVE" || (status == "DRAFT" && ShopifyJson.Date(json, "publishedAt").HasValue)
        };
    }

    /// <summary>
    /// A variant's weight converted to the store's base weight unit, falling back to the shop's own weight unit
    /// when the variant's is missing; an unrecognised unit is warned about once.
    /// </summary>
    protected async Task<decimal> GetWeightAsync(MigrationContext context, JsonElement variant)
    {
        // A missing weight value becomes 0.
        decimal weight = ShopifyJson.Dec(variant, "inventoryItem.measurement.weight.value") ?? 0;
        // When neither the variant nor the shop gives a unit, null is passed to the converter.
        var unit = ShopifyJson.Str(variant, "inventoryItem.measurement.weight.unit") ?? context.Shop?.WeightUnit;
        var (converted, recognised) = await _services.WeightHelper.ToBaseWeightAsync(weight, unit);
        // The warning key includes the unit text, so each unrecognised unit gets its own key.
        if (!recognised)
            await WarnOnceAsync(context, $"{ProductMigrationStage.WeightUnitWarningPrefix}{unit}", $"Weight unit '{unit}' is not one of the store's weight systems, so it was not converted to the base weight unit.");

        return converted;
    }

    /// <summary>Fills a product from the shop product JSON and its selected variants.</summary>
    protected async Task FillProductAsync(MigrationContext context, Product product,
        JsonElement json, IList<(string Gid, JsonElement Node)> variants, bool isNew)
    {
        var settings = context.Settings;

        // The name falls back from the title to the handle, then to the literal "Product".
        var name = HtmlHelper.SingleLine(ShopifyJson.Str(json, "title")) ?? ShopifyJson.Str(json, "handle") ?? "Product";
        var status = ShopifyJson.Str(json, "status");
        // With no variants this is a default JsonElement whose ValueKind is Undefined. The weight
        // line below checks for that case.
        var first = variants.FirstOrDefault().Node;
        // A product is treated as single-variant when Shopify flags it as default-only or it has
        // zero or one variants.
        var singleVariant = ShopifyJson.Bool(json, "hasOnlyDefaultVariant", false) || variants.Count <= 1;
        var isGiftCard = ShopifyJson.Bool(json, "isGiftCard", false);
        // One tracked variant is enough to manage inventory.
        var tracked = variants.Any(variant => ShopifyJson.Bool(variant.Node, "inventoryItem.tracked", false));

        // Identity and description
        product.Name = CommonHelper.EnsureMaximumLength(name, 400);

        // Whether the HTML is sanitized depends on the SanitizeHtml setting.
        product.FullDescription = HtmlHelper.Sanitize(ShopifyJson.Str(json, "descriptionHtml"), settings.SanitizeHtml);

        if (settings.GenerateShortDescription)
        {
            // The plain description is preferred and HTML-decoded. Otherwise text is extracted
            // from the full description. Either way it is cut to 400 characters and then encoded.
            var excerpt = ShopifyJson.Str(json, "description") is { } teaser
                ? System.Net.WebUtility.HtmlDecode(teaser) : HtmlHelper.TextFromHtml(product.FullDescription);
            product.ShortDescription = HtmlHelper.Encode(HtmlHelper.Truncate(excerpt, 400));
        }

        product.MetaTitle = CommonHelper.EnsureMaximumLength(ShopifyJson.Str(json, "seo.title"), 400);
        product.MetaDescription = ShopifyJson.Str(json, "seo.description");
        // Keywords are cleared on every fill.
        product.MetaKeywords = null;

        // Source references in AdminComment
        var adminComment = $"Migrated from Shopify ({ShopifyJson.Long(json, "legacyResourceId") ?? ShopifyGid.LegacyId(ShopifyJson.Str(json, "id"))}), status {status}";
        // The admin comment is rebuilt from scratch each time. The source id comes from
        // legacyResourceId, or is derived from the gid. Draft status, vendor and product type are
        // appended when present.
        if (status == "DRAFT")
            adminComment += " - originally Draft";

        if (!string.IsNullOrEmpty(ShopifyJson.Str(json, "vendor")))
            adminComment += $", vendor {ShopifyJson.Str(json, "vendor")}";

        if (!string.IsNullOrEmpty(ShopifyJson.Str(json, "productType")))
            adminComment += $", product type '{ShopifyJson.Str(json, "productType")}'";

        product.AdminComment = adminComment;

        // Publication (update sync leaves the admin's publish decision alone)
        if (isNew || settings.OverwriteAdminEditableFields)
            product.Published = IsPublished(context, json);

        // Price
        decimal price = ShopifyJson.Dec(first, "price") ?? 0;
        // compareAt becomes OldPrice only when it is above the price. For example, price 20 and
        // compareAt 25 give OldPrice 25, while compareAt 15 gives 0.
        decimal compareAt = ShopifyJson.Dec(first, "compareAtPrice") ?? 0;

        product.Price = MoneyHelper.Round(price);
        product.OldPrice = compareAt > price ? MoneyHelper.Round(compareAt) : decimal.Zero;
        product.ProductCost = MoneyHelper.Round(ShopifyJson.Dec(first, "inventoryItem.unitCost.amount") ?? 0);
        // The weight is 0 when there is no first variant.
        product.Weight = first.ValueKind == JsonValueKind.Object ? await GetWeightAsync(context, first) : 0;

        // Gift card
        product.IsGiftCard = isGiftCard;

        // Gift cards are always imported as virtual, with no overridden amount.
        if (isGiftCard)
        {
            product.GiftCardType = GiftCardType.Virtual;
            product.OverriddenGiftCardAmount = null;
        }

        // Shipping and tax flags from the variants
        product.IsShipEnabled = !isGiftCard && (variants.Count == 0 || variants.Any(variant => ShopifyJson.Bool(variant.Node, "inventoryItem.requiresShipping", true)));

        // A missing taxable flag counts as taxable, just as a missing requiresShipping counts as
        // shipping above. With no variants the product is taxable.
        var taxable = variants.Count == 0 || variants.Any(variant => ShopifyJson.Bool(variant.Node, "taxable", true));

        product.IsTaxExempt = !taxable;
        // Exempt products get tax category 0.
        product.TaxCategoryId = taxable ? settings.DefaultTaxCategoryId : 0;

        // SKU, barcode, inventory management and availability
        if (singleVariant)
        {
            // A single variant's SKU, first barcode and backorder policy move onto the product
            // itself.
            product.Sku = CommonHelper.EnsureMaximumLength(HtmlHelper.Code(ShopifyJson.Str(first, "sku")), 400);
            product.Gtin = variants.Any() ? CommonHelper.EnsureMaximumLength(GetVariantBarcodes(variants[0].Gid, first).FirstOrDefault(), 400) : null;
            product.ManageInventoryMethod = tracked ? ManageInventoryMethod.ManageStock : ManageInventoryMethod.DontManageStock;

            // Backorders require both a CONTINUE inventory policy and the
            // AllowBackordersForContinue setting.
            product.BackorderMode = ShopifyJson.Str(first, "inventoryPolicy") == "CONTINUE" && settings.AllowBackordersForContinue
                ? BackorderMode.AllowQtyBelow0 : BackorderMode.NoBackorders;

            product.AllowAddingOnlyExistingAttributeCombinations = false;
        }
        else
        {
            // The multi-variant SKU comes from a settings template in which the handle placeholder
            // is replaced, ignoring case. A blank template leaves the SKU null. Per-variant SKUs
            // live on the combinations.
            product.Sku = string.IsNullOrWhiteSpace(settings.ProductSkuForMultiVariant)
                ? null
                : CommonHelper.EnsureMaximumLength(
                    settings.ProductSkuForMultiVariant.Replace(ShopifyMigrationDefaults.HandlePlaceholder, ShopifyJson.Str(json, "handle") ?? string.Empty, StringComparison.OrdinalIgnoreCase), 400);

            product.Gtin = null;
            // Stock is managed by attributes, so the combinations' quantities apply instead of the
            // product's.
            product.ManageInventoryMethod = tracked ? ManageInventoryMethod.ManageStockByAttributes : ManageInventoryMethod.DontManageStock;
            product.BackorderMode = BackorderMode.NoBackorders;
            product.AllowAddingOnlyExistingAttributeCombinations = true;
        }

        // Store mapping
        product.LimitedToStores = settings.LimitToTargetStore;

        // The update time falls back to the current UTC time when Shopify gives none.
        product.UpdatedOnUtc = ShopifyJson.Date(json, "updatedAt") ?? DateTime.UtcNow;

        // The defaults below apply to new products only - an update keeps the manual configuration
        if (!isNew)
            return;

        product.ProductType = ProductType.SimpleProduct;
        // The default template id is computed once and cached in the context. It is the first
        // template's id, or 0 when none exist.
        product.ProductTemplateId = await context.GetOrAddAsync(ProductMigrationStage.DefaultTemplateContextKey, async () => (await _productTemplateService.GetAllProductTemplatesAsync()).FirstOrDefault()?.Id ?? 0);
        product.VisibleIndividually = true;
        product.AllowCustomerReviews = true;
        product.OrderMinimumQuantity = 1;
        product.OrderMaximumQuantity = 10000;
        product.LowStockActivity = LowStockActivity.Nothing;
        product.NotifyAdminForQuantityBelow = 1;
        product.MinStockQuantity = 0;
        product.DisplayStockAvailability = true;
        product.DisplayStockQuantity = false;
        product.AllowBackInStockSubscriptions = false;
        product.MarkAsNew = false;
        product.DisplayOrder = 0;
        product.SubjectToAcl = false;
        product.Deleted = false;
        // The creation date comes from Shopify when present, otherwise it is now.
        product.CreatedOnUtc = ShopifyJson.Date(json, "createdAt") ?? DateTime.UtcNow;
    }
}

/// <summary>Keys the product step uses for its run-scoped warnings and cached values.</summary>
public static class ProductMigrationStage
{
    /// <summary>
    /// These prefixes are joined with a SKU or a unit to form warning keys. The last constant is
    /// the context cache key for the template id.
    /// </summary>
    public const string CollisionWarningPrefix = "product-sku-collision:";
    public const string WeightUnitWarningPrefix = "product-weight-unit:";
    public const string DefaultTemplateContextKey = "product-template:default";
}
