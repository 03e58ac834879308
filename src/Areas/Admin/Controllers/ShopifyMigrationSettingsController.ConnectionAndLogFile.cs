/*
 * Handles three admin actions of the plugin's configuration page: testing the Shopify connection
 * with freshly saved settings, clearing the log file, and downloading the log file. Each outcome
 * is reported through the notification service as a localized resource text filled in with
 * string.Format. The connection check saves the debug flag and then the settings, and loads them
 * again for the active store scope, so the test uses what was just submitted. The two log actions
 * go through _fnsLogger; clearing redirects back to the debug panel, and a failed download
 * redirects to the logs view.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

using Microsoft.AspNetCore.Mvc;

using Nop.Core;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Controllers;

public partial class ShopifyMigrationSettingsController : BaseAdminController {
    /// <summary>
    /// Bound to the Configure form's POST only when the submit carries the check-connection value,
    /// so it shares that form with the plain save.
    /// </summary>
    [HttpPost, ActionName("Configure")]
    [FormValueRequired("check-connection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> CheckConnection(ConfigurationModel model) {
        // The debug flag is saved before validation, so toggling it takes effect even when the
        // rest of the form is invalid and the page is shown again.
        await SaveDebugSettingsAsync(model);
        if (!ModelState.IsValid) {
            return await Configure();
        }
        await SaveSettingsAsync(model);
        // Settings are read back from storage rather than taken from the model, so the check runs
        // against the values just stored for the active scope.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _migrationSettingsService.LoadAsync(storeScope);
        // The result is kept in the _checkedConnection field rather than a local, and the
        // request's abort token lets a closed request end the check early.
        _checkedConnection = await _migrationSettingsService.CheckConnectionAsync(settings, await _migrationSettingsService.GetTargetStoreIdAsync(storeScope), HttpContext.RequestAborted);
        if (_checkedConnection.Success) {
            _notificationService.SuccessNotification(string.Format(await _localizationService.GetResourceAsync($"{ShopifyMigrationDefaults.ResourcePrefix}CheckConnection.Success"), _checkedConnection.ShopName, _checkedConnection.ShopDomain));
        } else {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync($"{ShopifyMigrationDefaults.ResourcePrefix}CheckConnection.Failure"), _checkedConnection.Error));
        }
        return await Configure();
    }
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearLogFile()
    {
        // The logger reports failure as an error text; a null or empty result means the file was
        // cleared.
        var error = await _fnsLogger.ClearLogFileAsync();
        if (string.IsNullOrEmpty(error))
        {
             _notificationService.SuccessNotification(await _localizationService.GetResourceAsync($"{ShopifyMigrationDefaults.ResourcePrefix}Fields.ZENDATRA.ClearLogFile.Success"));
        }
        else
        {
             _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync($"{ShopifyMigrationDefaults.ResourcePrefix}Fields.ZENDATRA.ClearLogFile.Error"), error));
        }

        // The last argument is the URL fragment, so the browser lands on the debug panel of the
        // configuration page.
        return RedirectToAction("Configure", ShopifyMigrationDefaults.ConfigurationControllerName, new { area = "Admin" }, "pnlZENDATRADebug");
    }
    
    /// <summary>
    /// No HttpPost attribute, so a plain link can fetch the file.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> GetLogFile()
    {
        // Three outcomes: bytes present gives a download, no bytes and no error is treated as not
        // found, and an error text means reading failed.
        var (logFile, error) = await _fnsLogger.ReadAllBytesAsync();
        if (logFile != null)
        {
            return File(logFile, MimeTypes.TextPlain, _fnsLogger.GetFileName());
        }

        if (string.IsNullOrEmpty(error))
        {
            _notificationService.WarningNotification(await _localizationService.GetResourceAsync($"{ShopifyMigrationDefaults.ResourcePrefix}Fields.ZENDATRA.GetLogFile.NotFound"));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync($"{ShopifyMigrationDefaults.ResourcePrefix}Fields.ZENDATRA.GetLogFile.Error"), error));
        }

        // Only the paths without bytes reach this redirect, and they go to the logs view rather
        // than the configuration page.
        return RedirectToAction("View", ShopifyMigrationDefaults.LogsControllerName, new { area = "Admin" });
    }
}
