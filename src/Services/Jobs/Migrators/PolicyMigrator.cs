using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates every Shopify shop policy as a nopCommerce topic.
///
/// The Shopify type and shop name are kept as map metadata; the policy body is migrated as HTML into the topic body.
/// </summary>
public class PolicyMigrator : TopicMigratorBase
{
    /// <summary>
    /// Shopify type to an existing nopCommerce topic SystemName (legal / informational / sales pages).
    /// Only used when Settings.MapPoliciesToNopTopics is on and no Shopify-created topic exists.
    /// </summary>
    protected static readonly IReadOnlyDictionary<string, string> _nopTopics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["CONTACT_INFORMATION"] = "ContactUs",
        ["LEGAL_NOTICE"] = "ConditionsOfUse",
        ["SALES_CHANNEL_TERMS"] = "Sales",
        ["PRIVACY_POLICY"] = "PrivacyInfo",
        ["TERMS_OF_SERVICE"] = "ConditionsOfUse",
    };

    /// <param name="topicRepository">Topic repository.</param>
    /// <param name="topicService">Topic service.</param>
    /// <param name="topicTemplateService">Topic template service.</param>
    public PolicyMigrator(
        MigrationServices services,
        IRepository<Topic> topicRepository,
        ITopicService topicService,
        ITopicTemplateService topicTemplateService)
        : base(services, topicRepository, topicService, topicTemplateService)
    {
    }

    /// <summary>
    /// All policy types returned by the shop query.
    /// </summary>
    public static IReadOnlyList<string> PolicyTypes { get; } =
    [
        "TERMS_OF_SERVICE",
        "PRIVACY_POLICY",
        "REFUND_POLICY",
        "LEGAL_NOTICE",
        "TERMS_OF_SALE",
        "SALES_CHANNEL_TERMS",
        "SUBSCRIPTION_POLICY",
        "SHIPPING_POLICY",
        "CONTACT_INFORMATION",
    ];

    /// <inheritdoc />
    public override MigrationStepType StepType => MigrationStepType.Policies;

    /// <summary>
    /// Queries the shop's policies and stages one row per policy that has an id.
    /// </summary>
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        await _services.StagingService.DeleteStepAsync(context.Run.Id, StepType);

        var data = await _services.Client.QueryDataAsync(context.Settings, ShopifyQueries.ShopPolicies, null, false, context.CancellationToken);
        var rows = new List<MigrationStaging>();
        foreach (var item in ShopifyJson.Arr(data, "shop.shopPolicies"))
        {
            var id = ShopifyJson.Str(item, "id");
            if (!string.IsNullOrEmpty(id))
                rows.Add(NewRow(context, ShopifyEntityType.Policy, id, null, rows.Count, item.GetRawText()));
        }

        await _services.StagingService.InsertBatchAsync(rows);
        await EndExtractAsync(context, rows.Count);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context) =>
        await LoadRootsAsync(context, [ShopifyEntityType.Policy], ShopifyMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadPolicyAsync(context, row, json));

    /// <summary>
    /// Takes the handle from the policy URL, falling back to the type as a slug.
    /// </summary>
    public static string GetPolicyHandle(JsonElement json)
    {
        var url = ShopifyJson.Str(json, "url");
        if (!string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length >= 2 && string.Equals(segments[^2], "policies", StringComparison.OrdinalIgnoreCase))
                return segments[^1].ToLowerInvariant();
        }

        return (ShopifyJson.Str(json, "type") ?? "store-policy").ToLowerInvariant().Replace('_', '-');
    }

    /// <summary>
    /// A stable per-type topic system name.
    /// </summary>
    public static string GetSystemName(string type)
    {
        var words = (type ?? "Policy").Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word.ToLowerInvariant()));
        return "SHFY_Policy_" + string.Concat(words);
    }

    /// <summary>
    /// Loads one policy staging row.
    /// </summary>
    protected async Task<LoadResult> LoadPolicyAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var type = ShopifyJson.Str(json, "type");
        var body = HtmlHelper.Sanitize(ShopifyJson.Str(json, "body"), settings.SanitizeHtml);
        if (string.IsNullOrWhiteSpace(body))
            return LoadResult.Skipped($"Policy has no body content: {type}");

        var handle = GetPolicyHandle(json);
        var title = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(ShopifyJson.Str(json, "title")) ?? type, 400);
        var updatedAt = ShopifyJson.Date(json, "updatedAt");
        var hash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
        var topic = map == null ? null : await _topicService.GetTopicByIdAsync(map.NopEntityId);
        if (topic != null && !ShouldUpdate(context, map, updatedAt, hash))
            return LoadResult.Skipped(null, topic.Id);

        var createdByPlugin = map?.CreatedByPlugin ?? true;
        var extra = !string.IsNullOrEmpty(map?.ExtraJson) ? JsonNode.Parse(map.ExtraJson) as JsonObject ?? new JsonObject() : new JsonObject();
        extra["shopifyType"] = type;
        extra["shopName"] = ShopifyJson.Str(json, "shopName");

        if (map == null)
        {
            // Re-use an unmapped topic with the same system name so a repeat import updates instead of duplicating.
            topic = await GetUnmappedTopicAsync(GetSystemName(type));
            if (topic != null)
                await LogAsync(context, MigrationLogLevel.Info, $"Reusing existing nopCommerce topic '{title}' as {topic.SystemName}.", null, ShopifyEntityType.Policy, row.ShopifyGid, topic.Id);
        }

        // Optionally link the policy onto an existing nopCommerce page (legal / informational / sales).
        if (topic == null && settings.MapPoliciesToNopTopics && _nopTopics.TryGetValue(type ?? string.Empty, out var mappedSystemName))
        {
            var existing = await GetTopicBySystemNameAsync(mappedSystemName);
            if (existing != null)
            {
                topic = existing;
                createdByPlugin = false;
                extra["originalBody"] = topic.Body; // keep the original page content retrievable
            }
        }

        var isNew = topic == null;
        if (isNew)
        {
            topic = new Topic
            {
                SystemName = await GetUniqueSystemNameAsync(GetSystemName(type)),
                TopicTemplateId = await GetTopicTemplateIdAsync(context),
                IncludeInSitemap = true,
                DisplayOrder = 1,
                Published = true,
                LimitedToStores = settings.LimitToTargetStore,
            };
        }

        // Only rewrite name/metadata for topics the plugin owns; reused admin topics keep their title and store-limit.
        if (createdByPlugin)
        {
            topic.Title = title;
            topic.MetaTitle = title;
            topic.LimitedToStores = settings.LimitToTargetStore;
        }
        topic.Body = body;

        if (isNew)
            await _topicService.InsertTopicAsync(topic);
        else
            await _topicService.UpdateTopicAsync(topic);

        // SEO slug: only for the plugin's own topics, when new, missing, or OverwriteAdminEditableFields is on.
        if (createdByPlugin && (isNew || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(topic.Id, nameof(Topic), 0))))
            await _services.SlugHelper.EnsureSlugAsync(topic, handle, title);

        if (createdByPlugin)
            await SaveStoreMappingAsync(context, topic);

        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Policy, row.ShopifyGid, nameof(Topic), topic.Id,
            context.Run.Id, createdByPlugin, handle, 0, updatedAt, hash, extra.ToJsonString());
        return isNew ? LoadResult.Inserted(topic.Id) : LoadResult.Updated(topic.Id);
    }
}
