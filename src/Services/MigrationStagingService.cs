/*
 * Holds the Shopify records extracted for each run in one repository, keyed by run, step type and
 * entity type, until a later step loads them. Query builds the filter the read and count methods
 * share, so each of them narrows or orders the same base set. Batch reads return rows in ascending
 * Id after an exclusive lower bound, so a caller passes the last Id it saw to get the next page.
 * Every method that takes a gid list drops nulls, removes duplicates and splits the list into
 * chunks of ShopifyMigrationDefaults.SqlInChunk, so no single IN list grows past that size.
 * ResetFailedAsync sets failed rows back to pending so that a resume reads them again.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Keeps the extracted Shopify records of a run until they are loaded.
/// </summary>
public class MigrationStagingService
{
    protected readonly IRepository<MigrationStaging> _stagingRepository;

    public MigrationStagingService(IRepository<MigrationStaging> stagingRepository)
    {
        _stagingRepository = stagingRepository;
    }

    /// <summary>
    /// A null stepType matches every step and a null types array matches every kind, while an empty
    /// array matches no row at all because Contains is then always false. The enums are cast to int
    /// once, outside the predicate, because the rows store plain ids.
    /// </summary>
    protected IQueryable<MigrationStaging> Query(int runId, MigrationStepType? stepType, ShopifyEntityType[] types)
    {
        var typeIds = types?.Select(type => (int)type).ToArray();
        var stepTypeId = (int?)stepType;
        return _stagingRepository.Table.Where(row => row.RunId == runId
            && (stepTypeId == null || row.StepTypeId == stepTypeId)
            && (typeIds == null || typeIds.Contains(row.EntityTypeId)));
    }

    public virtual async Task InsertBatchAsync(IEnumerable<MigrationStaging> rows)
    {
        // ToList enumerates a lazy sequence once, both for the emptiness check and for the insert;
        // an empty batch makes no repository call. The false argument asks the repository not to
        // publish entity events for the rows.
        var list = rows.ToList();
        if (list.Any())
            await _stagingRepository.InsertAsync(list, false);
    }

    public virtual async Task UpdateAsync(IList<MigrationStaging> rows)
    {
        // An empty list makes no repository call, which lets ResetFailedAsync pass its result
        // straight through even when it found nothing.
        if (rows.Any())
            await _stagingRepository.UpdateAsync(rows, false);
    }

    public virtual async Task DeleteStepAsync(int runId, MigrationStepType stepType, ShopifyEntityType[] types = null)
    {
        // When types is null the kind filter is dropped, so every row of that step in the run is
        // deleted.
        var typeIds = types?.Select(type => (int)type).ToArray();
        var stepTypeId = (int)stepType;
        await _stagingRepository.DeleteAsync(row => row.RunId == runId && row.StepTypeId == stepTypeId && (typeIds == null || typeIds.Contains(row.EntityTypeId)));
    }

    public virtual async Task<int> DeleteByGidsAsync(int runId, MigrationStepType stepType, IList<string> gids)
    {
        var removed = 0;
        // For example, gids [a, a, null, b] become the single chunk [a, b]. Each chunk deletes
        // rows whose own gid or parent gid is in it, so children go in the same pass as their
        // parents. The return value is the sum of the counts from every chunk.
        foreach (var chunk in gids.Where(gid => gid != null).Distinct().Chunk(ShopifyMigrationDefaults.SqlInChunk))
        {
            var stepTypeId = (int)stepType;
            removed += await _stagingRepository.DeleteAsync(row => row.RunId == runId && row.StepTypeId == stepTypeId
                && (chunk.Contains(row.ShopifyGid) || chunk.Contains(row.ParentGid)));
        }

        return removed;
    }

    public virtual async Task DeleteByRunAsync(int runId) => await _stagingRepository.DeleteAsync(row => row.RunId == runId);

    /// <summary>Pending rows of the root kinds with an id above <paramref name="afterStagingId"/>, by id.</summary>
    public virtual async Task<IList<MigrationStaging>> GetPendingBatchAsync(int runId, MigrationStepType stepType, ShopifyEntityType[] rootTypes, int afterStagingId, int batchSize) =>
        await Query(runId, stepType, rootTypes)
            .Where(row => row.StatusId == (int)StagingStatus.Pending && row.Id > afterStagingId)
            .OrderBy(row => row.Id).Take(batchSize).ToListAsync();

    /// <summary>Rows of the kinds with an id above <paramref name="afterStagingId"/>, by id, whatever their status.</summary>
    public virtual async Task<IList<MigrationStaging>> GetBatchAsync(int runId, MigrationStepType stepType, ShopifyEntityType[] types, int afterStagingId, int batchSize) =>
        await Query(runId, stepType, types).Where(row => row.Id > afterStagingId).OrderBy(row => row.Id).Take(batchSize).ToListAsync();

    /// <summary>
    /// There is no paging here: the whole kind is read, ordered by SortOrder, with Id breaking
    /// ties.
    /// </summary>
    public virtual async Task<IList<MigrationStaging>> GetAllAsync(int runId, MigrationStepType stepType, ShopifyEntityType entityType) =>
        await Query(runId, stepType, [entityType]).OrderBy(row => row.SortOrder).ThenBy(row => row.Id).ToListAsync();

    public virtual async Task<IList<MigrationStaging>> GetSamplesAsync(int runId, MigrationStepType stepType, ShopifyEntityType[] types, int max) =>
        await Query(runId, stepType, types).OrderBy(row => row.Id).Take(max).ToListAsync();

    /// <summary>Rows whose parent is one of the gids, of the kind when one is given.</summary>
    public virtual async Task<IList<MigrationStaging>> GetChildrenAsync(int runId, IEnumerable<string> parentGids, ShopifyEntityType? entityType = null)
    {
        var rows = new List<MigrationStaging>();
        // The step filter is null, so children from any step match. Each chunk is sorted on its
        // own and then appended, so the result is ordered by SortOrder only within a chunk and not
        // across the whole list.
        foreach (var chunk in parentGids.Where(gid => gid != null).Distinct().Chunk(ShopifyMigrationDefaults.SqlInChunk))
            rows.AddRange(await Query(runId, null, entityType.HasValue ? [entityType.Value] : null)
                .Where(row => chunk.Contains(row.ParentGid)).OrderBy(row => row.SortOrder).ThenBy(row => row.Id).ToListAsync());

        return rows;
    }

    /// <summary>Rows of the kind with one of the gids.</summary>
    public virtual async Task<IList<MigrationStaging>> GetByGidsAsync(int runId, IEnumerable<string> gids, ShopifyEntityType entityType)
    {
        var rows = new List<MigrationStaging>();
        // As with children, the rows are sorted by Id within each chunk only. A gid that appears
        // twice in the input is queried once.
        foreach (var chunk in gids.Where(gid => gid != null).Distinct().Chunk(ShopifyMigrationDefaults.SqlInChunk))
            rows.AddRange(await Query(runId, null, [entityType]).Where(row => chunk.Contains(row.ShopifyGid)).OrderBy(row => row.Id).ToListAsync());

        return rows;
    }

    public virtual async Task<int> CountAsync(int runId, MigrationStepType? stepType = null, ShopifyEntityType[] types = null, StagingStatus? status = null)
    {
        // A null status counts every row that the run, step and kind filters leave.
        var statusId = (int?)status;
        return await Query(runId, stepType, types).CountAsync(row => statusId == null || row.StatusId == statusId);
    }

    /// <summary>
    /// Moves the step's failed rows back to pending so that a resume loads them again; the kinds other steps own
    /// are left alone. Returns how many rows were moved.
    /// </summary>
    public virtual async Task<int> ResetFailedAsync(int runId, MigrationStepType sourceStep, ShopifyEntityType[] ownTypes, ShopifyEntityType[] excludeTypes)
    {
        // A null excludeTypes excludes nothing, and a null ownTypes takes every kind of the step,
        // so both arrays are optional.
        var excluded = (excludeTypes ?? []).Select(type => (int)type).ToArray();
        var failed = await Query(runId, sourceStep, ownTypes)
            .Where(row => row.StatusId == (int)StagingStatus.Failed && !excluded.Contains(row.EntityTypeId))
            .ToListAsync();

        foreach (var row in failed)
        {
            // The error text is cleared together with the status, so a row that loads on the next
            // attempt keeps no stale message.
            row.Status = StagingStatus.Pending;
            row.Error = null;
        }

        // The changed rows are written in one batch and their number is returned; when there are
        // no failed rows, nothing is written and 0 is returned.
        await UpdateAsync(failed);
        return failed.Count;
    }
}
