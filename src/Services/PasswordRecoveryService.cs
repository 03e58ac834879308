using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Sends the password recovery messages that the customer migration queued on the imported customers.
/// </summary>
public class PasswordRecoveryService
{
    protected readonly ICustomerService _customerService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IRepository<Order> _orderRepository;
    protected readonly IWorkflowMessageService _workflowMessageService;
    protected readonly MigrationSettingsService _settingsService;

    public PasswordRecoveryService(ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IRepository<GenericAttribute> genericAttributeRepository,
        IRepository<Order> orderRepository,
        IWorkflowMessageService workflowMessageService,
        MigrationSettingsService settingsService)
    {
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _genericAttributeRepository = genericAttributeRepository;
        _orderRepository = orderRepository;
        _workflowMessageService = workflowMessageService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Sends up to <paramref name="batchSize"/> pending messages; with SendPasswordRecoveryOnlyToCustomersWithOrders,
    /// customers without orders get none and leave the queue.
    /// </summary>
    public virtual async Task SendPendingAsync(int batchSize)
    {
        var settings = await _settingsService.LoadAsync();
        var pending = await _genericAttributeRepository.GetAllAsync(query => query
            .Where(attribute => attribute.KeyGroup == nameof(Customer) && attribute.Key == ShopifyMigrationDefaults.PasswordRecoveryPendingAttribute)
            .OrderBy(attribute => attribute.Id).Take(batchSize));

        foreach (var attribute in pending)
        {
            var customer = await _customerService.GetCustomerByIdAsync(attribute.EntityId);
            var send = customer is { Deleted: false, Active: true } && !string.IsNullOrEmpty(customer.Email)
                && (!settings.SendPasswordRecoveryOnlyToCustomersWithOrders
                    || await _orderRepository.Table.AnyAsync(order => order.CustomerId == customer.Id && !order.Deleted));

            if (send)
            {
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.PasswordRecoveryTokenAttribute, Guid.NewGuid().ToString());
                await _genericAttributeService.SaveAttributeAsync(customer, ShopifyMigrationDefaults.PasswordRecoverySentAttribute, DateTime.UtcNow);
                await _workflowMessageService.SendCustomerPasswordRecoveryMessageAsync(customer, 0);
            }

            await _genericAttributeRepository.DeleteAsync(attribute);
        }
    }
}
