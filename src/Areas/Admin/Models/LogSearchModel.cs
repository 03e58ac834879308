/*
 * Holds the filter values from the migration log search form, on top of the paging state inherited
 * from BaseSearchModel. The date range and run id are nullable, so a blank field leaves that
 * filter unset. Step type, log level and entity type are plain ints, each paired with a list of
 * select items for its dropdown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// Represents a migration log search model.
    /// </summary>
    public record LogSearchModel : BaseSearchModel
    {
        #region Ctor

        public LogSearchModel()
        {
            // The three lists start empty rather than null, so code filling the dropdowns can add
            // items without a null check.
            AvailableStepTypes = new List<SelectListItem>();
            AvailableLogLevels = new List<SelectListItem>();
            AvailableEntityTypes = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.Search.CreatedFrom")]
        [UIHint("DateNullable")]
        public DateTime? CreatedFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.Search.CreatedTo")]
        [UIHint("DateNullable")]
        public DateTime? CreatedTo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.Search.RunId")]
        [UIHint("Int32Nullable")]
        public int? RunId { get; set; }

        /// <summary>
        /// Unlike RunId this is a non-nullable int, so a form that posts no value binds it as 0.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.Search.StepType")]
        public int StepTypeId { get; set; }

        public IList<SelectListItem> AvailableStepTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.Search.LogLevel")]
        public int LogLevelId { get; set; }

        public IList<SelectListItem> AvailableLogLevels { get; set; }

        /// <summary>
        /// The value is chosen from AvailableEntityTypes, just as StepTypeId and LogLevelId use
        /// their own lists.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.Search.EntityType")]
        public int EntityTypeId { get; set; }

        public IList<SelectListItem> AvailableEntityTypes { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.Search.SearchText")]
        public string SearchText { get; set; }
        #endregion

    }
}
