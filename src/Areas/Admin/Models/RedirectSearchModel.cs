/*
 * Holds the filters for searching redirects, which are store, kind, an optional run and free text,
 * plus a path to test and a flag for whether redirects are enabled. Paging values come from
 * BaseSearchModel.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// Search model for the redirects list
    /// </summary>
    public record RedirectSearchModel : BaseSearchModel
    {
        #region Ctor
        /// <summary>
        /// The store and kind option lists start empty rather than null.
        /// </summary>
        public RedirectSearchModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableKinds = new List<SelectListItem>();
        }

        #endregion
        #region Properties
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Search.Store")]
        public int StoreId { get; set; }
        public IList<SelectListItem> AvailableStores { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Search.Kind")]
        public int KindId { get; set; }
        public IList<SelectListItem> AvailableKinds { get; set; }

        /// <summary>
        /// RunId is nullable, unlike StoreId and KindId, so an unset run can be told apart from a
        /// run id of 0.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Search.RunId")]
        public int? RunId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Search.SearchText")]
        public string SearchText { get; set; }

        /// <summary>
        /// TestPath sits beside the filters and carries a single path string.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Test.Path")]
        public string TestPath { get; set; }

        public bool RedirectsEnabled { get; set; }

        #endregion
    }
}
