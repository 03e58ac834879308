/*
 * Filter form for the map list, with store, entity kind, run and free text, plus the dropdown
 * options for the first two.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// Search model for the map list
    /// </summary>
    public record MapSearchModel : BaseSearchModel
    {
        #region Ctor
        /// <summary>
        /// Both option lists start empty rather than null, so code filling the dropdowns can call
        /// Add at once.
        /// </summary>
        public MapSearchModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableEntityTypes = new List<SelectListItem>();
        }

        #endregion
        #region Properties
        /// <summary>
        /// Plain int, so a store value that is not submitted binds as 0.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Search.Store")]
        public int StoreId { get; set; }
        public IList<SelectListItem> AvailableStores { get; set; }

        /// <summary>Zero or less: all kinds</summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Search.EntityType")]
        public int EntityTypeId { get; set; }
        public IList<SelectListItem> AvailableEntityTypes { get; set; }

        /// <summary>
        /// Nullable, so an empty field binds to null rather than 0, unlike StoreId and
        /// EntityTypeId.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Search.RunId")]
        public int? RunId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Search.SearchText")]
        public string SearchText { get; set; }

        #endregion
    }
}
