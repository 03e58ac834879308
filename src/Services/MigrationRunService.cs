using LinqToDB;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Keeps migration runs and their steps.
/// </summary>
public class MigrationRunService
{
    protected readonly IRepository<MigrationRun> _runRepository;
    protected readonly IRepository<MigrationStep> _stepRepository;

    public MigrationRunService(IRepository<MigrationRun> runRepository, IRepository<MigrationStep> stepRepository)
    {
        _runRepository = runRepository;
        _stepRepository = stepRepository;
    }

    /// <summary>Tells whether the step is among the run's selected steps.</summary>
    public static bool HasStep(MigrationRun run, MigrationStepType stepType) =>
        (run.SelectedSteps ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(step => Enum.TryParse<MigrationStepType>(step, out var selected) && selected == stepType);

    /// <summary>Tells whether a running run has not reported for longer than the given time.</summary>
    public static bool IsStale(MigrationRun run, TimeSpan staleAfter) =>
        (run.HeartbeatUtc ?? run.StartedOnUtc ?? run.CreatedOnUtc) < DateTime.UtcNow - staleAfter;

    /// <summary>Creates a pending run of the store with the selected steps and options.</summary>
    public virtual async Task<MigrationRun> CreateRunAsync(int storeId, MigrationRunMode mode, string shopDomain, IEnumerable<MigrationStepType> steps, string optionsJson)
    {
        var run = new MigrationRun
        {
            StoreId = storeId,
            Mode = mode,
            Status = MigrationRunStatus.Pending,
            ShopDomain = shopDomain,
            SelectedSteps = string.Join(",", steps),
            OptionsJson = optionsJson,
            CreatedOnUtc = DateTime.UtcNow
        };

        await _runRepository.InsertAsync(run);
        return run;
    }

    public virtual async Task<MigrationRun> GetRunByIdAsync(int runId) => await _runRepository.GetByIdAsync(runId);

    public virtual async Task UpdateRunAsync(MigrationRun run) => await _runRepository.UpdateAsync(run);

    /// <summary>Saves the progress of a running run (heartbeat, current step, shop domain) and leaves the administrator's requests as they are.</summary>
    public virtual async Task UpdateProgressAsync(MigrationRun run) =>
        await _runRepository.Table.Where(item => item.Id == run.Id)
            .Set(item => item.HeartbeatUtc, run.HeartbeatUtc)
            .Set(item => item.CurrentStepTypeId, run.CurrentStepTypeId)
            .Set(item => item.ShopDomain, run.ShopDomain)
            .UpdateAsync();

    public virtual async Task<IList<MigrationRun>> GetRunsByStatusAsync(MigrationRunStatus status) =>
        await _runRepository.GetAllAsync(query => query.Where(run => run.StatusId == (int)status).OrderBy(run => run.Id));

    /// <summary>Runs of the store, newest first.</summary>
    public virtual async Task<IList<MigrationRun>> GetRecentRunsAsync(int storeId, int count) =>
        await _runRepository.GetAllAsync(query => query.Where(run => run.StoreId == storeId).OrderByDescending(run => run.Id).Take(count));

    /// <summary>Runs that finished before the given time.</summary>
    public virtual async Task<IList<MigrationRun>> GetFinishedRunsAsync(DateTime finishedBeforeUtc) =>
        await _runRepository.GetAllAsync(query => query.Where(run => run.FinishedOnUtc != null && run.FinishedOnUtc < finishedBeforeUtc));

    /// <summary>Re-reads the administrator's cancel and pause requests of the run.</summary>
    public virtual async Task<(bool Cancel, bool Pause)> GetRequestsAsync(int runId)
    {
        var requests = await _runRepository.Table.Where(run => run.Id == runId)
            .Select(run => new { run.CancelRequested, run.PauseRequested }).FirstOrDefaultAsync();
        return (requests?.CancelRequested ?? false, requests?.PauseRequested ?? false);
    }

    /// <summary>Records the administrator's pause or cancel request (only that column); the running engine picks it up.</summary>
    public virtual async Task RequestAsync(int runId, bool cancel)
    {
        var query = _runRepository.Table.Where(run => run.Id == runId);
        await (cancel ? query.Set(run => run.CancelRequested, true) : query.Set(run => run.PauseRequested, true)).UpdateAsync();
    }

    public virtual async Task<IList<MigrationStep>> GetStepsAsync(int runId) =>
        await _stepRepository.GetAllAsync(query => query.Where(step => step.RunId == runId).OrderBy(step => step.StepTypeId));

    public virtual async Task<MigrationStep> GetOrCreateStepAsync(int runId, MigrationStepType stepType)
    {
        var step = await _stepRepository.Table.FirstOrDefaultAsync(item => item.RunId == runId && item.StepTypeId == (int)stepType);
        if (step != null)
            return step;

        step = new MigrationStep { RunId = runId, StepType = stepType, Status = MigrationStepStatus.Pending };
        await _stepRepository.InsertAsync(step);
        return step;
    }

    public virtual async Task UpdateStepAsync(MigrationStep step) => await _stepRepository.UpdateAsync(step);
}
