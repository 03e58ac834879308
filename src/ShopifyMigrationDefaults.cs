using System;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit;

/// <summary>
/// Defaults for the toolkit
/// </summary>
public class ShopifyMigrationDefaults
{
    /// <summary>
    /// The Shopify GlobalId maximum stored length
    /// </summary>
    public const int GidMaxLength = 255;

    /// <summary>
    /// Gets System name of the migration plugin
    /// </summary>
    public static string SystemName => "MelveVo.ShopifyMigrationToolkit";

    /// <summary>
    /// Gets the route name of configuration page
    /// </summary>
    public static string ConfigurationRouteName => "Plugin.MelveVo.ShopifyMigrationToolkit.Configuration";

    /// <summary>
    /// Gets the route name of the dashboard page
    /// </summary>
    public static string DashboardRouteName => "Plugin.MelveVo.ShopifyMigrationToolkit.Dashboard";

    /// <summary>
    /// Gets the controller name of the configuration page
    /// </summary>
    public static string ConfigurationControllerName => "ShopifyMigrationSettings";

    /// <summary>
    /// Gets the controller name of the run log page
    /// </summary>
    public static string LogsControllerName => "ShopifyMigrationLog";

    /// <summary>
    /// Gets the resource name prefix
    /// </summary>
    public static string ResourcePrefix => "Plugins.MelveVo.ShopifyMigrationToolkit.";

    /// <summary>
    /// Gets the scheduled task definition
    /// </summary>
    public static (string Name, string Type, int Seconds) WatchdogTask =>
        ($"{SystemName} watchdog", $"{typeof(MigrationWatchdogTask).FullName}, {typeof(ShopifyMigrationDefaults).Assembly.GetName().Name}", 300);

    /// <summary>
    /// Gets the default Admin API version
    /// </summary>
    public static string DefaultApiVersion => "2026-04";

    /// <summary>
    /// Gets the version pattern
    /// </summary>
    public static string ApiVersionPattern => @"^\d{4}-(01|04|07|10)$";

    /// <summary>
    /// Gets the shop domain pattern: a handle or host name (optionally with a port), with an optional scheme and trailing slash
    /// </summary>
    public static string ShopDomainPattern => @"^(https?://)?[a-zA-Z0-9][a-zA-Z0-9.-]*(:\d+)?/?$";

    /// <summary>
    /// Gets the storefront path of the vendor index
    /// </summary>
    public static string VendorAllProductsRoute => "/vendor/all";

    /// <summary>
    /// Gets the OAuth 2.0 token endpoint
    /// </summary>
    public static string TokenEndpoint => "/admin/oauth/access_token";

    /// <summary>
    /// Gets the GraphQL endpoint path format
    /// </summary>
    public static string GraphQlEndpointFormat => "/admin/api/{0}/graphql.json";

    /// <summary>
    /// Gets the safety margin subtracted from the reported expiry
    /// </summary>
    public static TimeSpan TokenLifetimeMargin => TimeSpan.FromMinutes(5);

    /// <summary>
    /// Gets the fallback lifetime used when expires_in is absent
    /// </summary>
    /// <remarks>
    /// Shopify client-credentials tokens live roughly 24 hours.
    /// </remarks>
    public static TimeSpan DefaultTokenLifetime => TimeSpan.FromHours(23);

    /// <summary>
    /// Gets the User-Agent value sent to Shopify
    /// </summary>
    /// <remarks>
    /// Shopify rejects requests lacking an identifying User-Agent, and a
    /// descriptive one lets Shopify staff correlate traffic with the
    /// requesting application.
    /// </remarks>
    public static string UserAgent => $"MelveVo-ShopifyMigrationToolkit/{SystemName}/100";

    /// <summary>
    /// Gets the per-request timeout
    /// </summary>
    public static int RequestTimeoutSeconds => 120;

    /// <summary>
    /// Gets how long to wait for a bulk export result file
    /// </summary>
    public static int BulkDownloadTimeoutSeconds => 600;

    /// <summary>
    /// Gets the maximum attempts for a single GraphQL request
    /// </summary>
    public static int MaxAttemptsPerRequest => 5;

    /// <summary>
    /// Gets the ceiling on throttle-driven retries
    /// </summary>
    /// <remarks>
    /// Throttle waits are bounded by the leaky bucket and can be hours
    /// long, not a defect. This backstop fires only if Shopify reports
    /// throttled indefinitely.
    /// </remarks>
    public static int MaxThrottledAttempts => 10;

    /// <summary>
    /// Gets the ceiling on a single throttle wait in seconds
    /// </summary>
    /// <remarks>
    /// Pacing paces with many small waits rather than one long sleep, but
    /// a token refilling slowly can still yield a long individual wait.
    /// Bounding the longest makes the worst case predictable.
    /// </remarks>
    public static int MaxThrottleWaitSeconds => 30;

    /// <summary>
    /// Gets the maximum query cost
    /// </summary>
    /// <remarks>
    /// Shopify rejects any single query costing more than this points. It
    /// is therefore the answer to asking whether a query is too deep.
    /// </remarks>
    public static int MaxQueryCost => 1000;

    /// <summary>
    /// Gets the default page size for paginated queries
    /// </summary>
    public static int PageSize => 100;

    /// <summary>
    /// Gets the maximum page size
    /// </summary>
    public static int MaxPageSize => 250;

    /// <summary>
    /// Gets the threshold above which the paginated path forces a bulk export
    /// </summary>
    public static int ForceBulkAbove => 20000;

    /// <summary>
    /// Gets the fast poll interval used at the start of a bulk operation
    /// </summary>
    public static TimeSpan BulkPollIntervalFast => TimeSpan.FromSeconds(5);

    /// <summary>
    /// Gets the slow poll interval used once an operation is known to be long-running
    /// </summary>
    public static TimeSpan BulkPollIntervalSlow => TimeSpan.FromSeconds(15);

    /// <summary>
    /// Gets the long poll interval for operations measured in hours
    /// </summary>
    public static TimeSpan BulkPollIntervalLong => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Gets the staged-file lifetime window pace for console warnings
    /// </summary>
    /// <remarks>
    /// Staged result files expire six days after creation (Shopify).
    /// The pace is worked out from this rather than measured, so it does
    /// not depend on a warm-up cycle that does not exist on the first run.
    /// </remarks>
    public static TimeSpan BulkFileLifetime => TimeSpan.FromDays(6);

    #region Scopes

    /// <summary>
    /// Gets the locations scope
    /// </summary>
    public static string LocationsScope => "read_locations";

    /// <summary>
    /// Gets the products scope
    /// </summary>
    public static string ProductsReadScope => "read_products";

    /// <summary>
    /// Gets the inventory scope
    /// </summary>
    public static string InventoryScope => "read_inventory";

    /// <summary>
    /// Gets the customers scope
    /// </summary>
    public static string CustomersScope => "read_customers";

    /// <summary>
    /// Gets the discounts scope
    /// </summary>
    public static string DiscountsScope => "read_discounts";

    /// <summary>
    /// Gets the orders scope
    /// </summary>
    public static string OrdersScope => "read_orders";

    /// <summary>
    /// Gets the online store content scope
    /// </summary>
    public static string ContentScope => "read_content";

    /// <summary>
    /// Gets the navigation scope
    /// </summary>
    public static string NavigationScope => "read_online_store_navigation";

    /// <summary>
    /// Gets the gift cards scope
    /// </summary>
    public static string GiftCardsScope => "read_gift_cards";

    /// <summary>
    /// Gets the locales scope
    /// </summary>
    public static string LocalesScope => "read_locales";

    /// <summary>
    /// Gets the translations scope
    /// </summary>
    public static string TranslationsScope => "read_translations";

    /// <summary>
    /// Gets the legal policies scope
    /// </summary>
    public static string LegalPoliciesScope => "read_legal_policies";

    /// <summary>
    /// Gets the all orders scope
    /// </summary>
    public static string AllOrdersScope => "read_all_orders";

    #endregion

    #region Pipeline

    /// <summary>
    /// Gets the run lock cache key
    /// </summary>
    public static string RunLockKey => "Plugins.MelveVo.ShopifyMigrationToolkit.RunLock";

    /// <summary>
    /// Gets the run lock expiration
    /// </summary>
    /// <remarks>
    /// Well above any heartbeat interval, so a single slow request cannot
    /// let a live run's lock expire.
    /// The heartbeat alone keeps the lock alive; expiry is only the backstop
    /// for a process that dies without releasing it.
    /// </remarks>
    public static TimeSpan RunLockExpiration => TimeSpan.FromMinutes(10);

    /// <summary>
    /// Gets the heartbeat interval
    /// </summary>
    /// <remarks>
    /// Much less than a third of <see cref="RunLockExpiration"/>, and
    /// deliberately much less than any single export request, so a request
    /// running many tens of seconds cannot race the lock expiry.
    /// </remarks>
    public static TimeSpan HeartbeatInterval => TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets how long a second run waits at start for the first to release
    /// </summary>
    public static TimeSpan StartWait => TimeSpan.FromSeconds(10);

    /// <summary>
    /// Gets the staging insert batch size
    /// </summary>
    /// <remarks>
    /// The staging connection is dedicated, so batch size is set by memory
    /// (one buffered body per row) and response time rather than by any
    /// interaction with other admin traffic. Fewer, larger commits cut
    /// round trips; memory stays bounded by this constant.
    /// </remarks>
    public static int StagingInsertBatch => 500;

    /// <summary>
    /// Gets the load batch size for products
    /// </summary>
    public static int LoadBatchProducts => 100;

    /// <summary>
    /// Gets the load batch size for customers
    /// </summary>
    public static int LoadBatchCustomers => 200;

    /// <summary>
    /// Gets the load batch size for orders
    /// </summary>
    public static int LoadBatchOrders => 50;

    /// <summary>
    /// Gets the load batch size for other entity types
    /// </summary>
    public static int LoadBatchDefault => 200;

    /// <summary>
    /// Gets the chunk size for SQL IN lists and multi-row VALUES
    /// </summary>
    /// <remarks>
    /// SQL Server caps a statement at 2100 parameters; 500 keeps well
    /// clear of that with up to three columns per row.
    /// </remarks>
    public static int SqlInChunk => 500;

    /// <summary>
    /// Gets the minimum processed count before the error threshold applies
    /// </summary>
    public static int ErrorThresholdMinimumProcessed => 20;

    /// <summary>
    /// Gets the number of staged payloads shown in a dry run
    /// </summary>
    public static int DryRunSamples => 20;

    /// <summary>
    /// Gets the truncation limit for a logged response body
    /// </summary>
    public static int MaxLoggedBodyLength => 100000;

    #endregion

    #region Identity

    /// <summary>
    /// Gets the reserved email domain for substituted addresses
    /// </summary>
    public static string PlaceholderEmailDomain => "oauth.invalid";

    /// <summary>
    /// Gets the prefix for variant GIDs the export could not map
    /// </summary>
    public static string DeletedVariantGidPrefix => "gid://shopify/ProductVariant/_deleted_";

    /// <summary>
    /// Gets the prefix for guest-email substituted GIDs
    /// </summary>
    public static string GuestEmailGidPrefix => "gid://shopify/OrderCustomerByEmail/";

    /// <summary>
    /// Gets the prefix for collection image GIDs derived from a URL
    /// </summary>
    public static string CollectionImageGidPrefix => "gid://shopify/CollectionImage/url:";

    /// <summary>
    /// Gets the prefix for the placeholder vendor GID
    /// </summary>
    public static string VendorGidPrefix => "gid://shopify/Vendor/_migration_placeholder_";

    /// <summary>
    /// Gets the prefix for the placeholder product type GID
    /// </summary>
    public static string ProductTypeGidPrefix => "gid://shopify/ProductType/_migration_placeholder_";

    /// <summary>
    /// Gets the prefix for a taxonomy node GID that could not be mapped
    /// </summary>
    /// <remarks>
    /// Unlike vendor and product type GIDs these do not resolve to a
    /// literal category name: a taxonomy node GID carries a numeric id the
    /// toolkit cannot recover from the reference alone. The attribute-mapping
    /// decision instead works from the shop's attached category taxonomy.
    /// The prefix is kept as a plain, unresolvable reference in staging.
    /// </remarks>
    public static string TaxonomyGidPrefix => "gid://shopify/TaxonomyCategory/_migration_placeholder_";

    /// <summary>
    /// Gets the prefix for a metafield definition GID referenced without an expansion
    /// </summary>
    public static string MetafieldDefinitionGidPrefix => "gid://shopify/MetafieldDefinition/_migration_placeholder_";

    /// <summary>
    /// Gets the prefix for a blog-article translation image GID the export could not map
    /// </summary>
    public static string ArticleTranslationGidPrefix => "gid://shopify/OnlineStoreArticleTranslationImage/_migration_placeholder_";

    /// <summary>
    /// Gets the prefix for a blog-article image GID the export could not map
    /// </summary>
    public static string ArticleImageGidPrefix => "gid://shopify/OnlineStoreArticleImage/_migration_placeholder_";

    /// <summary>
    /// Gets the prefix for a blog comment author GID the export could not map
    /// </summary>
    public static string CommentAuthorGidPrefix => "gid://shopify/CommentAuthor/_migration_placeholder_";

    /// <summary>
    /// Gets the prefix for a navigation menu GID the export could not map
    /// </summary>
    public static string NopMenuGidPrefix => "gid://shopify/OnlineStoreMenu/_migration_placeholder_";

    /// <summary>
    /// Gets the prefix for an SKU assigned to a keyless variant
    /// </summary>
    public static string PlaceholderSkuPrefix => "temporary-sku-";

    /// <summary>
    /// Gets the prefix for a gift card code
    /// </summary>
    public static string GiftCardCodePrefix => "MIGRATED-GIFTCARD-";

    #endregion

    #region Payment method

    /// <summary>
    /// Gets the payment method system name
    /// </summary>
    /// <remarks>
    /// The toolkit itself serves as the payment method of imported orders,
    /// so it carries the plugin's own system name.
    /// </remarks>
    public static string PaymentMethodSystemName => SystemName;

    /// <summary>
    /// Gets the prefix for an authorize.net gateway's configured package system name
    /// </summary>
    /// <remarks>
    /// The gateway wrapper method is whichever plugin the site has configured as
    /// its provider; the package it delegates to is a nested nopCommerce setting.
    /// </remarks>
    public static string PaymentMethodGatewayPrefix => "Payments.AuthorizeNetView";

    #endregion

    #region Shipping method

    /// <summary>
    /// Gets the shipping rate computation method system name
    /// </summary>
    /// <remarks>
    /// Like payments, the toolkit itself serves as the shipping method of
    /// imported orders, so it carries the plugin's own system name.
    /// </remarks>
    public static string ShippingRateComputationMethodSystemName => SystemName;

    #endregion

    /// <summary>
    /// Gets the attribute that carries a discrete product type name
    /// </summary>
    /// <remarks>
    /// product_type has no taxonomy-category form to
    /// round-trip, so it is mapped as a free value: each distinct name
    /// becomes one option on this shared specification attribute.
    /// </remarks>
    public static string ProductTypeSpecificationAttributeName => "Product Type";

    /// <summary>
    /// Gets the category name that roots a mirrored nopCommerce taxonomy subtree
    /// </summary>
    /// <remarks>
    /// The shop's customer taxonomy
    /// has no corresponding nopCommerce hierarchy, so it is mirrored under
    /// one reserved top-level category rather than intermixed with the
    /// merchant's own catalog.
    /// </remarks>
    public static string TaxonomyRootCategoryName => "Shopify Taxonomy (Migration)";

    /// <summary>
    /// Gets the marker that identifies a NopVariant intent row as a tag role
    /// </summary>
    /// <remarks>
    /// NopVariant files this intent under Promotions / GeneralCommon, which
    /// otherwise only applies to gift-card expansion.
    /// </remarks>
    public static string TagRolePrefix => "TagRole:";

    /// <summary>
    /// Gets the reserved topic system-name prefix
    /// </summary>
    /// <remarks>
    /// Folds in a prefix used across the storefront. It must stay
    /// distinct from every shipped topic name, and genuine source pages that
    /// collided with one are already routed to new_* slug redirects.
    /// </remarks>
    public static string PageTopicSystemNamePrefix => "page-migrated-";

    /// <summary>
    /// Gets the format for a reserved slug suffix
    /// </summary>
    public static string ReservedSlugSuffixFormat => "_r_{0}";

    /// <summary>
    /// Gets the maximum length of a SEO slug written by the migration
    /// </summary>
    /// <remarks>
    /// Not the full column width. The new_* system slug keeps its
    /// internal 'new_' identifier by truncating to the column width, so a
    /// migrated slug must leave room for the widest prefix a system slug
    /// carries or two distinct values converge.
    /// </remarks>
    public static int NewSlugMaxLength => 200;

    #region Migration keys

    /// <summary>Gets the entity name of mapped blog records (comments and blogs)</summary>
    public static string BlogIdKey => "BlogComment";

    /// <summary>Gets the entity name of blog posts and their slugs</summary>
    public static string BlogPostSlugKey => "BlogPost";

    /// <summary>Gets the entity name of customers matched by e-mail</summary>
    public static string CustomerEmailKey => "Customer";

    /// <summary>Gets the entity name of gift cards</summary>
    public static string EntityGiftCard => "GiftCard";

    /// <summary>Gets the text of a true boolean metafield</summary>
    public static string BooleanTrueText => "Yes";

    /// <summary>Gets the text of a false boolean metafield</summary>
    public static string BooleanFalseText => "No";

    /// <summary>Gets the handle of the collection Shopify shows on the home page</summary>
    public static string FrontpageCollectionHandle => "frontpage";

    /// <summary>Gets the placeholder replaced by the product handle in the multi-variant SKU template</summary>
    public static string HandlePlaceholder => "{handle}";

    /// <summary>Gets the stock history message of inventory changes</summary>
    public static string InventoryStockHistoryMessage => "Shopify migration: inventory";

    /// <summary>Gets the handle of Shopify's main menu</summary>
    public static string MainMenuHandle => "main-menu";

    /// <summary>Gets the handle of Shopify's footer menu</summary>
    public static string FooterMenuHandle => "footer";

    /// <summary>Shopify menu item types</summary>
    public const string MenuItemFrontpage = "FRONTPAGE";
    public const string MenuItemSearch = "SEARCH";
    public const string MenuItemAllCollections = "COLLECTIONS";
    public const string MenuItemCatalog = "CATALOG";
    public const string MenuItemBlog = "BLOG";
    public const string MenuItemArticle = "ARTICLE";
    public const string MenuItemCollection = "COLLECTION";
    public const string MenuItemCollectionCreate = "COLLECTION_CREATE";
    public const string MenuItemProduct = "PRODUCT";
    public const string MenuItemPage = "PAGE";

    /// <summary>Keys of the map's extra JSON for collections</summary>
    public static class ExtraJsonKeys
    {
        public const string HandleAtImport = "handle";
        public const string UpdatedAtAtImport = "updatedAt";
        public const string AutomatedRuleSet = "automated";
    }

    /// <summary>Entity names of URL records</summary>
    public static class UrlRecord
    {
        public const string Category = "Category";
        public const string Picture = "Picture";
    }

    #endregion

    #region Tracking URL

    /// <summary>
    /// Gets the external carrier tracking URL attribute name
    /// </summary>
    public static string ShipmentTrackingUrlAttribute => "ZENDATRA.ShipmentTrackingUrl";

    #endregion

    #region Password recovery

    /// <summary>
    /// Gets the password recovery token attribute name
    /// </summary>
    public static string PasswordRecoverySentAttribute => "PasswordRecoveryTokenDateGenerated";

    /// <summary>
    /// Gets the password recovery pending-import attribute name
    /// </summary>
    /// <remarks>
    /// Records that a customer's imported token could not be installed
    /// (no recognised algorithm format, or the password-stripping preflight
    /// failed) so the recovery page can apply the token transparently on the
    /// customer's first visit. Cleared once applied; the candidate allowlist is
    /// attached as attribute metadata.
    /// </remarks>
    public static string PasswordRecoveryPendingAttribute => "ZENDATRA.PendingRecoverySyncV1";

    #endregion

    /// <summary>
    /// Gets the cache key for redirect lookups
    /// </summary>
    public static CacheKey RedirectCacheKey => new("Nop.plugin.zendatra.shopify.redirect.{0}");

    /// <summary>
    /// Gets the cache key for the handle set
    /// </summary>
    public static CacheKey RedirectHandleCacheKey => new("Nop.plugin.zendatra.shopify.redirect.handles.{0}-{1}-{2}");

    /// <summary>
    /// Gets the default prefix of cache keys handled by nopCommerce's static cache
    /// </summary>
    public static string RedirectCachePrefix => "Nop.plugin.zendatra.shopify.redirect";

    /// <summary>
    /// Gets the cache key for the connection settings
    /// </summary>
    /// <remarks>
    /// Cached because the middleware asks on every under-path request, and it
    /// needs the shop domain and access token. Only store settings are cached;
    /// run state never is.
    /// </remarks>
    public static CacheKey ConnectionCacheKey => new("Nop.plugin.zendatra.shopify.connection");

    /// <summary>
    /// Gets the prefix of the connection cache key
    /// </summary>
    public static string ConnectionCachePrefix => "Nop.plugin.zendatra.shopify.connection";

    #region Dashboard blocks

    /// <summary>Gets the block id</summary>
    public static string HideConnectionBlock => "zendatraShopify_Connection";

    /// <summary>Gets the block id</summary>
    public static string HideCatalogBlock => "zendatraShopify_Catalog";

    /// <summary>Gets the block id</summary>
    public static string HideCustomersBlock => "zendatraShopify_Customers";

    /// <summary>Gets the block id</summary>
    public static string HideOrdersBlock => "zendatraShopify_Orders";

    /// <summary>Gets the block id</summary>
    public static string HideContentBlock => "zendatraShopify_Content";

    /// <summary>Gets the block id</summary>
    public static string HideJobBlock => "zendatraShopify_Job";

    /// <summary>Gets the block id</summary>
    public static string HideDebugBlock => "zendatraShopify_Debug";

    /// <summary>Gets the block id</summary>
    public static string HideMapSearchBlock => "zendatraShopify_MapSearch";

    /// <summary>Gets the block id</summary>
    public static string HideRedirectSearchBlock => "zendatraShopify_RedirectSearch";

    /// <summary>Gets the block id</summary>
    public static string HideLogSearchBlock => "zendatraShopify_LogSearch";

    #endregion

    /// <summary>
    /// Gets the scopes the toolkit requires
    /// </summary>
    /// <remarks>
    /// Without these the corresponding queries fail with Access Denied,
    /// which by policy fails the batch (See AccessDeniedException): a missing required scope
    /// must not silently leave a content type behind.
    /// </remarks>
    public static string[] RequiredScopes { get; } =
    [
        "read_online_store_navigation",
        "read_gift_cards",
        "read_locales",
        "read_translations",
        "read_legal_policies",
        "read_all_orders",
        "read_all_products",
    ];

    /// <summary>
    /// Gets the scopes the toolkit uses when present
    /// </summary>
    /// <remarks>
    /// Optional and have successful fallbacks. An absent optional
    /// scope is reported
    /// in the denied-field ledger but does not fail the batch.
    /// </remarks>
    public static string[] RecommendedScopes { get; } =
    [
        "read_content",
        "read_orders",
        "read_customers",
        "read_themes",
        "read_discounts",
        "read_price_rules",
    ];

    /// <summary>
    /// Gets the metafield value types the transport layer handles
    /// </summary>
    public static string[] SupportedMetafieldTypes { get; } =
    [
        "single_line_text_field",
        "multi_line_text_field",
        "rich_text_field",
        "number_integer",
        "number_decimal",
        "boolean",
        "date",
        "date_time",
        "json",
        "color",
        "url",
        "money",
        "dimension",
        "weight",
        "volume",
        "rating",
        "file_reference",
        "page_reference",
        "product_reference",
        "product_taxonomy_value_reference",
    ];

    /// <summary>
    /// Gets the path prefixes Shopify uses for UI-generated redirect sources
    /// </summary>
    /// <remarks>
    /// A path under
    /// one of these prefixes is a Shopify URL by construction, regardless of
    /// how well its structure matches a known pattern, so a prefixed path
    /// that matches nothing is diagnostic rather than a legacy storefront
    /// URL. Anything outside these prefixes arrived by import and still
    /// answers for crawler traffic.
    /// </remarks>
    public static string[] ShopifyPathPrefixes { get; } =
        [
            "orders", "account", "cart", "search",
            "community", "co",
            "wallets",
            "discount", "products",
            "checkouts"
        ];

    /// <summary>
    /// Gets the query keys Shopify injects as tracking noise
    /// </summary>
    /// <remarks>
    /// Observed as redirect sources, so they are stripped when slugs are
    /// compared and from the target URL. Marketing parameters
    /// are excluded: they are caller-defined and preserved.
    /// </remarks>
    public static string[] DroppedQueryKeys { get; } =
        [
            "srsltid",
            "variant",
            "view",
            "country",
            "currency",
            "policy",
            "paymentOptionModal",
            "key",
            "section_id",
            "step",
            "b"
        ];
}
