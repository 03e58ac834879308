/*
 * Imports storefront translations onto entities that an earlier step already migrated. Extraction
 * pages through translatable resources one resource type at a time. It stages only resources that
 * have a translation in at least one mapped secondary locale, and saves a "typeIndex|endCursor"
 * resume state after each page. Loading resolves each staged row to its store entity through the
 * migration map. For each locale it then either writes localized properties and slugs, or, for
 * articles, inserts or updates a separate blog post in that language. The locale-to-language list
 * is kept in the context under one key, so both phases use the same resolution.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq.Expressions;
using LinqToDB.Data;
using Nop.Core;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Topics;
using Nop.Services.Blogs;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Menus;
using Nop.Services.Topics;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Imports translations for already migrated entities. Translatable resources are staged per supported resource type,
/// and their translated content is stored as localized values, slugs and translated blog posts.
/// </summary>
public class TranslationMigrator : EntityMigratorBase
{
    protected readonly IBlogService _blogService;
    protected readonly ICategoryService _categoryService;
    protected readonly ILocalizedEntityService _localizedEntityService;
    protected readonly IMenuService _menuService;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly ITopicService _topicService;

    /// <summary>
    /// Order matters: a resource type's position in the filtered list becomes the typeIndex stored
    /// in the extract cursor. MENU and LINK both test for mapped Menu entities, so links are
    /// queried only when menus were imported.
    /// </summary>
    protected static readonly (string Type, ShopifyEntityType Entity)[] _resourceTypes =
    [
        ("PRODUCT", ShopifyEntityType.Product),
        ("COLLECTION", ShopifyEntityType.Collection),
        ("PAGE", ShopifyEntityType.Page),
        ("ARTICLE", ShopifyEntityType.Article),
        ("SHOP_POLICY", ShopifyEntityType.Policy),
        ("MENU", ShopifyEntityType.Menu),
        ("LINK", ShopifyEntityType.Menu),
        ("PRODUCT_OPTION_VALUE", ShopifyEntityType.ProductOptionValue),
        ("PRODUCT_OPTION", ShopifyEntityType.ProductOption)
    ];

    public TranslationMigrator(MigrationServices services,
        IBlogService blogService,
        ICategoryService categoryService,
        ILocalizedEntityService localizedEntityService,
        IMenuService menuService,
        IProductAttributeService productAttributeService,
        IProductService productService,
        ITopicService topicService) : base(services)
    {
        _blogService = blogService;
        _categoryService = categoryService;
        _localizedEntityService = localizedEntityService;
        _menuService = menuService;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _topicService = topicService;
    }

    /// <summary>Secondary storefront locales mapped to store languages, resolved once per run.</summary>
    protected async Task<IList<(string Locale, Language Language)>> GetLocalesAsync(MigrationContext context)
        => await context.GetOrAddAsync("translation.locales", async () =>
        {
            var result = new List<(string Locale, Language Language)>();

            // A missing shop or locale list yields an empty result, which makes both ExtractAsync
            // and LoadAsync throw the skipped exception. The primary locale is excluded, so only
            // secondary locales are imported.
            foreach (var (locale, primary) in context.Shop?.Locales ?? [])
            {
                if (primary || string.IsNullOrWhiteSpace(locale))
                    continue;

                // The exact culture match is tried first, then the language part of the locale
                // against UniqueSeoCode. For example, "pt-BR" with no "pt-BR" culture falls back
                // to a language whose UniqueSeoCode is "pt".
                var language = context.Languages.FirstOrDefault(item =>
                    string.Equals(item.LanguageCulture, locale, StringComparison.OrdinalIgnoreCase)) ??
                               context.Languages.FirstOrDefault(item => string.Equals(item.UniqueSeoCode,
                                   locale.Split('-')[0], StringComparison.OrdinalIgnoreCase));

                // Each store language takes at most one locale. If "fr" and "fr-CA" both resolve
                // to French, the first in shop order is kept and the second is warned about and
                // dropped.
                if (language is null)
                    await WarnAsync(context, $"Locale {locale} has no matching store language; its translations were skipped.");
                else if (result.Any(item => item.Language.Id == language.Id))
                    await WarnAsync(context, $"Locale {locale} maps to already-assigned language {language.Name}; its variant was skipped.");
                else
                    result.Add((locale, language));
            }

            return result;
        });

    /// <summary>Resource types to query: supported types that have entries in the migration map.</summary>
    protected async Task<IList<string>> GetResourceTypesAsync(MigrationContext context)
    {
        var result = new List<string>();

        foreach (var (type, entity) in _resourceTypes)
        {
            // The pattern "is A or B" binds tighter than &&. Both option types are therefore
            // dropped together when option translations are turned off.
            if (type is "PRODUCT_OPTION" or "PRODUCT_OPTION_VALUE" && !context.Settings.ImportOptionTranslations)
                continue;

            // Probes the migration map for any entry of this entity type. A type with no mapped
            // entities is never queried from the shop.
            var mapped = await _services.MapService.GetForUndoAsync(0, context.StoreId, [entity], 0, 1);

            if (mapped.Any())
                result.Add(type);
        }

        return result;
    }

    /// <summary>Reads a resource's translations for one locale into a key to value dictionary.</summary>
    protected static IDictionary<string, string> GetTranslations(JsonElement node, string locale) =>
        ShopifyJson.Arr(node, "translations" + ShopifyQueries.LocaleAlias(locale))
            .Where(item => !string.IsNullOrEmpty(ShopifyJson.Str(item, "locale")) &&
                           !string.IsNullOrWhiteSpace(ShopifyJson.Str(item, "value")))
            .GroupBy(item => ShopifyJson.Str(item, "key")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => ShopifyJson.Str(group.First(), "value")!, StringComparer.OrdinalIgnoreCase);

    /// <summary>Truncates a translated name to the store limit.</summary>
    internal static string Fit(string value) => CommonHelper.EnsureMaximumLength(value.Trim(), 400);

    /// <summary>Saves one translated value as a localized property.</summary>
    protected async Task<bool> SaveValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, IDictionary<string, string> translations,
        string key, int languageId, Func<string, string>? transform = null) where T : BaseEntity, ILocalizedEntity
    {
        // A missing or blank key returns false, so the caller's OR-accumulation records nothing.
        // The transform runs only after the blank check; with Fit, for example, the value is
        // trimmed and cut to 400 characters.
        if (!translations.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
            return false;

        await _localizedEntityService.SaveLocalizedValueAsync(entity, keySelector,
            transform is null ? value : transform(value), languageId);

        return true;
    }

    /// <summary>Saves the translated handle as a localized URL record.</summary>
    protected async Task<bool> SaveSlugAsync<T>(T entity, IDictionary<string, string> translations, string name, int languageId) where T : BaseEntity, ISlugSupported
    {
        // Without a translated handle no slug is written.
        if (!translations.TryGetValue("handle", out var handle) || string.IsNullOrWhiteSpace(handle))
            return false;

        // The handle is trimmed and capped, then validated to a unique search-engine name. The
        // name argument is the fallback text used if the handle yields nothing usable.
        name = await _services.UrlRecordService.ValidateSeNameAsync(entity, CommonHelper.EnsureMaximumLength(handle.Trim(), ShopifyMigrationDefaults.NewSlugMaxLength), name, true);
        await _services.UrlRecordService.SaveSlugAsync(entity, name, languageId);

        return true;
    }

    /// <summary>Saves localized values and the optional slug for one mapped entity.</summary>
    protected async Task<bool> SaveEntityAsync(MigrationContext context, string type, MigrationMap map,
        IDictionary<string, string> translations, Language language)
    {
        var languageId = language.Id;
        var sanitize = context.Settings.SanitizeHtml;
        // Stays false unless at least one field or slug is written for this language. The caller
        // uses it to choose between "Updated" and "Nothing translated".
        var saved = false;

        // Every HTML field of this call goes through the same sanitize setting.
        string Html(string value) => HtmlHelper.Sanitize(value, sanitize);

        // Dispatches on the store entity name recorded in the map, not on the Shopify resource
        // type. An entity name with no case here returns false.
        switch (map.NopEntityName)
        {
            case nameof(Product):
            {
                var sourceProduct = await _productService.GetProductByIdAsync(map.NopEntityId);

                // A missing or deleted product returns false for this locale only; the other
                // locales of the same row are still processed.
                if (sourceProduct is null || sourceProduct.Deleted)
                    return false;

                // Titles and meta titles pass through Fit. Meta descriptions are stored as given.
                saved |= await SaveValueAsync(sourceProduct, product => product.Name, translations, "title", languageId, Fit);
                saved |= await SaveValueAsync(sourceProduct, product => product.FullDescription, translations, "body_html", languageId, Html);
                saved |= await SaveValueAsync(sourceProduct, product => product.MetaTitle, translations, "meta_title", languageId, Fit);
                saved |= await SaveValueAsync(sourceProduct, product => product.MetaDescription, translations, "meta_description", languageId);
                // The slug fallback name is the translated title when present, otherwise the
                // product's current name.
                saved |= await SaveSlugAsync(sourceProduct, translations, translations.TryGetValue("title", out var productTitle) ? productTitle : sourceProduct.Name, languageId);

                break;
            }

            case nameof(Category):
            {
                var sourceCategory = await _categoryService.GetCategoryByIdAsync(map.NopEntityId);

                if (sourceCategory is null || sourceCategory.Deleted)
                    return false;

                saved |= await SaveValueAsync(sourceCategory, category => category.Name, translations, "title", languageId, Fit);
                saved |= await SaveValueAsync(sourceCategory, category => category.Description, translations, "body_html", languageId, Html);
                saved |= await SaveValueAsync(sourceCategory, category => category.MetaTitle, translations, "meta_title", languageId, Fit);
                saved |= await SaveValueAsync(sourceCategory, category => category.MetaDescription, translations, "meta_description", languageId);
                saved |= await SaveSlugAsync(sourceCategory, translations, translations.TryGetValue("title", out var categoryTitle) ? categoryTitle : sourceCategory.Name, languageId);

                break;
            }

            case nameof(Topic):
            {
                var topic = await _topicService.GetTopicByIdAsync(map.NopEntityId);

                if (topic is null)
                    return false;

                // Shop policies carry their text under the "body" key, while pages use
                // "body_html".
                saved |= await SaveValueAsync(topic, item => item.Body,
                    translations, type == "SHOP_POLICY" ? "body" : "body_html", languageId, Html);

                saved |= await SaveValueAsync(topic, item => item.MetaTitle, translations, "meta_title", languageId, Fit);
                saved |= await SaveValueAsync(topic, item => item.MetaDescription, translations, "meta_description", languageId);
                // Title and slug are localized only for topics the plugin created. Topics mapped
                // onto existing store topics keep their other-language title and URL as they are.
                if (map.CreatedByPlugin)
                {
                    saved |= await SaveValueAsync(topic, item => item.Title, translations, "title", languageId, Fit);
                    saved |= await SaveSlugAsync(topic, translations, translations.TryGetValue("title", out var topicTitle) ? topicTitle : topic.Title, languageId);
                }

                break;
            }

            case nameof(Menu):
            {
                var menu = await _menuService.GetMenuByIdAsync(map.NopEntityId);

                if (menu is null || menu.Deleted)
                    return false;

                saved |= await SaveValueAsync(menu, item => item.Name, translations, "title", languageId, Fit);

                break;
            }

            case nameof(MenuItem):
            {
                var item = await _menuService.GetMenuItemByIdAsync(map.NopEntityId);

                if (item is null)
                    return false;

                saved |= await SaveValueAsync(item, target => target.Title, translations, "title", languageId, Fit);

                break;
            }

            case nameof(ProductAttributeValue):
            {
                var value = await _productAttributeService.GetProductAttributeValueByIdAsync(map.NopEntityId);

                if (value is null)
                    return false;

                // Option values carry their text under the "name" key rather than "title".
                saved |= await SaveValueAsync(value, target => target.Name, translations, "name", languageId, Fit);

                break;
            }

            case nameof(ProductAttributeMapping):
            {
                // The mapping is resolved to its product attribute, and the translation is written
                // there. Several products' mappings can point to the same attribute.
                var attribute = (await _productAttributeService.GetProductAttributeMappingByIdAsync(map.NopEntityId)) is { } mapping
                    ? await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId)
                    : null;

                if (attribute is null)
                    return false;

                // Keyed per attribute and language, for example "pam:12:3" for attribute 12 in
                // language 3. The first mapping processed wins, and later mappings of the same
                // attribute for that language return false.
                var key = $"pam:{attribute.Id}:{languageId}";

                if (context.Bag.ContainsKey(key))
                    return false;

                // The key is marked before saving, so the attribute is not retried for this
                // language even if this row lacks a "name" translation.
                context.Bag[key] = true;
                saved |= await SaveValueAsync(attribute, target => target.Name, translations, "name", languageId, Fit);

                break;
            }
        }

        return saved;
    }

    /// <summary>
    /// Writes one article's translation as its own blog post in the target language and returns
    /// null when nothing was written. Repeated runs find that post through a map row keyed by
    /// article and locale, then update it in place.
    /// </summary>
    protected async Task<LoadOutcome?> SaveArticleAsync(MigrationContext context, MigrationMap map,
        IDictionary<string, string> translations, string locale, Language language)
    {
        var post = await _blogService.GetBlogPostByIdAsync(map.NopEntityId);

        // A source post that is already in the target language needs no translated copy.
        if (post is null || post.LanguageId == language.Id)
            return null;

        // Returns null only when both "title" and "body_html" are absent. If a title is found, the
        // body check is short-circuited.
        if (!translations.TryGetValue("title", out var title) && !translations.TryGetValue("body_html", out var body))
            return null;

        var settings = context.Settings;
        // Builds one synthetic identifier per article and locale: the prefix, then the article's
        // legacy id, then "/" and the locale.
        var translationGid = $"{ShopifyMigrationDefaults.ArticleTranslationGidPrefix}{ShopifyGid.LegacyId(map.ShopifyGid)}/{locale}";
        var translationMap = await _services.MapService.GetAsync(context.StoreId, translationGid);
        // A map row whose post no longer exists gives null. A new post is then inserted and the
        // map row saved again with the new id.
        var existing = translationMap is not null ? await _blogService.GetBlogPostByIdAsync(translationMap.NopEntityId) : null;
        var isNew = existing is null;
        // The migration marker comment at the start of the source body is carried over to the
        // translated body.
        var prefix = post.Body?.StartsWith("<!-- Migrated from Shopify article ", StringComparison.OrdinalIgnoreCase) == true && post.Body.Contains("-->")
            ? post.Body[..(post.Body.IndexOf("-->", StringComparison.OrdinalIgnoreCase) + 4)]
            : string.Empty;

        // Title is null only when the lookup failed, and then falls back to the source post's
        // title.
        title ??= post.Title;
        title = CommonHelper.EnsureMaximumLength(title.Trim(), 400);
        var html = translations.TryGetValue("body_html", out var translatedBody) ? HtmlHelper.Sanitize(translatedBody, settings.SanitizeHtml) : null;
        var summary = translations.TryGetValue("summary_html", out var translatedSummary) ? HtmlHelper.Sanitize(translatedSummary, settings.SanitizeHtml) : null;

        // A new post copies the source creation date. The remaining fields are overwritten on both
        // insert and update.
        existing ??= new BlogPost { CreatedOnUtc = post.CreatedOnUtc };
        existing.LanguageId = language.Id;
        existing.Title = title;
        // Without a translated body the source body is copied whole. With one, the body is the
        // marker prefix followed by the sanitized translation.
        existing.Body = html is null ? post.Body : prefix + html;
        // The overview uses the translated summary first. Failing that, it uses the translated
        // body as plain text truncated to 300 characters and encoded, and otherwise the source
        // overview.
        existing.BodyOverview = summary ?? (html is null ? post.BodyOverview : HtmlHelper.Encode(HtmlHelper.Truncate(HtmlHelper.TextFromHtml(html), 300)));
        existing.Tags = post.Tags;
        existing.AllowComments = post.AllowComments;
        existing.IncludeInSitemap = post.IncludeInSitemap;
        existing.StartDateUtc = post.StartDateUtc;
        existing.EndDateUtc = post.EndDateUtc;
        // The meta title is the translation capped at 400 characters, or else the final title.
        existing.MetaTitle = translations.TryGetValue("meta_title", out var metaTitle) ? CommonHelper.EnsureMaximumLength(metaTitle, 400) : title;
        // Without a translated meta description, one is derived from the plain single-line text of
        // the summary or body, up to 400 characters. It is empty when neither exists.
        existing.MetaDescription = translations.TryGetValue("meta_description", out var metaDescription) ? metaDescription
            : HtmlHelper.Truncate(HtmlHelper.SingleLine(HtmlHelper.TextFromHtml(summary ?? html ?? string.Empty)), 400);
        existing.LimitedToStores = post.LimitedToStores;

        if (isNew)
            await _blogService.InsertBlogPostAsync(existing);
        else
            await _blogService.UpdateBlogPostAsync(existing);

        // Slugs are set only on new posts unless overwriting is enabled, so slugs edited on
        // existing translated posts survive a rerun.
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            // The fallback slug is the last path segment of the source handle plus the language
            // code. For example, handle "news/summer-sale" with "de" gives "summer-sale-de".
            var requestedSlug = translations.TryGetValue("handle", out var translatedHandle) ? translatedHandle : $"{map.Handle?.Split('/')[^1]}-{language.UniqueSeoCode}";

            await _services.SlugHelper.EnsureSlugAsync(existing, requestedSlug, title);
        }

        await SaveStoreMappingAsync(context, existing);

        // Records the locale, language id and parent post, so the lookup above finds this post on
        // the next run.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ArticleTranslation,
            translationGid, nameof(BlogPost), existing.Id, context.Run.Id, createdByPlugin: true,
            parentNopEntityId: post.Id, extraJson: new JsonObject { ["locale"] = locale, ["nopLanguageId"] = language.Id }.ToJsonString());

        return isNew ? LoadOutcome.Inserted : LoadOutcome.Updated;
    }

    /// <summary>
    /// Loads one staged resource: finds its mapped entity and applies every secondary locale's
    /// translations to it. The return value ranks Inserted over Updated over Skipped.
    /// </summary>
    protected async Task<LoadResult> LoadResourceAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var type = ShopifyJson.Str(json, "resourceType")!;

        // Rows staged without a content node have nothing to apply.
        if (!ShopifyJson.TryGet(json, "content", out var node))
            return LoadResult.Skipped("No translatable content");

        // The resource id inside the content is preferred, with the staged identifier as the
        // fallback.
        var resourceGid = ShopifyJson.Str(node, "resourceId") ?? row.ShopifyGid;

        // Link translations are looked up as a MenuItem identifier with the same legacy id, which
        // is how the map keys menu items.
        if (type == "LINK")
            resourceGid = ShopifyGid.For("MenuItem", ShopifyGid.LegacyId(resourceGid));

        var map = await _services.MapService.GetAsync(context.StoreId, resourceGid);

        // A map row with entity id 0 counts as not imported.
        if (map is null || map.NopEntityId == 0)
            return LoadResult.Skipped("Resource was not imported before translations");

        var inserted = false;
        var saved = false;

        // Locales are handled independently; a locale with no translations for this resource is
        // skipped.
        foreach (var (locale, language) in await GetLocalesAsync(context))
        {
            var translations = GetTranslations(node, locale);

            if (!translations.Any())
                continue;

            if (type == "ARTICLE")
            {
                var outcome = await SaveArticleAsync(context, map, translations, locale, language);

                // Inserted is set if any locale created a new post. Saved is set if any locale
                // produced an outcome at all.
                inserted |= outcome == LoadOutcome.Inserted;
                saved |= outcome.HasValue;
            }
            else
                saved |= await SaveEntityAsync(context, type, map, translations, language);
        }

        return inserted ? LoadResult.Inserted(map.NopEntityId) : saved ? LoadResult.Updated(map.NopEntityId) : LoadResult.Skipped("Nothing translated", map.NopEntityId);
    }

    public override MigrationStepType StepType => MigrationStepType.Translations;

    /// <summary>
    /// The count is known only after extraction has staged at least one row. Otherwise it is null,
    /// including when zero rows were staged.
    /// </summary>
    public override Task<int?> CountAsync(MigrationContext context)
        => Task.FromResult<int?>(context.Steps.TryGetValue(StepType, out var step) && step.Extracted > 0 ? step.Extracted : null);

    /// <summary>
    /// Stages translatable resources type by type with paged queries. After each page it saves the
    /// count and a "typeIndex|endCursor" cursor, so an interrupted run resumes from the last saved
    /// page.
    /// </summary>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        var locales = await GetLocalesAsync(context);

        if (!locales.Any())
            throw new MigrationStepSkippedException("No secondary storefront locales map to store languages");

        var types = await GetResourceTypesAsync(context);

        if (!types.Any())
            throw new MigrationStepSkippedException("No imported content of a translatable resource type");

        // A single query text, with one translations alias per mapped locale, is reused for every
        // resource type.
        var query = ShopifyQueries.Translatable(locales.Select(item => item.Locale));
        var step = context.Step;
        var startIndex = 0;
        string? cursor = null;

        // The cursor "2|abc" resumes the third filtered type after page cursor "abc", while "3|"
        // starts the fourth type from its first page. With no resumable cursor and nothing
        // extracted, the step's earlier staging rows are deleted before starting. An unparseable
        // index restarts at the first type.
        if (!string.IsNullOrEmpty(step.ExtractCursor) && step.ExtractCursor.Contains('|'))
        {
            var stateParts = step.ExtractCursor.Split('|', 2);

            startIndex = int.TryParse(stateParts[0], out var parsed) ? parsed : 0;
            cursor = string.IsNullOrEmpty(stateParts[1]) ? null : stateParts[1];
        }
        else if (step.Extracted == 0)
            await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

        // Continues the count from earlier pages. It also serves as each new row's index, so
        // numbering continues across resumes.
        var roots = step.Extracted;
        var typeIndex = startIndex;

        while (typeIndex < types.Count)
        {
            var type = types[typeIndex];
            // Page size resets to 50 for each resource type.
            var pageSize = 50;

            while (true)
            {
                try
                {
                    // After a cost error the read restarts from the last saved cursor, so pages
                    // already staged are not requested again.
                    await foreach (var page in _services.PagedReader.ReadPagesAsync(context.Settings, query,
                                       "translatableResources", new Dictionary<string, object?> { ["resourceType"] = type },
                                       pageSize, cursor, false, context.CancellationToken))
                    {
                        var items = new List<MigrationStaging>();

                        foreach (var node in page.Nodes)
                        {
                            // Resources without a translation in any mapped locale are not staged.
                            if (locales.Any(item => ShopifyJson.Arr(node, "translations" + ShopifyQueries.LocaleAlias(item.Locale)).Any()))
                            {
                                // Wraps the raw node together with its resource type;
                                // LoadResourceAsync later reads both fields.
                                var content = new JsonObject { ["resourceType"] = type, ["content"] = JsonNode.Parse(node.GetRawText()) };

                                items.Add(NewRow(context, ShopifyEntityType.TranslatableResource, ShopifyJson.Str(node, "resourceId")!, null, roots, content.ToJsonString()));
                                roots++;
                            }
                        }

                        // This page's rows are inserted before the cursor and count are saved.
                        await _services.StagingService.InsertBatchAsync(items);

                        cursor = page.EndCursor;
                        step.Extracted = roots;
                        step.ExtractCursor = $"{typeIndex}|{cursor}";
                        step.Message = $"Staged {roots:N0} translatable resource(s), last type {type}.";
                        await SaveStepAsync(context);
                        await CheckRequestsAsync(context);
                    }

                    // Leaves the retry loop once every page of this type has been read.
                    break;
                }
                catch (ShopifyApiException exception) when (exception.IsMaxCostExceeded && pageSize > 1)
                {
                    // Halves the page size on each cost error: 50, 25, 12, 6, 3, 1. At size 1 the
                    // filter no longer matches, so a further cost error propagates.
                    pageSize = Math.Max(1, pageSize / 2);
                    await LogAsync(context, MigrationLogLevel.Warning, $"Translatable request cost was too high; retrying with page size {pageSize}.");
                }
            }

            // After a type finishes, the page cursor is cleared and the saved index moves to the
            // next type with an empty cursor.
            cursor = null;
            step.ExtractCursor = $"{typeIndex + 1}|";
            await SaveStepAsync(context);
            typeIndex++;
        }

        await EndExtractAsync(context, roots);
    }

    /// <summary>
    /// Applies every staged translatable resource in batches through LoadResourceAsync. It first
    /// requires at least one mapped secondary locale, as extraction does.
    /// </summary>
    public override async Task LoadAsync(MigrationContext context)
    {
        if (!(await GetLocalesAsync(context) is { Count: > 0 }))
            throw new MigrationStepSkippedException("No secondary storefront locales map to store languages");

        await LoadRootsAsync(context, [ShopifyEntityType.TranslatableResource],
            ShopifyMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadResourceAsync(context, row, json));
    }
}
