using Nop.Core;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

/// <summary>
/// Represents one migration run (normal, dry run, undo or clear) of a store.
/// </summary>
public class MigrationRun : BaseEntity
{
    public int StoreId { get; set; }

    public int StatusId { get; set; }

    public int ModeId { get; set; }

    public string ShopDomain { get; set; }

    /// <summary>
    /// Gets or sets the settings snapshot of the run (undo runs also carry their undo options)
    /// </summary>
    public string OptionsJson { get; set; }

    /// <summary>
    /// Gets or sets the comma-separated step types selected for the run
    /// </summary>
    public string SelectedSteps { get; set; }

    public string SummaryJson { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime? StartedOnUtc { get; set; }

    public DateTime? FinishedOnUtc { get; set; }

    public DateTime? HeartbeatUtc { get; set; }

    public string LastError { get; set; }

    public string MachineName { get; set; }

    public bool PauseRequested { get; set; }

    public bool CancelRequested { get; set; }

    public int CurrentStepTypeId { get; set; }

    public MigrationRunStatus Status
    {
        get => (MigrationRunStatus)StatusId;
        set => StatusId = (int)value;
    }

    public MigrationRunMode Mode
    {
        get => (MigrationRunMode)ModeId;
        set => ModeId = (int)value;
    }
}
