/*
 * Tracks one step of a run: its status, expected and actual record counters, the extract cursor
 * and bulk-operation details kept between executions, and its timing and errors.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

/// <summary>
/// Represents the state of one step of a migration run, with its persisted extract cursor.
/// </summary>
public class MigrationStep : BaseEntity
{
    public int RunId { get; set; }

    public int StepTypeId { get; set; }

    public int StatusId { get; set; }

    public int? Expected { get; set; }

    public int Extracted { get; set; }

    public int Processed { get; set; }

    public int Succeeded { get; set; }

    public int Updated { get; set; }

    public int Skipped { get; set; }

    public int Failed { get; set; }

    public string ExtractCursor { get; set; }

    public string BulkOperationId { get; set; }

    public string BulkFileUrl { get; set; }

    public DateTime? BulkFileExpiresUtc { get; set; }

    public int LastStagingId { get; set; }

    public string Message { get; set; }

    public string LastError { get; set; }

    public DateTime? StartedOnUtc { get; set; }

    public DateTime? FinishedOnUtc { get; set; }

    /// <summary>
    /// StepType and Status only cast the stored integers. An id with no matching enum member still
    /// round-trips unchanged as a cast value.
    /// </summary>
    public MigrationStepType StepType
    {
        get => (MigrationStepType)StepTypeId;
        set => StepTypeId = (int)value;
    }

    public MigrationStepStatus Status
    {
        get => (MigrationStepStatus)StatusId;
        set => StatusId = (int)value;
    }
}
