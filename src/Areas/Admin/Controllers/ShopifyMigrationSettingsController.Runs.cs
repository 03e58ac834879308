/*
 * Builds the job block's list of recent runs and carries out its run commands, each ending with a
 * localized notification and a redirect to the job panel. New runs of every mode go through
 * StartNewRunAsync, which stores the run first and only then asks _jobRunner to start it, so a
 * refused run still leaves a record. Pausing or cancelling a running run only writes a request
 * through _runService.RequestAsync. A paused or interrupted run is cancelled right here, together
 * with its unfinished steps. Resume reuses the existing run id instead of creating a new run.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Controllers;

/// <summary>
/// Run controls of the job block: start a run from the saved settings, pause, cancel, resume, undo and clear.
/// </summary>
public partial class ShopifyMigrationSettingsController : BaseAdminController
{
    /// <summary>
    /// Upper bound on the number of runs PrepareRunsAsync lists.
    /// </summary>
    protected const int RecentRunCount = 10;
    /// <summary>
    /// URL fragment that RedirectToJobs appends, so the page opens at the job panel.
    /// </summary>
    protected const string JobPanel = "pnlZENDATRAJob";

    /// <summary>
    /// Adds up to RecentRunCount runs of the given store to model.RecentRuns, each with all of its
    /// steps.
    /// </summary>
    protected async Task PrepareRunsAsync(ConfigurationModel model, int storeId)
    {
        foreach (var run in await _runService.GetRecentRunsAsync(storeId, RecentRunCount))
        {
            // Ids are copied next to the localized names, so views can test the raw mode and
            // status while showing the text. Times are converted from UTC to the admin user's
            // time, and a run without FinishedOnUtc keeps FinishedOn null.
            var runModel = new RunModel
            {
                Id = run.Id,
                ModeId = run.ModeId,
                Mode = await _localizationService.GetLocalizedEnumAsync(run.Mode),
                StatusId = run.StatusId,
                Status = await _localizationService.GetLocalizedEnumAsync(run.Status),
                CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(run.CreatedOnUtc, DateTimeKind.Utc),
                FinishedOn = run.FinishedOnUtc == null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(run.FinishedOnUtc.Value, DateTimeKind.Utc),
                LastError = run.LastError,
                PauseRequested = run.PauseRequested,
                CancelRequested = run.CancelRequested
            };

            // Steps are fetched with one call per run, so a page with ten runs makes ten step
            // lookups.
            foreach (var step in await _runService.GetStepsAsync(run.Id))
            {
                // A step's last error replaces its message when present: with LastError "timeout"
                // and Message "batch 3", the row shows "timeout".
                runModel.Steps.Add(new RunStepModel
                {
                    StepType = await _localizationService.GetLocalizedEnumAsync(step.StepType),
                    Status = await _localizationService.GetLocalizedEnumAsync(step.Status),
                    Expected = step.Expected,
                    Extracted = step.Extracted,
                    Processed = step.Processed,
                    Succeeded = step.Succeeded,
                    Updated = step.Updated,
                    Skipped = step.Skipped,
                    Failed = step.Failed,
                    Message = step.LastError ?? step.Message
                });
            }

            model.RecentRuns.Add(runModel);
        }
    }

    /// <summary>
    /// Looks up the resource named prefix + "Runs." + key and fills its placeholders from args in
    /// order. For example, NotifyAsync(false, "Busy", 7) shows the Runs.Busy text with {0} = 7 as
    /// an error.
    /// </summary>
    protected async Task NotifyAsync(bool success, string key, params object[] args)
    {
        var message = string.Format(await _localizationService.GetResourceAsync($"{ShopifyMigrationDefaults.ResourcePrefix}Runs.{key}"), args);
        if (success)
            _notificationService.SuccessNotification(message);
        else
            _notificationService.ErrorNotification(message);
    }

    protected IActionResult RedirectToJobs() =>
        RedirectToAction("Configure", ShopifyMigrationDefaults.ConfigurationControllerName, new { area = "Admin" }, JobPanel);

    /// <summary>Creates a run and hands it to the job runner; a run that another run keeps from starting is cancelled.</summary>
    protected async Task StartNewRunAsync(int storeId, MigrationRunMode mode, string shopDomain, IEnumerable<MigrationStepType> steps, string optionsJson)
    {
        // The run is stored before the start attempt, so its id exists for the messages and for
        // the cancelled record if the start is refused.
        var run = await _runService.CreateRunAsync(storeId, mode, shopDomain, steps, optionsJson);
        if (await _jobRunner.TryStartAsync(run.Id))
        {
            // The Started text receives the run id as {0} and the localized mode as {1}.
            await NotifyAsync(true, "Started", run.Id, await _localizationService.GetLocalizedEnumAsync(mode));
            return;
        }

        // A refused run is closed as Cancelled with a finish time instead of being left Pending.
        run.Status = MigrationRunStatus.Cancelled;
        run.FinishedOnUtc = DateTime.UtcNow;
        await _runService.UpdateRunAsync(run);
        await NotifyAsync(false, "Busy", run.Id);
    }

    /// <summary>Starts a normal or dry run of the active store with the steps and settings saved for it.</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> StartRun(bool dryRun)
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _migrationSettingsService.LoadAsync(storeScope);
        // Keeps only the selectable steps that the loaded settings switch on; the result is a
        // deferred Where query, not a list.
        var steps = MigrationSteps.GetSelectableSteps().Where(step => MigrationSteps.IsSelectedBySettings(settings, step));
        // The run targets the store that GetTargetStoreIdAsync returns for the scope.
        // ToOptionsJson turns the settings into a string at this moment, so later setting changes
        // do not reach this run.
        await StartNewRunAsync(await _migrationSettingsService.GetTargetStoreIdAsync(storeScope), dryRun ? MigrationRunMode.DryRun : MigrationRunMode.Normal,
            settings.ShopDomain, steps, MigrationSettingsService.ToOptionsJson(settings));

        return RedirectToJobs();
    }

    /// <summary>Asks the running run to pause after its current batch.</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> PauseRun(int runId)
    {
        var run = await _runService.GetRunByIdAsync(runId);
        // A missing run gives a null status, which also fails this test and reports NotRunning.
        if (run?.Status != MigrationRunStatus.Running)
        {
            await NotifyAsync(false, "NotRunning", runId);
            return RedirectToJobs();
        }

        // The second argument picks the request: false asks for a pause, and true (in CancelRun)
        // asks for a cancel.
        await _runService.RequestAsync(runId, false);
        await NotifyAsync(true, "PauseRequested", runId);
        return RedirectToJobs();
    }

    /// <summary>Asks the running run to stop; a paused or interrupted run is cancelled at once.</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> CancelRun(int runId)
    {
        var run = await _runService.GetRunByIdAsync(runId);
        // Switching on run?.Status sends a missing run to the default branch.
        switch (run?.Status)
        {
            case MigrationRunStatus.Running:
                await _runService.RequestAsync(runId, true);
                await NotifyAsync(true, "CancelRequested", runId);
                break;
            // Paused and interrupted runs are closed here directly: the run is marked Cancelled
            // and saved first, then its steps.
            case MigrationRunStatus.Paused or MigrationRunStatus.Interrupted:
                run.Status = MigrationRunStatus.Cancelled;
                run.FinishedOnUtc = DateTime.UtcNow;
                await _runService.UpdateRunAsync(run);
                // Completed, CompletedWithErrors, Skipped and Cancelled steps keep their status,
                // and all others, Failed included, become Cancelled. For steps that are Completed,
                // Loading and Failed, only the last two change.
                foreach (var step in (await _runService.GetStepsAsync(runId)).Where(step => step.Status is not (MigrationStepStatus.Completed
                    or MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Skipped or MigrationStepStatus.Cancelled)))
                {
                    step.Status = MigrationStepStatus.Cancelled;
                    await _runService.UpdateStepAsync(step);
                }
                await NotifyAsync(true, "Cancelled", runId);
                break;
            default:
                await NotifyAsync(false, "NotRunning", runId);
                break;
        }

        return RedirectToJobs();
    }

    /// <summary>Starts a paused, interrupted or failed run again; the engine resumes it where it stopped.</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ResumeRun(int runId)
    {
        var run = await _runService.GetRunByIdAsync(runId);
        // Only Paused, Interrupted and Failed runs may resume, and a null run fails the pattern
        // too. Unlike StartNewRunAsync, a refused resume leaves the run's status as it was.
        if (run?.Status is not (MigrationRunStatus.Paused or MigrationRunStatus.Interrupted or MigrationRunStatus.Failed))
            await NotifyAsync(false, "CannotResume", runId);
        else if (await _jobRunner.TryStartAsync(runId))
            await NotifyAsync(true, "Resumed", runId);
        else
            await NotifyAsync(false, "Busy", runId);

        return RedirectToJobs();
    }

    /// <summary>Starts an undo run that removes what the run created (soft or hard delete).</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> UndoRun(int runId, bool hardDelete)
    {
        var run = await _runService.GetRunByIdAsync(runId);
        if (run == null)
        {
            await NotifyAsync(false, "NotFound", runId);
            return RedirectToJobs();
        }

        // Options come from the settings stored now for the run's store, not from the options the
        // run was started with; the undo keys are then added on top.
        var options = JObject.Parse(MigrationSettingsService.ToOptionsJson(await _migrationSettingsService.LoadAsync(run.StoreId)));
        // UndoRunIdKey points the new run at the run being undone, and HardDeleteKey carries the
        // chosen kind of delete.
        options[MigrationUndoOptions.UndoRunIdKey] = run.Id;
        options[MigrationUndoOptions.HardDeleteKey] = hardDelete;
        // The undo run uses the original run's store and shop domain directly, with Undo as its
        // only step.
        await StartNewRunAsync(run.StoreId, MigrationRunMode.Undo, run.ShopDomain, [MigrationStepType.Undo], options.ToString());

        return RedirectToJobs();
    }

    /// <summary>Starts a clear run that removes every run's imported data of the active store.</summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> ClearRun()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _migrationSettingsService.LoadAsync(storeScope);
        // Same settings and target store lookup as StartRun, but in Clear mode with Clear as the
        // only step.
        await StartNewRunAsync(await _migrationSettingsService.GetTargetStoreIdAsync(storeScope), MigrationRunMode.Clear,
            settings.ShopDomain, [MigrationStepType.Clear], MigrationSettingsService.ToOptionsJson(settings));

        return RedirectToJobs();
    }
}
