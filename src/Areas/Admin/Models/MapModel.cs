/*
 * View model for one row of the map list. It links a Shopify record to the nopCommerce entity it
 * became, with the ids, links and facts a grid row shows.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// One map row: a Shopify record and the nopCommerce entity it was migrated to
    /// </summary>
    public record MapModel : BaseNopEntityModel
    {
        /// <summary>
        /// Raw numeric kind kept beside the display text in EntityType; it has no display-name
        /// attribute, unlike the labeled fields.
        /// </summary>
        public int EntityTypeId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Fields.EntityType")]
        public string EntityType { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Fields.ShopifyGid")]
        public string ShopifyGid { get; set; }

        /// <summary>
        /// Typed long, wider than the int ids on the nopCommerce side, and held beside the string
        /// ShopifyGid.
        /// </summary>
        public long ShopifyLegacyId { get; set; }

        public string ShopifyAdminUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Fields.Handle")]
        public string Handle { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Fields.NopEntityName")]
        public string NopEntityName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Fields.NopEntityId")]
        public int NopEntityId { get; set; }

        /// <summary>
        /// Edit link for the nopCommerce entity; like ShopifyAdminUrl, it has no display name.
        /// </summary>
        public string NopEditUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Fields.CreatedByPlugin")]
        public bool CreatedByPlugin { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Fields.StoreName")]
        public string StoreName { get; set; }

        /// <summary>
        /// Id of the run that wrote this map row.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Fields.RunId")]
        public int RunId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Map.Fields.UpdatedOn")]
        public DateTime UpdatedOn { get; set; }
    }
}
