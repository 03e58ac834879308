// Stand-in for nopCommerce's Nop.Services.Shipping shipments, written from the plug-in's calls.
using Nop.Core.Domain.Shipping;
using Nop.Data;

namespace Nop.Services.Shipping;

public partial interface IShipmentService
{
    Task InsertShipmentAsync(Shipment shipment);
    Task DeleteShipmentAsync(Shipment shipment);
    Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId);
    Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
}

public partial class ShipmentService : IShipmentService
{
    protected readonly IRepository<Shipment> _shipmentRepository;
    protected readonly IRepository<ShipmentItem> _shipmentItemRepository;

    public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
    {
        _shipmentRepository = shipmentRepository;
        _shipmentItemRepository = shipmentItemRepository;
    }

    public virtual async Task InsertShipmentAsync(Shipment shipment) => await _shipmentRepository.InsertAsync(shipment);

    /// <summary>Deletes the shipment with its items.</summary>
    public virtual async Task DeleteShipmentAsync(Shipment shipment)
    {
        await _shipmentItemRepository.DeleteAsync(item => item.ShipmentId == shipment.Id);
        await _shipmentRepository.DeleteAsync(shipment);
    }

    public virtual async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId) =>
        await _shipmentRepository.GetAllAsync(query => query.Where(shipment => shipment.OrderId == orderId).OrderBy(shipment => shipment.Id));

    public virtual async Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => await _shipmentItemRepository.InsertAsync(shipmentItem);
}
