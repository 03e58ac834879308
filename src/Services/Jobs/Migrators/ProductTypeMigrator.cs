/*
 * Turns each distinct Shopify product type into one of two things, chosen by the ProductTypeMode
 * setting: an option of a single specification attribute, or a child category under one shared
 * parent category. The base class calls LoadValueAsync once per value. That method builds a gid
 * from the value's slug and checks for an existing map entry, then searches by name, and only then
 * creates a new entity. The parent category and the specification attribute are each resolved
 * through context.GetOrAddAsync, keyed by the method name, and recorded in the map service under
 * fixed gids. Every resolved entity is saved to the map with a flag telling whether this run
 * created it.
 */
using System.Linq;
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public class ProductTypeMigrator : ProductValueMigratorBase
{
    protected readonly CatalogSettings _catalogSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ICategoryTemplateService _categoryTemplateService;
    protected readonly ISpecificationAttributeService _specificationAttributeService;

    public ProductTypeMigrator(
        MigrationServices services,
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ICategoryTemplateService categoryTemplateService,
        ISpecificationAttributeService specificationAttributeService) : base(services)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _categoryTemplateService = categoryTemplateService;
        _specificationAttributeService = specificationAttributeService;
    }

    /// <summary>
    /// Reads the productType string from the product JSON; the base class trims it and drops empty
    /// results.
    /// </summary>
    protected override string GetValue(JsonElement product) =>
        ShopifyJson.Str(product, "productType");

    /// <summary>
    /// Any mode other than Disabled is active, and LoadValueAsync treats every active mode except
    /// SpecificationAttribute as the category mode.
    /// </summary>
    protected override bool IsActive(MigrationContext context) =>
        context.Settings.ProductTypeMode != ProductTypeMode.Disabled;

    protected async Task<Category> GetParentCategoryAsync(MigrationContext context) =>
        await context.GetOrAddAsync(nameof(GetParentCategoryAsync), async () =>
        {
            // A blank or whitespace setting falls back to "Product Types"; otherwise the
            // configured name is used, trimmed.
            var name = string.IsNullOrWhiteSpace(context.Settings.ProductTypeParentCategoryName)
                ? "Product Types"
                : context.Settings.ProductTypeParentCategoryName.Trim();
            // The parent is tracked under a fixed gid ending in "parent", not derived from its
            // name, so changing the setting still finds the earlier mapped category.
            var gid = ShopifyMigrationDefaults.ProductTypeGidPrefix + "parent";
            var map = await _services.MapService.GetAsync(context.StoreId, gid);
            var category = map == null ? null : await _categoryService.GetCategoryByIdAsync(map.NopEntityId);
            // A mapped category that was deleted, or that the lookup did not return, is ignored,
            // and the name search below runs instead.
            if (category is { Deleted: false })
                return category;

            var categories = await _categoryService.GetAllCategoriesAsync(name,
                0, 0, int.MaxValue, true);
            // Only a root-level category (parent id 0) whose name matches exactly, ignoring case,
            // is reused.
            category = categories.FirstOrDefault(item => item.ParentCategoryId == 0
                && string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
            // The map records whether this run made the category or adopted an existing one.
            var createdByPlugin = category == null;
            category ??= await CreateCategoryAsync(context, name, 0, null);
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductType,
                gid, nameof(Category), category.Id,
                context.Run.Id, createdByPlugin);
            return category;
        });

    protected async Task<Category> CreateCategoryAsync(
        MigrationContext context, string name, int parentCategoryId, string slug)
    {
        // Page size falls back to 6 when the catalog default is zero or negative, and page size
        // options fall back to "6, 3, 9, 18" when unset. The template is the first one returned,
        // or 0 if none exist.
        var category = new Category
        {
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            ParentCategoryId = parentCategoryId,
            CategoryTemplateId = (await _categoryTemplateService.GetAllCategoryTemplatesAsync()).FirstOrDefault()?.Id ?? 0,
            PageSize = _catalogSettings.DefaultCategoryPageSize > 0 ? _catalogSettings.DefaultCategoryPageSize : 6,
            AllowCustomersToSelectPageSize = true,
            PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultCategoryPageSizeOptions)
                ? "6, 3, 9, 18" : _catalogSettings.DefaultCategoryPageSizeOptions,
            Published = true,
            LimitedToStores = context.Settings.LimitToTargetStore,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
        await _categoryService.InsertCategoryAsync(category);
        // The slug and store mapping follow the insert so the category already has its Id. The
        // parent category is created with a null slug, so only the name is available for it.
        await _services.SlugHelper.EnsureSlugAsync(category, slug, name);
        await SaveStoreMappingAsync(context, category);
        return category;
    }

    protected async Task<SpecificationAttribute> GetSpecificationAttributeAsync(
        MigrationContext context) => await context.GetOrAddAsync(nameof(GetSpecificationAttributeAsync), async () =>
        {
            var name = ShopifyMigrationDefaults.ProductTypeSpecificationAttributeName;
            var gid = ShopifyMigrationDefaults.ProductTypeGidPrefix + "specification";
            var map = await _services.MapService.GetAsync(context.StoreId, gid);
            var attribute = map == null ? null : await _specificationAttributeService.GetSpecificationAttributeByIdAsync(map.NopEntityId);
            if (attribute != null)
                return attribute;

            var attributes = await _specificationAttributeService.GetSpecificationAttributesByNameAsync(name, 0, int.MaxValue);
            // An existing attribute with the same name, compared ignoring case, is adopted instead
            // of inserting another one.
            attribute = attributes.FirstOrDefault(item => string.Equals(item.Name, name,
                StringComparison.OrdinalIgnoreCase));
            var createdByPlugin = attribute == null;
            if (attribute == null)
            {
                attribute = new SpecificationAttribute
                {
                    Name = name,
                    DisplayOrder = 0
                };
                await _specificationAttributeService.InsertSpecificationAttributeAsync(attribute);
            }

            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductType,
                gid, nameof(SpecificationAttribute), attribute.Id,
                context.Run.Id, createdByPlugin);
            return attribute;
        });

    protected override async Task<LoadResult> LoadValueAsync(
        MigrationContext context, string value)
    {
        // The gid comes from the slug, so values that produce the same slug share one map entry.
        var slug = await _services.SlugHelper.ToSlugAsync(value);
        var gid = ShopifyMigrationDefaults.ProductTypeGidPrefix + slug;
        var map = await _services.MapService.GetAsync(context.StoreId, gid);
        if (context.Settings.ProductTypeMode == ProductTypeMode.SpecificationAttribute)
        {
            var attribute = await GetSpecificationAttributeAsync(context);
            var options = await _specificationAttributeService.GetSpecificationAttributeOptionsBySpecificationAttributeAsync(attribute.Id);
            // A map entry counts only if it points to an option, and only if that option is among
            // the current attribute's options; otherwise the name search runs.
            var mappedOption = map?.NopEntityName == nameof(SpecificationAttributeOption)
                ? options.FirstOrDefault(item => item.Id == map.NopEntityId) : null;
            // Values already mapped are reported as skipped, carrying the existing option id.
            if (mappedOption != null)
                return LoadResult.Skipped(entityId: mappedOption.Id);

            var option = options.FirstOrDefault(item => string.Equals(item.Name, value,
                StringComparison.OrdinalIgnoreCase));
            var isCreated = option == null;
            if (option == null)
            {
                // New options go after existing ones: with 3 options already present, the new
                // option gets DisplayOrder 3.
                option = new SpecificationAttributeOption
                {
                    SpecificationAttributeId = attribute.Id,
                    Name = CommonHelper.EnsureMaximumLength(value, 400),
                    DisplayOrder = options.Count
                };
                await _specificationAttributeService.InsertSpecificationAttributeOptionAsync(option);
            }

            // The map also stores the slug and the owning attribute id. Adopting a same-named
            // option is reported as Updated, although the option itself is left as found.
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductType, gid,
                nameof(SpecificationAttributeOption), option.Id, context.Run.Id,
                isCreated, slug, attribute.Id);
            return isCreated ? LoadResult.Inserted(option.Id) : LoadResult.Updated(option.Id);
        }

        // In category mode, the mapped category is reused only if the entry names a Category and
        // that category is not deleted.
        var category = map?.NopEntityName == nameof(Category)
            ? await _categoryService.GetCategoryByIdAsync(map.NopEntityId) : null;
        if (category is { Deleted: false })
            return LoadResult.Skipped(entityId: category.Id);

        var parent = await GetParentCategoryAsync(context);
        // Name matches are sought only among children of the parent category, so a same-named
        // category elsewhere in the tree is not adopted.
        var categories = await _categoryService.GetAllCategoriesByParentCategoryIdAsync(parent.Id, true);
        category = categories.FirstOrDefault(item => string.Equals(item.Name, value,
            StringComparison.OrdinalIgnoreCase));
        var created = category == null;
        // A new category takes the value's slug and sits under the parent's id.
        category ??= await CreateCategoryAsync(context, value, parent.Id, slug);
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductType, gid,
            nameof(Category), category.Id, context.Run.Id, created, slug, parent.Id);
        return created ? LoadResult.Inserted(category.Id) : LoadResult.Updated(category.Id);
    }

    public override MigrationStepType StepType => MigrationStepType.ProductTypes;
}
