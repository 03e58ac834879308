/*
 * Holds one extracted Shopify record as JSON for a run and step until it is loaded, after which
 * the nopCommerce id or the error is written back. StepType, EntityType and Status are typed views
 * over the integer columns, each cast both ways, so the stored ids are the only state.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

/// <summary>
/// Represents one extracted Shopify record waiting to be loaded.
/// </summary>
public class MigrationStaging : BaseEntity
{
    public int RunId { get; set; }

    public int StepTypeId { get; set; }

    public int EntityTypeId { get; set; }

    public string ShopifyGid { get; set; }

    public string ParentGid { get; set; }

    public int SortOrder { get; set; }

    public string Json { get; set; }

    public int StatusId { get; set; }

    public int NopEntityId { get; set; }

    public string Error { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public MigrationStepType StepType
    {
        get => (MigrationStepType)StepTypeId;
        set => StepTypeId = (int)value;
    }

    public ShopifyEntityType EntityType
    {
        get => (ShopifyEntityType)EntityTypeId;
        set => EntityTypeId = (int)value;
    }

    public StagingStatus Status
    {
        get => (StagingStatus)StatusId;
        set => StatusId = (int)value;
    }
}
