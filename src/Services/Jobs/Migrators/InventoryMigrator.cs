/*
 * Copies Shopify inventory item stock into nopCommerce. The extract step stages each inventory
 * item, plus child rows for its variants and inventory levels, unless the run's product step does
 * that already. The load step works in batches. For each batch it fetches the staged children,
 * groups them into _children by parent GID and requests the batch's variant maps in one call. It
 * then runs LoadItemAsync per item. LoadItemAsync reads _children, so it depends on its batch's
 * callback having filled that field first.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Shopify inventory levels onto nopCommerce variant stock, producing a
/// StockQuantityHistory entry per actual change.
/// </summary>
public class InventoryMigrator : EntityMigratorBase
{
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;

    /// <summary>
    /// Holds the staged children of the current batch grouped by their inventory item GID.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _children = [];

    /// <summary>
    /// Ctor
    /// </summary>
    public InventoryMigrator(
        MigrationServices services,
        IProductAttributeService productAttributeService,
        IProductService productService) : base(services)
    {
        _productAttributeService = productAttributeService;
        _productService = productService;
    }

    /// <summary>
    /// Loads the stock of one staged inventory item.
    /// </summary>
    /// <param name="context">Migration execution context.</param>
    /// <param name="row">Migration staging database row.</param>
    /// <param name="json">JSON representation of row data.</param>
    /// <returns>A task containing the load result.</returns>
    protected async Task<LoadResult> LoadItemAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;

        // An item without staged children gets an empty list, so only the variants and levels
        // inside its own JSON count.
        var children = _children.TryGetValue(row.ShopifyGid, out var c) ? c : [];

        // The variants this Shopify inventory item is stocked on.
        var variantGids = ShopifyJson.Nodes(json, "variants")
            .Select(variant => ShopifyJson.Str(variant, "id"))
            .Concat(children.Where(child => child.EntityType == ShopifyEntityType.ProductVariant).Select(child => child.ShopifyGid))
            .Where(gid => !string.IsNullOrEmpty(gid))
            .Distinct()
            .ToList();

        // The quantity per location GID, keeping the first level found for each location.
        var levels = ShopifyJson.Nodes(json, "inventoryLevels")
            .Concat(children.Where(child => child.EntityType == ShopifyEntityType.InventoryLevel)
                .Select(child => ShopifyJson.Parse(child.Json)))
            .Select(level => (Location: ShopifyJson.Str(level, "location.id"), Quantity: ProductMigrator.GetQuantity(level, settings.InventoryQuantityName)))
            .Where(level => !string.IsNullOrEmpty(level.Location))
            .GroupBy(level => level.Location)
            .Select(group => group.First())
            .ToList();

        // The sum over distinct locations is used for combinations and single-stock products. For
        // example, A=5 and B=3 give 8. The multi-warehouse path uses the per-location quantities
        // instead.
        var total = levels.Sum(level => level.Quantity);
        var updated = 0;

        foreach (var variantGid in variantGids)
        {
            // A variant with no map entry has not been migrated, so it is skipped.
            var variantMap = await _services.MapService.GetAsync(context.StoreId, variantGid);
            if (variantMap == null)
                continue;

            // A combination map points at its product through the parent id.
            var product = await _productService.GetProductByIdAsync(variantMap.ParentNopEntityId > 0
                ? variantMap.ParentNopEntityId
                : variantMap.NopEntityId);
            // Deleted products are left untouched, even if the variant is mapped.
            if (product == null || product.Deleted)
                continue;

            // Combinations take the total regardless of the product's ManageInventoryMethod.
            if (variantMap.NopEntityName == nameof(ProductAttributeCombination))
            {
                var combination = await _productAttributeService
                    .GetProductAttributeCombinationByIdAsync(variantMap.NopEntityId);

                if (combination == null)
                    continue;

                if (combination.StockQuantity != total)
                {
                    var old = combination.StockQuantity;
                    combination.StockQuantity = total;

                    await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                    // The change is new minus old. For example, old 3 and total 8 record +5. The
                    // warehouse id is 0, and the combination id ties the entry to the combination.
                    await _productService.AddStockQuantityHistoryEntryAsync(product, total - old, total, 0,
                        ShopifyMigrationDefaults.InventoryStockHistoryMessage, combination.Id);
                    updated++;
                }
            }
            else if (product.ManageInventoryMethod == ManageInventoryMethod.ManageStock)
            {
                // Each Shopify location is written to the warehouse it maps to.
                if (product.UseMultipleWarehouses)
                {
                    var records = await _productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id);

                    foreach (var (location, quantity) in levels)
                    {
                        var warehouseId = await _services.MapService.GetNopIdAsync(context.StoreId, location);
                        // A location that maps to no warehouse returns 0, and its quantity is
                        // ignored.
                        if (warehouseId == 0)
                            continue;

                        var record = records.FirstOrDefault(item => item.WarehouseId == warehouseId);
                        // A missing record counts as old stock 0. Inserting a record with quantity
                        // 0 then records no history. Inserting 4 records +4.
                        var old = record?.StockQuantity ?? 0;

                        if (record == null)
                        {
                            await _productService.InsertProductWarehouseInventoryAsync(new ProductWarehouseInventory
                            {
                                ProductId = product.Id,
                                WarehouseId = warehouseId,
                                StockQuantity = quantity
                            });
                        }
                        else if (record.StockQuantity != quantity)
                        {
                            record.StockQuantity = quantity;
                            await _productService.UpdateProductWarehouseInventoryAsync(record);
                        }

                        // History and the update counter depend only on whether the quantity
                        // changed, for new and existing records alike.
                        if (old != quantity)
                        {
                            await _productService.AddStockQuantityHistoryEntryAsync(product, quantity - old, quantity,
                                warehouseId, ShopifyMigrationDefaults.InventoryStockHistoryMessage);
                            updated++;
                        }
                    }
                }
                else if (product.StockQuantity != total)
                {
                    // Products without multiple warehouses take the summed total. The history
                    // entry uses the product's own warehouse id.
                    var old = product.StockQuantity;
                    product.StockQuantity = total;

                    await _productService.UpdateProductAsync(product);
                    await _productService.AddStockQuantityHistoryEntryAsync(product, total - old, total, product.WarehouseId,
                        ShopifyMigrationDefaults.InventoryStockHistoryMessage);
                    updated++;
                }
            }
        }

        // updated counts history entries across all variants of the item. Zero entries means
        // nothing differed, so the item is reported as skipped.
        return updated > 0 ? LoadResult.Updated() : LoadResult.Skipped("is up to date");
    }

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Inventory;

    /// <inheritdoc />
    public override Task<int?> CountAsync(MigrationContext context)
    {
        // Uses the run's count recorded with step type id 0, which is the variants' count (one
        // inventory item per variant). Returns null when no such count was recorded.
        return Task.FromResult(context.Counts.FirstOrDefault(count => count.StepTypeId == 0)?.Count);
    }

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        // With a product step in the run, that step stages the inventory alongside the shared
        // variants. Extracting here too would duplicate it.
        if (MigrationRunService.HasStep(context.Run, MigrationStepType.Products))
            throw new MigrationStepSkippedException("the product step extracts the inventory with the shared variants");

        // The bulk path classifies each line. A line with a parent is a variant child if its GID
        // type is ProductVariant, otherwise a level child. A line without a parent is an inventory
        // item. The paged path stages only items, with their inline JSON.
        await BeginExtractAsync(context);

        // one inventory item per variant: the variants' count, the one without a step (as in CountAsync)
        var total = await ExtractWithFallbackAsync(context, ShouldUseBulk(context, 0),
            () => ExtractBulkAsync(context, ShopifyQueries.InventoryItemsBulk,
                (line, gid, parentGid) => !string.IsNullOrEmpty(parentGid)
                    ? ShopifyGid.TypeName(gid) == ShopifyGidTypes.ProductVariant
                        ? (ShopifyEntityType.ProductVariant, gid)
                        : (ShopifyEntityType.InventoryLevel, gid)
                    : (ShopifyEntityType.InventoryItem, gid)),
            () => ExtractPagedAsync(context, ShopifyQueries.InventoryItemsPaged, "inventoryItems", null, ShopifyMigrationDefaults.PageSize,
                (node, position) => Task.FromResult<IList<MigrationStaging>>(
                    [NewRow(context, ShopifyEntityType.InventoryItem, ShopifyJson.Str(node, "id"), null, position, node.GetRawText())])));

        // The total returned by whichever extraction path ran is passed on to close the step.
        await EndExtractAsync(context, total);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        // Location maps are preloaded once for the whole load, because every item resolves its
        // level locations to warehouse ids.
        await _services.MapService.PreloadAsync(context.StoreId, ShopifyEntityType.Location);

        await LoadRootsAsync(context, [ShopifyEntityType.InventoryItem], ShopifyMigrationDefaults.LoadBatchDefault, async batch =>
        {
            // Only children whose parent is in this batch are fetched.
            var children = await _services.StagingService.GetChildrenAsync(context.Run.Id, batch.Select(row => row.ShopifyGid));

            // Grouping by ParentGid matches the lookup by the root GID in LoadItemAsync.
            _children = children
                .GroupBy(row => row.ParentGid)
                .ToDictionary(group => group.Key, group => group.ToList());

            // Collects variant GIDs from both child rows and the inline "variants" nodes, the same
            // two sources LoadItemAsync reads. They are sent to the map service in one call before
            // the items load.
            await _services.MapService.GetManyAsync(context.StoreId, children
                .Where(row => row.EntityType == ShopifyEntityType.ProductVariant)
                .Select(row => row.ShopifyGid)
                .Concat(batch.SelectMany(row => ShopifyJson.Nodes(ShopifyJson.Parse(row.Json), "variants")
                    .Select(variant => ShopifyJson.Str(variant, "id")))));
        }, (row, json) => LoadItemAsync(context, row, json));
    }
}
