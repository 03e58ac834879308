/*
 * View models for the job block. RunModel describes one migration run, with localized mode and
 * status next to their numeric ids, and holds RunStepModel rows with per-step counters.
 * PrepareRunsAsync in the settings controller fills both, converting times to user time and
 * picking each step's message.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models
{
    /// <summary>
    /// One migration run of the job block, with its steps
    /// </summary>
    public record RunModel : BaseNopEntityModel
    {
        /// <summary>
        /// Steps starts as an empty list, so PrepareRunsAsync can add rows without a null check.
        /// </summary>
        public RunModel()
        {
            Steps = new List<RunStepModel>();
        }

        /// <summary>
        /// The numeric id sits beside the localized Mode text and has no display name; StatusId
        /// pairs with Status the same way.
        /// </summary>
        public int ModeId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Mode")]
        public string Mode { get; set; }

        public int StatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Status")]
        public string Status { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.CreatedOn")]
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Null when the run has no finish time.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.FinishedOn")]
        public DateTime? FinishedOn { get; set; }

        public string LastError { get; set; }

        /// <summary>
        /// PauseRequested and CancelRequested are copied from the run; PauseRun and CancelRun set
        /// them through RequestAsync only while the run is Running.
        /// </summary>
        public bool PauseRequested { get; set; }

        public bool CancelRequested { get; set; }

        public IList<RunStepModel> Steps { get; set; }
    }

    /// <summary>
    /// One step of a migration run: its status and counts
    /// </summary>
    public record RunStepModel : BaseNopModel
    {
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Step")]
        public string StepType { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Status")]
        public string Status { get; set; }

        /// <summary>
        /// Nullable, unlike the other counters, so a step can lack an expected total.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Expected")]
        public int? Expected { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Extracted")]
        public int Extracted { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Processed")]
        public int Processed { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Succeeded")]
        public int Succeeded { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Updated")]
        public int Updated { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Skipped")]
        public int Skipped { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Failed")]
        public int Failed { get; set; }

        /// <summary>
        /// Holds the step's last error when it has one, otherwise its plain message.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Runs.Message")]
        public string Message { get; set; }
    }
}
