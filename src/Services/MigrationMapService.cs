using System.Security.Cryptography;
using System.Text;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Keeps the map from Shopify records to the nopCommerce entities made from them, one row per store and gid.
/// Rows read in a batch are kept for the scope (one migration run), so that the load loops do not query them one by one.
/// </summary>
public class MigrationMapService
{
    protected readonly IRepository<MigrationMap> _mapRepository;
    protected readonly Dictionary<(int StoreId, string Gid), MigrationMap> _cache = new();

    public MigrationMapService(IRepository<MigrationMap> mapRepository)
    {
        _mapRepository = mapRepository;
    }

    /// <summary>Stable hash of a raw payload, to tell whether a record changed since it was loaded.</summary>
    public static string GetContentHash(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json ?? string.Empty)));

    public virtual async Task<MigrationMap> GetAsync(int storeId, string shopifyGid)
    {
        if (string.IsNullOrEmpty(shopifyGid))
            return null;

        if (_cache.TryGetValue((storeId, shopifyGid), out var cached))
            return cached;

        var map = await _mapRepository.Table.FirstOrDefaultAsync(item => item.StoreId == storeId && item.ShopifyGid == shopifyGid);
        _cache[(storeId, shopifyGid)] = map;
        return map;
    }

    /// <summary>Reads the rows of many gids at once (missing ones are remembered as missing).</summary>
    public virtual async Task<IDictionary<string, MigrationMap>> GetManyAsync(int storeId, IEnumerable<string> shopifyGids)
    {
        var gids = shopifyGids.Where(gid => !string.IsNullOrEmpty(gid)).Distinct().ToList();
        foreach (var chunk in gids.Where(gid => !_cache.ContainsKey((storeId, gid))).Chunk(ShopifyMigrationDefaults.SqlInChunk))
        {
            var rows = await _mapRepository.Table.Where(item => item.StoreId == storeId && chunk.Contains(item.ShopifyGid)).ToListAsync();
            foreach (var gid in chunk)
                _cache[(storeId, gid)] = rows.FirstOrDefault(row => row.ShopifyGid == gid);
        }

        return gids.ToDictionary(gid => gid, gid => _cache[(storeId, gid)]);
    }

    /// <summary>Reads every row of a kind at once.</summary>
    public virtual async Task PreloadAsync(int storeId, ShopifyEntityType entityType)
    {
        foreach (var map in await GetByTypeAsync(storeId, entityType))
            _cache[(storeId, map.ShopifyGid)] = map;
    }

    public virtual async Task<int> GetNopIdAsync(int storeId, string shopifyGid) =>
        (await GetAsync(storeId, shopifyGid))?.NopEntityId ?? 0;

    public virtual async Task<MigrationMap> GetByIdAsync(int id) => await _mapRepository.GetByIdAsync(id);

    /// <summary>The row of a kind with the handle (handles are compared ignoring case).</summary>
    public virtual async Task<MigrationMap> GetByHandleAsync(int storeId, ShopifyEntityType entityType, string handle)
    {
        if (string.IsNullOrEmpty(handle))
            return null;

        var lowered = handle.ToLowerInvariant();
        return await _mapRepository.Table
            .Where(item => item.StoreId == storeId && item.EntityTypeId == (int)entityType && item.Handle.ToLower() == lowered)
            .OrderByDescending(item => item.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>The row of a kind that points at the nopCommerce entity; any entity name when it is null.</summary>
    public virtual async Task<MigrationMap> GetByNopIdAsync(int storeId, ShopifyEntityType entityType, int nopEntityId, string nopEntityName) =>
        await _mapRepository.Table.FirstOrDefaultAsync(item => item.StoreId == storeId && item.EntityTypeId == (int)entityType
            && item.NopEntityId == nopEntityId && (nopEntityName == null || item.NopEntityName == nopEntityName));

    public virtual async Task<IList<MigrationMap>> GetByTypeAsync(int storeId, ShopifyEntityType entityType) =>
        await _mapRepository.GetAllAsync(query => query.Where(item => item.StoreId == storeId && item.EntityTypeId == (int)entityType).OrderBy(item => item.Id));

    /// <summary>A page of rows of the kinds with an id above <paramref name="afterId"/>, by id; run 0 means any run.</summary>
    public virtual async Task<IList<MigrationMap>> GetForUndoAsync(int runId, int storeId, ShopifyEntityType[] entityTypes, int afterId, int take)
    {
        var typeIds = entityTypes.Select(type => (int)type).ToArray();
        return await _mapRepository.GetAllAsync(query => query
            .Where(item => item.StoreId == storeId && (runId == 0 || item.RunId == runId) && typeIds.Contains(item.EntityTypeId) && item.Id > afterId)
            .OrderBy(item => item.Id)
            .Take(take));
    }

    public virtual async Task<IPagedList<MigrationMap>> SearchAsync(int? storeId, int? entityTypeId, int? runId, string searchText, int pageIndex, int pageSize)
    {
        var query = _mapRepository.Table;
        if (storeId > 0)
            query = query.Where(item => item.StoreId == storeId);
        if (entityTypeId > 0)
            query = query.Where(item => item.EntityTypeId == entityTypeId);
        if (runId > 0)
            query = query.Where(item => item.RunId == runId);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim().ToLower();
            query = query.Where(item => item.ShopifyGid.ToLower().Contains(text) || item.Handle.ToLower().Contains(text) || item.NopEntityName.ToLower().Contains(text));
        }

        return await query.OrderByDescending(item => item.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Inserts or updates the row of a store and gid; the row keeps the run that created it. Values left null (or 0) keep what the row holds.
    /// </summary>
    public virtual async Task<MigrationMap> SaveAsync(int storeId, ShopifyEntityType entityType, string shopifyGid, string nopEntityName, int nopEntityId, int runId,
        bool createdByPlugin = true, string handle = null, int parentNopEntityId = 0, DateTime? updatedAt = null, string contentHash = null, string extraJson = null)
    {
        var map = await GetAsync(storeId, shopifyGid) ?? new MigrationMap { StoreId = storeId, ShopifyGid = shopifyGid, RunId = runId };

        map.EntityType = entityType;
        map.ShopifyLegacyId = ShopifyGid.LegacyId(shopifyGid);
        map.NopEntityName = nopEntityName;
        map.NopEntityId = nopEntityId;
        map.CreatedByPlugin = createdByPlugin;
        map.Handle = handle ?? map.Handle;
        map.ParentNopEntityId = parentNopEntityId != 0 ? parentNopEntityId : map.ParentNopEntityId;
        map.ShopifyUpdatedAtUtc = updatedAt ?? map.ShopifyUpdatedAtUtc;
        map.ContentHash = contentHash ?? map.ContentHash;
        map.ExtraJson = extraJson ?? map.ExtraJson;
        map.UpdatedOnUtc = DateTime.UtcNow;

        if (map.Id == 0)
            await _mapRepository.InsertAsync(map);
        else
            await _mapRepository.UpdateAsync(map);

        _cache[(storeId, shopifyGid)] = map;
        return map;
    }

    public virtual async Task DeleteAsync(MigrationMap map)
    {
        await _mapRepository.DeleteAsync(map);
        _cache.Remove((map.StoreId, map.ShopifyGid));
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        await _mapRepository.DeleteAsync(item => ids.Contains(item.Id));
        _cache.Clear();
    }
}
