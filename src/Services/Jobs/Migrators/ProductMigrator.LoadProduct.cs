/*
 * Loads one staged Shopify product into nopCommerce. It filters by status and subscription
 * settings, finds the target product through the map or a match with an existing product, fills
 * and saves it, and then handles slug, media, stock or variant combinations, tags, categories,
 * vendor and type, and store mapping. It reads the batch fields that PrepareBatchAsync filled. The
 * product map is written twice: right after an insert with an empty content hash, and at the end
 * with the real hash, so a map that still has an empty hash marks a product whose earlier load
 * stopped midway, and that product is loaded again as if new ("completing").
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    protected async Task<LoadResult> LoadProductAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var status = ShopifyJson.Str(json, "status");
        // The title falls back to the gid and is only used in messages.
        var title = ShopifyJson.Str(json, "title") ?? row.ShopifyGid;

        // Status values are compared exactly as written.
        if (status == "ARCHIVED" && !settings.ImportArchivedProducts)
            return LoadResult.Skipped("Archived product.");
        if (status == "DRAFT" && !settings.ImportDraftProducts)
            return LoadResult.Skipped("Draft product.");
        if (ShopifyJson.Bool(json, "requiresSellingPlan") && settings.SkipSubscriptionOnlyProducts)
        {
            await WarnAsync(context, $"Product '{title}' requires a selling plan and subscriptions are not generated.", ShopifyEntityType.Product, row.ShopifyGid);
            return LoadResult.Skipped("Subscription-only product.");
        }

        // Children come from the batch cache, and a product without cached children gets an empty
        // list.
        var children = _children.TryGetValue(row.ShopifyGid, out var childRows) ? childRows : [];
        // Variant JSON comes from the parsed batch cache, or is parsed from staging otherwise;
        // variants without a "position" sort last.
        var variants = children.Where(child => child.EntityType == ShopifyEntityType.ProductVariant)
            .Select(child => (Gid: child.ShopifyGid, Node: _variants.TryGetValue(child.ShopifyGid, out var variant) ? variant : ShopifyJson.Parse(child.Json)))
            .OrderBy(variant => ShopifyJson.Int(variant.Node, "position") ?? int.MaxValue)
            .ToList();
        var mediaRows = children.Where(child => child.EntityType == ShopifyEntityType.ProductMedia).OrderBy(child => child.SortOrder).ToList();

        var handle = ShopifyJson.Str(json, "handle");
        var updatedAt = ShopifyJson.Date(json, "updatedAt");
        var hash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
        // A mapped product that is deleted is treated as absent and replaced by a new one.
        var product = map == null ? null : await _productService.GetProductByIdAsync(map.NopEntityId);
        if (product?.Deleted == true)
            product = null;
        // When ShouldUpdate declines, the skip result still carries the existing product id.
        if (product != null && !ShouldUpdate(context, map, updatedAt, hash))
            return LoadResult.Skipped(null, product.Id);

        // map is known to be non-null here, because product can only be set from the map at this
        // point.
        var completing = product != null && string.IsNullOrEmpty(map!.ContentHash);
        if (completing)
            await LogAsync(context, MigrationLogLevel.Info, $"Completing '{title}' after an interrupted run.", entityType: ShopifyEntityType.Product, shopifyGid: row.ShopifyGid, nopEntityId: product!.Id);

        var createdByPlugin = map?.CreatedByPlugin ?? true;
        // Matching runs only when no map exists at all; a map that points to a deleted product
        // leads to a fresh product instead.
        if (product == null && map == null)
        {
            product = await FindExistingProductAsync(context, row.ShopifyGid, handle, variants);
            if (product != null)
            {
                // A matched product is recorded as not created by the plugin; without a match, an
                // unmapped product counts as plugin-created.
                createdByPlugin = false;
                await LogAsync(context, MigrationLogLevel.Info, $"Matched '{title}' to existing product '{product.Name}'.", entityType: ShopifyEntityType.Product, shopifyGid: row.ShopifyGid, nopEntityId: product.Id);
            }
        }

        var isNew = product == null;
        product ??= new Product();
        // The last argument is true for a new or completing product.
        await FillProductAsync(context, product, json, variants, isNew || completing);
        if (settings.VendorMode == VendorMode.Vendor)
            product.VendorId = await GetVendorIdAsync(context, json);

        if (isNew)
        {
            await _productService.InsertProductAsync(product);
            createdByPlugin = true;
            // Empty content hash: the marker that a later run reads as "completing" if this load
            // stops before its end.
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Product, row.ShopifyGid, nameof(Product), product.Id, context.Run.Id, createdByPlugin, handle ?? string.Empty, contentHash: string.Empty);
        }
        else
            await _productService.UpdateProductAsync(product);

        // The slug is rewritten for a new or completing product, when the overwrite setting is on,
        // or when the product has no active slug.
        var overwriteSlug = isNew || completing || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(product.Id, nameof(Product), 0));
        if (overwriteSlug)
            await _services.SlugHelper.EnsureSlugAsync(product, handle, product.Name);

        // A SKU already used by another product only raises a warning; loading goes on.
        if (!string.IsNullOrEmpty(product.Sku))
        {
            var existing = await _productService.GetProductBySkuAsync(product.Sku);
            if (existing != null && existing.Id != product.Id)
                await WarnAsync(context, $"SKU '{product.Sku}' for '{product.Name}' is already used by '{existing.Name}' ({existing.Id}).", ShopifyEntityType.Product, row.ShopifyGid, product.Id);
        }

        var pictures = await SaveMediaAsync(context, product, json, mediaRows);
        // Single-variant path: stock comes from the first variant, and that variant's gid is
        // mapped to the product itself, with its sku and barcode kept in the extra JSON.
        if (ShopifyJson.Bool(json, "hasOnlyDefaultVariant") || variants.Count <= 1)
        {
            if (variants.Any())
            {
                await SaveSingleStockAsync(context, product, variants[0].Gid, variants[0].Node);
                await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductVariant, variants[0].Gid, nameof(Product), product.Id, context.Run.Id, createdByPlugin, null, product.Id, ShopifyJson.Date(variants[0].Node, "updatedAt"), null, new System.Text.Json.Nodes.JsonObject { ["sku"] = ShopifyJson.Str(variants[0].Node, "sku"), ["barcode"] = ShopifyJson.Str(variants[0].Node, "barcode") }.ToJsonString());
            }
        }
        else
        {
            // Multi-variant path: options and combinations are built using the picture ids from
            // SaveMediaAsync, and product-level stock is set to the default warehouse with a
            // quantity of 0.
            await MapProductOptionsAndVariantsAsync(context, json, product, variants, pictures);
            product.WarehouseId = await GetDefaultWarehouseIdAsync(context);
            product.UseMultipleWarehouses = false;
            product.StockQuantity = 0;
        }

        // This second update saves the stock and warehouse changes made after the first save.
        await _productService.UpdateProductAsync(product);
        if (settings.ImportTags)
        {
            // Tags are trimmed, cut to 400 characters and deduplicated in any case.
            var tags = ShopifyJson.Strings(json, "tags").Select(tag => CommonHelper.EnsureMaximumLength(tag.Trim(), 400)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // An existing product is updated even with no tags, which replaces its current tags; a
            // new product without tags skips the call.
            if (tags.Any() || !isNew)
                await _productTagService.UpdateProductTagsAsync(product, tags);
        }

        await SaveCategoriesAsync(context, product, row.ShopifyGid, json);
        await SaveVendorAndTypeAsync(context, product, json);
        await SaveStoreMappingAsync(context, product);
        // The final map write stores updatedAt and the real content hash, which ends the
        // "completing" state.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Product, row.ShopifyGid, nameof(Product), product.Id, context.Run.Id, createdByPlugin, handle ?? string.Empty, updatedAt: updatedAt, contentHash: hash);
        // A completed product counts as inserted.
        return isNew || completing ? LoadResult.Inserted(product.Id) : LoadResult.Updated(product.Id);
    }
}
