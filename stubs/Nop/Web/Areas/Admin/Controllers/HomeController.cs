// Stand-in for nopCommerce's admin home page: the plug-ins with the links to their configuration pages.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Plugins;

namespace Nop.Web.Areas.Admin.Controllers;

public partial class HomeController : BaseAdminController
{
    protected readonly IPluginService _pluginService;

    public HomeController(IPluginService pluginService)
    {
        _pluginService = pluginService;
    }

    public virtual async Task<IActionResult> Index() => View(await _pluginService.GetPluginsAsync<IPlugin>(LoadPluginsMode.All));
}
