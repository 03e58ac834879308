/*
 * Carries one migration log entry to the admin views as a record built on the nopCommerce base
 * entity model. Properties with a caption take it from a localized resource key through
 * NopResourceDisplayName. The three integer Id properties have no caption and sit beside the text
 * properties of the same name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// Represents a migration log record model.
    /// </summary>
    public record LogModel : BaseNopEntityModel
    {
        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.RunId")]
        public int RunId { get; set; }
        
        /// <summary>
        /// This numeric id has no display attribute and is kept next to StepType. The same pattern
        /// repeats for LogLevelId and EntityTypeId below.
        /// </summary>
        public int StepTypeId { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.StepType")]
        public string StepType { get; set; }
        
        public int LogLevelId { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.LogLevel")]
        public string LogLevel { get; set; }
        
        public int EntityTypeId { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.EntityType")]
        public string EntityType { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.ShopifyGid")]
        public string ShopifyGid { get; set; }
        
        /// <summary>
        /// This is a non-nullable int, so it reads 0 whenever no value is assigned.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.NopEntityId")]
        public int NopEntityId { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.Message")]
        public string Message { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.Details")]
        public string Details { get; set; }
        
        /// <summary>
        /// The value is shown as stored; no time zone conversion happens in this model.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Log.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        #endregion
    }
}
