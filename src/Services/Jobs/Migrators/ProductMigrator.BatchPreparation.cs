/*
 * Prepares a batch of staged products so that loading each product reads from memory. One staging
 * query fetches every child row of the batch, and that result is split into per-parent lists,
 * parsed variants, inventory levels and collection positions, all held in instance fields. Variant
 * barcodes and media that the staged JSON lacks are then fetched from Shopify in chunks whose size
 * shrinks when the query is too costly. PrepareBatchAsync has to run before the rows of the same
 * batch are loaded, because the getters below and the loader read those fields. The last step
 * warms the map cache for products, variants and media.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    /// <summary>
    /// Loads the staged children, variants, inventory levels and collection links of a batch and warms the map cache.
    /// </summary>
    protected async Task PrepareBatchAsync(MigrationContext context, IList<MigrationStaging> batch)
    {
        var runId = context.Run.Id;
        // These product gids drive the children, membership and map-cache queries below.
        var productGids = batch.Select(row => row.ShopifyGid).ToList();

        // 1. All child rows for the batch in one query, grouped by parent.
        var children = await _services.StagingService.GetChildrenAsync(runId, productGids);
        // Keyed by ParentGid, so all children of a product are a single dictionary lookup.
        _children = children
            .GroupBy(row => row.ParentGid)
            .ToDictionary(group => group.Key, group => group.ToList());

        // 2. Variant data from staging.
        _variants = children
            .Where(row => row.EntityType == ShopifyEntityType.ProductVariant)
            .GroupBy(row => row.ShopifyGid)
            .ToDictionary(group => group.Key, group => ShopifyJson.Parse(group.First().Json));

        // 3. Inventory levels for all variants in the batch.
        var variantGids = _variants.Keys
            .Concat(_variants.Values.Select(variant => ShopifyJson.Str(variant, "id")).Where(id => !string.IsNullOrEmpty(id)))
            .ToList();

        // The variant gids list holds both the staging gids and the "id" values inside the variant
        // JSON, so a level is found whichever form it was parented under; the levels are then
        // grouped by ParentGid.
        var levels = await _services.StagingService.GetChildrenAsync(runId, variantGids, ShopifyEntityType.InventoryLevel);
        _levels = levels
            .GroupBy(row => row.ParentGid)
            .ToDictionary(group => group.Key, group => group.Select(row => ShopifyJson.Parse(row.Json)).ToList());

        // 4. Collection memberships with position, to pick each product's primary category.
        var memberships = await _services.StagingService.GetByGidsAsync(runId, productGids, ShopifyEntityType.CollectionProduct);
        // For each product there is one entry per collection, holding the lowest sort order and
        // ignoring int.MaxValue; e.g. sort orders 3 and int.MaxValue give 3, and int.MaxValue
        // alone gives 0.
        _collections = memberships
            .GroupBy(row => row.ShopifyGid)
            .ToDictionary(
                group => group.Key,
                group => group
                    .GroupBy(row => row.ParentGid)
                    .Select(byCollection => (
                        CollectionGid: byCollection.Key,
                        Position: byCollection.Where(row => row.SortOrder != int.MaxValue)
                                              .Select(row => row.SortOrder)
                                              .DefaultIfEmpty(0)
                                              .Min()))
                    .ToList());

        // 4b. Variant barcodes and media missing from the staged JSON, fetched in chunks.
        //     Best-effort: a failure never fails the batch.
        _variantExtras = new Dictionary<string, (IList<string>, string)>();
        // Only variants whose staged JSON has no "barcodes" key are fetched, and
        // GetVariantBarcodes falls back to these results using the same test.
        var missing = _variants.Where(item => !item.Value.TryGet("barcodes", out _)).Select(item => item.Key).ToList();
        var offset = 0;
        // The offset moves only when a chunk succeeds or is given up, so after a cost error the
        // same range is retried with a smaller chunk.
        while (offset < missing.Count)
        {
            // With a chunk size of 100 and 250 missing variants, the ranges are 0-99, 100-199 and
            // 200-249.
            var chunk = missing.GetRange(offset, Math.Min(_variantExtrasChunkSize, missing.Count - offset)).ToArray();
            try
            {
                var nodes = (await _services.Client.QueryDataAsync(context.Settings, ShopifyQueries.VariantExtras, new Dictionary<string, object>
                {
                    ["ids"] = chunk
                }, false, context.CancellationToken)).Arr("nodes");

                foreach (var node in nodes.Where(node => node.ValueKind == JsonValueKind.Object))
                {
                    // Keyed by the node's own id, holding the parsed barcodes and the id of the
                    // node's first media entry.
                    _variantExtras[node.Str("id")] = (GetBarcodes(node), node.Nodes("media").FirstOrDefault().Str("id"));
                }

                offset += chunk.Length;
            }
            catch (ShopifyApiException exception) when (exception.IsMaxCostExceeded && _variantExtrasChunkSize > 1)
            {
                // Halve the chunk and retry it.
                _variantExtrasChunkSize = Math.Max(1, _variantExtrasChunkSize / 2);
                // The lowered size stays in the field, so later chunks keep using it; once the
                // size is 1 the filter above no longer matches and a cost error falls to the next
                // handler.
                await LogAsync(context, MigrationLogLevel.Warning, $"Variant extras query exceeded the maximum query cost; lowering the chunk to {_variantExtrasChunkSize} products.");
            }
            catch (ShopifyApiException exception)
            {
                // Single-shot — no retry. Best-effort fetch shouldn't block the batch.
                await WarnOnceAsync(context, "variantExtras", "Variant barcodes and media could not be fetched: " + exception.Message);
                // The chunk is skipped, so its variants get no extras and the getters return an
                // empty list or null for them.
                offset += chunk.Length;
            }
        }

        // 5. Warm the map cache so individual lookups are memory reads.
        var mediaGids = children
            .Where(row => row.EntityType == ShopifyEntityType.ProductMedia)
            .Select(row => row.ShopifyGid);
        // Product, variant and media gids are loaded together into the map cache in one call.
        await _services.MapService.GetManyAsync(context.StoreId, productGids.Concat(_variants.Keys).Concat(mediaGids));
    }

    /// <summary>
    /// Barcodes of the variant, primary first.
    /// </summary>
    protected static IList<string> GetBarcodes(JsonElement variant) => variant.Nodes("barcodes")
        .Select(barcode => (Value: barcode.Str("value"), Primary: barcode.Str("barcodePriority") ?? string.Empty))
        .Where(barcode => !string.IsNullOrWhiteSpace(barcode.Value))
        .OrderBy(barcode => barcode.Primary.Contains("primary", StringComparison.OrdinalIgnoreCase) || barcode.Primary.Contains("primero", StringComparison.OrdinalIgnoreCase) || barcode.Primary.Contains("principale", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
        .Select(barcode => HtmlHelper.Code(barcode.Value))
        .ToList();

    /// <summary>Return the barcodes of the variant</summary>
    protected IList<string> GetVariantBarcodes(string variantGid, JsonElement variant)
    {
        if (variant.TryGet("barcodes", out _))
        {
            // GetBarcodes drops blank values and sorts a barcode whose priority contains
            // "primary", "primero" or "principale" (any case) ahead of the others, keeping the
            // original order within each group; e.g. A secondary and B primary give B, A.
            return GetBarcodes(variant);
        }

        // Falls back to the batch fetch, and returns a new empty list when the variant was not
        // fetched or its chunk failed.
        return _variantExtras.TryGetValue(variantGid, out var extras) ? extras.Barcodes : new List<string>();
    }

    /// <summary>Return the MediaId</summary>
    protected string GetVariantMediaId(string variantGid, JsonElement variant)
    {
        // An inline "media" key wins, and the id of its first node is returned.
        if (variant.TryGet("media", out _))
        {
            return variant.Nodes("media").FirstOrDefault().Str("id");
        }

        // Extras exist only for variants that lack "barcodes", so a variant with barcodes but no
        // "media" key gets null here.
        return _variantExtras.TryGetValue(variantGid, out var extras) ? extras.MediaImageGid : null;
    }
}
