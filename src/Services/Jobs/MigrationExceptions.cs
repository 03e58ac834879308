namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;

/// <summary>The administrator cancelled the run.</summary>
public class MigrationCancelledException : OperationCanceledException
{
    public MigrationCancelledException() : base("The run was cancelled.")
    {
    }
}

/// <summary>The administrator paused the run.</summary>
public class MigrationPausedException : Exception
{
    public MigrationPausedException() : base("The run was paused.")
    {
    }
}

/// <summary>The step stops as failed.</summary>
public class MigrationStepAbortedException : Exception
{
    public MigrationStepAbortedException(string message) : base(message)
    {
    }
}

/// <summary>The step is skipped, with the reason.</summary>
public class MigrationStepSkippedException : Exception
{
    public MigrationStepSkippedException(string message) : base(message)
    {
    }
}
