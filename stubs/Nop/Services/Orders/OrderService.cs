// Stand-in for nopCommerce's Nop.Services.Orders, written from the plug-in's calls.
using System.Xml.Linq;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public partial interface IOrderService
{
    Task<Order> GetOrderByIdAsync(int orderId);
    Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber);
    Task InsertOrderAsync(Order order);
    Task UpdateOrderAsync(Order order);
    Task DeleteOrderAsync(Order order);
    Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
    Task InsertOrderItemAsync(OrderItem orderItem);
    Task DeleteOrderItemAsync(OrderItem orderItem);
    Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
    Task InsertOrderNoteAsync(OrderNote orderNote);
    Task DeleteOrderNoteAsync(OrderNote orderNote);
}

public partial class OrderService : IOrderService
{
    protected readonly IRepository<Order> _orderRepository;
    protected readonly IRepository<OrderItem> _orderItemRepository;
    protected readonly IRepository<OrderNote> _orderNoteRepository;

    public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _orderNoteRepository = orderNoteRepository;
    }

    public virtual async Task<Order> GetOrderByIdAsync(int orderId) => await _orderRepository.GetByIdAsync(orderId);

    public virtual async Task<Order> GetOrderByCustomOrderNumberAsync(string customOrderNumber) =>
        string.IsNullOrEmpty(customOrderNumber) ? null : await _orderRepository.Table.FirstOrDefaultAsync(order => order.CustomOrderNumber == customOrderNumber);

    public virtual async Task InsertOrderAsync(Order order) => await _orderRepository.InsertAsync(order);

    public virtual async Task UpdateOrderAsync(Order order) => await _orderRepository.UpdateAsync(order);

    /// <summary>Marks the order deleted (nopCommerce keeps the row).</summary>
    public virtual async Task DeleteOrderAsync(Order order)
    {
        order.Deleted = true;
        await UpdateOrderAsync(order);
    }

    public virtual async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
        await _orderItemRepository.GetAllAsync(query => query.Where(item => item.OrderId == orderId).OrderBy(item => item.Id));

    public virtual async Task InsertOrderItemAsync(OrderItem orderItem) => await _orderItemRepository.InsertAsync(orderItem);

    public virtual async Task DeleteOrderItemAsync(OrderItem orderItem) => await _orderItemRepository.DeleteAsync(orderItem);

    public virtual async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
        await _orderNoteRepository.GetAllAsync(query => query.Where(note => note.OrderId == orderId).OrderBy(note => note.Id));

    public virtual async Task InsertOrderNoteAsync(OrderNote orderNote) => await _orderNoteRepository.InsertAsync(orderNote);

    public virtual async Task DeleteOrderNoteAsync(OrderNote orderNote) => await _orderNoteRepository.DeleteAsync(orderNote);
}

public partial interface IGiftCardService
{
    Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);
    Task InsertGiftCardAsync(GiftCard giftCard);
    Task UpdateGiftCardAsync(GiftCard giftCard);
    Task DeleteGiftCardAsync(GiftCard giftCard);
}

public partial class GiftCardService : IGiftCardService
{
    protected readonly IRepository<GiftCard> _giftCardRepository;

    public GiftCardService(IRepository<GiftCard> giftCardRepository)
    {
        _giftCardRepository = giftCardRepository;
    }

    public virtual async Task<GiftCard> GetGiftCardByIdAsync(int giftCardId) => await _giftCardRepository.GetByIdAsync(giftCardId);

    public virtual async Task InsertGiftCardAsync(GiftCard giftCard) => await _giftCardRepository.InsertAsync(giftCard);

    public virtual async Task UpdateGiftCardAsync(GiftCard giftCard) => await _giftCardRepository.UpdateAsync(giftCard);

    public virtual async Task DeleteGiftCardAsync(GiftCard giftCard) => await _giftCardRepository.DeleteAsync(giftCard);
}

public enum CustomValueDisplayLocation
{
    BillingAddress,
    ShippingAddress,
    Payment,
    Shipping
}

public partial class CustomValue
{
    public CustomValue(string name, string value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.Payment, bool displayToCustomer = true, DateTime? createdOnUtc = null)
    {
        Name = name;
        Value = value;
        DisplayLocation = displayLocation;
        DisplayToCustomer = displayToCustomer;
        CreatedOnUtc = createdOnUtc ?? DateTime.UtcNow;
    }

    public string Name { get; set; }
    public string Value { get; set; }
    public CustomValueDisplayLocation DisplayLocation { get; set; }
    public bool DisplayToCustomer { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>Custom values of an order, kept on it as XML.</summary>
public partial class CustomValues : List<CustomValue>
{
    public virtual string SerializeToXml() =>
        new XElement("CustomValues", this.Select(value => new XElement("CustomValue",
            new XAttribute("Name", value.Name ?? string.Empty), new XAttribute("DisplayLocation", value.DisplayLocation),
            new XAttribute("DisplayToCustomer", value.DisplayToCustomer), new XAttribute("CreatedOnUtc", value.CreatedOnUtc.ToString("O")),
            value.Value ?? string.Empty))).ToString(SaveOptions.DisableFormatting);
}
