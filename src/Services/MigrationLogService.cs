/*
 * Sends run messages to three places, each with its own rule. Error-level messages go to
 * nopCommerce's ILogger, every message goes to the debug log file when showDebugInfo is set, and
 * only messages that pass the LogMode filter are stored as MigrationLog rows. The other methods
 * read those rows back, as top error counts or filtered pages, or purge old ones.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Logger;
using Nop.Core;
using Nop.Data;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Writes the run log, at the verbosity the settings choose; errors also reach nopCommerce's log,
/// and with debug info on every entry also goes to the debug log file.
/// </summary>
public class MigrationLogService
{
    protected readonly FNSLogger _fnsLogger;
    protected readonly ILogger _logger;
    protected readonly IRepository<MigrationLog> _logRepository;

    public MigrationLogService(FNSLogger fnsLogger, ILogger logger, IRepository<MigrationLog> logRepository)
    {
        _fnsLogger = fnsLogger;
        _logger = logger;
        _logRepository = logRepository;
    }

    /// <summary>
    /// Levels are compared as enum values. WarningsAndErrors keeps Warning and every level ordered
    /// above it. Any other mode, including All, keeps every level. Example: ErrorsOnly with Warning
    /// gives Warning &gt;= Error, false, so nothing is stored.
    /// </summary>
    protected static bool IsLogged(MigrationLogMode mode, MigrationLogLevel level) => mode switch
    {
        MigrationLogMode.WarningsAndErrors => level >= MigrationLogLevel.Warning,
        MigrationLogMode.ErrorsOnly => level >= MigrationLogLevel.Error,
        _ => true
    };

    public virtual async Task LogAsync(ShopifyMigrationSettings settings, int runId, MigrationStepType? stepType, MigrationLogLevel level, string message,
        string details = null, ShopifyEntityType? entityType = null, string shopifyGid = null, int nopEntityId = 0)
    {
        // This happens before the LogMode check, whatever mode is set. Any details text is wrapped
        // in an Exception so that it travels with the entry.
        if (level == MigrationLogLevel.Error)
            await _logger.ErrorAsync($"{ShopifyMigrationDefaults.SystemName} run {runId}: {message}", details == null ? null : new Exception(details));

        if (settings?.showDebugInfo == true)
            await _fnsLogger.LogMessageAsync($"run {runId} {stepType} {level}: {message}");

        // A null settings object falls back to All, so every level is stored.
        if (!IsLogged(settings?.LogMode ?? MigrationLogMode.All, level))
            return;

        // Null step and entity types are stored as 0, the same value SearchAsync treats as "no
        // filter". The false argument is nopCommerce's publish-event flag, so inserting a log row
        // raises no entity event.
        await _logRepository.InsertAsync(new MigrationLog
        {
            RunId = runId,
            StepTypeId = (int?)stepType ?? 0,
            LogLevelId = (int)level,
            EntityTypeId = (int?)entityType ?? 0,
            ShopifyGid = shopifyGid,
            NopEntityId = nopEntityId,
            Message = message,
            Details = details,
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    /// <summary>The most frequent error messages of a run.</summary>
    public virtual async Task<IList<(string Message, int Count)>> GetTopErrorsAsync(int runId, int top) =>
        (await _logRepository.Table
            .Where(log => log.RunId == runId && log.LogLevelId == (int)MigrationLogLevel.Error)
            .GroupBy(log => log.Message)
            .Select(group => new { Message = group.Key, Count = group.Count() })
            .OrderByDescending(item => item.Count).Take(top)
            .ToListAsync())
        .Select(item => (item.Message, item.Count)).ToList();

    /// <summary>A page of the run log, newest first; 0 or null filters are off.</summary>
    public virtual async Task<IPagedList<MigrationLog>> SearchAsync(DateTime? createdFromUtc, DateTime? createdToUtc, int? runId, int stepTypeId, int logLevelId,
        int entityTypeId, string searchText, int pageIndex, int pageSize)
    {
        var query = _logRepository.Table;
        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
        // With a null runId, the lifted comparison runId > 0 is false, so both null and 0 leave
        // the filter off.
        if (runId > 0)
            query = query.Where(log => log.RunId == runId);
        if (stepTypeId > 0)
            query = query.Where(log => log.StepTypeId == stepTypeId);
        if (logLevelId > 0)
            query = query.Where(log => log.LogLevelId == logLevelId);
        if (entityTypeId > 0)
            query = query.Where(log => log.EntityTypeId == entityTypeId);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Both the text and the columns are lower-cased, so a match ignores case; it may fall
            // anywhere inside the message or gid.
            var text = searchText.Trim().ToLower();
            query = query.Where(log => log.Message.ToLower().Contains(text) || log.ShopifyGid.ToLower().Contains(text));
        }

        // Ordered by descending Id before paging.
        return await query.OrderByDescending(log => log.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Removes every log row created strictly before the given time, across all runs.
    /// </summary>
    public virtual async Task DeleteOlderThanAsync(DateTime utc) => await _logRepository.DeleteAsync(log => log.CreatedOnUtc < utc);
}
