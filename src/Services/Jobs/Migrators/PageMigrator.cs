/*
 * Stages Shopify online store pages as raw JSON and later turns each staged page into a
 * nopCommerce topic. Extraction pages through the Pages query and stores one row per page node,
 * keyed by its id. Loading walks staged Page rows in batches and finds the target topic through
 * the migration map or, for unmapped pages, through a system name built from the handle. It then
 * inserts or updates the topic, its slug and its store mapping, and saves the map with the page's
 * updatedAt and content hash as its last step.
 */
using System.Text.Json;
using Nop.Core;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Stores;
using Nop.Services.Topics;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Shopify online store pages into nopCommerce <see cref="Topic"/> records.
/// </summary>
public class PageMigrator : TopicMigratorBase
{
    protected readonly MigrationRedirectService _redirectService;

    public PageMigrator(MigrationServices services, IRepository<Topic> topicRepository,
        ITopicService topicService, ITopicTemplateService topicTemplateService, MigrationRedirectService redirectService)
        : base(services, topicRepository, topicService, topicTemplateService)
        => _redirectService = redirectService;

    public override MigrationStepType StepType => MigrationStepType.Pages;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Each page node becomes exactly one staging row holding its full raw JSON and its
        // position in the paged results.
        var count = await ExtractPagedAsync(context, ShopifyQueries.Pages, "pages", null,
            ShopifyMigrationDefaults.PageSize, (node, position) => Task.FromResult(
                (IList<MigrationStaging>)new List<MigrationStaging>
                {
                    NewRow(context, ShopifyEntityType.Page, ShopifyJson.Str(node, "id")!, null, position, node.GetRawText())
                }));
        await EndExtractAsync(context, count);
    }

    /// <summary>
    /// Every staged Page row is passed to LoadPageAsync, and its result tells the batch loop
    /// whether the row was inserted, updated or skipped.
    /// </summary>
    public override async Task LoadAsync(MigrationContext context)
        => await LoadRootsAsync(context, new[] { ShopifyEntityType.Page }, ShopifyMigrationDefaults.LoadBatchDefault,
            null, (row, json) => LoadPageAsync(context, row, json));

    protected async Task<LoadResult> LoadPageAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var handle = ShopifyJson.Str(json, "handle");
        // The title falls back from the single-line Shopify title to the handle to the GID, then
        // is cut to 400 characters. A page with no title and handle "about-us" gets the title
        // "about-us".
        var title = CommonHelper.EnsureMaximumLength(
            HtmlHelper.SingleLine(ShopifyJson.Str(json, "title")) ?? handle ?? row.ShopifyGid, 400)!;

        // This only logs. An unpublished page is still imported, and the body note is added only
        // when the body has visible text.
        if (string.Equals(ShopifyJson.Str(json, "isPublished"), "false", StringComparison.OrdinalIgnoreCase))
        {
            await LogAsync(context, MigrationLogLevel.Info,
                $"Page '{title}' is unpublished in Shopify — imported as hidden; its redirect is still materialised."
                + (string.IsNullOrWhiteSpace(HtmlHelper.TextFromHtml(ShopifyJson.Str(json, "body")))
                    ? string.Empty
                    : " The page has body content."),
                null, ShopifyEntityType.Page, row.ShopifyGid);
        }

        var updatedAt = ShopifyJson.Date(json, "updatedAt");
        // The hash is taken from the staged raw JSON text, so any change in the stored page
        // content produces a new hash.
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
        var topic = map is null ? null : await _topicService.GetTopicByIdAsync(map.NopEntityId);
        // If the map points to a topic that no longer exists, the topic is null here and the page
        // is recreated as a new topic below.
        if (topic != null && !ShouldUpdate(context, map, updatedAt, hash))
            return LoadResult.Skipped(null, topic.Id);

        // SAFETY: an unmapped Shopify page may fall back to its deterministic system name,
        // but a mapped nopCommerce topic is never matched by title. Two pages must never share a system name.
        var systemName = ShopifyMigrationDefaults.PageTopicSystemNamePrefix + (handle ?? ShopifyGid.LegacyId(row.ShopifyGid).ToString());
        // The system-name lookup runs only when there is no map entry. With handle "faq", the name
        // is the page prefix followed by "faq".
        if (map is null)
        {
            topic = await GetUnmappedTopicAsync(systemName);
            if (topic != null)
            {
                await LogAsync(context, MigrationLogLevel.Info,
                    $"Page '{title}' matched unmapped system name '{topic.SystemName}' — linked without overwriting the existing topic.",
                    null, ShopifyEntityType.Page, row.ShopifyGid, topic.Id);
            }
        }
        var isNew = topic == null;
        // A topic linked only by system name has no map entry, so it counts as not created by the
        // plugin.
        var createdByPlugin = isNew || map?.CreatedByPlugin == true;

        // A page is shown only if Shopify marks it published and its publishedAt is absent or not
        // in the future. A published page dated tomorrow is hidden and logged further down.
        var published = ShopifyJson.Bool(json, "isPublished", false)
            && (ShopifyJson.Date(json, "publishedAt") is not { } publishedAt || publishedAt <= DateTime.UtcNow);

        topic ??= new Topic
        {
            IncludeInSitemap = true,
            DisplayOrder = 1,
            AccessibleWhenStoreClosed = false,
            IsPasswordProtected = false,
            SubjectToAcl = false,
            AvailableStartDateTimeUtc = null,
            AvailableEndDateTimeUtc = null
        };

        if (isNew)
        {
            // Only new topics get a system name and template, so linked or mapped topics keep
            // their own values.
            topic.SystemName = await GetUniqueSystemNameAsync(systemName);
            topic.TopicTemplateId = await GetTopicTemplateIdAsync(context);
        }
        if (isNew || settings.OverwriteAdminEditableFields)
            topic.Published = published;
        // a linked topic that the plugin did not create keeps its own content
        if (createdByPlugin)
        {
            topic.Title = title;
            topic.Body = HtmlHelper.Sanitize(ShopifyJson.Str(json, "body"), settings.SanitizeHtml);
            topic.MetaTitle = title;
            // When there is no SEO description, the plain text of the sanitized body is used
            // instead.
            topic.MetaDescription = HtmlHelper.Truncate(HtmlHelper.SingleLine(ShopifyJson.Str(json, "seo.description")
                ?? HtmlHelper.TextFromHtml(topic.Body)), 400);
            topic.LimitedToStores = settings.LimitToTargetStore;
        }

        if (isNew)
        {
            await _topicService.InsertTopicAsync(topic);
            // The link is recorded right after insert, with no updatedAt and an empty hash, so the
            // mapping exists before the slug and store-mapping steps run.
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Page, row.ShopifyGid,
                nameof(Topic), topic.Id, context.Run.Id, createdByPlugin, handle ?? string.Empty,
                updatedAt: null, contentHash: string.Empty);
        }
        else
            await _topicService.UpdateTopicAsync(topic);

        // An existing topic keeps its slug unless overwriting is enabled or it has no active slug
        // for language 0.
        if (isNew || settings.OverwriteAdminEditableFields
            || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(topic.Id, nameof(Topic), 0)))
            await _services.SlugHelper.EnsureSlugAsync(topic, handle, title);

        await SaveStoreMappingAsync(context, topic);

        if (!published && ShopifyJson.Bool(json, "isPublished", false))
            await LogAsync(context, MigrationLogLevel.Info,
                $"Page '{title}' is published but its publish date is in the future — imported as hidden.",
                null, ShopifyEntityType.Page, row.ShopifyGid, topic.Id);

        // The raw isPublished string and templateSuffix are kept in the map's extra JSON.
        var extras = new System.Text.Json.Nodes.JsonObject
        {
            ["isPublished"] = ShopifyJson.Str(json, "isPublished"),
            ["templateSuffix"] = ShopifyJson.Str(json, "templateSuffix")
        };
        // This second save stores the real updatedAt and hash that ShouldUpdate compares on the
        // next run.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Page, row.ShopifyGid, nameof(Topic),
            topic.Id, context.Run.Id, createdByPlugin,
            handle ?? string.Empty, updatedAt: updatedAt, contentHash: hash, extraJson: extras.ToJsonString());

        return isNew ? LoadResult.Inserted(topic.Id) : LoadResult.Updated(topic.Id);
    }
}
