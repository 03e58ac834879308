// Stand-in for nopCommerce's admin settings controller: only the store scope choice the plug-in's settings pages read.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Stores;

namespace Nop.Web.Areas.Admin.Controllers;

public partial class SettingController : BaseAdminController
{
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IStoreService _storeService;
    protected readonly IWorkContext _workContext;

    public SettingController(IGenericAttributeService genericAttributeService, IStoreService storeService, IWorkContext workContext)
    {
        _genericAttributeService = genericAttributeService;
        _storeService = storeService;
        _workContext = workContext;
    }

    /// <summary>Keeps the store (0: all stores) whose settings the admin edits, then goes back to the local returnUrl.</summary>
    public virtual async Task<IActionResult> ChangeStoreScopeConfiguration(int storeid, string returnUrl = "")
    {
        if (storeid == 0 || await _storeService.GetStoreByIdAsync(storeid) != null)
        {
            await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(),
                NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute, storeid);
        }

        if (string.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl))
            return RedirectToAction("Index", "Home", new { area = "Admin" });

        return Redirect(returnUrl);
    }
}
