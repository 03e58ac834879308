// Stand-in for nopCommerce's Nop.Services.Stores store mappings, written from the plug-in's calls.
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public partial interface IStoreMappingService
{
    Task SaveStoreMappingsAsync<TEntity>(TEntity entity, int[] storeIds) where TEntity : BaseEntity, IStoreMappingSupported;
}

public partial class StoreMappingService : IStoreMappingService
{
    protected readonly IRepository<StoreMapping> _storeMappingRepository;

    public StoreMappingService(IRepository<StoreMapping> storeMappingRepository)
    {
        _storeMappingRepository = storeMappingRepository;
    }

    /// <summary>Limits the entity to exactly these stores.</summary>
    public virtual async Task SaveStoreMappingsAsync<TEntity>(TEntity entity, int[] storeIds) where TEntity : BaseEntity, IStoreMappingSupported
    {
        var entityName = entity.GetType().Name;
        var existing = await _storeMappingRepository.GetAllAsync(query => query.Where(mapping => mapping.EntityId == entity.Id && mapping.EntityName == entityName));

        await _storeMappingRepository.DeleteAsync(existing.Where(mapping => !storeIds.Contains(mapping.StoreId)).ToList());
        foreach (var storeId in storeIds.Where(storeId => existing.All(mapping => mapping.StoreId != storeId)))
            await _storeMappingRepository.InsertAsync(new StoreMapping { EntityId = entity.Id, EntityName = entityName, StoreId = storeId });
    }
}
