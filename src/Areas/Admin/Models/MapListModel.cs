using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// List model for map rows
    /// </summary>
    public record MapListModel : BasePagedListModel<MapModel>
    {
    }
}
