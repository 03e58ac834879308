/*
 * Handles the plugin's install, uninstall and update in nopCommerce, along with the admin
 * configuration link. Install first ensures the database schema exists. It then saves a complete
 * set of default settings, registers a recurring watchdog schedule task and adds the locale
 * resources. Uninstall reverses this: it deletes generic attributes whose keys start with either
 * of two prefixes, then the settings, the watchdog task and the locale resources. Update repairs
 * the schema again, raises the stored settings version when it is below 100, and re-runs the
 * idempotent task registration and the locale update. In all three, the base class call comes
 * last.
 */
using FluentMigrator.Runner;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using System;
using System.Threading.Tasks;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Core.Domain.Localization;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit;

/// <summary>
/// Represents the plugin main class.
/// </summary>
public class ShopifyMigrationPlugin : BasePlugin, IMiscPlugin
{
    #region Fields

    protected readonly INopUrlHelper _nopUrlHelper;
    /// <summary>
    /// Used only during uninstall, to bulk-delete generic attribute rows selected by key prefix.
    /// </summary>
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public ShopifyMigrationPlugin(
        INopUrlHelper nopUrlHelper,
        IRepository<GenericAttribute> genericAttributeRepository,
        IScheduleTaskService scheduleTaskService,

        ISettingService settingService
    )
    {
        _nopUrlHelper = nopUrlHelper;
        _genericAttributeRepository = genericAttributeRepository;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Safe to call more than once, which matters because both install and update call it. If a
    /// task with the same type string already exists, it returns without changes, so the existing
    /// task's interval and enabled state are kept.
    /// </summary>
    protected async Task InstallScheduleTasksAsync()
    {
        // The defaults expose the watchdog task as a name/type/interval tuple, and the same type
        // string is used for lookup and deletion.
        var (name, type, seconds) = ShopifyMigrationDefaults.WatchdogTask;
        if (await _scheduleTaskService.GetTaskByTypeAsync(type) is not null)
            return;

        // StopOnError false keeps the task scheduled after a failed run. LastEnabledUtc is stamped
        // with the current UTC time because the task is created already enabled.
        await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
        {
            Enabled = true,
            LastEnabledUtc = DateTime.UtcNow,
            Seconds = seconds,
            Name = name,
            Type = type,
            StopOnError = false
        });
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // Resolves the admin configuration page through its named route, so the link follows
        // whatever path that route is mapped to.
        return _nopUrlHelper.RouteUrl(ShopifyMigrationDefaults.ConfigurationRouteName);
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task InstallAsync()
    {
        // Ensure the full schema exists.
        await Data.SchemaRepair.EnsureSchemaAsync();
        //settings
        var settings = new ShopifyMigrationSettings
        {
            Enabled = false,
            ShopDomain = string.Empty,
            ClientId = string.Empty,
            ClientSecret = string.Empty,
            AccessToken = string.Empty,
            ApiVersion = ShopifyMigrationDefaults.DefaultApiVersion,
            LimitToTargetStore = false,
            ImportLocations = true,
            ImportInactiveLocations = false,
            MatchExistingWarehousesByName = true,
            ImportCollections = true,
            SkipFrontpageCollection = true,
            MatchExistingCategoriesBySlug = true,
            CollectionsParentCategoryId = 0,
            ImportProducts = true,
            ProductPublishMode = Domain.ProductPublishMode.AsInShopify,
            ImportArchivedProducts = true,
            ImportDraftProducts = true,
            SkipSubscriptionOnlyProducts = true,
            MatchExistingProductsBy = Domain.MatchExistingProductsBy.None,
            VendorMode = Domain.VendorMode.Manufacturer,
            ProductTypeMode = Domain.ProductTypeMode.Category,
            ProductTypeParentCategoryName = "Shopify product types",
            ImportTaxonomyCategories = false,
            ImportTags = true,
            GenerateShortDescription = false,
            ProductSkuForMultiVariant = string.Empty,
            DefaultTaxCategoryId = 0,
            SanitizeHtml = true,
            DownloadImages = true,
            ImageDownloadParallelism = 4,
            SkipImagesLargerThanMb = 20,
            ImportVariantImagesAsCombinationPictures = true,
            RemoveMissingPictures = false,
            UseColorSquaresForSwatches = true,
            ImportHostedVideosAsLinks = false,
            UseAdvancedInventoryPerLocation = true,
            DefaultWarehouseLocationGid = string.Empty,
            InventoryQuantityName = "available",
            AllowBackordersForContinue = true,
            ImportInventory = true,
            ImportMetafields = true,
            MetafieldNamespaces = string.Empty,
            OverwriteExisting = true,
            UpdateOnlyChanged = true,
            OverwriteAdminEditableFields = false,
            ImportCustomers = true,
            PasswordMode = Domain.PasswordMode.RandomPasswordNoEmail,
            FixedPassword = string.Empty,
            SendPasswordRecoveryOnlyToCustomersWithOrders = true,
            DefaultCustomerRoleSystemName = NopCustomerDefaults.RegisteredRoleName,
            ExtraCustomerRoleSystemName = string.Empty,
            ImportCustomersWithoutEmailAsGuests = true,
            AllowInvalidEmails = false,
            ImportNewsletterSubscriptions = true,
            ImportCustomerTagsAsRoles = false,
            ImportOrders = true,
            OrdersFromDateUtc = null,
            OrdersToDateUtc = null,
            ImportCancelledOrders = true,
            ImportTestOrders = false,
            OrderNumberMode = Domain.OrderNumberMode.ShopifyNumber,
            OrderNumberPrefix = string.Empty,
            PricesIncludeTaxMode = Domain.PricesIncludeTaxMode.Auto,
            UnknownCurrencyMode = Domain.UnknownCurrencyMode.UsePrimaryRate1,
            PaymentMethodFromGateway = true,
            CreateShipmentsFromFulfillments = true,
            ImportOrderNotes = true,
            PlaceholderProductsForDeletedVariants = true,
            AdjustStockOnOrderImport = false,
            ImportDiscounts = true,
            RecordDiscountUsage = true,
            MaxCodesPerDiscount = 250,
            ImportGiftCards = false,
            ImportPages = true,
            TopicTemplateId = 0,
            ImportPolicies = true,
            MapPoliciesToNopTopics = true,
            ImportBlogs = true,
            BlogLanguageId = 0,
            ImportBlogComments = true,
            EmbedArticleImageInBody = true,
            ImportMenus = true,
            ImportTranslations = false,
            ImportOptionTranslations = false,
            ImportRedirects = true,
            RedirectsEnabled = true,
            RedirectStatusCode = 301,
            RedirectPreserveQueryString = true,
            MaterializeProductRedirects = false,
            BulkThreshold = 200,
            BulkOperationTimeoutMinutes = 120,
            FailOnErrorThresholdPercent = 25,
            LogMode = Domain.MigrationLogMode.All,
            StaleAfterMinutes = 3,
            AutoResumeAfterRestart = true,
            StagingRetentionDays = 7,
            PasswordRecoveryBatchSize = 200,
            LogRetentionDays = 30,
            showDebugInfo = false,
            Version = 100
        };

        // Saves every property of the object as a separate setting. Enabled is false and the
        // credentials are empty, so the plugin stays inactive until an administrator fills them in
        // on the configuration page.
        await _settingService.SaveSettingAsync(settings);

        // Runs after the settings are saved. If a watchdog task is left over from an earlier
        // install, this step leaves it as it is.
        await InstallScheduleTasksAsync();

        //locales
        await Logger.InstallLocaleResources.InstallAsync();
        // The base implementation runs only after the plugin's own schema, settings, task and
        // locale steps have finished.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public override async Task UninstallAsync()
    {
        // Remove generic attributes created by this plugin
        await _genericAttributeRepository.DeleteAsync(ga => ga.Key.StartsWith("zendatraShopify_") || ga.Key.StartsWith("ZENDATRA."));

        //settings
        await _settingService.DeleteSettingAsync<ShopifyMigrationSettings>();

        // Schedule task
        var watchdogTask = await _scheduleTaskService.GetTaskByTypeAsync(ShopifyMigrationDefaults.WatchdogTask.Type);
        // The task may already have been removed, for example from the schedule task admin list.
        // In that case the lookup returns null and the delete is skipped.
        if (watchdogTask is not null)
            await _scheduleTaskService.DeleteTaskAsync(watchdogTask);

        //locales
        await Logger.InstallLocaleResources.UnInstallAsync("Plugins.Misc.ShopifyMigration");

        // Called after every plugin-owned record has been removed.
        await base.UninstallAsync();
    }

    /// <summary>
    /// Schema repair and task registration run on every update, whether or not the version crosses
    /// a migration boundary.
    /// </summary>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        // Additive schema drift (tables/columns created by newer versions) is repaired on every
        // install and update — not only on a version bump.
        await Data.SchemaRepair.EnsureSchemaAsync();

        // Loads the stored values into a settings object. A key that was never stored keeps the
        // property's default, so an install with no Version entry shows up as 0.
        var settings = await _settingService.LoadSettingAsync<ShopifyMigrationSettings>();

        // Settings older than version 100 are raised to 100. For example, a stored Version of 0
        // becomes 100, and a stored 100 or higher is left alone and skips the save and the cache
        // clear.
        if (settings.Version < 100)
        {
            settings.Version = 100;
            // The expression overload writes only the Version key, so every other stored setting,
            // including credentials, is left untouched.
            await _settingService.SaveSettingAsync(settings, s => s.Version);
            // Clears the setting cache so later loads in this process see the new Version rather
            // than a cached older value.
            await _settingService.ClearCacheAsync();
        }

        //schedule task
        await InstallScheduleTasksAsync();

        // Adds or refreshes locale resources for the plugin's current resource set on an existing
        // install.
        await Logger.InstallLocaleResources.UpdateAsync();

        // Called last, after schema, settings, task and locales are in line with the new version.
        await base.UpdateAsync(currentVersion, targetVersion);
    }

    #endregion
}
