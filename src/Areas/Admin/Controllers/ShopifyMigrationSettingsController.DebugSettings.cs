/*
 * Saves only the debug-info flag from the submitted form, at store level 0, whatever store scope
 * is active in the admin.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Caching;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Controllers
{
    public partial class ShopifyMigrationSettingsController : BaseAdminController
    {
        protected async Task SaveDebugSettingsAsync(ConfigurationModel model)
        {
            // Store 0 is both loaded and written, so the flag is kept as one value at store 0 and
            // not per store.
            var migrationSettings = await _migrationSettingsService.LoadAsync(0);
            migrationSettings.showDebugInfo = model.showDebugInfo;
            // The save's own cache clearing is switched off; ClearSettingsCacheAsync runs once
            // afterwards instead.
            await _settingService.SaveSettingAsync(migrationSettings, x => x.showDebugInfo, 0, false);
            await ClearSettingsCacheAsync();
        }
    }
}
