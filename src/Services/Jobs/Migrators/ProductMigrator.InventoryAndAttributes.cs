/*
 * Inventory and attribute helpers for the product loader. They gather a variant's inventory levels
 * from its inline JSON and the batch cache, read one named quantity from a level, choose a default
 * warehouse, and find or create product attributes by name. The warehouse choice and the attribute
 * lookups are stored through context.GetOrAddAsync, so the warehouse is chosen once per context
 * and each attribute name hits the database only once.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using System.Text.Json;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    /// <summary>
    /// Levels are taken first inline, then from staged levels under the variant gid, then from
    /// staged levels under the variant's "productId"; deduplicating by location keeps the first, so
    /// inline levels win.
    /// </summary>
    protected IList<JsonElement> GetVariantLevels(string variantGid, JsonElement variant)
    {
        var levels = ShopifyJson.Nodes(variant, "inventoryItem.inventoryLevels").ToList();
        if (_levels.TryGetValue(variantGid, out var variantLevels))
        {
            levels.AddRange(variantLevels);
        }
        var parentGid = ShopifyJson.Str(variant, "productId");
        if (!string.IsNullOrEmpty(parentGid) && _levels.TryGetValue(parentGid, out var parentLevels))
        {
            levels.AddRange(parentLevels);
        }

        // Levels without a location id all share a null key, so only the first of them is kept.
        return levels.GroupBy(level => ShopifyJson.Str(level, "location.id")).Select(group => group.First()).ToList();
    }
    public static int GetQuantity(JsonElement level, string quantityName)
    {
        // A blank name means "available", and names match in any case; e.g. quantities on_hand 5
        // and available 3 with a null name give 3, and an entry with a null quantity gives 0.
        var name = string.IsNullOrWhiteSpace(quantityName) ? "available" : quantityName.Trim();
        var quantity = ShopifyJson.Arr(level, "quantities").FirstOrDefault(quantity => string.Equals(ShopifyJson.Str(quantity, "name"), name, StringComparison.OrdinalIgnoreCase));
        return ShopifyJson.Int(quantity, "quantity") ?? 0;
    }

    protected async Task<int> GetDefaultWarehouseIdAsync(MigrationContext context)
    {
        return await context.GetOrAddAsync("warehouse", async () =>
        {
            // A configured location gid wins whenever it maps to a positive nop id.
            if (!string.IsNullOrWhiteSpace(context.Settings.DefaultWarehouseLocationGid))
            {
                var mapped = await _services.MapService.GetNopIdAsync(context.StoreId, context.Settings.DefaultWarehouseLocationGid.Trim());
                if (mapped > 0) return mapped;
            }
            var maps = await _services.MapService.GetByTypeAsync(context.StoreId, ShopifyEntityType.Location);
            // With no mapped locations at all the warehouse id is 0.
            if (!maps.Any()) return 0;
            // Active locations that are not fulfillment services are preferred, and a map whose
            // extra JSON fails to parse still counts as a candidate; if nothing qualifies, every
            // location map is used.
            var candidates = maps.Where(map =>
            {
                try
                {
                    var extra = ShopifyJson.Parse(map.ExtraJson ?? "{}");
                    return ShopifyJson.Bool(extra, "isActive", true) && !ShopifyJson.Bool(extra, "isFulfillmentService", false);
                }
                catch (JsonException)
                {
                    return true;
                }
            }).ToList();
            if (!candidates.Any()) candidates = maps.ToList();
            var totals = new Dictionary<string, long>(StringComparer.Ordinal);
            var lastStagingId = 0;
            // Pages through every staged variant and inventory-level row of the run's product
            // step, 2000 after lastStagingId at a time, summing available stock per location gid
            // with negative quantities counted as 0.
            while (true)
            {
                var rows = await _services.StagingService.GetBatchAsync(context.Run.Id, MigrationStepType.Products, new[] { ShopifyEntityType.ProductVariant, ShopifyEntityType.InventoryLevel }, lastStagingId, 2000);
                if (!rows.Any()) break;
                foreach (var row in rows)
                {
                    var json = ShopifyJson.Parse(row.Json);
                    // An inventory-level row is itself one level, while a variant row carries its
                    // levels inline.
                    var levels = row.EntityType == ShopifyEntityType.InventoryLevel ? new List<JsonElement> { json } : ShopifyJson.Nodes(json, "inventoryItem.inventoryLevels");
                    foreach (var level in levels)
                    {
                        var gid = ShopifyJson.Str(level, "location.id");
                        if (!string.IsNullOrEmpty(gid)) totals[gid] = totals.GetValueOrDefault(gid) + Math.Max(0, GetQuantity(level, "available"));
                    }
                }
                lastStagingId = rows.Last().Id;
            }
            // The candidate with the highest total wins, and ties go to the lowest legacy id; e.g.
            // A at 30 and B at 50 picks B, and a location with no stock counts as 0.
            return candidates.OrderByDescending(map => totals.GetValueOrDefault(map.ShopifyGid)).ThenBy(map => map.ShopifyLegacyId).First().NopEntityId;
        });
    }
    protected async Task<ProductAttribute> GetProductAttributeAsync(MigrationContext context, string name)
    {
        var attributes = await context.GetOrAddAsync("product-attributes", () => Task.FromResult(new Dictionary<string, ProductAttribute>(StringComparer.OrdinalIgnoreCase)));
        // A blank name becomes "Shopify option", and the name is trimmed and cut to 400
        // characters; this normalized name is also the cache key.
        name = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(name) ? "Shopify option" : name.Trim(), 400);
        if (attributes.TryGetValue(name, out var attribute)) return attribute;
        // The name search result is checked by exact case-insensitive comparison, and when nothing
        // matches a new attribute is inserted.
        var found = await _productAttributeService.GetAllProductAttributesAsync(name, 0, int.MaxValue);
        attribute = found.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
        if (attribute == null)
        {
            attribute = new ProductAttribute { Name = name, Description = string.Empty };
            await _productAttributeService.InsertProductAttributeAsync(attribute);
        }
        attributes[name] = attribute;
        return attribute;
    }

    public override MigrationStepType StepType => MigrationStepType.Products;
}
