using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// List model for redirects
    /// </summary>
    public record RedirectListModel : BasePagedListModel<RedirectModel>
    {
    }
}
