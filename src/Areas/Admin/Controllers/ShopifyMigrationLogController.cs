/*
 * Serves the admin page for browsing migration log entries. List builds the search form, taking a
 * run filter from the query string and putting an "All" choice at the head of each enum dropdown.
 * LogList answers the grid's POST: it turns the chosen local dates into a UTC range, asks
 * MigrationLogService for one page, and maps each row into a display model with localized enum
 * names and the user's local time. Both actions require the plugin-management permission.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// The run log: a search page and its grid.
/// </summary>
public class ShopifyMigrationLogController : BaseAdminController
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    /// <summary>
    /// Holds the log rows that LogList searches; the other two services only localize text and
    /// convert times for display.
    /// </summary>
    protected readonly MigrationLogService _logService;

    public ShopifyMigrationLogController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        MigrationLogService logService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _logService = logService;
    }

    /// <summary>The enum's members after an "All" item of value 0 (a member of value 0 is left out).</summary>
    protected async Task<IList<SelectListItem>> ToListAsync<TEnum>(TEnum value) where TEnum : struct
    {
        // The value passed in only fixes the enum type. false leaves no item marked selected, and
        // [0] drops the member of value 0, so the "All" item added next cannot share a value with
        // a real member. For example, ToListAsync(MigrationLogLevel.Info) yields "All" followed by
        // every non-zero level.
        var items = (await value.ToSelectListAsync(false, [0])).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        // "0" is the value the form posts back when no particular member is chosen.
        items.Insert(0, new SelectListItem(await _localizationService.GetResourceAsync("Admin.Common.All"), "0"));
        return items;
    }

    /// <summary>
    /// The method is named List, but it is routed under the action name "View", so links to this
    /// page must use "View".
    /// </summary>
    [ActionName("View")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        // A run id of 0 or below counts as no run filter, so the form opens unfiltered.
        var model = new LogSearchModel
        {
            RunId = runId is > 0 ? runId : null
        };

        model.SetGridPageSize();
        // The members passed here only select the enum type for the dropdown.
        model.AvailableStepTypes = await ToListAsync(MigrationStepType.Shop);
        model.AvailableLogLevels = await ToListAsync(MigrationLogLevel.Info);
        model.AvailableEntityTypes = await ToListAsync(ShopifyEntityType.Product);

        // The full path is given because the plugin's views are not in the host's default view
        // folders.
        return View("~/Plugins/MelveVo.Plugin.Misc.ShopifyMigrationToolkit/Areas/Admin/Views/Log/View.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> LogList(LogSearchModel searchModel)
    {
        // The current user's time zone is used to read the From and To dates as local dates.
        var timeZone = await _dateTimeHelper.GetCurrentTimeZoneAsync();
        // One day is added to the converted To date so that entries made during the chosen day
        // still fall before the bound. The grid's page number starts at 1, while the service takes
        // a zero-based index, hence Page - 1.
        var logs = await _logService.SearchAsync(
            searchModel.CreatedFrom == null ? null : _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedFrom.Value, timeZone),
            searchModel.CreatedTo == null ? null : _dateTimeHelper.ConvertToUtcTime(searchModel.CreatedTo.Value, timeZone).AddDays(1),
            searchModel.RunId,
            searchModel.StepTypeId,
            searchModel.LogLevelId,
            searchModel.EntityTypeId,
            searchModel.SearchText,
            searchModel.Page - 1,
            searchModel.PageSize);

        // StepType and EntityType are localized only when their id is above 0; otherwise they stay
        // null and the cell is left blank. The log level is always localized, and the UTC creation
        // time is converted to the user's time.
        var model = await new LogListModel().PrepareToGridAsync(searchModel, logs, () =>
            logs.SelectAwait(async log => new LogModel
            {
                Id = log.Id,
                RunId = log.RunId,
                StepTypeId = log.StepTypeId,
                StepType = log.StepTypeId > 0 ? await _localizationService.GetLocalizedEnumAsync((MigrationStepType)log.StepTypeId) : null,
                LogLevelId = log.LogLevelId,
                LogLevel = await _localizationService.GetLocalizedEnumAsync((MigrationLogLevel)log.LogLevelId),
                EntityTypeId = log.EntityTypeId,
                EntityType = log.EntityTypeId > 0 ? await _localizationService.GetLocalizedEnumAsync((ShopifyEntityType)log.EntityTypeId) : null,
                ShopifyGid = log.ShopifyGid,
                NopEntityId = log.NopEntityId,
                Message = log.Message,
                Details = log.Details,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(log.CreatedOnUtc, DateTimeKind.Utc)
            }));

        // The grid reads this JSON directly.
        return Json(model);
    }
}
