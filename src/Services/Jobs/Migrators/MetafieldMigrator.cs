using System.Globalization;
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public class MetafieldMigrator : EntityMigratorBase
{
    protected readonly ISpecificationAttributeService _specificationAttributeService;

    public MetafieldMigrator(MigrationServices services, ISpecificationAttributeService specificationAttributeService) : base(services)
    {
        _specificationAttributeService = specificationAttributeService;
    }

    public override MigrationStepType StepType => MigrationStepType.Metafields;

    public override MigrationStepType SourceStepType => MigrationStepType.Products;

    public override ShopifyEntityType[] RootEntityTypes => [ShopifyEntityType.ProductMetafield];

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // The raw Product bulk result IS the metafield feed. Count what it produced.
        var produced = await _services.StagingService.CountAsync(context.Run.Id, MigrationStepType.Products,
            [ShopifyEntityType.ProductMetafield]);
        await EndExtractAsync(context, produced);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        await LoadRootsAsync(context, [ShopifyEntityType.ProductMetafield], ShopifyMigrationDefaults.LoadBatchDefault,
            batch => _services.MapService.GetManyAsync(context.StoreId, batch.Select(row => row.ParentGid)),
            (row, json) => LoadMetafieldAsync(context, row, json),
            MigrationStepType.Products);
    }

    /// <summary>
    /// Maps a Shopify metafield to an nopCommerce product specification attribute. nopCommerce
    /// has no free-text product metafield, so they are exposed as Specification attributes.
    /// </summary>
    protected async Task<LoadResult> LoadMetafieldAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var metafieldNamespace = ShopifyJson.Str(json, "namespace") ?? string.Empty;
        var key = ShopifyJson.Str(json, "key") ?? string.Empty;
        var type = ShopifyJson.Str(json, "type") ?? string.Empty;

        // An optional namespace allow-list (default empty = all). Filtered at load, so changing
        // it and re-loading re-evaluates rows without another download.
        var namespaces = (settings.MetafieldNamespaces ?? string.Empty)
            .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (namespaces.Any() && !namespaces.Contains(metafieldNamespace, StringComparer.OrdinalIgnoreCase))
            return LoadResult.Skipped("Metafield namespace not in the configured allow-list.");

        if (!ShopifyMigrationDefaults.SupportedMetafieldTypes.Contains(type, StringComparer.OrdinalIgnoreCase))
        {
            await WarnOnceAsync(context, "metafield-type:" + type,
                $"metafield type '{type}' ({metafieldNamespace}.{key}) isn't supported and was skipped.");
            return LoadResult.Skipped($"Metafield type '{type}' isn't supported.");
        }

        var productId = await _services.MapService.GetNopIdAsync(context.StoreId, row.ParentGid);
        if (productId == 0)
            return LoadResult.Skipped("Parent product not loaded.");

        var value = CommonHelper.EnsureMaximumLength(FormatValue(type, ShopifyJson.Str(json, "value")), 4000);
        var optionId = await GetOptionIdAsync(context, metafieldNamespace + "." + key,
            ShopifyJson.Str(json, "definition.name") ?? metafieldNamespace + "." + key);

        // Another metafield may already map to the same option. A product gets at most one
        // specification value per option, so the existing value is reused.
        var existingAttributes = await _specificationAttributeService.GetProductSpecificationAttributesAsync(productId, 0, null, null, 0);
        var existing = existingAttributes.FirstOrDefault(item => item.SpecificationAttributeOptionId == optionId);
        if (existing != null)
        {
            // The same metafield can come back (option edit in Shopify); refresh its value.
            if (existing.CustomValue == value || await _services.MapService.GetNopIdAsync(context.StoreId, row.ShopifyGid) != existing.Id)
                return LoadResult.Skipped(entityId: existing.Id);

            existing.CustomValue = value;
            await _specificationAttributeService.UpdateProductSpecificationAttributeAsync(existing);
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductMetafield,
                row.ShopifyGid, nameof(ProductSpecificationAttribute), existing.Id, context.Run.Id,
                true, null, productId);
            return LoadResult.Updated(existing.Id);
        }

        var entity = new ProductSpecificationAttribute
        {
            ProductId = productId,
            AttributeType = SpecificationAttributeType.CustomText,
            SpecificationAttributeOptionId = optionId,
            CustomValue = value,
            AllowFiltering = false,
            ShowOnProductPage = true,
            DisplayOrder = row.SortOrder
        };
        await _specificationAttributeService.InsertProductSpecificationAttributeAsync(entity);

        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductMetafield, row.ShopifyGid,
            nameof(ProductSpecificationAttribute), entity.Id, context.Run.Id, true, null, productId);
        return LoadResult.Inserted(entity.Id);
    }

    /// <summary>
    /// Converts a metafield value to readable spec text. Boolean, rating, measurement, money and
    /// decimal values become their natural text; list values are joined into one line.
    /// Any other type - and any value that fails to parse - is returned unchanged.
    /// </summary>
    public static string FormatValue(string type, string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        try
        {
            switch (type)
            {
                case "boolean":
                    return bool.TryParse(value, out var flag)
                        ? (flag ? ShopifyMigrationDefaults.BooleanTrueText : ShopifyMigrationDefaults.BooleanFalseText)
                        : value;

                case "rating":
                {
                    var json = ShopifyJson.Parse(value);
                    return $"{ShopifyJson.Str(json, "value")} {ShopifyJson.Str(json, "scale_max")}";
                }

                case "dimension":
                case "volume":
                case "weight":
                {
                    var json = ShopifyJson.Parse(value);
                    return $"{ShopifyJson.Str(json, "value")} {ShopifyJson.Str(json, "unit")?.ToLowerInvariant()}".Trim();
                }

                case "money":
                {
                    var json = ShopifyJson.Parse(value);
                    return $"{ShopifyJson.Str(json, "amount")} {ShopifyJson.Str(json, "currency_code")}".Trim();
                }

                case "number_decimal":
                    return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
                        ? number.ToString(CultureInfo.InvariantCulture)
                        : value;
            }

            if (type?.StartsWith("list.") == true)
            {
                var json = ShopifyJson.Parse(value);
                if (json.ValueKind == JsonValueKind.Array)
                    return string.Join(", ", json.EnumerateArray()
                        .Select(item => item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText()));
            }
        }
        catch (JsonException)
        {
        }

        return value;
    }

    /// <summary>
    /// Finds or creates the specification option for a metafield definition. Definitions are
    /// identified by gid (stable across renames) and mapped so the admin's chosen display "Name"
    /// lives on the attribute rather than on every product value.
    /// </summary>
    protected async Task<int> GetOptionIdAsync(MigrationContext context, string key, string name)
    {
        var cache = await context.GetOrAddAsync("SpecificationOptions",
            () => Task.FromResult(new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)));
        if (cache.TryGetValue(key, out var cached))
            return cached;

        name = CommonHelper.EnsureMaximumLength(name, 400);
        var gid = ShopifyMigrationDefaults.MetafieldDefinitionGidPrefix + key;

        var map = await _services.MapService.GetAsync(context.StoreId, gid);
        var attribute = map != null ? await _specificationAttributeService.GetSpecificationAttributeByIdAsync(map.NopEntityId) : null;
        var createdByPlugin = map?.CreatedByPlugin ?? true;

        if (attribute == null)
        {
            // Re-use an attribute with that name when one exists (a store can already have one
            // with the same display name as a definition).
            attribute = (await _specificationAttributeService.GetSpecificationAttributesByNameAsync(name, 0, int.MaxValue))
                .FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            createdByPlugin = attribute == null
                || await _services.MapService.GetByNopIdAsync(context.StoreId, ShopifyEntityType.ProductMetafield, attribute.Id, nameof(SpecificationAttribute))
                    is { CreatedByPlugin: true, RunId: var runId } && runId == context.Run.Id;

            if (attribute == null)
            {
                attribute = new SpecificationAttribute { Name = name, DisplayOrder = 0 };
                await _specificationAttributeService.InsertSpecificationAttributeAsync(attribute);
            }

            // Recorded even when re-using so the admin can rename the plugin-created attribute
            // later and have ownership stay consistent.
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductMetafield,
                gid, nameof(SpecificationAttribute), attribute.Id, context.Run.Id,
                createdByPlugin, key, 0);
        }

        // One option per attribute - the metafield value sits on it as a custom text value.
        var options = await _specificationAttributeService.GetSpecificationAttributeOptionsBySpecificationAttributeAsync(attribute.Id);
        var option = options.FirstOrDefault();
        if (option == null)
        {
            option = new SpecificationAttributeOption { SpecificationAttributeId = attribute.Id, Name = name, DisplayOrder = 0 };
            await _specificationAttributeService.InsertSpecificationAttributeOptionAsync(option);
        }

        cache[key] = option.Id;
        return option.Id;
    }
}
