// Stand-in for nopCommerce's Nop.Services.Shipping warehouses, written from the plug-in's calls.
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

public partial interface IWarehouseService
{
    Task<Warehouse> GetWarehouseByIdAsync(int warehouseId);
    Task<IList<Warehouse>> GetAllWarehousesAsync(string name = null);
    Task InsertWarehouseAsync(Warehouse warehouse);
    Task UpdateWarehouseAsync(Warehouse warehouse);
    Task DeleteWarehouseAsync(Warehouse warehouse);
}

public partial class WarehouseService : IWarehouseService
{
    protected readonly IRepository<Warehouse> _warehouseRepository;

    public WarehouseService(IRepository<Warehouse> warehouseRepository)
    {
        _warehouseRepository = warehouseRepository;
    }

    public virtual async Task<Warehouse> GetWarehouseByIdAsync(int warehouseId) => await _warehouseRepository.GetByIdAsync(warehouseId);

    public virtual async Task<IList<Warehouse>> GetAllWarehousesAsync(string name = null) =>
        await _warehouseRepository.GetAllAsync(query => query.Where(warehouse => name == null || warehouse.Name.Contains(name)).OrderBy(warehouse => warehouse.Name));

    public virtual async Task InsertWarehouseAsync(Warehouse warehouse) => await _warehouseRepository.InsertAsync(warehouse);

    public virtual async Task UpdateWarehouseAsync(Warehouse warehouse) => await _warehouseRepository.UpdateAsync(warehouse);

    public virtual async Task DeleteWarehouseAsync(Warehouse warehouse) => await _warehouseRepository.DeleteAsync(warehouse);
}
