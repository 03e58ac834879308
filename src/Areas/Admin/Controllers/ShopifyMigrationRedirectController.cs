/*
 * Backs the admin pages for storefront redirect rows. List and RedirectList build the search form
 * and fill the grid one page at a time; each row shows its store name, its localized kind and,
 * when it is tied to an entity, that entity's current path. TestPath resolves a typed path and
 * query through MigrationRedirectService without touching the row. Create and Edit share
 * PrepareModelAsync for the form's lists and SaveAsync for the duplicate-path check and the write.
 * DeleteSelected and RefreshTargets act on many rows at once. Every action requires the
 * plugin-management permission.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Services;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// The storefront redirects: a search page and its grid, a path test, add, edit, delete and refresh of entity targets.
/// </summary>
public class ShopifyMigrationRedirectController : BaseAdminController
{
    /// <summary>
    /// Prefix for the List and Edit views, joined with the file name at each View call.
    /// </summary>
    protected const string ViewsPath = "~/Plugins/MelveVo.Plugin.Misc.ShopifyMigrationToolkit/Areas/Admin/Views/Redirect/";

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreContext _storeContext;
    protected readonly IStoreService _storeService;
    protected readonly MigrationRedirectService _redirectService;
    /// <summary>
    /// Reads the redirect settings per store: whether redirects are enabled, the default status
    /// code, and whether the query string is preserved.
    /// </summary>
    protected readonly MigrationSettingsService _settingsService;

    public ShopifyMigrationRedirectController(IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreContext storeContext,
        IStoreService storeService,
        MigrationRedirectService redirectService,
        MigrationSettingsService settingsService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeContext = storeContext;
        _storeService = storeService;
        _redirectService = redirectService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Builds the key from the plugin's resource prefix, for example T("Saved") looks up prefix +
    /// "Redirects.Saved".
    /// </summary>
    protected Task<string> T(string key) => _localizationService.GetResourceAsync(ShopifyMigrationDefaults.ResourcePrefix + "Redirects." + key);

    /// <summary>
    /// The select lists are not posted back with the form, so this runs on every render of Edit,
    /// including the redisplay after a failed save.
    /// </summary>
    protected async Task<RedirectModel> PrepareModelAsync(RedirectModel model)
    {
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        // Status 0 means the row has no code of its own; TestPath shows that such a row answers
        // with the store's RedirectStatusCode setting.
        model.AvailableStatusCodes.Add(new SelectListItem(await _localizationService.GetResourceAsync("Common.Default"), "0"));
        model.AvailableStatusCodes.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShopifyMigrationToolkit.Settings.RedirectStatusCode.Moved"), MigrationSettings.RedirectStatusCodeMoved));
        model.AvailableStatusCodes.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.MelveVo.ShopifyMigrationToolkit.Settings.RedirectStatusCode.Temporary"), MigrationSettings.RedirectStatusCodeTemporary));

        return model;
    }

    /// <summary>Saves the form onto the row unless the store already has a redirect for the path; then the form comes back with the message.</summary>
    protected async Task<IActionResult> SaveAsync(RedirectModel model, MigrationRedirect redirect)
    {
        // The row's own id is passed so an edited row does not clash with itself; a new row has id
        // 0. On a clash nothing is written, and the form is shown again with the posted values and
        // an error on SourcePath.
        if (await _redirectService.PathExistsAsync(model.StoreId, model.SourcePath, redirect.Id))
        {
            ModelState.AddModelError(nameof(RedirectModel.SourcePath), await T("PathExists"));
            return View(ViewsPath + "Edit.cshtml", await PrepareModelAsync(model));
        }

        // Only the form fields are copied, so Kind, RunId, CreatedOnUtc and the hit counters keep
        // whatever the row already had.
        redirect.StoreId = model.StoreId;
        redirect.SourcePath = model.SourcePath;
        redirect.TargetUrl = model.TargetUrl;
        redirect.StatusCode = model.StatusCode;
        redirect.IsActive = model.IsActive;
        // Clearing FollowEntity unlinks the row from its entity, so RefreshTargets stops rewriting
        // its target. When FollowEntity is left on, the existing link is kept, because the form
        // never sets a new one.
        if (!model.FollowEntity)
        {
            redirect.NopEntityName = null;
            redirect.NopEntityId = 0;
        }

        // Id 0 marks a row built by Create; any other id is a row loaded by Edit.
        if (redirect.Id == 0)
            await _redirectService.InsertAsync(redirect);
        else
            await _redirectService.UpdateAsync(redirect);

        _notificationService.SuccessNotification(await T("Saved"));
        // Sends the browser back to the list after a successful save, so reloading the page does
        // not post the form again.
        return RedirectToAction("List");
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List()
    {
        // KindId starts at -1, the "All" value, because 0 is the Manual kind. RedirectsEnabled is
        // read for the active scope so the page can show whether redirects are on.
        var model = new RedirectSearchModel
        {
            KindId = -1,
            RedirectsEnabled = (await _settingsService.LoadAsync(await _storeContext.GetActiveStoreScopeConfigurationAsync())).RedirectsEnabled
        };

        model.SetGridPageSize();
        // No kind is excluded here, unlike the log page, because the member of value 0 (Manual) is
        // a real choice.
        model.AvailableKinds = (await RedirectKind.Manual.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableKinds.Insert(0, new SelectListItem(await _localizationService.GetResourceAsync("Admin.Common.All"), "-1"));

        // Store "0" means all stores; RedirectList turns any id of 0 or below into no store
        // filter.
        model.AvailableStores.Add(new SelectListItem(await _localizationService.GetResourceAsync("Admin.Common.All"), "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
            model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));

        return View(ViewsPath + "List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RedirectList(RedirectSearchModel searchModel)
    {
        // Kind 0 is Manual, so "all kinds" is -1.
        var redirects = await _redirectService.SearchAsync(
            searchModel.StoreId <= 0 ? null : searchModel.StoreId,
            searchModel.KindId < 0 ? null : searchModel.KindId,
            searchModel.RunId,
            searchModel.SearchText,
            searchModel.Page - 1,
            searchModel.PageSize);

        // Store names are loaded once per request. A row whose store id is not in the list gets a
        // null name from GetValueOrDefault.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        // CurrentTarget is looked up only for rows with an entity id above 0, which costs one
        // lookup per such row on the page. LastHit stays null for a row that has never been hit.
        var model = await new RedirectListModel().PrepareToGridAsync(searchModel, redirects, () =>
            redirects.SelectAwait(async redirect => new RedirectModel
            {
                Id = redirect.Id,
                StoreId = redirect.StoreId,
                StoreName = stores.GetValueOrDefault(redirect.StoreId),
                KindId = redirect.KindId,
                Kind = await _localizationService.GetLocalizedEnumAsync(redirect.Kind),
                SourcePath = redirect.SourcePath,
                TargetUrl = redirect.TargetUrl,
                CurrentTarget = redirect.NopEntityId > 0 ? await _redirectService.GetEntityPathAsync(redirect.NopEntityName, redirect.NopEntityId) : null,
                NopEntityName = redirect.NopEntityName,
                NopEntityId = redirect.NopEntityId,
                StatusCode = redirect.StatusCode,
                IsActive = redirect.IsActive,
                HitCount = redirect.HitCount,
                LastHit = redirect.LastHitUtc == null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(redirect.LastHitUtc.Value, DateTimeKind.Utc),
                RunId = redirect.RunId,
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(redirect.CreatedOnUtc, DateTimeKind.Utc)
            }));

        return Json(model);
    }

    /// <summary>What the storefront would answer for the path, as the redirect middleware finds and builds it (the hit is not counted).</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> TestPath(RedirectSearchModel searchModel)
    {
        // Without a chosen store the test runs against the current store, since a redirect always
        // belongs to one store.
        var storeId = searchModel.StoreId > 0 ? searchModel.StoreId : (await _storeContext.GetCurrentStoreAsync()).Id;
        var settings = await _settingsService.LoadAsync(storeId);
        // Splits at the first '?' only, so "/a?b=1?c" gives the path "/a" and the query "?b=1?c".
        // Empty input gives an empty path and no query.
        var parts = (searchModel.TestPath ?? string.Empty).Split('?', 2);
        var queryString = parts.Length > 1 ? new QueryString("?" + parts[1]) : QueryString.Empty;

        // The language prefix is taken off before the lookup and handed to BuildTargetUrl, so the
        // target keeps the same prefix.
        var (languagePrefix, path) = await _redirectService.SplitLanguagePrefixAsync(parts[0], storeId);
        // The parsed query is passed along so that rows matching on query values can be found.
        var match = await _redirectService.FindAsync(storeId, path, new QueryCollection(QueryHelpers.ParseQuery(queryString.Value)));
        if (match == null)
            return Json(new { Message = await T("Test.None") });

        var targetUrl = MigrationRedirectService.BuildTargetUrl(match, languagePrefix, queryString, settings.RedirectPreserveQueryString);
        // A row's own status code wins; 0 falls back to the store's setting.
        var statusCode = match.StatusCode > 0 ? match.StatusCode : settings.RedirectStatusCode;

        return Json(new { TargetUrl = targetUrl, StatusCode = statusCode, Message = string.Format(await T("Test.Result"), statusCode, targetUrl) });
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create()
    {
        // A new redirect starts as active.
        return View(ViewsPath + "Edit.cshtml", await PrepareModelAsync(new RedirectModel { IsActive = true }));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Create(RedirectModel model)
    {
        // Rows created by hand are Manual, belong to no run (RunId 0) and are stamped with the
        // current UTC time.
        return await SaveAsync(model, new MigrationRedirect { Kind = RedirectKind.Manual, RunId = 0, CreatedOnUtc = DateTime.UtcNow });
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(int id)
    {
        // An unknown id sends the user back to the list instead of showing an error.
        var redirect = await _redirectService.GetByIdAsync(id);
        if (redirect == null)
            return RedirectToAction("List");

        return View(ViewsPath + "Edit.cshtml", await PrepareModelAsync(new RedirectModel
        {
            Id = redirect.Id,
            StoreId = redirect.StoreId,
            SourcePath = redirect.SourcePath,
            TargetUrl = redirect.TargetUrl,
            KindId = redirect.KindId,
            Kind = await _localizationService.GetLocalizedEnumAsync(redirect.Kind),
            NopEntityName = redirect.NopEntityName,
            NopEntityId = redirect.NopEntityId,
            FollowEntity = redirect.NopEntityId > 0,
            StatusCode = redirect.StatusCode,
            IsActive = redirect.IsActive
        }));
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Edit(RedirectModel model)
    {
        // The row is loaded again from storage so that fields absent from the form survive the
        // save.
        var redirect = await _redirectService.GetByIdAsync(model.Id);
        if (redirect == null)
            return RedirectToAction("List");

        return await SaveAsync(model, redirect);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
    {
        // An empty or missing selection returns 204 without calling the service.
        if (selectedIds == null || !selectedIds.Any())
            return NoContent();

        await _redirectService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    /// <summary>Recomputes the target URLs of the rows that point at an entity (of the searched store, or all) and tells how many changed.</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> RefreshTargets(RedirectSearchModel searchModel)
    {
        // A store id of 0 or below refreshes every store. The count of changed rows is put into
        // the notification.
        var updated = await _redirectService.RefreshTargetsAsync(searchModel.StoreId <= 0 ? null : searchModel.StoreId);
        _notificationService.SuccessNotification(string.Format(await T("TargetsRefreshed"), updated));

        return RedirectToAction("List");
    }
}
