// Stand-in for nopCommerce's admin home page: the plug-ins with the links to their configuration pages and their install buttons.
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

    /// <summary>
    /// The stub's admin home page lists every plug-in, whereas nopCommerce's admin home page shows
    /// its dashboard and lists plug-ins on a page of their own.
    /// </summary>
    public virtual async Task<IActionResult> Index() => View(await _pluginService.GetPluginsAsync<IPlugin>(LoadPluginsMode.All));

    [HttpPost]
    public virtual async Task<IActionResult> Install(string systemName)
    {
        await _pluginService.InstallPluginAsync(await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.All));
        return RedirectToAction(nameof(Index));
    }

    [HttpPost]
    public virtual async Task<IActionResult> Uninstall(string systemName)
    {
        await _pluginService.UninstallPluginAsync(await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName, LoadPluginsMode.All));
        return RedirectToAction(nameof(Index));
    }
}
