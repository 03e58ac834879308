/*
 * Registers one named controller route, so the plug-in's configuration URL reaches the Configure
 * action of ShopifyMigrationSettings in the Admin area.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Infrastructure;

/// <summary>
/// Maps the configuration route onto the Admin area's settings page.
/// </summary>
public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(ShopifyMigrationDefaults.ConfigurationRouteName, "Admin/ShopifyMigrationSettings/Configure",
            new { controller = "ShopifyMigrationSettings", action = "Configure", area = "Admin" });
    }

    /// <summary>
    /// Priority 0 leaves this route in the default order among route providers.
    /// </summary>
    public int Priority => 0;
}
