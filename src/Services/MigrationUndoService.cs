using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Removes what a migration run created, by walking its map rows, latest kinds first; entities the run only
/// matched or updated are left in place, and only their map rows go.
/// </summary>
public class MigrationUndoService
{
    protected readonly IAddressService _addressService;
    protected readonly IWarehouseService _warehouseService;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationMapService _mapService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationRunService _runService;
    protected readonly ICustomerService _customerService;
    protected readonly IDiscountService _discountService;
    protected readonly IGiftCardService _giftCardService;
    protected readonly INewsLetterSubscriptionService _newsLetterSubscriptionService;
    protected readonly IOrderService _orderService;
    protected readonly IProductService _productService;
    protected readonly IShipmentService _shipmentService;
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
    protected readonly IRepository<CustomerPassword> _customerPasswordRepository;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IRepository<Order> _orderRepository;
    protected readonly IRepository<Product> _productRepository;

    public MigrationUndoService(IAddressService addressService,
        IWarehouseService warehouseService,
        MigrationLogService logService,
        MigrationMapService mapService,
        MigrationRedirectService redirectService,
        MigrationRunService runService,
        ICustomerService customerService,
        IDiscountService discountService,
        IGiftCardService giftCardService,
        INewsLetterSubscriptionService newsLetterSubscriptionService,
        IOrderService orderService,
        IProductService productService,
        IShipmentService shipmentService,
        IRepository<Customer> customerRepository,
        IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
        IRepository<CustomerPassword> customerPasswordRepository,
        IRepository<GenericAttribute> genericAttributeRepository,
        IRepository<Order> orderRepository,
        IRepository<Product> productRepository)
    {
        _addressService = addressService;
        _warehouseService = warehouseService;
        _logService = logService;
        _mapService = mapService;
        _redirectService = redirectService;
        _runService = runService;
        _customerService = customerService;
        _discountService = discountService;
        _giftCardService = giftCardService;
        _newsLetterSubscriptionService = newsLetterSubscriptionService;
        _orderService = orderService;
        _productService = productService;
        _shipmentService = shipmentService;
        _customerRepository = customerRepository;
        _customerRoleMappingRepository = customerRoleMappingRepository;
        _customerPasswordRepository = customerPasswordRepository;
        _genericAttributeRepository = genericAttributeRepository;
        _orderRepository = orderRepository;
        _productRepository = productRepository;
    }

    #region Customers, discounts, gift cards and orders

    /// <summary>Marks the customer deleted, or removes it with its roles, password, addresses and attributes; a newsletter subscription the run made goes too.</summary>
    protected virtual async Task DeleteCustomerAsync(MigrationMap map, bool hardDelete)
    {
        var customer = await _customerService.GetCustomerByIdAsync(map.NopEntityId);
        if (customer == null)
            return;

        if (CustomerMigrator.ReadNewsletterFlag(map))
            foreach (var subscription in await _newsLetterSubscriptionService.GetNewsLetterSubscriptionsByEmailAsync(customer.Email, map.StoreId))
                await _newsLetterSubscriptionService.DeleteNewsLetterSubscriptionAsync(subscription);

        if (!hardDelete)
        {
            await _customerService.DeleteCustomerAsync(customer);
            return;
        }

        foreach (var address in await _customerService.GetAddressesByCustomerIdAsync(customer.Id))
        {
            await _customerService.RemoveCustomerAddressAsync(customer, address);
            await _addressService.DeleteAddressAsync(address);
        }

        await _customerRoleMappingRepository.DeleteAsync(mapping => mapping.CustomerId == customer.Id);
        await _customerPasswordRepository.DeleteAsync(password => password.CustomerId == customer.Id);
        await _genericAttributeRepository.DeleteAsync(attribute => attribute.KeyGroup == nameof(Customer) && attribute.EntityId == customer.Id);
        await _customerRepository.DeleteAsync(customer);
    }

    /// <summary>Marks the order deleted, or removes it with its shipments, items, notes, discount usage and addresses.</summary>
    protected virtual async Task DeleteOrderAsync(MigrationMap map, bool hardDelete)
    {
        var order = await _orderService.GetOrderByIdAsync(map.NopEntityId);
        if (order == null)
            return;

        if (!hardDelete)
        {
            await _orderService.DeleteOrderAsync(order);
            return;
        }

        foreach (var shipment in await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
            await _shipmentService.DeleteShipmentAsync(shipment);
        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
            await _orderService.DeleteOrderItemAsync(item);
        foreach (var note in await _orderService.GetOrderNotesByOrderIdAsync(order.Id))
            await _orderService.DeleteOrderNoteAsync(note);
        foreach (var usage in await _discountService.GetAllDiscountUsageHistoryAsync(orderId: order.Id))
            await _discountService.DeleteDiscountUsageHistoryAsync(usage);

        await _orderRepository.DeleteAsync(order);
        foreach (var addressId in new[] { order.BillingAddressId, order.ShippingAddressId ?? 0 }.Distinct())
            if (await _addressService.GetAddressByIdAsync(addressId) is { } address)
                await _addressService.DeleteAddressAsync(address);
    }

    #endregion

    /// <summary>Deletes the nopCommerce entity a map row points at (soft where nopCommerce soft-deletes it, unless a hard delete is asked).</summary>
    protected virtual async Task DeleteEntityAsync(MigrationMap map, bool hardDelete)
    {
        switch (map.NopEntityName)
        {
            case nameof(Warehouse):
                var warehouse = await _warehouseService.GetWarehouseByIdAsync(map.NopEntityId);
                if (warehouse == null)
                    break;

                await _warehouseService.DeleteWarehouseAsync(warehouse);
                if (await _addressService.GetAddressByIdAsync(warehouse.AddressId) is { } address)
                    await _addressService.DeleteAddressAsync(address);
                break;

            // customers, discounts, gift cards and orders
            case nameof(Customer):
            case "guest-customer":
                await DeleteCustomerAsync(map, hardDelete);
                break;
            case nameof(Address):
                if (!hardDelete || await _addressService.GetAddressByIdAsync(map.NopEntityId) is not { } customerAddress)
                    break;

                if (await _customerService.GetCustomerByIdAsync(map.ParentNopEntityId) is { } owner)
                    await _customerService.RemoveCustomerAddressAsync(owner, customerAddress);
                await _addressService.DeleteAddressAsync(customerAddress);
                break;
            case nameof(Discount):
                if (await _discountService.GetDiscountByIdAsync(map.NopEntityId) is { } discount)
                    await _discountService.DeleteDiscountAsync(discount);
                break;
            case nameof(GiftCard):
                if (await _giftCardService.GetGiftCardByIdAsync(map.NopEntityId) is { } giftCard)
                    await _giftCardService.DeleteGiftCardAsync(giftCard);
                break;
            case nameof(Order):
                await DeleteOrderAsync(map, hardDelete);
                break;
            case "deleted-product":
                if (await _productService.GetProductByIdAsync(map.NopEntityId) is not { } placeholder)
                    break;

                if (hardDelete)
                    await _productRepository.DeleteAsync(placeholder);
                else
                    await _productService.DeleteProductAsync(placeholder);
                break;
        }
    }

    /// <summary>Removes what the run created (run 0: every run) in the run's store; true when nothing failed.</summary>
    public virtual async Task<bool> RemoveAsync(MigrationContext context, int runId, bool hardDelete)
    {
        var succeeded = true;
        var types = Enum.GetValues<ShopifyEntityType>().OrderByDescending(type => (int)type).ToArray();

        foreach (var type in types)
        {
            var afterId = 0;
            while (true)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                var maps = await _mapService.GetForUndoAsync(runId, context.StoreId, [type], afterId, ShopifyMigrationDefaults.SqlInChunk);
                if (!maps.Any())
                    break;

                foreach (var map in maps)
                {
                    try
                    {
                        if (map.CreatedByPlugin)
                            await DeleteEntityAsync(map, hardDelete);

                        await _mapService.DeleteAsync(map);
                    }
                    catch (Exception exception)
                    {
                        succeeded = false;
                        await _logService.LogAsync(context.Settings, context.Run.Id, context.Run.Mode == MigrationRunMode.Undo ? MigrationStepType.Undo : MigrationStepType.Clear,
                            MigrationLogLevel.Error, $"{map.EntityType} {map.ShopifyGid}: {exception.Message}", exception.ToString(), map.EntityType, map.ShopifyGid, map.NopEntityId);
                    }
                }

                afterId = maps[^1].Id;
            }
        }

        await _redirectService.DeleteByRunAsync(runId, context.StoreId);
        return succeeded;
    }

    /// <summary>Removes what the run named in the undo run's options created.</summary>
    public virtual async Task<bool> UndoAsync(MigrationContext context)
    {
        var (undoRunId, hardDelete) = MigrationUndoOptions.Read(context.Run.OptionsJson);
        var undone = await _runService.GetRunByIdAsync(undoRunId);
        if (undone == null || undone.Mode is MigrationRunMode.Undo or MigrationRunMode.Clear)
        {
            await _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Undo, MigrationLogLevel.Error, $"Run {undoRunId} cannot be undone.");
            return false;
        }

        var succeeded = await RemoveAsync(context, undoRunId, hardDelete);
        await _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Undo, MigrationLogLevel.Info,
            $"Removed what run {undoRunId} created ({(hardDelete ? "hard" : "soft")} delete).");
        return succeeded;
    }
}
