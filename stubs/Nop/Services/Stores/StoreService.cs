// Stand-in for nopCommerce's Nop.Services.Stores, written from the plug-in's calls.
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public partial interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();
    Task<Store> GetStoreByIdAsync(int storeId);
    Task InsertStoreAsync(Store store);
}

public partial class StoreService : IStoreService
{
    protected readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public virtual async Task<IList<Store>> GetAllStoresAsync() =>
        await _storeRepository.GetAllAsync(query => query.OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id));

    public virtual async Task<Store> GetStoreByIdAsync(int storeId) => await _storeRepository.GetByIdAsync(storeId);

    public virtual async Task InsertStoreAsync(Store store) => await _storeRepository.InsertAsync(store);
}
