/*
 * Carries one redirect for the admin pages: the path to match, the target URL, the status code,
 * the active flag, hit statistics and the run it belongs to. Numeric keys such as StoreId, KindId
 * and StatusCode sit beside display text or select-list options, so one record can serve both
 * editing and listing. The constructor gives both option lists empty instances, so they are not
 * null until they are filled or replaced.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using FluentValidation;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// Model representing a single redirect
    /// </summary>
    public record RedirectModel : BaseNopEntityModel
    {
        #region Ctor

        /// <summary>
        /// Both option lists start empty rather than null, so code that adds items to them or
        /// enumerates them needs no null check on a new instance.
        /// </summary>
        public RedirectModel()
        {
            AvailableStores = new List<SelectListItem>();
            AvailableStatusCodes = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// StoreId holds the chosen value, and AvailableStores holds the choices offered for it,
        /// each SelectListItem carrying a value and its display text.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.StoreId")]
        public int StoreId { get; set; }
        public IList<SelectListItem> AvailableStores { get; set; }

        public string StoreName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.SourcePath")]
        public string SourcePath { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.TargetUrl")]
        public string TargetUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.CurrentTarget")]
        public string CurrentTarget { get; set; }

        /// <summary>
        /// KindId is the numeric value and Kind is a separate string for showing it. Nothing here
        /// keeps the two in step, so code that sets one must also set the other.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.Kind")]
        public int KindId { get; set; }
        public string Kind { get; set; }

        /// <summary>
        /// NopEntityName and NopEntityId together identify a linked entity, and only the name
        /// carries a display resource.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.NopEntity")]
        public string NopEntityName { get; set; }
        public int NopEntityId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.FollowEntity")]
        public bool FollowEntity { get; set; }

        /// <summary>
        /// StatusCode is a plain int with no limit on its range here, and AvailableStatusCodes
        /// supplies the options offered for it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.StatusCode")]
        public int StatusCode { get; set; }
        public IList<SelectListItem> AvailableStatusCodes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.IsActive")]
        public bool IsActive { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.HitCount")]
        public int HitCount { get; set; }

        /// <summary>
        /// LastHit is nullable, so a redirect can have no recorded hit time, while CreatedOn always
        /// holds a value.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.LastHit")]
        public DateTime? LastHit { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.RunId")]
        public int RunId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Redirects.Fields.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        #endregion
    }
}
