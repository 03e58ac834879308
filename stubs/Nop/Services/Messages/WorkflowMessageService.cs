// Stand-in for nopCommerce's Nop.Services.Messages workflow messages, written from the plug-in's calls.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Stores;

namespace Nop.Services.Messages;

public partial interface IWorkflowMessageService
{
    /// <summary>Queues the password recovery e-mail with the customer's recovery link.</summary>
    Task<IList<int>> SendCustomerPasswordRecoveryMessageAsync(Customer customer, int languageId);
}

public partial class WorkflowMessageService : IWorkflowMessageService
{
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IRepository<QueuedEmail> _queuedEmailRepository;
    protected readonly IStoreService _storeService;

    public WorkflowMessageService(IGenericAttributeService genericAttributeService, IRepository<QueuedEmail> queuedEmailRepository, IStoreService storeService)
    {
        _genericAttributeService = genericAttributeService;
        _queuedEmailRepository = queuedEmailRepository;
        _storeService = storeService;
    }

    /// <summary>
    /// languageId is ignored here. The e-mail is built from fixed English text and the first store
    /// returned, with no message template. nopCommerce's service builds it from the password
    /// recovery message template and its tokens.
    /// </summary>
    public virtual async Task<IList<int>> SendCustomerPasswordRecoveryMessageAsync(Customer customer, int languageId)
    {
        var store = (await _storeService.GetAllStoresAsync()).FirstOrDefault();
        var token = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.PasswordRecoveryTokenAttribute);
        var link = $"{store?.Url?.TrimEnd('/')}/passwordrecovery/confirm?token={token}&guid={customer.CustomerGuid}";
        var email = new QueuedEmail
        {
            To = customer.Email,
            ToName = $"{customer.FirstName} {customer.LastName}".Trim(),
            Subject = $"{store?.Name}. Password recovery",
            Body = $"To change your password <a href=\"{link}\">click here</a>.",
            CreatedOnUtc = DateTime.UtcNow
        };
        await _queuedEmailRepository.InsertAsync(email);
        return [email.Id];
    }
}
