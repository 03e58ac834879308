/*
 * Copies Shopify URL redirects into the store's redirect table, then adds redirects from the old
 * Shopify URLs of migrated entities. ExtractAsync stages one row per UrlRedirect node, by bulk or
 * paged query, unless the shop lacks the navigation scope. LoadAsync passes each staged row to
 * LoadRedirectAsync, which turns same-shop targets into paths, points local targets at current
 * entity paths, upserts the redirect and saves a map entry. PostLoadAsync runs after loading: it
 * adds fixed paths, blog-list redirects and per-entity redirects built from map handles, clears
 * the redirect cache and records the total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Microsoft.AspNetCore.WebUtilities;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Shopify URL redirects (UrlRedirect) and adds redirects from the old Shopify URLs of
/// migrated entities to their current paths in the store.
/// </summary>
public class RedirectMigrator : EntityMigratorBase
{
    protected readonly MigrationRedirectService _redirectService;

    public RedirectMigrator(MigrationServices services, MigrationRedirectService redirectService) : base(services)
    {
        _redirectService = redirectService;
    }

    public override MigrationStepType StepType => MigrationStepType.Redirects;

    /// <summary>
    /// Shopify usually stores redirect targets as absolute URLs on the shop's own host. For those keep
    /// only the path and query; targets on any other host are returned unchanged.
    /// </summary>
    protected static string ToShopPath(MigrationContext context, string url)
    {
        if (string.IsNullOrWhiteSpace(url) || url.StartsWith('/') || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return url;

        // Each non-empty candidate host is compared ignoring case. When Shop is null, only the
        // settings domain can match.
        if (!new[] { context.Shop?.MyshopifyDomain, context.Shop?.PrimaryDomainHost, context.Settings.ShopDomain }
            .Any(host => !string.IsNullOrEmpty(host) && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase)))
            return url;

        return uri.PathAndQuery;
    }

    protected async Task<LoadResult> LoadRedirectAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var path = ShopifyJson.Str(json, "path");
        var target = ToShopPath(context, ShopifyJson.Str(json, "target"));
        // A target that is blank after conversion is skipped, so no map entry is saved for the
        // row.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(target))
            return LoadResult.Skipped("Missing path or target");

        string entityName = null;
        var entityId = 0;
        //local targets: resolve to the current entity path when the pattern matches one
        if (target.StartsWith('/'))
        {
            var cut = target.IndexOf('?');
            // The query is parsed from the text after '?', with anything after '#' cut off. For
            // example, "/search?q=a#top" gives q=a. The query stays null when there is no '?'.
            var query = cut >= 0 ? new Microsoft.AspNetCore.Http.QueryCollection(QueryHelpers.ParseQuery(target[cut..].Split('#')[0])) : null;
            var pattern = MigrationRedirectService.NormalizePath(target);
            var resolved = await _redirectService.ResolvePatternAsync(context.StoreId, pattern, query);
            // With no match, the original target is kept and the redirect carries no entity (null
            // name, id 0).
            if (resolved != null)
            {
                entityName = resolved.Value.EntityName;
                entityId = resolved.Value.EntityId;
                target = resolved.Value.TargetUrl;
            }
        }

        // OverwriteExisting decides whether an existing redirect for this path is replaced. The
        // created flag picks Inserted or Updated below.
        var (redirect, created) = await _redirectService.UpsertAsync(context.StoreId, path, target,
            RedirectKind.ShopifyRedirect, entityName, entityId, 0, context.Run.Id, context.Settings.OverwriteExisting);

        // The map entry links the Shopify gid to the redirect id and stores the normalised source
        // path.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.UrlRedirect, row.ShopifyGid,
            nameof(MigrationRedirect), redirect.Id, context.Run.Id, created,
            MigrationRedirectService.NormalizePath(path), 0);

        return created ? LoadResult.Inserted(redirect.Id) : LoadResult.Updated(redirect.Id);
    }

    /// <summary>
    /// Adds a redirect from the Shopify URL of each mapped entity of the given type to the entity's
    /// current path; returns the number of redirects created.
    /// </summary>
    protected async Task<int> AddEntityRowsAsync(MigrationContext context, ShopifyEntityType entityType,
        RedirectKind kind, string entityName, string pathFormat)
    {
        var created = 0;
        // Keyset cursor: each batch is fetched after the Id of the last map of the previous batch.
        var afterId = 0;
        while (true)
        {
            await CheckRequestsAsync(context, false);

            var maps = await _services.MapService.GetForUndoAsync(0, context.StoreId, new[] { entityType }, afterId,
                ShopifyMigrationDefaults.LoadBatchDefault);
            // An empty batch ends the loop.
            if (!maps.Any())
                break;

            // Maps must point at an entity of the given name and have a handle, because the handle
            // fills pathFormat. For example, "/pages/{0}" with "about" gives "/pages/about".
            foreach (var map in maps.Where(map => map.NopEntityName == entityName && map.NopEntityId > 0 && !string.IsNullOrEmpty(map.Handle)))
            {
                //skip entities without a current path
                var targetPath = await _redirectService.GetEntityPathAsync(entityName, map.NopEntityId, 0);
                if (string.IsNullOrEmpty(targetPath))
                    continue;

                // Overwrite is false here, and only newly created redirects are counted.
                var (_, addedAlias) = await _redirectService.UpsertAsync(context.StoreId,
                    string.Format(pathFormat, map.Handle), targetPath, kind, entityName, map.NopEntityId, 0, context.Run.Id, false);
                if (addedAlias)
                    created++;
            }

            // The cursor advances even when every map in the batch was filtered out, so the loop
            // still moves on.
            afterId = maps[^1].Id;
            // A heartbeat is sent only after the interval has passed since the last one.
            if (DateTime.UtcNow - context.LastHeartbeatUtc > ShopifyMigrationDefaults.HeartbeatInterval)
                await HeartbeatAsync(context);
        }

        return created;
    }

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // When Shop is null, the scope check is skipped and extraction goes ahead.
        if (context.Shop != null && !context.Shop.HasScope(ShopifyMigrationDefaults.NavigationScope))
        {
            await WarnAsync(context, $"App lacks the '{ShopifyMigrationDefaults.NavigationScope}' scope - redirects skipped; grant it under Shopify admin > Apps > the app > App setup > Webhooks & API access");
            await EndExtractAsync(context, 0);
            return;
        }

        // The bulk path maps every line to a UrlRedirect row keyed by its gid. The paged path
        // builds one staging row per node from its id and raw JSON.
        var total = await ExtractWithFallbackAsync(context,
            ShouldUseBulk(context, MigrationStepType.Redirects),
            () => ExtractBulkAsync(context, ShopifyQueries.UrlRedirectsBulk, (line, gid, parentGid) => (ShopifyEntityType.UrlRedirect, gid), "urlRedirects"),
            () => ExtractPagedAsync(context, ShopifyQueries.UrlRedirectsPaged, "urlRedirects", null, ShopifyMigrationDefaults.MaxPageSize,
                (node, position) => Task.FromResult<IList<MigrationStaging>>(new List<MigrationStaging>
                {
                    NewRow(context, ShopifyEntityType.UrlRedirect, ShopifyJson.Str(node, "id"), null, position, node.GetRawText())
                }),
                false));

        await EndExtractAsync(context, total);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        await LoadRootsAsync(context, new[] { ShopifyEntityType.UrlRedirect },
            ShopifyMigrationDefaults.LoadBatchDefault, null,
            (row, json) => LoadRedirectAsync(context, row, json));
    }

    public override async Task PostLoadAsync(MigrationContext context)
    {
        // Fixed Shopify paths.
        var created = 0;
        // Fixed paths are upserted without overwrite, so redirects that already exist at those
        // paths stay as they are.
        foreach (var (path, target) in MigrationRedirectService.FixedPaths)
        {
            var (_, isNew) = await _redirectService.UpsertAsync(context.StoreId, path, target,
                RedirectKind.Manual, null, 0, 0, context.Run.Id, false);
            if (isNew)
                created++;
        }

        // /blogs/{handle} (no article) goes to the blog list.
        var blogMaps = await _services.MapService.GetByTypeAsync(context.StoreId, ShopifyEntityType.Blog);
        // Only blogs with a handle can produce a "/blogs/{handle}" source path.
        foreach (var map in blogMaps.Where(map => !string.IsNullOrEmpty(map.Handle)))
        {
            var (_, isNew) = await _redirectService.UpsertAsync(context.StoreId, $"/blogs/{map.Handle}", "/blog",
                RedirectKind.Blog, null, 0, 0, context.Run.Id, false);
            if (isNew)
                created++;
        }

        // Pages, policies and articles always.
        created += await AddEntityRowsAsync(context, ShopifyEntityType.Page, RedirectKind.Page, "Topic", "/pages/{0}");
        created += await AddEntityRowsAsync(context, ShopifyEntityType.Policy, RedirectKind.Policy, "Topic", "/policies/{0}");
        created += await AddEntityRowsAsync(context, ShopifyEntityType.Article, RedirectKind.Article, "BlogPost", "/blogs/{0}");

        // Products and collections only when enabled in the settings.
        if (context.Settings.MaterializeProductRedirects)
        {
            // Collections and products are added only when MaterializeProductRedirects is set.
            created += await AddEntityRowsAsync(context, ShopifyEntityType.Collection, RedirectKind.Collection, "Category", "/collections/{0}");
            created += await AddEntityRowsAsync(context, ShopifyEntityType.Product, RedirectKind.Product, "Product", "/products/{0}");
        }

        // The cache is cleared after all upserts, so later lookups see the new rows.
        await _redirectService.ClearCacheAsync();

        // The recorded count adds the redirects created here to the step's succeeded count.
        context.Bag["RedirectCount"] = created + context.Step.Succeeded;
        context.Step.Message = $"{created} materialised redirect(s)";
        await SaveStepAsync(context);
        await LogAsync(context, MigrationLogLevel.Info, context.Step.Message);
    }
}
