/*
 * Migrates Shopify collections into nop categories in three phases: extract, load and post-load.
 * Extract stages each collection together with one row per member product, using either a bulk
 * export or paged queries with extra membership pages fetched per collection. Load turns each
 * staged collection into a category, its mapping row, slug, store mapping and optional picture.
 * Post-load may publish the all-categories menu for an empty store. The entity map keyed by store
 * and Shopify gid links collections to categories and images to pictures, and its stored content
 * hash decides whether a later run updates or skips.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Seo;
using Nop.Services.Catalog;
using Nop.Services.Menus;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Collections → nop categories, with membership relations
/// </summary>
public class CollectionMigrator : EntityMigratorBase
{
    #region Fields

    /// <summary>
    /// Catalog settings supply the page-size defaults given to newly created categories.
    /// </summary>
    protected readonly CatalogSettings _catalogSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ICategoryTemplateService _categoryTemplateService;
    /// <summary>
    /// The menu helper is used only by PostLoadAsync.
    /// </summary>
    protected readonly MenuHelper _menuHelper;

    #endregion

    #region Ctor

    public CollectionMigrator(MigrationServices services, CatalogSettings catalogSettings,
        ICategoryService categoryService, ICategoryTemplateService categoryTemplateService, MenuHelper menuHelper)
        : base(services)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _categoryTemplateService = categoryTemplateService;
        _menuHelper = menuHelper;
    }

    #endregion

    #region Methods

    #region Extract helpers

    /// <summary>
    /// Returns the collection row first, then CollectionProduct rows parented to the collection
    /// gid, numbered 0, 1, 2… across the embedded connection and every extra page; for example, 3
    /// embedded products plus one page of 2 gives positions 0 to 4.
    /// </summary>
    protected async Task<IList<MigrationStaging>> FlattenCollectionAsync(MigrationContext context, JsonElement node, int position)
    {
        var gid = ShopifyJson.Str(node, "id");
        var rows = new List<MigrationStaging> { NewRow(context, ShopifyEntityType.Collection, gid, null, position, node.GetRawText()) };
        var index = 0;

        //products already present in the query connection
        foreach (var productNode in ShopifyJson.Nodes(node, "products"))
            rows.Add(NewRow(context, ShopifyEntityType.CollectionProduct,
                ShopifyJson.Str(productNode, "id"), gid, index++,
                productNode.GetRawText()));

        //page the rest of the membership list on demand
        var cursor = ShopifyJson.Str(node, "products.pageInfo.endCursor");
        var hasNext = ShopifyJson.Bool(node, "products.pageInfo.hasNextPage");

        // Paging stops when the last page reports no next page or gives no cursor, so an empty
        // cursor also ends the loop even if hasNextPage is true.
        while (hasNext && !string.IsNullOrEmpty(cursor))
        {
            // The follow-up query addresses the single collection by gid, so its results sit under
            // collection.products rather than the node's own products path.
            var response = await _services.Client.QueryDataAsync(context.Settings,
                ShopifyQueries.CollectionProductsPaged,
                new Dictionary<string, object?>
                {
                    ["id"] = gid,
                    ["first"] = ShopifyMigrationDefaults.MaxPageSize,
                    ["after"] = cursor
                }, false, context.CancellationToken);

            foreach (var productNode in ShopifyJson.Nodes(response, "collection.products"))
                rows.Add(NewRow(context, ShopifyEntityType.CollectionProduct,
                    ShopifyJson.Str(productNode, "id"), gid, index++,
                    productNode.GetRawText()));

            // Both pageInfo values come from the new response, so each iteration advances from the
            // page just read.
            hasNext = ShopifyJson.Bool(response, "collection.products.pageInfo.hasNextPage");
            cursor = ShopifyJson.Str(response, "collection.products.pageInfo.endCursor");
        }

        return rows;
    }

    #endregion

    #region Load helpers

    protected async Task<LoadResult> LoadCollectionAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var handle = ShopifyJson.Str(json, "handle");
        // The title falls back from the single-lined Shopify title to the handle and then to the
        // gid, and is cut to 400 characters.
        var title = CommonHelper.EnsureMaximumLength(
            HtmlHelper.SingleLine(ShopifyJson.Str(json, "title")) ?? handle ?? row.ShopifyGid, 400);

        // This check runs before any lookup, so a skipped frontpage collection reports entity id 0
        // and gets no mapping.
        if (settings.SkipFrontpageCollection
            && string.Equals(handle, ShopifyMigrationDefaults.FrontpageCollectionHandle, StringComparison.OrdinalIgnoreCase))
            return LoadResult.Skipped("frontpage collection", 0);

        var updatedAt = ShopifyJson.Date(json, "updatedAt");
        // The hash of the raw staged JSON is stored by the final map save and compared by
        // ShouldUpdate on later runs.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
        var category = map != null ? await _categoryService.GetCategoryByIdAsync(map.NopEntityId) : null;
        // A soft-deleted mapped category counts as missing, so a fresh category is created and the
        // mapping is re-saved to point at it.
        if (category?.Deleted == true)
            category = null;

        if (category != null && !ShouldUpdate(context, map, updatedAt, hash))
            return LoadResult.Skipped(null, category.Id);

        // At this point a category exists only through a mapping, so map is non-null. An empty
        // hash means an earlier load inserted the category but never reached the final save, and
        // that category is finished as if it were new.
        var completing = category != null && string.IsNullOrEmpty(map!.ContentHash);
        if (completing)
            await LogAsync(context, MigrationLogLevel.Info, $"Completing collection '{title}', creating missing components.",
                null, ShopifyEntityType.Collection, row.ShopifyGid, category!.Id);

        // With no mapping, ownership defaults to the plugin. Slug matching below turns it off only
        // when there is no mapping at all.
        var createdByPlugin = map?.CreatedByPlugin ?? true;

        if (category == null && settings.MatchExistingCategoriesBySlug && !string.IsNullOrWhiteSpace(handle))
        {
            // The trimmed, lower-cased handle is looked up as a slug. The match is adopted only if
            // it belongs to a non-deleted category.
            var urlRecord = await _services.UrlRecordService.GetBySlugAsync(handle.Trim().ToLowerInvariant());
            if (urlRecord != null && urlRecord.EntityName == ShopifyMigrationDefaults.UrlRecord.Category)
            {
                category = await _categoryService.GetCategoryByIdAsync(urlRecord.EntityId);
                if (category?.Deleted == true)
                    category = null;
                if (category != null && map == null)
                    createdByPlugin = false;
            }
        }

        var isNew = category == null;
        var now = DateTime.UtcNow;

        if (category == null)
        {
            // New categories take the first template (or id 0), the configured page size (or 6)
            // and the configured page-size options (or "6, 3, 9").
            category = new Category
            {
                CategoryTemplateId = (await _categoryTemplateService.GetAllCategoryTemplatesAsync()).FirstOrDefault()?.Id ?? 0,
                PageSize = _catalogSettings.DefaultCategoryPageSize > 0 ? _catalogSettings.DefaultCategoryPageSize : 6,
                AllowCustomersToSelectPageSize = true,
                PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultCategoryPageSizeOptions)
                    ? "6, 3, 9" : _catalogSettings.DefaultCategoryPageSizeOptions,
                CreatedOnUtc = now
            };
            // A freshly created category is always plugin-owned, even if a stale mapping said
            // otherwise.
            createdByPlugin = true;
        }

        //fields that complete a deleted mapping holder or follow admin-owned convention belong to admin on updates
        if (isNew || completing || settings.OverwriteAdminEditableFields)
        {
            // A negative configured parent id is clamped to 0, which places the category at root.
            // Display order is the staged extract position.
            category.ParentCategoryId = Math.Max(0, settings.CollectionsParentCategoryId);
            category.DisplayOrder = row.SortOrder;
            category.Published = true;
        }

        //upstream fields are owned by the plugin while the holder is created by it
        if (isNew || createdByPlugin)
        {
            // Content fields are refreshed on every update of a plugin-created category.
            // Categories adopted by slug keep their admin-edited content.
            category.Name = title;
            category.Description = HtmlHelper.Sanitize(ShopifyJson.Str(json,
                "descriptionHtml"), settings.SanitizeHtml);
            category.MetaTitle = CommonHelper.EnsureMaximumLength(
                ShopifyJson.Str(json, "seo.title") ?? title, 400);
            category.MetaDescription = ShopifyJson.Str(json, "seo.description");
            category.LimitedToStores = settings.LimitToTargetStore;
        }

        // The timestamp mirrors Shopify's updatedAt when present, otherwise the current time.
        category.UpdatedOnUtc = updatedAt ?? now;

        if (isNew)
        {
            // The mapping is saved right after insert with an empty hash. If the load fails before
            // the final save, the next run sees that empty hash and completes the category.
            await _categoryService.InsertCategoryAsync(category);
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Collection, row.ShopifyGid,
                ShopifyMigrationDefaults.UrlRecord.Category, category.Id, context.Run.Id, createdByPlugin,
                handle ?? string.Empty, contentHash: string.Empty);
        }
        else
            await _categoryService.UpdateCategoryAsync(category);

        //plugin-created slugs follow the current handle; others stay put unless forced
        if (isNew || completing || settings.OverwriteAdminEditableFields
            || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(category.Id, ShopifyMigrationDefaults.UrlRecord.Category)))
            await _services.SlugHelper.EnsureSlugAsync(category, handle, title);

        await SaveStoreMappingAsync(context, category);

        //image: keyed by the collection's own id so a changed image url refreshes in place
        var imageUrl = ShopifyJson.Str(json, "image.url");
        // Images are handled only for plugin-owned categories.
        if (settings.DownloadImages && !string.IsNullOrEmpty(imageUrl) && (isNew || createdByPlugin))
        {
            // The image key derives from the collection's legacy id rather than the URL, so one
            // picture mapping exists per collection.
            var imageGid = $"{ShopifyMigrationDefaults.CollectionImageGidPrefix}{ShopifyGid.LegacyId(row.ShopifyGid)}";

            var imageMap = await _services.MapService.GetAsync(context.StoreId, imageGid);
            var picture = imageMap != null ? await _services.PictureService.GetPictureByIdAsync(imageMap.NopEntityId) : null;
            // A download happens only when no picture exists or the URL stored in the mapping's
            // ExtraJson differs from the current one.
            if (picture == null || imageMap.ExtraJson != imageUrl)
            {
                var download = (await DownloadImagesAsync(context, [imageUrl]))[imageUrl];
                // A failed download only logs a warning, and the category keeps whatever picture
                // it had.
                if (download.Data == null)
                    await WarnAsync(context, $"Picture of collection '{title}' could not be downloaded: {download.Error}",
                        ShopifyEntityType.Collection, row.ShopifyGid, category.Id);
                else
                {
                    var alt = ShopifyJson.Str(json, "image.altText") ?? title;
                    // An existing picture is updated in place, so its id stays the same and
                    // category references remain valid.
                    picture = picture == null
                        ? await InsertPictureAsync(download.Data, download.MimeType, title, alt)
                        : await _services.PictureService.UpdatePictureAsync(picture.Id, download.Data, download.MimeType,
                            await _services.PictureService.GetPictureSeNameAsync(title), HtmlHelper.SingleLine(alt), HtmlHelper.SingleLine(alt), true);

                    await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Picture, imageGid,
                        ShopifyMigrationDefaults.UrlRecord.Picture, picture.Id, context.Run.Id, true, parentNopEntityId: category.Id, extraJson: imageUrl);
                }
            }

            // The category is written a second time only when its picture id actually changes.
            if (picture != null && category.PictureId != picture.Id)
            {
                category.PictureId = picture.Id;
                await _categoryService.UpdateCategoryAsync(category);
            }
        }

        //audit fields and fidelity warnings on every write so completed mappings stay consistent
        var extra = new JsonObject
        {
            [ShopifyMigrationDefaults.ExtraJsonKeys.HandleAtImport] = ShopifyJson.Str(json, ShopifyMigrationDefaults.ExtraJsonKeys.HandleAtImport),
            [ShopifyMigrationDefaults.ExtraJsonKeys.UpdatedAtAtImport] = ShopifyJson.Str(json, ShopifyMigrationDefaults.ExtraJsonKeys.UpdatedAtAtImport)
        };
        // A ruleSet marks a smart collection. Its raw rules are kept in the extra JSON, and the
        // warning repeats on every load.
        if (ShopifyJson.TryGet(json, "ruleSet", out var ruleSet))
        {
            extra[ShopifyMigrationDefaults.ExtraJsonKeys.AutomatedRuleSet] = true;
            extra["ruleSet"] = JsonNode.Parse(ruleSet.GetRawText());
            await WarnAsync(context, $"Collection '{title}' is an automated smart collection; nop has no equivalent of automated rules, products are stored as a static list.",
                ShopifyEntityType.Collection, row.ShopifyGid, category.Id);
        }

        // This save writes the real content hash, which ends the completing state for later runs.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Collection, row.ShopifyGid,
            ShopifyMigrationDefaults.UrlRecord.Category, category.Id, context.Run.Id, createdByPlugin, handle ?? string.Empty,
            updatedAt: updatedAt, contentHash: hash, extraJson: extra.ToJsonString());

        // Completed categories count as inserted, since they were finished rather than updated.
        return isNew || completing ? LoadResult.Inserted(category.Id) : LoadResult.Updated(category.Id);
    }

    #endregion

    public override MigrationStepType StepType => MigrationStepType.Collections;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // In bulk output, lines without a parent gid are collections and all others are membership
        // rows. Paged extraction reads 50 collections per page and lets FlattenCollectionAsync
        // fetch the remaining members.
        var total = await ExtractWithFallbackAsync(context, ShouldUseBulk(context, MigrationStepType.Collections),
            bulk: () => ExtractBulkAsync(context, ShopifyQueries.CollectionsBulk,
                (line, gid, parentGid) => string.IsNullOrEmpty(parentGid)
                    ? (ShopifyEntityType.Collection, gid) : (ShopifyEntityType.CollectionProduct, gid),
                "Collections"),
            paged: () => ExtractPagedAsync(context, ShopifyQueries.CollectionsPaged, "collections",
                null, 50, flatten: (node, position) => FlattenCollectionAsync(context, node, position)));

        await EndExtractAsync(context, total);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Only Collection rows are passed to LoadCollectionAsync. CollectionProduct rows are not
        // loaded by this method.
        await LoadRootsAsync(context, [ShopifyEntityType.Collection], ShopifyMigrationDefaults.LoadBatchDefault,
            null, (row, json) => LoadCollectionAsync(context, row, json));
    }

    public override async Task PostLoadAsync(MigrationContext context)
    {
        // Post-load acts only when this step loaded at least one collection and the menu helper
        // reports an empty store.
        if (context.Step.Succeeded == 0 || !await _menuHelper.IsEmptyStoreAsync(context.StoreId))
            return;

        var (nopMenus, otherMenus) = await _menuHelper.GetMenusAsync(context.StoreId, MenuType.Category);
        // Any published menu outside nop's own category menus blocks the change.
        if (otherMenus.Any(menu => menu.Published))
            return;

        var categoriesMenu = nopMenus.FirstOrDefault(menu => menu.DisplayAllCategories);
        // The first nop menu that displays all categories is chosen. Nothing else happens if none
        // exists or publishing it fails.
        if (categoriesMenu == null || !await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, categoriesMenu, true))
            return;

        await LogAsync(context, MigrationLogLevel.Info, $"Category menu '{categoriesMenu.Name}' published for an empty store.",
            null, ShopifyEntityType.Menu, null, categoriesMenu.Id);

        // Other published nop category menus are unpublished so the chosen menu stands alone. Each
        // successful unpublish is logged as a warning.
        foreach (var menu in nopMenus.Where(menu => menu.Id != categoriesMenu.Id && menu.Published))
        {
            if (await _menuHelper.SetPublishedAsync(context.StoreId, context.Run.Id, menu, false))
                await LogAsync(context, MigrationLogLevel.Warning,
                    $"Category menu '{menu.Name}' unpublished in favor of '{categoriesMenu.Name}'.", null, ShopifyEntityType.Menu, null, menu.Id);
        }
    }

    #endregion
}
