/*
 * Turns a Shopify product's options and variants into nopCommerce attribute mappings, attribute
 * values and attribute combinations for one product. The first pass walks options[] in position
 * order: it creates or reuses one mapping per option and one value per option value, records each
 * in the migration map, and fills two lookup dictionaries. It also deletes values that are no
 * longer listed. The second pass walks the supplied variants and builds attribute XML from each
 * variant's selectedOptions through those dictionaries. It then inserts or updates a combination
 * with SKU, barcode, price, stock, picture, weight adjustment and a map row. The passes must run
 * in this order, because variant matching reads only the dictionaries the first pass fills.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;


using Nop.Core;
using Nop.Core.Domain.Catalog;
using System.Text.Json;
using NopAttributeControlType = Nop.Core.Domain.Catalog.AttributeControlType;
using NopAttributeValueType = Nop.Core.Domain.Catalog.AttributeValueType;
using NopProduct = Nop.Core.Domain.Catalog.Product;
using NopProductAttribute = Nop.Core.Domain.Catalog.ProductAttribute;
using NopProductAttributeCombination = Nop.Core.Domain.Catalog.ProductAttributeCombination;
using NopProductAttributeMapping = Nop.Core.Domain.Catalog.ProductAttributeMapping;
using NopProductAttributeValue = Nop.Core.Domain.Catalog.ProductAttributeValue;
using NopProductCategory = Nop.Core.Domain.Catalog.ProductCategory;
using NopProductManufacturer = Nop.Core.Domain.Catalog.ProductManufacturer;
using NopProductTag = Nop.Core.Domain.Catalog.ProductTag;
using NopProductTagProductMapping = Nop.Core.Domain.Catalog.ProductTagProductMapping;
using NopProductVideo = Nop.Core.Domain.Catalog.ProductVideo;
using System.Text.Json.Nodes;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    /// <summary>
    /// The variants list pairs each Shopify variant gid with its JSON node. The pictures dictionary
    /// turns a Shopify media id into an already imported nop picture id, which is used when
    /// attaching combination pictures.
    /// </summary>
    private async Task MapProductOptionsAndVariantsAsync(
        MigrationContext context,
        JsonElement json,
        NopProduct product,
        IList<(string Gid, JsonElement Node)> variants,
        IDictionary<string, int> pictures)
    {
        var settings = context.Settings;

        // An option without a position sorts as 0. OrderBy is stable, so tied options keep their
        // JSON order.
        var options = ShopifyJson.Arr(json, "options")
            .OrderBy(option => ShopifyJson.Int(option, "position") ?? 0)
            .ToList();

        // The mappings are loaded once and new ones are appended to this list. If a later option
        // resolves to the same attribute, it finds the mapping here instead of inserting a second
        // one.
        var productAttributeMappings = (await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(product.Id))
            .ToList();

        // This snapshot serves two purposes: it keeps referenced stale values from being deleted,
        // and it locates a variant's mapped combination by id. Combinations created in the second
        // pass are appended to it.
        var existingCombinations =
            (await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id)).ToList();

        // Keyed by option name, ignoring case. Variant selectedOptions names are resolved through
        // this dictionary.
        var mappingsByOptionName = new Dictionary<string, NopProductAttributeMapping>(StringComparer.OrdinalIgnoreCase);
        // The tuple key uses the default case-sensitive comparer. Both the writer and the variant
        // lookup lowercase the value name, so "Red" and "red" meet under "red".
        var valuesByMappingIdAndName =
            new Dictionary<(int Mapping, string Name), NopProductAttributeValue>();

        // ---------- 1) Attributes + selective values from options[] ----------

        var displayOrder = 0;

        // displayOrder gives new mappings 0, 1, 2… in position order. It advances for every
        // option, including options whose mapping already existed.
        foreach (var option in options)
        {
            // A missing option name becomes an empty string rather than null, so it can still
            // serve as a dictionary key.
            var optionName = HtmlHelper.SingleLine(ShopifyJson.Str(option, "name")) ?? string.Empty;

            var attribute = await GetProductAttributeAsync(context, optionName);

            // Values are dropped only when hasVariants is explicitly false. A missing flag yields
            // null, and null != false is true, so such values are kept.
            var values = ShopifyJson.Arr(option, "optionValues")
                .Where(value => ShopifyJson.BoolN(value, "hasVariants") != false)
                .Select(value => new
                {
                    Name = HtmlHelper.SingleLine(ShopifyJson.Str(value, "name")),
                    Color = ShopifyJson.Str(value, "swatch.color"),
                    Gid = ShopifyJson.Str(value, "id")
                })
                .ToList();

            // Runs when optionValues is absent or every entry was filtered out. The plain "values"
            // strings have no swatch color and no gid, so they produce no map rows and no color
            // squares.
            if (!values.Any())
            {
                var valueNames = ShopifyJson.Strings(option, "values");
                values = valueNames.Select(value => new
                    { Name = HtmlHelper.SingleLine(value), Color = (string)null, Gid = (string)null }).ToList();
            }

            // One value without a color is enough to force a dropdown. An empty list gives false.
            var useColorSquares =
                settings.UseColorSquaresForSwatches &&
                values.Any() &&
                values.All(value => !string.IsNullOrEmpty(value.Color));

            var productAttributeMapping =
                productAttributeMappings.FirstOrDefault(mapping => mapping.ProductAttributeId == attribute.Id);

            // The control type is chosen only when the mapping is created. An existing mapping
            // keeps whatever control type it already has.
            if (productAttributeMapping is null)
            {
                productAttributeMapping = new NopProductAttributeMapping
                {
                    ProductId = product.Id,
                    ProductAttributeId = attribute.Id,
                    AttributeControlType = useColorSquares
                        ? NopAttributeControlType.ColorSquares
                        : NopAttributeControlType.DropdownList,
                    IsRequired = true,
                    DisplayOrder = displayOrder
                };

                await _productAttributeService.InsertProductAttributeMappingAsync(productAttributeMapping);
                productAttributeMappings.Add(productAttributeMapping);
            }

            // If a later option has the same name, ignoring case, it overwrites this entry.
            mappingsByOptionName[optionName] = productAttributeMapping;

            var optionId = ShopifyJson.Str(option, "id");

            // An option with no id still gets its mapping and values, but no map row.
            if (!string.IsNullOrEmpty(optionId))
            {
                await _services.MapService.SaveAsync(
                    context.StoreId,
                    ShopifyEntityType.ProductOption,
                    optionId,
                    nameof(ProductAttributeMapping),
                    productAttributeMapping.Id,
                    context.Run.Id,
                    createdByPlugin: true,
                    handle: optionName,
                    parentNopEntityId: product.Id);
            }

            // Newly inserted values are appended to this list so that the stale-value step below
            // counts them as current.
            var currentValues =
                (await _productAttributeService.GetProductAttributeValuesAsync(productAttributeMapping.Id)).ToList();

            var displayOrderValue = 0;

            // Blank names are skipped entirely. They neither create values nor advance
            // displayOrderValue.
            foreach (var value in values.Where(value => !string.IsNullOrWhiteSpace(value.Name)))
            {
                // A value that already exists is reused unchanged: its display order, preselection
                // and swatch color are not updated.
                var attributeValue = currentValues.FirstOrDefault(currentValue =>
                    string.Equals(currentValue.Name, value.Name, StringComparison.OrdinalIgnoreCase));

                if (attributeValue is null)
                {
                    // The name is truncated to 400 characters. Only a value created at index 0 is
                    // preselected, so if the first value already exists, no new value is
                    // preselected.
                    attributeValue = new NopProductAttributeValue
                    {
                        ProductAttributeMappingId = productAttributeMapping.Id,
                        AttributeValueType = NopAttributeValueType.Simple,
                        Name = CommonHelper.EnsureMaximumLength(value.Name, 400),
                        DisplayOrder = displayOrderValue,
                        IsPreSelected = displayOrderValue == 0,
                        ColorSquaresRgb = value.Color
                    };

                    await _productAttributeService.InsertProductAttributeValueAsync(attributeValue);
                    currentValues.Add(attributeValue);
                }

                // The lookup is filled for reused values as well as new ones, so variants can
                // match values created in earlier runs.
                valuesByMappingIdAndName[(productAttributeMapping.Id, value.Name.Trim().ToLowerInvariant())] =
                    attributeValue;

                if (!string.IsNullOrEmpty(value.Gid))
                {
                    await _services.MapService.SaveAsync(
                        context.StoreId,
                        ShopifyEntityType.ProductOptionValue,
                        shopifyGid: value.Gid,
                        nopEntityName: nameof(ProductAttributeValue),
                        nopEntityId: attributeValue.Id,
                        runId: context.Run.Id,
                        createdByPlugin: true,
                        handle: null,
                        parentNopEntityId: productAttributeMapping.Id);
                }

                // The counter advances for reused values too, so a new value takes its index in
                // the source list. For example, with [S, M, L] where S and M exist, L is created
                // with DisplayOrder 2 and is not preselected.
                displayOrderValue++;
            }

            // Delete stale attribute values (skip combination-referenced ones)

            var currentNames = values
                .Where(value => !string.IsNullOrWhiteSpace(value.Name))
                .Select(value => value.Name.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The list is copied with ToList, so removing items from currentValues inside the loop
            // is allowed.
            foreach (var stale in currentValues
                         .Where(currentValue => !currentNames.Contains(currentValue.Name))
                         .ToList())
            {
                // Reference detection is a substring search for "<Value>{id}</Value>" in the
                // combinations loaded at the start of the method.
                if (existingCombinations.Any(ac =>
                        ac.AttributesXml?.Contains($"<Value>{stale.Id}</Value>") == true))
                {
                    continue; // keep legacy values still referenced by combinations
                }

                await _productAttributeService.DeleteProductAttributeValueAsync(stale);
                currentValues.Remove(stale);

                // The map row of a deleted value is removed too, so no map entry points at a value
                // id that no longer exists.
                var staleMap = await _services.MapService.GetByNopIdAsync(
                    context.StoreId, ShopifyEntityType.ProductOptionValue, stale.Id, nameof(ProductAttributeValue));

                if (staleMap is not null)
                {
                    await _services.MapService.DeleteAsync(staleMap);
                }
            }

            displayOrder++;
        }

        // ---------- 2) Variant combinations from variants[] ----------

        var singleOption = options.Count == 1;

        // Second pass. Every variant is matched only against the mappings and values recorded in
        // the first pass.
        foreach (var (variantSourceId, variant) in variants)
        {
            // attributesXml grows with each matched option. productAttributeValue ends up holding
            // the last matched value, which only the single-option weight step uses.
            var attributesXml = string.Empty;
            NopProductAttributeValue productAttributeValue = null;
            var allOptionsMatched = true;

            // The loop continues after a miss. allOptionsMatched records the failure for the skip
            // check after the loop.
            foreach (var selectedOption in ShopifyJson.Arr(variant, "selectedOptions"))
            {
                var selectedName = HtmlHelper.SingleLine(ShopifyJson.Str(selectedOption, "name"));
                var selectedValue = HtmlHelper.SingleLine(ShopifyJson.Str(selectedOption, "value"))?.ToLowerInvariant();

                // A selection misses when it has an empty name, an unknown option name or an empty
                // value, or when its value was never recorded, for example a value filtered out by
                // hasVariants false.
                if (string.IsNullOrEmpty(selectedName) ||
                    !mappingsByOptionName.TryGetValue(selectedName, out var mapping) ||
                    string.IsNullOrEmpty(selectedValue) ||
                    !valuesByMappingIdAndName.TryGetValue((mapping.Id, selectedValue), out var value))
                {
                    allOptionsMatched = false;
                }
                else
                {
                    attributesXml = _productAttributeParser.AddProductAttribute(attributesXml, mapping, value.Id.ToString());
                    productAttributeValue = value;
                }
            }

            // An empty attributesXml covers a variant with no selectedOptions at all.
            if (!allOptionsMatched || string.IsNullOrEmpty(attributesXml))
            {
                await WarnAsync(
                    context,
                    $"Variant '{ShopifyJson.Str(variant, "title")}' of product '{product.Name}' does not match the product options and was skipped.",
                    ShopifyEntityType.ProductVariant,
                    variantSourceId,
                    product.Id);
                continue;
            }

            var levels = GetVariantLevels(variantSourceId, variant);

            // Tracking decides how stock is handled. An untracked variant gets stock 0 and always
            // allows out-of-stock orders.
            var useAttributeCombinations = ShopifyJson.Bool(variant, "inventoryItem.tracked", false);

            // Quantities from all locations are added together. For example, 3 at one location and
            // 5 at another give 8 and trigger the warning below.
            var stockQuantity = useAttributeCombinations
                ? levels.Sum(level => GetQuantity(level, settings.InventoryQuantityName))
                : 0;

            // The warning key is per product, so several variants of the same product share it.
            if (useAttributeCombinations &&
                levels.Count(level => GetQuantity(level, settings.InventoryQuantityName) != 0) > 1)
            {
                await WarnOnceAsync(
                    context,
                    $"multi-location-product-{product.Id}",
                    "Product '" + product.Name + "' has stock at several locations; the quantities were summed.");
            }

            // The mapped combination is used only when the map row names a combination and that id
            // is among this product's loaded combinations.
            var variantMap = await _services.MapService.GetAsync(context.StoreId, variantSourceId);

            var combination = variantMap?.NopEntityName == nameof(ProductAttributeCombination)
                ? existingCombinations.FirstOrDefault(ac => ac.Id == variantMap.NopEntityId)
                : null;

            if (combination is null)
            {
                // Fallback: find a combination of this product that has the same attribute XML.
                combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml, false);
            }

            // isNew is captured before a new instance is assigned. oldStock is 0 for new
            // combinations, so their full quantity is logged as the history delta.
            var isNew = combination is null;
            var oldStock = combination?.StockQuantity ?? 0;

            if (combination is null)
            {
                combination = new NopProductAttributeCombination
                {
                    ProductId = product.Id
                };
            }

            // The XML is rewritten on existing combinations too, so each combination follows the
            // current attribute values.
            combination.AttributesXml = attributesXml;
            combination.Sku = CommonHelper.EnsureMaximumLength(
                HtmlHelper.Code(ShopifyJson.Str(variant, "sku")), 400);

            combination.Gtin = CommonHelper.EnsureMaximumLength(
                GetVariantBarcodes(variantSourceId, variant).FirstOrDefault(), 400);

            // An existing manufacturer part number is kept. A null one becomes an empty string.
            combination.ManufacturerPartNumber = combination.ManufacturerPartNumber ?? string.Empty;

            // A missing price becomes 0 before rounding.
            combination.OverriddenPrice =
                MoneyHelper.Round(ShopifyJson.Dec(variant, "price") ?? 0);

            combination.StockQuantity = stockQuantity;
            // Out-of-stock orders are allowed when the inventory policy is CONTINUE or stock is
            // not tracked.
            combination.AllowOutOfStockOrders =
                ShopifyJson.Str(variant, "inventoryPolicy") == "CONTINUE" || !useAttributeCombinations;

            combination.NotifyAdminForQuantityBelow = 1;
            combination.MinStockQuantity = 0;

            if (isNew)
            {
                await _productAttributeService.InsertProductAttributeCombinationAsync(combination);
                // Newly inserted combinations are added to the snapshot so the map lookup above
                // can find them for later variants.
                existingCombinations.Add(combination);
            }
            else
            {
                await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
            }

            // Reflect Shopify on-hand deltas in the product's stock history

            if (useAttributeCombinations && stockQuantity != oldStock)
            {
                // The history entry records the difference and the new level. For example, an old
                // stock of 4 and a new stock of 10 log +6 with a resulting 10, against warehouse
                // 0.
                await _productService.AddStockQuantityHistoryEntryAsync(
                    product,
                    stockQuantity - oldStock,
                    stockQuantity,
                    warehouseId: 0,
                    message: "Shopify migration",
                    combinationId: combination.Id);
            }

            // Variant image as combination picture

            var imageId = GetVariantMediaId(variantSourceId, variant);

            // A picture is attached only when the setting is on, the variant has a media id, and
            // that media was imported into the pictures dictionary.
            if (settings.ImportVariantImagesAsCombinationPictures &&
                !string.IsNullOrEmpty(imageId) &&
                pictures.TryGetValue(imageId, out var pictureId))
            {
                var combinationPictures = await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combination.Id);

                // The existing-picture check keeps reruns from attaching the same picture twice.
                if (combinationPictures.All(comboPicture => comboPicture.PictureId != pictureId))
                {
                    await _productAttributeService.InsertProductAttributeCombinationPictureAsync(
                        new ProductAttributeCombinationPicture
                        {
                            ProductAttributeCombinationId = combination.Id,
                            PictureId = pictureId
                        });
                }
            }

            // Single-attribute total-weight delta on the attribute VALUE

            if (singleOption && productAttributeValue is not null)
            {
                // The adjustment is the variant weight minus the product weight. For example, a
                // product weight of 1.0 and a variant weight of 1.5 give 0.5. This is done only
                // with a single option, where each variant selects exactly one value.
                var newDelta = await GetWeightAsync(context, variant) - product.Weight;

                // The value is written only when the adjustment actually changes.
                if (productAttributeValue.WeightAdjustment != newDelta)
                {
                    productAttributeValue.WeightAdjustment = newDelta;
                    await _productAttributeService.UpdateProductAttributeValueAsync(productAttributeValue);
                }
            }

            // Variant map row: metadata and target combination

            var metadataObj = new JsonObject
            {
                ["title"] = ShopifyJson.Str(variant, "title"),
                ["sku"] = ShopifyJson.Str(variant, "sku"),
                ["price"] = ShopifyJson.Str(variant, "price"),
                ["barcode"] = ShopifyJson.Str(variant, "barcode")
            };

            // The map row is saved after the insert or update, so combination.Id is set. The
            // lookup at the start of the next run finds the combination through this row. Title,
            // SKU, price and barcode are stored as JSON strings in extraJson.
            await _services.MapService.SaveAsync(
                context.StoreId,
                ShopifyEntityType.ProductVariant,
                variantSourceId,
                nopEntityName: nameof(ProductAttributeCombination),
                nopEntityId: combination.Id,
                runId: context.Run.Id,
                createdByPlugin: true,
                handle: null,
                parentNopEntityId: product.Id,
                updatedAt: ShopifyJson.Date(variant, "updatedAt"),
                extraJson: metadataObj.ToJsonString());
        }
    }
}
