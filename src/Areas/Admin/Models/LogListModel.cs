using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// Represents a migration logs list model.
    /// </summary>
    public record LogListModel : BasePagedListModel<LogModel>;
}
