/*
 * Serves the plugin's admin settings page for the Shopify migration. PrepareListsAsync fills every
 * dropdown on the configuration model from enums, nopCommerce services and the plugin's stored
 * Shopify-to-nop location maps. The POST Configure action saves the debug settings, checks
 * ModelState, saves the remaining settings and then renders the page again through the
 * parameterless Configure overload. Helpers for debug-gated logging and for clearing cached
 * settings and connection data sit beside these.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Topics;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Services.Common;
using Nop.Services.Shipping;
using Nop.Services;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Controllers
{
    public partial class ShopifyMigrationSettingsController : BaseAdminController
    {
        #region Fields
        protected readonly FNSLogger _fnsLogger;
        protected readonly ICustomerService _customerService;
        protected readonly IDateTimeHelper _dateTimeHelper;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly ILanguageService _languageService;
        protected readonly ILocalizationService _localizationService;
        protected readonly INotificationService _notificationService;
        protected readonly ISettingService _settingService;
        protected readonly IStaticCacheManager _staticCacheManager;
        protected readonly IStoreContext _storeContext;
        protected readonly ITaxCategoryService _taxCategoryService;
        protected readonly ITopicTemplateService _topicTemplateService;
        protected readonly IWarehouseService _warehouseService;
        protected readonly IWorkContext _workContext;

        /// <summary>
        /// Plugin services: the map service supplies stored Shopify entity mappings, and the
        /// settings service loads settings and resolves which store a scope targets.
        /// </summary>
        protected readonly MigrationMapService _mapService;
        protected readonly MigrationSettingsService _migrationSettingsService;
        protected readonly MigrationRunService _runService;
        protected readonly MigrationJobRunner _jobRunner;
        #endregion Fields

        #region Private fields
        protected Models.ConnectionInfoModel _checkedConnection;
        #endregion Private fields

        #region Methods
        /// <summary>
        /// Every dependency comes in through constructor injection and is stored unchanged.
        /// </summary>
        public ShopifyMigrationSettingsController(FNSLogger fnsLogger, ICustomerService customerService, IDateTimeHelper dateTimeHelper, IGenericAttributeService genericAttributeService, ILanguageService languageService, ILocalizationService localizationService, INotificationService notificationService, ISettingService settingService, IStaticCacheManager staticCacheManager, IStoreContext storeContext, ITaxCategoryService taxCategoryService, ITopicTemplateService topicTemplateService, IWarehouseService warehouseService, IWorkContext workContext, MigrationMapService mapService, MigrationSettingsService migrationSettingsService, MigrationRunService runService, MigrationJobRunner jobRunner) 
        {
            _fnsLogger = fnsLogger;
            _customerService = customerService;
            _dateTimeHelper = dateTimeHelper;
            _genericAttributeService = genericAttributeService;
            _languageService = languageService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeContext = storeContext;
            _taxCategoryService = taxCategoryService;
            _topicTemplateService = topicTemplateService;
            _warehouseService = warehouseService;
            _workContext = workContext;

            _mapService = mapService;
            _migrationSettingsService = migrationSettingsService;
            _runService = runService;
            _jobRunner = jobRunner;
        }

        /// <summary>
        /// Settings are reloaded with scope 0 on each call, not with the current store scope, so
        /// that one showDebugInfo flag decides for every caller. When the flag is false the message
        /// is dropped without being written.
        /// </summary>
        protected async Task LogMessageAsync(string message)
        {
            var settings = await _migrationSettingsService.LoadAsync(0);
            if (settings.showDebugInfo) await _fnsLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Three caches are cleared: the setting service's own cache, the cached all-settings
        /// dictionary, and every static cache entry under the plugin's connection prefix. The last
        /// step stops cached connection data from outliving a change to the settings.
        /// </summary>
        protected async Task ClearSettingsCacheAsync()
        {
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
            await _staticCacheManager.RemoveByPrefixAsync(MelveVo.Plugin.Misc.ShopifyMigrationToolkit.ShopifyMigrationDefaults.ConnectionCachePrefix);
        }

        /// <summary>
        /// The argument only fixes the enum type, and its value does not matter. Passing false to
        /// ToSelectListAsync leaves every item unselected, and copying only Text and Value into new
        /// items keeps it that way. For example, ToListAsync(VendorMode.Manufacturer) yields one
        /// entry for each VendorMode member.
        /// </summary>
        protected static async Task<IList<SelectListItem>> ToListAsync<TEnum>(TEnum value) where TEnum : struct => 
            (await value.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();

        /// <summary>
        /// Lists are appended to, never cleared, so the model's collections must already exist and
        /// should be empty. Calling this twice on one model duplicates every entry.
        /// </summary>
        protected async Task PrepareListsAsync(ConfigurationModel model, int storeScope)
        {
            model.AvailableProductPublishModes = await ToListAsync(ProductPublishMode.AsInShopify);
            model.AvailableMatchExistingProductsBy = await ToListAsync(MatchExistingProductsBy.None);
            model.AvailableVendorModes = await ToListAsync(VendorMode.Manufacturer);
            model.AvailableProductTypeModes = await ToListAsync(ProductTypeMode.Category);
            model.AvailablePasswordModes = await ToListAsync(PasswordMode.RandomPasswordNoEmail);
            model.AvailableOrderNumberModes = await ToListAsync(OrderNumberMode.ShopifyNumber);
            model.AvailablePricesIncludeTaxModes = await ToListAsync(PricesIncludeTaxMode.Auto);
            model.AvailableUnknownCurrencyModes = await ToListAsync(UnknownCurrencyMode.UsePrimaryRate1);
            model.AvailableLogModes = await ToListAsync(MigrationLogMode.All);

            // The "0" entry stands for no tax category. Real categories follow with their numeric
            // ids as strings, so the posted value is always parseable as an int.
            model.AvailableTaxCategories.Add(new SelectListItem(await _localizationService.GetResourceAsync("Common.None"), "0"));
            foreach (var taxCategory in await _taxCategoryService.GetAllTaxCategoriesAsync())
                model.AvailableTaxCategories.Add(new SelectListItem(taxCategory.Name, taxCategory.Id.ToString()));

            model.AvailableTopicTemplates.Add(new SelectListItem(await _localizationService.GetResourceAsync("Common.Default"), "0"));
            foreach (var topicTemplate in await _topicTemplateService.GetAllTopicTemplatesAsync())
                model.AvailableTopicTemplates.Add(new SelectListItem(topicTemplate.Name, topicTemplate.Id.ToString()));

            // Like the topic templates, languages start with a "0" entry for the default. Passing
            // true to the language query also includes hidden languages.
            model.AvailableLanguages.Add(new SelectListItem(await _localizationService.GetResourceAsync("Common.Default"), "0"));
            foreach (var language in await _languageService.GetAllLanguagesAsync(true))
                model.AvailableLanguages.Add(new SelectListItem(language.Name, language.Id.ToString()));

            // Roles without a system name, plus Guests and Administrators, are left out. Each
            // item's value is the role's system name, not its id.
            foreach (var role in (await _customerService.GetAllCustomerRolesAsync(true))
                .Where(role => !string.IsNullOrEmpty(role.SystemName) && role.SystemName != NopCustomerDefaults.GuestsRoleName
                    && role.SystemName != NopCustomerDefaults.AdministratorsRoleName))
            {
                model.AvailableCustomerRoles.Add(new SelectListItem(role.Name, role.SystemName));
            }

            // A saved role that is missing from the filtered list still gets an entry, with its
            // system name as the text. For example, a stored "Administrators" value would
            // otherwise have no matching option, and the dropdown could not show what is stored.
            if (!string.IsNullOrEmpty(model.DefaultCustomerRoleSystemName)
                && !model.AvailableCustomerRoles.Any(item => item.Value == model.DefaultCustomerRoleSystemName))
            {
                model.AvailableCustomerRoles.Add(new SelectListItem(model.DefaultCustomerRoleSystemName, model.DefaultCustomerRoleSystemName));
            }

            // The stored value is one of the two MigrationSettings constants, not a number typed
            // by the user.
            model.AvailableQuantityNames.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShopifyMigrationToolkit.Settings.StorefrontOutOfStockQuantityName.Zero"), MigrationSettings.StorefrontOutOfStockZero));
            model.AvailableQuantityNames.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShopifyMigrationToolkit.Settings.StorefrontOutOfStockQuantityName.Negative"), MigrationSettings.StorefrontOutOfStockNegative));

            model.AvailableRedirectStatusCodes.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShopifyMigrationToolkit.Settings.RedirectStatusCode.Moved"), MigrationSettings.RedirectStatusCodeMoved));
            model.AvailableRedirectStatusCodes.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShopifyMigrationToolkit.Settings.RedirectStatusCode.Temporary"), MigrationSettings.RedirectStatusCodeTemporary));

            // An empty string means no default location.
            model.AvailableLocations.Add(new SelectListItem(await _localizationService.GetResourceAsync("Common.NotSet"), string.Empty));
            // Locations are read for the store that the scope resolves to, not for the raw scope
            // id.
            var targetStoreId = await _migrationSettingsService.GetTargetStoreIdAsync(storeScope);
            foreach (var map in await _mapService.GetByTypeAsync(targetStoreId, ShopifyEntityType.Location))
            {
                var warehouse = await _warehouseService.GetWarehouseByIdAsync(map.NopEntityId);
                // If the mapped warehouse no longer exists, its Shopify GID is shown as the text
                // instead.
                model.AvailableLocations.Add(new SelectListItem(warehouse?.Name ?? map.ShopifyGid, map.ShopifyGid));
            }

            // As with roles, a saved GID with no mapped location is added so that the stored value
            // stays visible and selectable.
            if (!string.IsNullOrEmpty(model.DefaultWarehouseLocationGid)
                && !model.AvailableLocations.Any(item => item.Value == model.DefaultWarehouseLocationGid))
            {
                model.AvailableLocations.Add(new SelectListItem(model.DefaultWarehouseLocationGid, model.DefaultWarehouseLocationGid));
            }
        }
        #endregion Methods

        #region Methods (Configure)
        /// <summary>
        /// This overload only runs for posts that carry a "save" form value and only for users
        /// allowed to manage plugins.
        /// </summary>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            #region save debug settings

            // Debug settings are written before validation, so they persist even when the rest of
            // the form has errors.
            await SaveDebugSettingsAsync(model);

            #endregion
            #region validate model and return view with model errors if exist

            // On errors nothing else is saved. The page is rebuilt through the parameterless
            // Configure, and this request's ModelState, with its errors, still applies when that
            // view renders.
            if (!ModelState.IsValid)
                return await Configure();

            #endregion
            #region save settings and display notifications

            // The success notice is queued only after SaveSettingsAsync returns. Both the error
            // path and the success path end in the same rebuilt view.
            await SaveSettingsAsync(model);
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

            return await Configure();

            #endregion
        }
        #endregion
    }

}
