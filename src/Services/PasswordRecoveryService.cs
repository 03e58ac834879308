/*
 * Finds the customer attributes that mark a queued password recovery, lowest Id first. Each one is
 * either skipped and left queued, sent, or dropped. A skip happens when the store of the run that
 * queued it still has a running, paused or interrupted run. A send writes a fresh recovery token
 * and a sent timestamp on the customer before the workflow message goes out. Every attribute that
 * is not skipped is deleted afterwards, whether or not a message went out.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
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
    protected readonly MigrationRunService _runService;
    protected readonly MigrationSettingsService _settingsService;

    public PasswordRecoveryService(ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IRepository<GenericAttribute> genericAttributeRepository,
        IRepository<Order> orderRepository,
        IWorkflowMessageService workflowMessageService,
        MigrationRunService runService,
        MigrationSettingsService settingsService)
    {
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _genericAttributeRepository = genericAttributeRepository;
        _orderRepository = orderRepository;
        _workflowMessageService = workflowMessageService;
        _runService = runService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Sends up to <paramref name="batchSize"/> pending messages; with SendPasswordRecoveryOnlyToCustomersWithOrders,
    /// customers without orders get none and leave the queue. Messages queued by a run of a store that still has a run
    /// running, paused or interrupted stay queued, as its orders may be still to come.
    /// </summary>
    public virtual async Task SendPendingAsync(int batchSize)
    {
        var settings = await _settingsService.LoadAsync();
        // Only the first batchSize rows in Id order are read. Skipped rows stay and are read first
        // again on the next call, so while the first batchSize rows all belong to busy stores,
        // nothing behind them is processed.
        var pending = await _genericAttributeRepository.GetAllAsync(query => query
            .Where(attribute => attribute.KeyGroup == nameof(Customer) && attribute.Key == ShopifyMigrationDefaults.PasswordRecoveryPendingAttribute)
            .OrderBy(attribute => attribute.Id).Take(batchSize));
        // Store ids that have a run in any of the three unfinished states, gathered once per call
        // rather than once per attribute.
        var busyStores = new HashSet<int>();
        foreach (var status in new[] { MigrationRunStatus.Running, MigrationRunStatus.Paused, MigrationRunStatus.Interrupted })
            busyStores.UnionWith((await _runService.GetRunsByStatusAsync(status)).Select(run => run.StoreId));

        foreach (var attribute in pending)
        {
            // The attribute value is read as the id of the run that queued it. A value that does
            // not parse, or a run that no longer exists, does not hold the message back. Example:
            // value "12", run 12 belongs to store 3, and store 3 has a paused run, so the row is
            // skipped and kept.
            if (int.TryParse(attribute.Value, out var runId) && await _runService.GetRunByIdAsync(runId) is { } queuedBy && busyStores.Contains(queuedBy.StoreId))
                continue;

            var customer = await _customerService.GetCustomerByIdAsync(attribute.EntityId);
            // A missing, deleted or inactive customer, or one without an e-mail, gets nothing. The
            // order lookup runs only when the setting asks for it, and it counts only orders that
            // are not deleted.
            var send = customer is { Deleted: false, Active: true } && !string.IsNullOrEmpty(customer.Email)
                && (!settings.SendPasswordRecoveryOnlyToCustomersWithOrders
                    || await _orderRepository.Table.AnyAsync(order => order.CustomerId == customer.Id && !order.Deleted));

            if (send)
            {
                // The token and the sent time are saved before the message is sent. The message
                // call gets 0 as its language id argument.
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.PasswordRecoveryTokenAttribute, Guid.NewGuid().ToString());
                await _genericAttributeService.SaveAttributeAsync(customer, ShopifyMigrationDefaults.PasswordRecoverySentAttribute, DateTime.UtcNow);
                await _workflowMessageService.SendCustomerPasswordRecoveryMessageAsync(customer, 0);
            }

            // The attribute is deleted even when nothing was sent, so a customer filtered out here
            // is not tried again. If a save or the send throws, this line is not reached and the
            // attribute stays queued.
            await _genericAttributeRepository.DeleteAsync(attribute);
        }
    }
}
