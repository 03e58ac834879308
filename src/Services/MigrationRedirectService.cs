using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using LinqToDB;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Services.Seo;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Resolves legacy Shopify storefront paths to nopCommerce redirect targets.
/// </summary>
public class MigrationRedirectService
{
    /// <summary>
    /// De-duplication state for hit counting: entry = (pending count, last flush time).
    /// Keyed by redirect id. Static - state is shared application-wide; stale entries are
    /// flushed lazily on the next hit for the same key.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (int Count, DateTime Flushed)> _hitFlushState = new();

    // Shopify policy handles → nopCommerce topic system names.
    public static IReadOnlyDictionary<string, string> PolicyTopics { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["privacy-policy"]        = "PrivacyInfo",
        ["privacy-notice"]        = "PrivacyInfo",
        ["terms-of-service"]      = "ConditionsOfUse",
        ["terms-and-conditions"]  = "ConditionsOfUse",
    };

    // Fixed Shopify paths → nopCommerce paths.
    public static IReadOnlyDictionary<string, string> FixedPaths { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["/search"]             = "/search",
        ["/account"]            = "/customer/info",
        ["/account/login"]      = "/login",
        ["/account/logout"]     = "/logout",
        ["/account/register"]   = "/register",
        ["/account/addresses"]  = "/customer/addresses",
        ["/account/orders"]     = "/customer/orders",
        ["/contact"]            = "/contactus",
        ["/pages/contact"]      = "/contactus",
        ["/sitemap.xml"]        = "/sitemap.xml",
        ["/sitemap"]            = "/sitemap.xml",
        ["/pages/gift-cards"]   = "/giftcardbalance",
    };

    // Top-level segments owned by nopCommerce - never resolved, so the map can be
    // overlaid without shadowing the storefront's own routes.
    public static ISet<string> NopRoutePrefixes { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "admin", "install", "bundles", "media", "images", "js", "content", "files", "huct",
        "loginwithfacebook", "login", "login/checkusernameavailability", "logout", "passwordrecovery", "register",
        "passwordrecovery/confirm", "customer", "boards", "poll", "news", "blog", "profile", "sitemap",
        "sitemap.xml", "sitemap.xml/page", "product", "new-online-store-content", "newproducts", "compareproducts", "setproductreviewhelpfulness",
        "reordergrid/sort", "reordergrid/move", "reordergrid/togglevisibility", "topic", "contactus", "contactattributechange", "search",
        "searchtermautocomplete", "recentlyviewedproducts", "recentlyaddedproducts", "productsoldtocustomer", "newsletter/subscriptionactivation",
        "vendor/apply", "forumsubscriptions", "emailafriend", "sendpm", "poststorereturn", "error/index", "error/keepalive", "page-not-found",
        "pagenotfound", "getstatelist", "getcustomerroles",
    };

    /// <summary>
    /// Normalizes a path for both lookups and storage: lowercase, no query string, no
    /// trailing slash, percent-decoded.
    /// </summary>
    public static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "/";

        var p = path.Trim();

        // A full http(s) URL is reduced to its path.
        if (Uri.TryCreate(p, UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            p = uri.AbsolutePath;

        var queryIndex = p.IndexOfAny(['?', '#']);
        if (queryIndex >= 0)
            p = p[..queryIndex];

        p = WebUtility.UrlDecode(p).ToLowerInvariant();

        if (!p.StartsWith('/'))
            p = "/" + p;

        while (p.Length > 1 && p.EndsWith('/'))
            p = p[..^1];

        return CommonHelper.EnsureMaximumLength(p, 2000);
    }

    /// <summary>Index key. SHA256 rather than the path itself: the index has a size limit.</summary>
    public static string GetPathHash(int storeId, string normalizedPath)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{storeId}:{normalizedPath}")));

    protected readonly CatalogSettings _catalogSettings;
    protected readonly SeoSettings _seoSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ILanguageService _languageService;
    protected readonly IRepository<MigrationRedirect> _redirectRepository;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly ITopicService _topicService;
    protected readonly IUrlRecordService _urlRecordService;
    protected readonly LocalizationSettings _localizationSettings;
    protected readonly MigrationMapService _mapService;
    protected readonly SlugHelper _slugHelper;

    public MigrationRedirectService(
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ILanguageService languageService,
        IRepository<MigrationRedirect> redirectRepository,
        IStaticCacheManager staticCacheManager,
        ITopicService topicService,
        IUrlRecordService urlRecordService,
        LocalizationSettings localizationSettings,
        MigrationMapService mapService,
        SeoSettings seoSettings,
        SlugHelper slugHelper)
    {
        _catalogSettings = catalogSettings;
        _seoSettings = seoSettings;
        _categoryService = categoryService;
        _languageService = languageService;
        _redirectRepository = redirectRepository;
        _staticCacheManager = staticCacheManager;
        _topicService = topicService;
        _urlRecordService = urlRecordService;
        _localizationSettings = localizationSettings;
        _mapService = mapService;
        _slugHelper = slugHelper;
    }

    /// <summary>Stored mappings for a handle, from the store-scoped cache.</summary>
    protected async Task<RedirectEntity?> GetEntityByHandleAsync(int storeId, ShopifyEntityType entityType, string handle)
    {
        if (string.IsNullOrWhiteSpace(handle))
            return null;

        var entity = await _staticCacheManager.GetAsync(
            _staticCacheManager.PrepareKeyForDefaultCache(ShopifyMigrationDefaults.RedirectHandleCacheKey, storeId, (int)entityType, handle.ToLowerInvariant()),
            async () => await _mapService.GetByHandleAsync(storeId, entityType, handle) is { NopEntityId: not 0 } row
                ? new RedirectEntity { EntityName = row.NopEntityName, EntityId = row.NopEntityId }
                : new RedirectEntity());

        return entity?.EntityId > 0 ? entity : null;
    }

    /// <summary>
    /// The storefront path of an entity's URL, built from its active slug.
    /// </summary>
    public virtual async Task<string?> GetEntityPathAsync(string entityName, int entityId, int categoryId = 0)
    {
        var slug = await _urlRecordService.GetActiveSlugAsync(entityId, entityName, 0);

        if (string.IsNullOrEmpty(slug))
            return null;

        // Nested product URL if the target store has them enabled.
        if (entityName == nameof(Product) && _catalogSettings.ProductUrlStructureTypeId == (int)ProductUrlStructureType.CategoryProduct)
        {
            if (categoryId == 0)
            {
                var productCategories = await _categoryService.GetProductCategoriesByProductIdAsync(entityId);
                categoryId = productCategories.OrderBy(item => item.DisplayOrder).FirstOrDefault()?.CategoryId ?? 0;
            }

            var categorySlug = categoryId > 0 ? await _urlRecordService.GetActiveSlugAsync(categoryId, nameof(Category), 0) : null;

            if (!string.IsNullOrEmpty(categorySlug))
                return $"/{categorySlug}/{slug}";
        }

        return $"/{slug}";
    }

    /// <summary>
    /// All active rows for a store as a hash -> row dictionary, cached. The
    /// request-time miss path collapses from an indexed db probe into a dictionary lookup;
    /// invalidation is by prefix on the existing cache mechanisms.
    /// </summary>
    protected async Task<Dictionary<string, RedirectEntry>> GetStoreRedirectsAsync(int storeId)
    {
        var key = _staticCacheManager.PrepareKeyForDefaultCache(ShopifyMigrationDefaults.RedirectCacheKey, storeId);
        key.CacheTime = 60;

        return await _staticCacheManager.GetAsync(key, async () =>
        {
            var rows = await _redirectRepository.Table
                .Where(redirect => redirect.StoreId == storeId && redirect.IsActive)
                .Select(redirect => new
                {
                    redirect.Id, redirect.SourcePathHash, redirect.TargetUrl, redirect.StatusCode,
                    redirect.NopEntityName, redirect.NopEntityId, redirect.KindId
                })
                .ToListAsync();

            var result = new Dictionary<string, RedirectEntry>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                result[row.SourcePathHash] = new RedirectEntry
                {
                    Id = row.Id,
                    TargetUrl = row.TargetUrl,
                    StatusCode = row.StatusCode,
                    NopEntityName = row.NopEntityName,
                    NopEntityId = row.NopEntityId,
                    KindId = row.KindId,
                };
            }

            return result;
        });
    }

    /// <summary>
    /// Splits a leading language SEO code off a path when SEO-friendly language URLs are on.
    /// Returns the prefix ("/en") and the remaining path.
    /// </summary>
    public virtual async Task<(string Prefix, string Path)> SplitLanguagePrefixAsync(string path, int storeId)
    {
        if (!_localizationSettings.SeoFriendlyUrlsForLanguagesEnabled || string.IsNullOrEmpty(path) || path.Length < 3)
            return (string.Empty, path);

        var segment = path.TrimStart('/').Split('/')[0];

        if (segment.Length < 2)
            return (string.Empty, path);

        var languages = await _languageService.GetAllLanguagesAsync(false, storeId);

        if (languages.FirstOrDefault(item => string.Equals(item.UniqueSeoCode, segment, StringComparison.OrdinalIgnoreCase)) == null)
            return (string.Empty, path);

        var rest = path.TrimStart('/')[segment.Length..];

        return ("/" + segment, string.IsNullOrEmpty(rest) ? "/" : rest);
    }

    /// <summary>True when the path is owned by nopCommerce and must never be redirected.</summary>
    public virtual bool IsNopRoute(string[] segments)
    {
        if (segments == null || segments.Length == 0)
            return false;

        if (NopRoutePrefixes.Contains(segments[0]))
            return true;

        // A single segment that is a reserved slug belongs to nopCommerce.
        return segments.Length == 1 && (_seoSettings.ReservedUrlRecordSlugs ?? []).Contains(segments[0], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Resolves path patterns against the redirect index and falls back to fixed aliases when no mapping exists.</summary>
    public virtual async Task<(string TargetUrl, string EntityName, int EntityId)?> ResolvePatternAsync(int storeId, string path, IQueryCollection query = null)
    {
        var segments = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (segments.Length == 0)
            return null;

        switch (segments[0])
        {
            // products/{handle}
            case "products" when segments.Length == 2:
                return await ResolveAsync(ShopifyEntityType.Product, segments[1]);

            // collections/{collection}/products/{handle} - target may have re-nested products
            case "collections" when segments.Length == 4 && segments[2] == "products":
            {
                // nopCommerce product URL structure can be category based. If the source collection
                // is mapped, pass its category id so the resolver can build /{category}/{product}.
                var sourceCollection = await GetEntityByHandleAsync(storeId, ShopifyEntityType.Collection, segments[1]);

                return await ResolveAsync(
                    ShopifyEntityType.Product,
                    segments[3],
                    sourceCollection?.EntityName == nameof(Category) ? sourceCollection.EntityId : 0);
            }

            // /collections/vendors?q={name} - the handle is the vendor name, so slugify it
            case "collections" when segments.Length == 2 && segments[1] == "vendors":
            {
                var vendor = query?["q"].ToString();

                if (string.IsNullOrWhiteSpace(vendor))
                    return (ShopifyMigrationDefaults.VendorAllProductsRoute, null, 0);

                return await ResolveAsync(ShopifyEntityType.Vendor, await _slugHelper.ToSlugAsync(vendor))
                    ?? (ShopifyMigrationDefaults.VendorAllProductsRoute, null, 0); // a vendor listing lands on the store's vendor index, not a dead link
            }

            // /collections/types?q={name}
            case "collections" when segments.Length == 2 && segments[1] == "types":
            {
                var type = query?["q"].ToString();

                if (string.IsNullOrWhiteSpace(type))
                    return ("/", null, 0);

                return await ResolveAsync(ShopifyEntityType.ProductType, await _slugHelper.ToSlugAsync(type))
                    ?? ("/", null, 0);
            }

            // collections/{handle}
            case "collections" when segments.Length == 2 && segments[1] != "all":
                return await ResolveAsync(ShopifyEntityType.Collection, segments[1]);

            // pages/{handle}
            case "pages" when segments.Length == 2:
                return await ResolveAsync(ShopifyEntityType.Page, segments[1]) ?? FixedPathMatch();

            // blogs/{blog}/... - blog handles don't exist in nopCommerce, so any blog URL
            // resolves to the news index
            case "blogs" when segments.Length >= 3 && segments[1] == "news":
                return ("/news", null, 0);

            // blogs/{blog}/feed/{value} - syndication fallback
            case "blogs" when segments.Length == 4 && segments[2] == "feed":
                return ("/news/rss?language=" + Uri.EscapeDataString(segments[3]), null, 0);

            // blogs/{blog}/{article} or blogs/{blog}
            case "blogs" when segments.Length == 3:
                return await ResolveAsync(ShopifyEntityType.Article, segments[1] + "/" + segments[2]);

            case "blogs" when segments.Length == 2:
                return ("/news", null, 0);

            // policies/{handle} - handles are locale-stable ("terms-of-service", ...),
            // so resolve through the active topic rather than a stored SystemName
            case "policies" when segments.Length == 2:
            {
                return await ResolveAsync(ShopifyEntityType.Policy, segments[1]) ?? await ResolvePolicyTopicAsync(segments[1]);
            }

            default:
                return FixedPathMatch();
        }

        // Stored mapping for a handle, resolved to the entity's current storefront path.
        async Task<(string TargetUrl, string EntityName, int EntityId)?> ResolveAsync(ShopifyEntityType entityType, string handle, int categoryId = 0)
        {
            var mapped = await GetEntityByHandleAsync(storeId, entityType, handle);

            if (mapped == null)
                return null;

            var mappedPath = await GetEntityPathAsync(mapped.EntityName, mapped.EntityId, categoryId);

            return mappedPath != null ? (mappedPath, mapped.EntityName, mapped.EntityId) : null;
        }

        (string TargetUrl, string EntityName, int EntityId)? FixedPathMatch()
            => FixedPaths.TryGetValue(path, out var alias) ? (alias, null, 0) : null;

        async Task<(string TargetUrl, string EntityName, int EntityId)?> ResolvePolicyTopicAsync(string handle)
        {
            if (!PolicyTopics.TryGetValue(handle, out var systemName))
                return null;

            var topic = await _topicService.GetTopicBySystemNameAsync(systemName, storeId);
            var topicPath = topic == null ? null : await GetEntityPathAsync(nameof(Topic), topic.Id);

            return topicPath != null ? (topicPath, nameof(Topic), topic.Id) : null;
        }
    }

    /// <summary>Finds the request's redirect rule by normalized path hash.</summary>
    public virtual async Task<RedirectMatch> FindAsync(int storeId, string path, IQueryCollection query = null)
    {
        var normalized = NormalizePath(path);

        // Never hijack nopCommerce's own routes, even if some form of mapping data exists.
        var segments = normalized.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

        if (IsNopRoute(segments))
            return null;

        // Single segment: could be a topic or category slug - defer if one exists
        if (segments.Length == 1 && await _urlRecordService.GetBySlugAsync(segments[0]) != null)
            return null;

        var rows = await GetStoreRedirectsAsync(storeId);

        var hash = GetPathHash(storeId, normalized);

        if (rows.TryGetValue(hash, out var row))
        {
            var targetUrl = row.TargetUrl;

            // Entity-kind rows point at a record; re-resolve the target at read time so a
            // renamed product or moved category auto-heals instead of sending customers to
            // a dead nopCommerce URL (TargetUrl is only the fallback).
            if (row.NopEntityId > 0 && !string.IsNullOrEmpty(row.NopEntityName))
                targetUrl = await GetEntityPathAsync(row.NopEntityName, row.NopEntityId) ?? row.TargetUrl;

            return !string.IsNullOrEmpty(targetUrl)
                ? new RedirectMatch
                {
                    RedirectId = row.Id,
                    TargetUrl = targetUrl,
                    StatusCode = row.StatusCode,
                    Kind = (RedirectKind)row.KindId,
                }
                : null;
        }

        var pattern = await ResolvePatternAsync(storeId, normalized, query);

        return pattern is { } resolved
            ? new RedirectMatch { TargetUrl = resolved.TargetUrl, Kind = RedirectKind.Manual }
            : null;
    }

    /// <summary>
    /// Final storefront URL for a match: language-prefixed, query preserved.
    /// </summary>
    /// <param name="match">The match.</param>
    /// <param name="languagePrefix">The language prefix.</param>
    /// <param name="queryString">The query string.</param>
    /// <param name="preserveQueryString">Whether to preserve the query string.</param>
    public static string BuildTargetUrl(RedirectMatch match, string languagePrefix, QueryString queryString, bool preserveQueryString)
    {
        var target = (match.TargetUrl ?? string.Empty).Trim();

        // Absolute http(s) targets are used as they are.
        bool isAbsoluteUrl = Uri.TryCreate(target, UriKind.Absolute, out var absoluteUri)
            && !target.StartsWith('/') && !target.StartsWith('\\')
            && (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps);

        if (!isAbsoluteUrl)
        {
            target = "/" + target.TrimStart('/', '\\');
        }

        if (!isAbsoluteUrl && !string.IsNullOrEmpty(languagePrefix))
            target = languagePrefix + target;

        if (!preserveQueryString || !queryString.HasValue)
            return target;

        var sourceParameters = QueryHelpers
            .ParseQuery(queryString.Value)
            .Where(parameter => !ShopifyMigrationDefaults.DroppedQueryKeys.Contains(parameter.Key, StringComparer.OrdinalIgnoreCase))
            .ToList();

        if (!sourceParameters.Any())
            return target;

        // The target's own query wins over preserved keys.
        var qmark = target.IndexOf('?');
        var targetParameters = qmark >= 0 ? QueryHelpers.ParseQuery(target[qmark..]) : new Dictionary<string, StringValues>();
        var path = qmark >= 0 ? target[..qmark] : target;
        var merged = targetParameters.ToDictionary(item => item.Key, item => item.Value.ToString(), StringComparer.OrdinalIgnoreCase);

        foreach (var parameter in sourceParameters.Where(parameter => !merged.ContainsKey(parameter.Key)))
            merged[parameter.Key] = parameter.Value.ToString();

        return QueryHelpers.AddQueryString(path, merged);
    }

    /// <summary>
    /// Bumps the hit counter (de-duplicated to a write at most every 10 seconds per row,
    /// flushing the accumulated delta) and refreshes LastHitUtc.
    /// </summary>
    public virtual async Task IncrementHitAsync(RedirectMatch match)
    {
        if (match?.RedirectId is not (> 0 and var redirectId))
            return;

        var now = DateTime.UtcNow;

        var state = _hitFlushState.AddOrUpdate(redirectId,
            _ => (1, DateTime.MinValue),
            (_, current) => (current.Count + 1, current.Flushed));

        if (now - state.Flushed < TimeSpan.FromSeconds(10))
            return;

        if (!_hitFlushState.TryUpdate(redirectId, (0, now), state))
            return; // another request counted meanwhile and flushes its count with this one

        var redirect = await _redirectRepository.GetByIdAsync(redirectId);

        if (redirect == null)
            return; // deleted between lookup and flush - drop the count

        redirect.HitCount += state.Count;
        redirect.LastHitUtc = now;

        await _redirectRepository.UpdateAsync(redirect, false);
    }

    /// <summary>
    /// Creates or updates a redirect without clearing the cache - callers loop over many
    /// items and clear once via ClearCacheAsync. overwrite=false leaves existing rows
    /// untouched. Returns the row and whether it was newly created (run statistics).
    /// </summary>
    public virtual async Task<(MigrationRedirect Redirect, bool Created)> UpsertAsync(
        int storeId, string sourcePath, string targetUrl, RedirectKind kind,
        string nopEntityName, int nopEntityId, int statusCode, int runId, bool overwrite = true)
    {
        var normalizedPath = NormalizePath(sourcePath);
        var hash = GetPathHash(storeId, normalizedPath);

        var existing = await _redirectRepository.Table.FirstOrDefaultAsync(redirect => redirect.StoreId == storeId && redirect.SourcePathHash == hash);

        if (existing != null && !overwrite)
            return (existing, false);

        // Existing rows with RunId 0 are never overwritten.
        if (existing != null && existing.RunId == 0)
            return (existing, false);

        var redirect = existing ?? new MigrationRedirect
        {
            StoreId = storeId,
            SourcePath = normalizedPath,
            SourcePathHash = hash,
            IsActive = true,
            CreatedOnUtc = DateTime.UtcNow,
        };

        redirect.TargetUrl = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(targetUrl) ? "/" : targetUrl.Trim(), 2000);
        redirect.Kind = kind;
        redirect.NopEntityName = nopEntityId > 0 ? nopEntityName : null;
        redirect.NopEntityId = nopEntityId;
        redirect.StatusCode = statusCode is 301 or 302 ? statusCode : 0;

        // Existing rows keep the run that created them.
        if (existing == null)
            redirect.RunId = runId;

        if (existing == null)
            await _redirectRepository.InsertAsync(redirect, false);
        else
            await _redirectRepository.UpdateAsync(redirect, false);

        return (redirect, existing == null);
    }

    public virtual async Task<MigrationRedirect> GetByIdAsync(int id)
        => await _redirectRepository.GetByIdAsync(id);

    public virtual async Task InsertAsync(MigrationRedirect redirect)
    {
        redirect.SourcePath = NormalizePath(redirect.SourcePath);
        redirect.SourcePathHash = GetPathHash(redirect.StoreId, redirect.SourcePath);

        await _redirectRepository.InsertAsync(redirect, false);
        await ClearCacheAsync();
    }

    public virtual async Task UpdateAsync(MigrationRedirect redirect)
    {
        redirect.SourcePath = NormalizePath(redirect.SourcePath);
        redirect.SourcePathHash = GetPathHash(redirect.StoreId, redirect.SourcePath);

        await _redirectRepository.UpdateAsync(redirect, false);
        await ClearCacheAsync();
    }

    public virtual async Task<bool> PathExistsAsync(int storeId, string sourcePath, int exceptId)
    {
        var hash = GetPathHash(storeId, NormalizePath(sourcePath));

        return await _redirectRepository.Table.AnyAsync(redirect =>
            redirect.StoreId == storeId && redirect.SourcePathHash == hash && redirect.Id != exceptId);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        foreach (var chunk in ids.Chunk(ShopifyMigrationDefaults.SqlInChunk))
            await _redirectRepository.DeleteAsync(redirect => chunk.Contains(redirect.Id));

        await ClearCacheAsync();
    }

    /// <summary>
    /// Undo for a migration run - removes every redirect that run created. A runId of 0 or
    /// less removes every run-created redirect of the store; rows with runId 0 are untouched.
    /// </summary>
    public virtual async Task<int> DeleteByRunAsync(int runId, int storeId)
    {
        var deleted = runId > 0
            ? await _redirectRepository.DeleteAsync(redirect => redirect.RunId == runId)
            : await _redirectRepository.DeleteAsync(redirect => redirect.StoreId == storeId && redirect.RunId > 0);
        await ClearCacheAsync();
        return deleted;
    }

    /// <summary>Paged list query. PageSize int.MaxValue pages the entire collection.</summary>
    public virtual async Task<IPagedList<MigrationRedirect>> SearchAsync(
        int? storeId = null, int? kindId = null, int? runId = null,
        string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _redirectRepository.Table;

        if (storeId.HasValue)
            query = query.Where(redirect => redirect.StoreId == storeId.Value);

        if (kindId.HasValue)
            query = query.Where(redirect => redirect.KindId == kindId.Value);

        if (runId.HasValue)
            query = query.Where(redirect => redirect.RunId == runId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim().ToLowerInvariant();

            query = query.Where(redirect =>
                redirect.SourcePath.Contains(text) || redirect.TargetUrl.Contains(text));
        }

        return await query.OrderBy(item => item.SourcePath).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Recomputes redirect target URLs from current entity slugs. Returns the number updated.
    /// </summary>
    public virtual async Task<int> RefreshTargetsAsync(int? storeId)
    {
        int updated = 0;
        int afterId = 0; // keyset page cursor

        while (true)
        {
            var query = _redirectRepository.Table;

            if (storeId.HasValue)
                query = query.Where(r => r.StoreId == storeId.Value);

            var batch = await query
                .Where(r => r.Id > afterId && r.NopEntityId > 0)
                .OrderBy(r => r.Id)
                .Take(ShopifyMigrationDefaults.SqlInChunk)
                .ToListAsync();

            if (!batch.Any())
                break;

            foreach (var redirect in batch)
            {
                var path = await GetEntityPathAsync(redirect.NopEntityName, redirect.NopEntityId);

                if (string.IsNullOrEmpty(path) || string.Equals(path, redirect.TargetUrl, StringComparison.Ordinal))
                    continue;

                redirect.TargetUrl = CommonHelper.EnsureMaximumLength(path, 2000);

                await _redirectRepository.UpdateAsync(redirect, false);
                updated++;
            }

            afterId = batch[^1].Id;
        }

        await ClearCacheAsync();

        return updated;
    }

    public virtual async Task ClearCacheAsync()
        => await _staticCacheManager.RemoveByPrefixAsync(ShopifyMigrationDefaults.RedirectCachePrefix);
}
