/*
 * Builds the plugin's configuration page for the store scope chosen in the admin. Configure loads
 * the settings for that scope and copies each into the model, reading a small set of job settings
 * from the all-stores values instead. When a single store is in scope, it asks the setting
 * service, key by key, which values that store stores itself, so the page can tick its override
 * boxes. It then fills the model's lists, reads the current admin's collapsed-panel flags, and
 * loads the runs of the target store before rendering the view.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Logger;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Controllers;

public partial class ShopifyMigrationSettingsController : BaseAdminController
{
    public async Task<IActionResult> Configure()
    {
    	// This awaited call finishes before any setting is read, and it happens on every visit to
    	// the page.
    	await InstallLocaleResources.UpdateAsync();
        // Scope 0 means "all stores"; any other id means the page edits that store's values.
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _migrationSettingsService.LoadAsync(storeId);
        // Under a store scope a second load for scope 0 is needed; under scope 0 the loaded object
        // is reused, so both variables then refer to the same values.
        var defaults = storeId > 0 ? await _migrationSettingsService.LoadAsync(0) : settings;
        // The admin viewing the page, whose own collapsed-panel flags are read further down.
        var currentCustomer = await _workContext.GetCurrentCustomerAsync();

        // Enum settings go into the model as their integer ids for the dropdowns. For example,
        // ProductPublishMode becomes ProductPublishModeId, and MatchExistingProductsBy is stored
        // as MatchExistingProductsById. The order date bounds are kept in UTC and shown in the
        // user's time zone, with null left empty. StaleAfterMinutes, AutoResumeAfterRestart,
        // StagingRetentionDays, PasswordRecoveryBatchSize, LogRetentionDays and showDebugInfo come
        // from the all-stores values whatever the scope, and none of them gets an override flag
        // below. IsConfigured depends only on whether the loaded settings hold credentials.
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeId,
            Enabled = settings.Enabled,
            ShopDomain = settings.ShopDomain,
            ClientId = settings.ClientId,
            ClientSecret = settings.ClientSecret,
            AccessToken = settings.AccessToken,
            ApiVersion = settings.ApiVersion,
            LimitToTargetStore = settings.LimitToTargetStore,

            ImportLocations = settings.ImportLocations,
            ImportInactiveLocations = settings.ImportInactiveLocations,
            MatchExistingWarehousesByName = settings.MatchExistingWarehousesByName,

            ImportCollections = settings.ImportCollections,
            SkipFrontpageCollection = settings.SkipFrontpageCollection,
            MatchExistingCategoriesBySlug = settings.MatchExistingCategoriesBySlug,
            CollectionsParentCategoryId = settings.CollectionsParentCategoryId,

            ImportProducts = settings.ImportProducts,
            ProductPublishModeId = (int)settings.ProductPublishMode,
            ImportArchivedProducts = settings.ImportArchivedProducts,
            ImportDraftProducts = settings.ImportDraftProducts,
            SkipSubscriptionOnlyProducts = settings.SkipSubscriptionOnlyProducts,
            MatchExistingProductsById = (int)settings.MatchExistingProductsBy,
            VendorModeId = (int)settings.VendorMode,
            ProductTypeModeId = (int)settings.ProductTypeMode,
            ProductTypeParentCategoryName = settings.ProductTypeParentCategoryName,
            ImportTaxonomyCategories = settings.ImportTaxonomyCategories,
            ImportTags = settings.ImportTags,
            GenerateShortDescription = settings.GenerateShortDescription,
            ProductSkuForMultiVariant = settings.ProductSkuForMultiVariant,
            DefaultTaxCategoryId = settings.DefaultTaxCategoryId,
            SanitizeHtml = settings.SanitizeHtml,

            DownloadImages = settings.DownloadImages,
            ImageDownloadParallelism = settings.ImageDownloadParallelism,
            SkipImagesLargerThanMb = settings.SkipImagesLargerThanMb,
            ImportVariantImagesAsCombinationPictures = settings.ImportVariantImagesAsCombinationPictures,
            RemoveMissingPictures = settings.RemoveMissingPictures,
            UseColorSquaresForSwatches = settings.UseColorSquaresForSwatches,
            ImportHostedVideosAsLinks = settings.ImportHostedVideosAsLinks,

            UseAdvancedInventoryPerLocation = settings.UseAdvancedInventoryPerLocation,
            DefaultWarehouseLocationGid = settings.DefaultWarehouseLocationGid,
            InventoryQuantityName = settings.InventoryQuantityName,
            AllowBackordersForContinue = settings.AllowBackordersForContinue,
            ImportInventory = settings.ImportInventory,

            ImportMetafields = settings.ImportMetafields,
            MetafieldNamespaces = settings.MetafieldNamespaces,

            OverwriteExisting = settings.OverwriteExisting,
            UpdateOnlyChanged = settings.UpdateOnlyChanged,
            OverwriteAdminEditableFields = settings.OverwriteAdminEditableFields,

            ImportCustomers = settings.ImportCustomers,
            PasswordModeId = (int)settings.PasswordMode,
            FixedPassword = settings.FixedPassword,
            SendPasswordRecoveryOnlyToCustomersWithOrders = settings.SendPasswordRecoveryOnlyToCustomersWithOrders,
            DefaultCustomerRoleSystemName = settings.DefaultCustomerRoleSystemName,
            ExtraCustomerRoleSystemName = settings.ExtraCustomerRoleSystemName,
            ImportCustomersWithoutEmailAsGuests = settings.ImportCustomersWithoutEmailAsGuests,
            AllowInvalidEmails = settings.AllowInvalidEmails,
            ImportNewsletterSubscriptions = settings.ImportNewsletterSubscriptions,
            ImportCustomerTagsAsRoles = settings.ImportCustomerTagsAsRoles,

            ImportOrders = settings.ImportOrders,
            OrdersFromDate = settings.OrdersFromDateUtc == null
                ? null
                : await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersFromDateUtc.Value, DateTimeKind.Utc),
            OrdersToDate = settings.OrdersToDateUtc == null
                ? null
                : await _dateTimeHelper.ConvertToUserTimeAsync(settings.OrdersToDateUtc.Value, DateTimeKind.Utc),
            ImportCancelledOrders = settings.ImportCancelledOrders,
            ImportTestOrders = settings.ImportTestOrders,
            OrderNumberModeId = (int)settings.OrderNumberMode,
            OrderNumberPrefix = settings.OrderNumberPrefix,
            PricesIncludeTaxModeId = (int)settings.PricesIncludeTaxMode,
            UnknownCurrencyModeId = (int)settings.UnknownCurrencyMode,
            PaymentMethodFromGateway = settings.PaymentMethodFromGateway,
            CreateShipmentsFromFulfillments = settings.CreateShipmentsFromFulfillments,
            ImportOrderNotes = settings.ImportOrderNotes,
            PlaceholderProductsForDeletedVariants = settings.PlaceholderProductsForDeletedVariants,
            AdjustStockOnOrderImport = settings.AdjustStockOnOrderImport,

            ImportDiscounts = settings.ImportDiscounts,
            RecordDiscountUsage = settings.RecordDiscountUsage,
            MaxCodesPerDiscount = settings.MaxCodesPerDiscount,
            ImportGiftCards = settings.ImportGiftCards,

            ImportPages = settings.ImportPages,
            TopicTemplateId = settings.TopicTemplateId,
            ImportPolicies = settings.ImportPolicies,
            MapPoliciesToNopTopics = settings.MapPoliciesToNopTopics,
            ImportBlogs = settings.ImportBlogs,
            BlogLanguageId = settings.BlogLanguageId,
            ImportBlogComments = settings.ImportBlogComments,
            EmbedArticleImageInBody = settings.EmbedArticleImageInBody,
            ImportMenus = settings.ImportMenus,

            ImportTranslations = settings.ImportTranslations,
            ImportOptionTranslations = settings.ImportOptionTranslations,

            ImportRedirects = settings.ImportRedirects,
            RedirectsEnabled = settings.RedirectsEnabled,
            RedirectStatusCode = settings.RedirectStatusCode,
            RedirectPreserveQueryString = settings.RedirectPreserveQueryString,
            MaterializeProductRedirects = settings.MaterializeProductRedirects,

            BulkThreshold = settings.BulkThreshold,
            BulkOperationTimeoutMinutes = settings.BulkOperationTimeoutMinutes,
            FailOnErrorThresholdPercent = settings.FailOnErrorThresholdPercent,
            LogModeId = (int)settings.LogMode,

            StaleAfterMinutes = defaults.StaleAfterMinutes,
            AutoResumeAfterRestart = defaults.AutoResumeAfterRestart,
            StagingRetentionDays = defaults.StagingRetentionDays,
            PasswordRecoveryBatchSize = defaults.PasswordRecoveryBatchSize,
            LogRetentionDays = defaults.LogRetentionDays,
            showDebugInfo = defaults.showDebugInfo,

            IsConfigured = MigrationSettingsService.HasCredentials(settings),
            Connection = _checkedConnection
        };

        #region store overrides
        // Override flags only make sense for one store, so under the all-stores scope they are not
        // set here.
        if (storeId > 0)
        {
            // The three credentials are treated as one group: if the store stores any one of them,
            // all three are flagged together. The || chain stops querying at the first one that
            // exists.
            var credentialsOverridden = await _settingService.SettingExistsAsync(settings, x => x.ClientId, storeId)
                || await _settingService.SettingExistsAsync(settings, x => x.ClientSecret, storeId)
                || await _settingService.SettingExistsAsync(settings, x => x.AccessToken, storeId);
            // Each flag is true only when a value for that key is stored for this store id. The
            // lambda names the settings property, so enum flags use the enum property, for example
            // ProductPublishMode for ProductPublishModeId.
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeId);
            model.ShopDomain_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShopDomain, storeId);
            // All three credential boxes share one value, so the page shows them ticked or cleared
            // together.
            model.ClientId_OverrideForStore = credentialsOverridden;
            model.ClientSecret_OverrideForStore = credentialsOverridden;
            model.AccessToken_OverrideForStore = credentialsOverridden;
            // Each flag below costs one awaited query, run one after another. A setting added to
            // the model also needs its own line here, or its box stays unticked under a store
            // scope.
            model.ApiVersion_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ApiVersion, storeId);
            model.LimitToTargetStore_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LimitToTargetStore, storeId);
            model.ImportLocations_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportLocations, storeId);
            model.ImportInactiveLocations_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportInactiveLocations, storeId);
            model.MatchExistingWarehousesByName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingWarehousesByName, storeId);
            model.ImportCollections_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCollections, storeId);
            model.SkipFrontpageCollection_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipFrontpageCollection, storeId);
            model.MatchExistingCategoriesBySlug_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingCategoriesBySlug, storeId);
            model.CollectionsParentCategoryId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CollectionsParentCategoryId, storeId);
            model.ImportProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportProducts, storeId);
            model.ProductPublishModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductPublishMode, storeId);
            model.ImportArchivedProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportArchivedProducts, storeId);
            model.ImportDraftProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportDraftProducts, storeId);
            model.SkipSubscriptionOnlyProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipSubscriptionOnlyProducts, storeId);
            // The flag for MatchExistingProductsById checks the MatchExistingProductsBy property,
            // as the value mapping above does.
            model.MatchExistingProductsById_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MatchExistingProductsBy, storeId);
            model.VendorModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.VendorMode, storeId);
            model.ProductTypeModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductTypeMode, storeId);
            model.ProductTypeParentCategoryName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductTypeParentCategoryName, storeId);
            model.ImportTaxonomyCategories_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTaxonomyCategories, storeId);
            model.ImportTags_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTags, storeId);
            model.GenerateShortDescription_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.GenerateShortDescription, storeId);
            model.ProductSkuForMultiVariant_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductSkuForMultiVariant, storeId);
            model.DefaultTaxCategoryId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultTaxCategoryId, storeId);
            model.SanitizeHtml_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SanitizeHtml, storeId);
            model.DownloadImages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DownloadImages, storeId);
            model.ImageDownloadParallelism_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImageDownloadParallelism, storeId);
            model.SkipImagesLargerThanMb_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SkipImagesLargerThanMb, storeId);
            model.ImportVariantImagesAsCombinationPictures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportVariantImagesAsCombinationPictures, storeId);
            model.RemoveMissingPictures_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RemoveMissingPictures, storeId);
            model.UseColorSquaresForSwatches_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseColorSquaresForSwatches, storeId);
            model.ImportHostedVideosAsLinks_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportHostedVideosAsLinks, storeId);

            // The inventory flags follow the same rule: ticked when this store has its own value
            // for the key.
            model.UseAdvancedInventoryPerLocation_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseAdvancedInventoryPerLocation, storeId);
            model.DefaultWarehouseLocationGid_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultWarehouseLocationGid, storeId);
            model.InventoryQuantityName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InventoryQuantityName, storeId);
            model.AllowBackordersForContinue_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowBackordersForContinue, storeId);
            model.ImportInventory_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportInventory, storeId);

            // The metafield switch and its namespace list are checked separately, so a store can
            // override one without the other.
            model.ImportMetafields_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportMetafields, storeId);
            model.MetafieldNamespaces_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MetafieldNamespaces, storeId);

            // Each of the three overwrite options is flagged on its own, even though they act
            // together during an import.
            model.OverwriteExisting_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteExisting, storeId);
            model.UpdateOnlyChanged_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UpdateOnlyChanged, storeId);
            model.OverwriteAdminEditableFields_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OverwriteAdminEditableFields, storeId);

            // The customer-import flags include the fixed password and the role system names, so a
            // store can keep its own values for them.
            model.ImportCustomers_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomers, storeId);
            model.PasswordModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PasswordMode, storeId);
            model.FixedPassword_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FixedPassword, storeId);
            model.SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendPasswordRecoveryOnlyToCustomersWithOrders, storeId);
            model.DefaultCustomerRoleSystemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultCustomerRoleSystemName, storeId);
            model.ExtraCustomerRoleSystemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExtraCustomerRoleSystemName, storeId);
            model.ImportCustomersWithoutEmailAsGuests_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomersWithoutEmailAsGuests, storeId);
            model.AllowInvalidEmails_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AllowInvalidEmails, storeId);
            model.ImportNewsletterSubscriptions_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportNewsletterSubscriptions, storeId);
            model.ImportCustomerTagsAsRoles_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCustomerTagsAsRoles, storeId);

            model.ImportOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrders, storeId);
            // The date flags check the stored UTC properties, OrdersFromDateUtc and
            // OrdersToDateUtc, because the model's local dates are not settings keys.
            model.OrdersFromDate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrdersFromDateUtc, storeId);
            model.OrdersToDate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrdersToDateUtc, storeId);
            model.ImportCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportCancelledOrders, storeId);
            model.ImportTestOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTestOrders, storeId);
            // The order-number, tax and currency mode flags check the enum properties behind the
            // Id fields.
            model.OrderNumberModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberMode, storeId);
            model.OrderNumberPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderNumberPrefix, storeId);
            model.PricesIncludeTaxModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PricesIncludeTaxMode, storeId);
            model.UnknownCurrencyModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UnknownCurrencyMode, storeId);
            model.PaymentMethodFromGateway_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentMethodFromGateway, storeId);
            model.CreateShipmentsFromFulfillments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreateShipmentsFromFulfillments, storeId);
            model.ImportOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOrderNotes, storeId);
            model.PlaceholderProductsForDeletedVariants_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PlaceholderProductsForDeletedVariants, storeId);
            model.AdjustStockOnOrderImport_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.AdjustStockOnOrderImport, storeId);

            // The discount and gift-card flags follow the same per-key rule.
            model.ImportDiscounts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportDiscounts, storeId);
            model.RecordDiscountUsage_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RecordDiscountUsage, storeId);
            model.MaxCodesPerDiscount_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaxCodesPerDiscount, storeId);
            model.ImportGiftCards_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportGiftCards, storeId);

            // The content flags cover pages, policies, blogs and menus, including the chosen topic
            // template and blog language ids.
            model.ImportPages_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPages, storeId);
            model.TopicTemplateId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TopicTemplateId, storeId);
            model.ImportPolicies_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportPolicies, storeId);
            model.MapPoliciesToNopTopics_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MapPoliciesToNopTopics, storeId);
            model.ImportBlogs_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportBlogs, storeId);
            model.BlogLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BlogLanguageId, storeId);
            model.ImportBlogComments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportBlogComments, storeId);
            model.EmbedArticleImageInBody_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.EmbedArticleImageInBody, storeId);
            model.ImportMenus_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportMenus, storeId);

            // The two translation switches are checked separately.
            model.ImportTranslations_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportTranslations, storeId);
            model.ImportOptionTranslations_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportOptionTranslations, storeId);

            // The redirect flags decide whether RedirectsEnabled, the status code and query-string
            // handling are shown as store-specific; the redirect pages read these same settings
            // per store.
            model.ImportRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ImportRedirects, storeId);
            model.RedirectsEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectsEnabled, storeId);
            model.RedirectStatusCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectStatusCode, storeId);
            model.RedirectPreserveQueryString_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RedirectPreserveQueryString, storeId);
            model.MaterializeProductRedirects_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaterializeProductRedirects, storeId);

            // These job settings can be overridden per store, unlike the job values that are read
            // from the all-stores scope.
            model.BulkThreshold_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BulkThreshold, storeId);
            model.BulkOperationTimeoutMinutes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BulkOperationTimeoutMinutes, storeId);
            model.FailOnErrorThresholdPercent_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.FailOnErrorThresholdPercent, storeId);
            model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeId);
        }
        #endregion

        // Runs after every value and flag is set, with the same scope id used to load them.
        await PrepareListsAsync(model, storeId);

        // Each panel flag is a per-customer attribute, so every admin keeps their own collapsed
        // panels. An admin who has never collapsed a panel reads false and sees it open.
        model.HideConnectionBlock = await _genericAttributeService
            .GetAttributeAsync<bool>(currentCustomer, ShopifyMigrationDefaults.HideConnectionBlock);

        model.HideCatalogBlock = await _genericAttributeService
            .GetAttributeAsync<bool>(currentCustomer, ShopifyMigrationDefaults.HideCatalogBlock);

        model.HideCustomersBlock = await _genericAttributeService
            .GetAttributeAsync<bool>(currentCustomer, ShopifyMigrationDefaults.HideCustomersBlock);

        model.HideOrdersBlock = await _genericAttributeService
            .GetAttributeAsync<bool>(currentCustomer, ShopifyMigrationDefaults.HideOrdersBlock);

        model.HideContentBlock = await _genericAttributeService
            .GetAttributeAsync<bool>(currentCustomer, ShopifyMigrationDefaults.HideContentBlock);

        model.HideJobBlock = await _genericAttributeService
            .GetAttributeAsync<bool>(currentCustomer, ShopifyMigrationDefaults.HideJobBlock);

        model.HideDebugBlock = await _genericAttributeService
            .GetAttributeAsync<bool>(currentCustomer, ShopifyMigrationDefaults.HideDebugBlock);

        // Runs are listed for the store that GetTargetStoreIdAsync derives from the scope, which
        // need not be the scope id itself.
        await PrepareRunsAsync(model, await _migrationSettingsService.GetTargetStoreIdAsync(storeId));

        // The full path is given because the plugin's views are not in the host's default view
        // folders.
        return View("~/Plugins/MelveVo.Plugin.Misc.ShopifyMigrationToolkit/Areas/Admin/Views/Configuration.cshtml", model);
    }
}
