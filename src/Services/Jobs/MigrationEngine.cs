/*
 * Executes or resumes a stored migration run. RunAsync loads the run, builds a MigrationContext
 * from the run's options and the store settings, and then does one of two things: it hands Undo
 * and Clear modes to their services, or it walks the ordered steps and calls RunStepAsync for
 * each. RunStepAsync drives the step's migrator through extract, load and post-load, choosing the
 * phases from the step's stored status. Status, cursors and counters are saved through the run
 * service as they change, and PrepareResumeAsync rewinds failed or cancelled steps, so a later
 * call can pick up where the last one stopped. Pause and cancellation reach RunAsync as
 * exceptions, which set the final run status; a finally block then writes the summary and saves
 * the run. context.Step holds the step in progress and is read by logging, by extraction and by
 * the cancel handler.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;

/// <summary>
/// Orchestrates migration runs: extract → load → post-load per step, in dependency order,
/// with persisted cursors so that execution can be paused and resumed anytime.
/// </summary>
public class MigrationEngine
{
    #region Ctor

    /// <summary>
    /// The migrators sequence is searched by StepType, and when several share a StepType the first
    /// one found is used.
    /// </summary>
    public MigrationEngine(CurrencySettings currencySettings,
        ICurrencyService currencyService,
        ILanguageService languageService,
        IStoreService storeService,
        IEnumerable<IEntityMigrator> migrators,
        MigrationClearService clearService,
        MigrationLogService logService,
        MigrationRedirectService redirectService,
        MigrationRunService runService,
        MigrationSettingsService settingsService,
        MigrationStagingService stagingService,
        MigrationUndoService undoService)
    {
        _currencySettings = currencySettings;
        _currencyService = currencyService;
        _languageService = languageService;
        _storeService = storeService;
        _migrators = migrators;
        _clearService = clearService;
        _logService = logService;
        _redirectService = redirectService;
        _runService = runService;
        _settingsService = settingsService;
        _stagingService = stagingService;
        _undoService = undoService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Writes a message to the run log and the file log.
    /// </summary>
    protected Task LogAsync(MigrationContext context, MigrationLogLevel level, string message, string details = null) =>
        _logService.LogAsync(context.Settings, context.Run.Id, context.Step?.StepType, level, message,
            details: details);

    /// <summary>
    /// Saves the run's progress and reads the current cancellation/pause flags, which a request may set meanwhile.
    /// </summary>
    protected async Task SaveRunAsync(MigrationRun run)
    {
        (var cancel, var pause) = await _runService.GetRequestsAsync(run.Id);
        // The flags are replaced with the stored values rather than kept from memory, so a pause
        // or cancel set by another request since the last save becomes visible to the caller; the
        // heartbeat records when the run last reported progress.
        run.CancelRequested = cancel;
        run.PauseRequested = pause;
        run.HeartbeatUtc = DateTime.UtcNow;

        await _runService.UpdateProgressAsync(run);
    }

    /// <summary>
    /// Determines the order in which the run's steps are executed. The shop step always runs first.
    /// </summary>
    protected static IList<MigrationStepType> GetStepOrder(MigrationRun run)
    {
        // Takes every enum value the run selected except Shop, Undo and Clear, sorted by
        // underlying number, so a step with a lower value always runs before one with a higher
        // value.
        var order = Enum.GetValues<MigrationStepType>()
            .Where(type => type is not (MigrationStepType.Shop or MigrationStepType.Undo or MigrationStepType.Clear) && MigrationRunService.HasStep(run, type))
            .OrderBy(type => (int)type)
            .ToList();

        // Shop is put first whether or not the run selected it, because the filter above removes
        // it; RunAsync refreshes the other steps' expected counts right after it and RunStepAsync
        // checks scopes against context.Shop.
        order.Insert(0, MigrationStepType.Shop);

        return order;
    }

    /// <summary>
    /// Loads the target store context and Shopify defaults into the migration context.
    /// </summary>
    protected async Task PrepareContextAsync(MigrationContext context)
    {
        // Falls back to the store with the lowest DisplayOrder when the run's StoreId matches no
        // store; TargetStore stays null only when there are no stores at all.
        context.TargetStore = await _storeService.GetStoreByIdAsync(context.Run.StoreId)
            ?? (await _storeService.GetAllStoresAsync()).OrderBy(store => store.DisplayOrder).FirstOrDefault();

        context.Languages = await _languageService.GetAllLanguagesAsync(showHidden: true);
        // Picks the target store's default language, then the first published one, then any;
        // hidden languages are loaded so that a hidden store default can still match, and the
        // result is null only when no languages exist.
        context.DefaultLanguage = context.Languages.FirstOrDefault(language => language.Id == context.TargetStore?.DefaultLanguageId)
            ?? context.Languages.FirstOrDefault(language => language.Published) ?? context.Languages.FirstOrDefault();
        context.PrimaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
    }

    /// <summary>
    /// Locates the migrator that implements a step.
    /// </summary>
    protected IEntityMigrator GetMigrator(MigrationStepType stepType) =>
        _migrators.FirstOrDefault(migrator => migrator.StepType == stepType)
        ?? throw new InvalidOperationException($"No migrator registered for the step '{stepType}'.");

    /// <summary>
    /// Prepares steps for resume: re-runs failed steps and clears errored staging rows so
    /// that the administrator can retry after fixing the underlying issue.
    /// </summary>
    protected virtual async Task PrepareResumeAsync(MigrationContext context)
    {
        // Only steps in CompletedWithErrors, Failed or Cancelled are changed; the default branch
        // continues, so all other steps are neither reset nor saved.
        foreach (var step in await _runService.GetStepsAsync(context.Run.Id))
        {
            switch (step.Status)
            {
                case MigrationStepStatus.CompletedWithErrors:
                case MigrationStepStatus.Failed:
                case MigrationStepStatus.Cancelled:
                    // A migrator can read rows staged under another step's type; when it names no
                    // source step, or no migrator matches, the step is its own source.
                    var migrator = _migrators.FirstOrDefault(item => item.StepType == step.StepType);
                    var sourceStep = migrator?.SourceStepType ?? step.StepType;

                    // A failed or cancelled step that processed nothing restarts from extraction.
                    // Staging rows are deleted only when the step stages under its own type,
                    // because rows staged under another type also feed that other step.
                    if (step.Status != MigrationStepStatus.CompletedWithErrors && step.Processed == 0)
                    {
                        if (sourceStep == step.StepType)
                        {
                            await _stagingService.DeleteStepAsync(context.Run.Id, step.StepType);
                        }

                        // Pending with cleared cursor and counters makes RunStepAsync extract from
                        // the beginning; break leads to the shared clean-up and save below.
                        step.Status = MigrationStepStatus.Pending;
                        step.Extracted = 0;
                        step.ExtractCursor = null;
                        step.BulkOperationId = null;
                        step.LastStagingId = 0;
                        break;
                    }

                    // Collects the distinct root entity types of every other migrator that reads
                    // the same source step; ResetFailedAsync receives them along with this
                    // migrator's own root types, which are null when no migrator matches.
                    var otherRootTypes = _migrators
                        .Where(item => item.StepType != step.StepType && item.SourceStepType == sourceStep && item.RootEntityTypes != null)
                        .SelectMany(item => item.RootEntityTypes)
                        .Distinct()
                        .ToArray();

                    // Only the reset count is taken off. Example: Failed 5, Processed 40 and 5
                    // rows reset give Failed 0 and Processed 35; Math.Max keeps both at zero or
                    // above if the reset count is larger than what the step recorded.
                    var failedCount = await _stagingService.ResetFailedAsync(context.Run.Id, sourceStep,
                        migrator?.RootEntityTypes, otherRootTypes);

                    step.Failed = Math.Max(0, step.Failed - failedCount);
                    step.Processed = Math.Max(0, step.Processed - failedCount);
                    // Loading with LastStagingId 0 makes RunStepAsync skip extraction and load
                    // again from the first staging row, keeping the rows already staged.
                    step.LastStagingId = 0;
                    step.Status = MigrationStepStatus.Loading;
                    break;

                default:
                    continue;
            }

            // Shared by both reset paths, so a retried step shows no stale error or finish time.
            step.LastError = null;
            step.FinishedOnUtc = null;
            await _runService.UpdateStepAsync(step);
        }
    }

    /// <summary>
    /// Runs product extraction (when not already completed) so that vendors, product types,
    /// products and metafields migrations can derive their data from the staged product snapshots.
    /// </summary>
    protected async Task EnsureProductsExtractedAsync(MigrationContext context)
    {
        // Returns without work when the run has no Products step; RunAsync creates one whenever a
        // product-consuming step is planned.
        if (!context.Steps.TryGetValue(MigrationStepType.Products, out var productsStep))
        {
            return;
        }

        // Extraction runs only from Pending or Extracting; any other status means the product
        // snapshots are already staged, so the call does nothing.
        switch (productsStep.Status)
        {
            case MigrationStepStatus.Pending:
            case MigrationStepStatus.Extracting:
                // ExtractAsync works on context.Step, so the products step is swapped in and the
                // caller's step is restored in finally even if extraction throws; without the
                // restore, the consuming step's later work and logs would target the products
                // step.
                var current = context.Step;
                context.Step = productsStep;

                try
                {
                    await GetMigrator(MigrationStepType.Products).ExtractAsync(context);
                }
                finally
                {
                    context.Step = current;
                }

                break;
        }
    }

    /// <summary>
    /// Logs a handful of sample source documents per entity type, for dry-run mode.
    /// </summary>
    protected async Task LogSamplesAsync(MigrationContext context)
    {
        // Fetches ten times the per-type sample count across all entity types so that each type
        // can still offer up to DryRunSamples rows after grouping; a type absent from the fetched
        // rows gets no log entry.
        var rows = await _stagingService.GetSamplesAsync(context.Run.Id, context.Step.StepType, null,
            ShopifyMigrationDefaults.DryRunSamples * 10);
        foreach (var group in rows.GroupBy(row => row.EntityType))
        {
            var samples = new JsonArray();
            foreach (var row in group.Take(ShopifyMigrationDefaults.DryRunSamples))
            {
                try
                {
                    // A row whose Json does not parse is added as a plain string, so one malformed
                    // row does not stop the dry-run log.
                    samples.Add(JsonNode.Parse(row.Json));
                }
                catch (JsonException)
                {
                    samples.Add(row.Json);
                }
            }

            // The total counts every staged row of the type, not only the fetched ones, so the
            // message can report more rows than it shows.
            var total = await _stagingService.CountAsync(context.Run.Id, context.Step.StepType, new[] { group.Key }, null);
            await LogAsync(context, MigrationLogLevel.Info,
                $"Dry run — {total} staged '{group.Key}' row(s), showing the first {samples.Count}.",
                samples.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Runs the extract, load and post-load phases of a single step.
    /// </summary>
    protected async Task RunStepAsync(MigrationContext context, MigrationStep step)
    {
        // context.Step is set first because logging, extraction and the cancel handler in RunAsync
        // all read it; SaveRunAsync also refreshes the pause and cancel flags.
        context.Step = step;
        context.Run.CurrentStepTypeId = step.StepTypeId;
        await SaveRunAsync(context.Run);

        // Steps already finished return without touching their migrator, which is how a resumed
        // run skips work that is done.
        if (step.Status is MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors
            or MigrationStepStatus.Skipped or MigrationStepStatus.Cancelled)
        {
            return;
        }

        var migrator = GetMigrator(step.StepType);

        // The scope check runs only when context.Shop is set; a missing required scope marks the
        // step Skipped and lists the missing names instead of failing the run.
        if (context.Shop != null)
        {
            var missingScopes = migrator.RequiredScopes.Where(scope => !context.Shop.HasScope(scope)).ToList();
            if (missingScopes.Any())
            {
                step.Status = MigrationStepStatus.Skipped;
                step.Message = $"Skipped — the connected app token does not grant {string.Join(", ", missingScopes)}. " +
                    "Add the scope to the Shopify app and run the migration again to include this data.";
                step.FinishedOnUtc = DateTime.UtcNow;
                await _runService.UpdateStepAsync(step);
                await LogAsync(context, MigrationLogLevel.Warning, $"{step.StepType}: {step.Message}");

                return;
            }
        }

        // ??= keeps the first start time across resumes.
        step.StartedOnUtc ??= DateTime.UtcNow;
        step.LastError = null;
        await _runService.UpdateStepAsync(step);

        // Steps that derive their data from product snapshots get product extraction first, even
        // when Products comes later in the order or was not selected.
        if (_productConsumers.Contains(step.StepType))
        {
            await EnsureProductsExtractedAsync(context);
        }

        // Extraction runs only from Pending or Extracting, so a step resumed in Extracted or
        // Loading goes straight to load; the checks below read step.Status as ExtractAsync left
        // it.
        if (step.Status is MigrationStepStatus.Pending or MigrationStepStatus.Extracting)
        {
            await migrator.ExtractAsync(context);
        }

        // In dry runs every step but Shop stops after extraction, logs samples and is marked
        // Completed without loading; Shop still goes through load and post-load.
        if (context.IsDryRun && step.StepType != MigrationStepType.Shop)
        {
            await LogSamplesAsync(context);
            step.Status = MigrationStepStatus.Completed;
            step.Message = $"Dry run — extracted {step.Extracted} row(s); no target data was changed.";
            step.FinishedOnUtc = DateTime.UtcNow;
            await _runService.UpdateStepAsync(step);

            return;
        }

        if (step.Status is MigrationStepStatus.Extracted or MigrationStepStatus.Loading)
        {
            await migrator.LoadAsync(context);
        }

        // Post-load runs on every path that reaches here, including when load was skipped because
        // the status was not Extracted or Loading.
        await migrator.PostLoadAsync(context);

        // A final status the migrator already set is kept; otherwise the failure count decides,
        // e.g. Failed 3 gives CompletedWithErrors and Failed 0 gives Completed.
        switch (step.Status)
        {
            case MigrationStepStatus.Completed:
            case MigrationStepStatus.CompletedWithErrors:
            case MigrationStepStatus.Skipped:
                break;

            default:
                step.Status = step.Failed > 0 ? MigrationStepStatus.CompletedWithErrors : MigrationStepStatus.Completed;
                break;
        }

        step.FinishedOnUtc = DateTime.UtcNow;
        await _runService.UpdateStepAsync(step);

        // Shop and skipped steps write no finish line; a step with any failures logs as a warning.
        if (step.StepType != MigrationStepType.Shop && step.Status != MigrationStepStatus.Skipped)
        {
            await LogAsync(context, step.Failed > 0 ? MigrationLogLevel.Warning : MigrationLogLevel.Info,
                $"{step.StepType} finished ({step.Extracted} staged; " +
                $"{step.Succeeded} processed, {step.Updated} updated, {step.Skipped} skipped, {step.Failed} failed).");
        }
    }

    /// <summary>
    /// Builds the run summary stored on the run record.
    /// </summary>
    protected async Task<string> BuildSummaryAsync(MigrationContext context)
    {
        var steps = new JsonArray();
        // Reads the steps from storage rather than from context.Steps, so the summary covers every
        // step recorded for the run.
        foreach (var step in await _runService.GetStepsAsync(context.Run.Id))
        {
            steps.Add(new JsonObject
            {
                ["type"] = step.StepType.ToString(),
                ["status"] = step.Status.ToString(),
                ["expected"] = step.Expected,
                ["extracted"] = step.Extracted,
                ["processed"] = step.Processed,
                ["succeeded"] = step.Succeeded,
                ["updated"] = step.Updated,
                ["skipped"] = step.Skipped,
                ["failed"] = step.Failed,
                ["message"] = step.Message,
                ["lastError"] = step.LastError
            });
        }

        var errors = new JsonArray();
        // Adds up to ten of the run's most frequent error messages with their counts.
        foreach ((var message, var count) in await _logService.GetTopErrorsAsync(context.Run.Id, 10))
        {
            errors.Add(new JsonObject { ["message"] = message, ["count"] = count });
        }

        var summary = new JsonObject
        {
            ["runId"] = context.Run.Id,
            ["shop"] = context.Run.ShopDomain,
            ["mode"] = context.Run.Mode.ToString(),
            ["status"] = context.Run.Status.ToString(),
            ["startedOnUtc"] = context.Run.StartedOnUtc,
            ["finishedOnUtc"] = context.Run.FinishedOnUtc,
            ["steps"] = steps,
            ["topErrors"] = errors
        };

        // Both bag entries are optional and type-checked; a missing key or a value of another type
        // leaves the field out of the summary.
        if (context.Bag.TryGetValue("SnapshotOnUtc", out var snapshotValue) && snapshotValue is DateTime snapshotOnUtc)
        {
            summary["snapshotOnUtc"] = snapshotOnUtc;
        }

        if (context.Bag.TryGetValue("RedirectCount", out var redirectCountValue) && redirectCountValue is int redirects)
        {
            summary["redirectCount"] = redirects;
        }

        return summary.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    #endregion

    #region Methods

    /// <summary>
    /// Executes (or resumes) a migration run.
    /// </summary>
    /// <param name="runId">The run identifier.</param>
    /// <param name="cancellationToken">Execution stopping token.</param>
    public virtual async Task RunAsync(int runId, CancellationToken cancellationToken)
    {
        // A missing run, or one already Completed or Cancelled, is ignored, so calling again for
        // such a run does nothing.
        var run = await _runService.GetRunByIdAsync(runId);
        if (run == null || run.Status is MigrationRunStatus.Completed or MigrationRunStatus.Cancelled)
        {
            return;
        }

        // The options stored on the run are applied over the store's saved settings to give this
        // run's effective settings.
        var settings = await _settingsService.LoadAsync(run.StoreId);
        var context = new MigrationContext
        {
            Run = run,
            Settings = MigrationSettingsService.FromOptionsJson(run.OptionsJson, settings),
            CancellationToken = cancellationToken
        };

        // A non-null StartedOnUtc means an earlier call already began this run, so this call is a
        // resume; the original start time is kept and the pause request is cleared before the run
        // is saved as Running.
        var resumed = run.StartedOnUtc != null;
        run.Status = MigrationRunStatus.Running;
        run.StartedOnUtc ??= DateTime.UtcNow;
        run.FinishedOnUtc = null;
        run.LastError = null;
        run.MachineName = Environment.MachineName;
        run.PauseRequested = false;
        await _runService.UpdateRunAsync(run);

        try
        {
            // Undo and Clear skip the step pipeline and hand the work to their services, whose
            // boolean result picks Completed or CompletedWithErrors; the return still passes
            // through finally, which stamps and saves the run.
            if (run.Mode == MigrationRunMode.Undo)
            {
                await LogAsync(context, MigrationLogLevel.Info,
                    resumed ? "Resuming undo of the migration." : "Starting undo of the migration.");

                run.Status = await _undoService.UndoAsync(context) ? MigrationRunStatus.Completed : MigrationRunStatus.CompletedWithErrors;
                await _redirectService.ClearCacheAsync();

                return;
            }

            if (run.Mode == MigrationRunMode.Clear)
            {
                await LogAsync(context, MigrationLogLevel.Info,
                    resumed ? "Resuming removal of imported data." : "Starting removal of imported data.");

                run.Status = await _clearService.ClearAsync(context) ? MigrationRunStatus.Completed : MigrationRunStatus.CompletedWithErrors;

                return;
            }

            await LogAsync(context, MigrationLogLevel.Info,
                resumed ? "Resuming the migration run." : $"{run.Mode} run started for {run.ShopDomain}");

            await PrepareContextAsync(context);

            // Resume preparation runs before the steps are loaded, so the loop sees the rewound
            // statuses.
            if (resumed)
            {
                await PrepareResumeAsync(context);
            }

            var order = GetStepOrder(run);

            // ensure each planned step exists in the run
            foreach (var stepType in order)
            {
                // GetOrCreateStepAsync reuses stored step rows on resume, which keeps their
                // status, cursors and counters.
                context.Steps[stepType] = await _runService.GetOrCreateStepAsync(run.Id, stepType);
            }

            // A Products step is added when a consumer needs product snapshots but Products was
            // not selected; it is not in the order, so only EnsureProductsExtractedAsync runs its
            // extraction.
            if (order.Any(_productConsumers.Contains) && !context.Steps.ContainsKey(MigrationStepType.Products))
            {
                context.Steps[MigrationStepType.Products] = await _runService.GetOrCreateStepAsync(run.Id, MigrationStepType.Products);
            }

            // Shop is set back to Pending on every call, so RunStepAsync runs it again even on
            // resume.
            context.Steps[MigrationStepType.Shop].Status = MigrationStepStatus.Pending;

            var failedOptionalSteps = false;

            foreach (var stepType in order)
            {
                var step = context.Steps[stepType];

                // Cancellation and pause are not caught here, so they end the loop and reach the
                // outer handlers; a skip exception only marks the step Skipped.
                try
                {
                    await RunStepAsync(context, step);
                }
                catch (MigrationStepSkippedException exception)
                {
                    step.Status = MigrationStepStatus.Skipped;
                    step.Message = exception.Message;
                    step.FinishedOnUtc = DateTime.UtcNow;
                    await _runService.UpdateStepAsync(step);
                    await LogAsync(context, MigrationLogLevel.Warning, $"{stepType}: {exception.Message}");
                }
                catch (Exception exception) when (exception is not OperationCanceledException and not MigrationPausedException)
                {
                    step.Status = MigrationStepStatus.Failed;
                    step.LastError = exception.Message;
                    step.Message = null;
                    await _runService.UpdateStepAsync(step);
                    await LogAsync(context, MigrationLogLevel.Error, $"{stepType} failed: {exception.Message}", exception.ToString());

                    // A failed critical step rethrows, so the outer catch marks the run Failed;
                    // e.g. a Customers failure stops the run, while a Metafields failure only
                    // leads to CompletedWithErrors.
                    if (_criticalSteps.Contains(stepType))
                    {
                        throw;
                    }

                    failedOptionalSteps = true;
                }

                // refresh the expected counts once the shop step has captured the source totals
                if (stepType == MigrationStepType.Shop)
                {
                    // Once Shop has run, each other step in context, an added Products step
                    // included, gets its expected count from its migrator.
                    foreach (var other in context.Steps.Values.Where(item => item.StepType != MigrationStepType.Shop))
                    {
                        other.Expected = await GetMigrator(other.StepType).CountAsync(context);
                        await _runService.UpdateStepAsync(other);
                    }
                }
            }

            // the products step was only added for the steps that consume product data — close it
            if (context.Steps.TryGetValue(MigrationStepType.Products, out var productsStep)
                && !MigrationRunService.HasStep(run, MigrationStepType.Products)
                && productsStep.Status is not (MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors))
            {
                productsStep.Status = MigrationStepStatus.Skipped;
                productsStep.Message = "Products were not migrated in this run; no other step required product data.";
                await _runService.UpdateStepAsync(productsStep);
            }

            var steps = await _runService.GetStepsAsync(run.Id);
            // The status comes from the stored steps, so a step left Failed or CompletedWithErrors
            // by an earlier call also gives CompletedWithErrors.
            run.Status = failedOptionalSteps || steps.Any(step => step.Status is MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Failed)
                ? MigrationRunStatus.CompletedWithErrors
                : MigrationRunStatus.Completed;

            await _redirectService.ClearCacheAsync();
        }
        catch (MigrationPausedException)
        {
            // Paused keeps the run resumable, since RunAsync only refuses runs that are Completed
            // or Cancelled.
            run.Status = MigrationRunStatus.Paused;
            await LogAsync(context, MigrationLogLevel.Info, "The run has been paused; it can be resumed at any time from the shift baton menu.");
        }
        catch (OperationCanceledException)
        {
            (var cancelRequested, _) = await _runService.GetRequestsAsync(run.Id);

            // OperationCanceledException comes both from an administrator's cancel and from the
            // host stopping; the stored cancel flag tells them apart, and only a host stop becomes
            // Interrupted for a later resume.
            if (cancelRequested)
            {
                run.Status = MigrationRunStatus.Cancelled;

                // Only the step in progress is marked Cancelled, and only if it had not already
                // finished or been skipped.
                if (context.Step != null && context.Step.Status is not (MigrationStepStatus.Completed or MigrationStepStatus.CompletedWithErrors or MigrationStepStatus.Skipped))
                {
                    context.Step.Status = MigrationStepStatus.Cancelled;
                    await _runService.UpdateStepAsync(context.Step);
                }

                await LogAsync(context, MigrationLogLevel.Warning, "The run has been cancelled by the administrator.");
            }
            else
            {
                run.Status = MigrationRunStatus.Interrupted;
                run.LastError = "The host stopped the run; it can be resumed after the application restarts.";
                await LogAsync(context, MigrationLogLevel.Warning, run.LastError);
            }
        }
        catch (Exception exception)
        {
            // Any other exception, including a rethrown critical step failure, marks the run
            // Failed and keeps its message in LastError.
            run.Status = MigrationRunStatus.Failed;
            run.LastError = exception.Message;
        }
        finally
        {
            // Paused and Interrupted runs get no finish time because they can still be resumed.
            if (run.Status is not (MigrationRunStatus.Paused or MigrationRunStatus.Interrupted))
            {
                run.FinishedOnUtc = DateTime.UtcNow;
            }

            if (run.Status != MigrationRunStatus.Running)
            {
                (var cancelRequested, _) = await _runService.GetRequestsAsync(run.Id);
                // The stored cancel flag is copied so the saved run reflects it, and the pause
                // request is cleared because the run is no longer executing.
                run.CancelRequested = cancelRequested;
                run.PauseRequested = false;

                try
                {
                    run.SummaryJson = await BuildSummaryAsync(context);
                }
                catch (Exception exception)
                {
                    // If building the summary throws, a small JSON object with the error message
                    // is stored instead, so the run record is still saved.
                    run.SummaryJson = JsonSerializer.Serialize(new Dictionary<string, string> { ["error"] = exception.Message });
                }
            }

            // Runs on every path, so the final status and error always reach storage.
            await _runService.UpdateRunAsync(run);
        }
    }

    #endregion

    #region Fields

    /// <summary>
    /// A failure in any of these steps ends the whole run as Failed; a step not listed can fail
    /// while the run continues to CompletedWithErrors.
    /// </summary>
    protected static readonly HashSet<MigrationStepType> _criticalSteps = new()
    {
        MigrationStepType.Shop, MigrationStepType.Locations, MigrationStepType.Collections, MigrationStepType.Vendors,
        MigrationStepType.ProductTypes, MigrationStepType.Products, MigrationStepType.Customers, MigrationStepType.Orders
    };

    /// <summary>
    /// Steps that read product snapshots; Products is listed too, so its own step also goes through
    /// EnsureProductsExtractedAsync before its phases run.
    /// </summary>
    protected static readonly HashSet<MigrationStepType> _productConsumers = new()
    {
        MigrationStepType.Vendors, MigrationStepType.ProductTypes, MigrationStepType.Products, MigrationStepType.Metafields
    };

    protected readonly CurrencySettings _currencySettings;
    protected readonly ICurrencyService _currencyService;
    protected readonly ILanguageService _languageService;
    protected readonly IStoreService _storeService;
    protected readonly IEnumerable<IEntityMigrator> _migrators;
    protected readonly MigrationClearService _clearService;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;
    protected readonly MigrationStagingService _stagingService;
    protected readonly MigrationUndoService _undoService;

    #endregion
}
