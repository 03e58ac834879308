/*
 * Entry points of the product step. Extraction pulls products from Shopify into staging, by bulk
 * query or by paged query behind a fallback, and loading walks staged root products batch by
 * batch, preparing each batch before its rows are loaded. The file also finds an existing
 * nopCommerce product to adopt for a Shopify product that has no map yet, matching by variant SKU
 * or by URL slug.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator
{
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // One filter serves both query paths; for the paged request an empty filter becomes a null
        // "query" variable.
        var filter = MigrationSettingsService.BuildProductsFilter(context.Settings);

        // Both paths are handed over as delegates: bulk lines go through ClassifyProductLine, and
        // the paged path asks for 25 products per page and flattens each node.
        var total = await ExtractWithFallbackAsync(context, ShouldUseBulk(context, MigrationStepType.Products),
            () => ExtractBulkAsync(context, ShopifyQueries.ProductsBulk(filter), ClassifyProductLine),
            () => ExtractPagedAsync(context, ShopifyQueries.ProductsPaged, "products",
                new Dictionary<string, object> { ["query"] = string.IsNullOrEmpty(filter) ? null : filter }, 25,
                (node, position) => FlattenProductAsync(context, node, position)));

        await EndExtractAsync(context, total);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Location and collection map entries are preloaded once, before any batch is loaded.
        await _services.MapService.PreloadAsync(context.StoreId, ShopifyEntityType.Location);
        // Preload the collections map.
        await _services.MapService.PreloadAsync(context.StoreId, ShopifyEntityType.Collection);

        // Each batch of Product roots goes to PrepareBatchAsync first, and then each row with its
        // parsed JSON goes to LoadProductAsync.
        await LoadRootsAsync(context, [ShopifyEntityType.Product], ShopifyMigrationDefaults.LoadBatchProducts,
            batch => PrepareBatchAsync(context, batch),
            (row, json) => LoadProductAsync(context, row, json));
    }

    /// <summary>
    /// Finds an existing product to import into, based on the selected match option (SKU by default, or URL slug).
    /// </summary>
    protected async Task<Product> FindExistingProductAsync(MigrationContext context, string productGid,
        string handle, IList<(string Gid, JsonElement Node)> variants)
    {
        // Any match option other than Sku or Slug falls through to the final null.
        switch (context.Settings.MatchExistingProductsBy)
        {
            case MatchExistingProductsBy.Sku:
                // A SKU can sit on a simple product or on a variant combination of a configurable product.
                foreach (var sku in variants.Select(variant => HtmlHelper.Code(ShopifyJson.Str(variant.Node, "sku")))
                             .Where(sku => !string.IsNullOrEmpty(sku)))
                {
                    var product = await _productService.GetProductBySkuAsync(sku);
                    if (product is { Deleted: false } && await CanMatchProductAsync(context, product, productGid, sku))
                        return product;

                    // When no product carries the SKU itself, a combination with that SKU leads to
                    // its parent product, which must pass the same checks.
                    var combination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(sku);
                    if (combination != null)
                    {
                        product = await _productService.GetProductByIdAsync(combination.ProductId);
                        if (product is { Deleted: false } && await CanMatchProductAsync(context, product, productGid, sku))
                            return product;
                    }
                }

                return null;

            case MatchExistingProductsBy.Slug:
                // A blank handle breaks out of the switch and returns null.
                if (!string.IsNullOrWhiteSpace(handle))
                {
                    // The handle is trimmed and lowercased; a missing record, or a slug belonging
                    // to another entity type, gives null.
                    var record = await _services.UrlRecordService.GetBySlugAsync(handle.Trim().ToLowerInvariant());
                    if (record?.EntityName != nameof(Product))
                        return null;

                    var product = await _productService.GetProductByIdAsync(record.EntityId);
                    return product is { Deleted: false } ? product : null;
                }

                break;
        }

        return null;
    }
}
