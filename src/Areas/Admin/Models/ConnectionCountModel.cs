/*
 * Describes one row of the live counts: a kind, given as a StepTypeId and a display name, with
 * either a count or an error.
 */
using Nop.Web.Framework.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// One row of the Connection Info live per-kind object counts.
/// </summary>
public record ConnectionCountModel : BaseNopModel
{
    /// <summary>The StepType this count belongs to (customer, product, order, ...)</summary>
    public int StepTypeId { get; set; }

    /// <summary>Display name for the kind</summary>
    public string Name { get; set; }

    /// <summary>Live count, or null on a per-kind error</summary>
    public int? Count { get; set; }

    /// <summary>Whether Count is a lower bound</summary>
    public bool AtLeast { get; set; }

    /// <summary>Failure reason when Count is null</summary>
    public string Error { get; set; }

    /// <summary>
    /// A plain cast with no range check. An id that matches no MigrationStepType member gives an
    /// unnamed enum value, not an exception.
    /// </summary>
    public MigrationStepType StepType => (MigrationStepType)StepTypeId;
}
