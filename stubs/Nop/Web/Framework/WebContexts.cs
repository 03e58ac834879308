// Stand-in for nopCommerce's web work and store contexts, written from the plug-in's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Stores;

namespace Nop.Web.Framework;

/// <summary>Sign-in is not rebuilt: the current customer is the built-in administrator, the language the store's default.</summary>
public partial class WebWorkContext : IWorkContext
{
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerCustomerRoleMappingRepository;
    protected readonly IRepository<CustomerRole> _customerRoleRepository;
    protected readonly IRepository<Language> _languageRepository;
    protected readonly IStoreContext _storeContext;

    protected Customer _cachedCustomer;
    protected Language _cachedLanguage;

    public WebWorkContext(IRepository<Customer> customerRepository,
        IRepository<CustomerCustomerRoleMapping> customerCustomerRoleMappingRepository,
        IRepository<CustomerRole> customerRoleRepository,
        IRepository<Language> languageRepository,
        IStoreContext storeContext)
    {
        _customerRepository = customerRepository;
        _customerCustomerRoleMappingRepository = customerCustomerRoleMappingRepository;
        _customerRoleRepository = customerRoleRepository;
        _languageRepository = languageRepository;
        _storeContext = storeContext;
    }

    /// <summary>
    /// When no active, undeleted administrator exists this gives null, and the null is not kept, so
    /// each call queries again. nopCommerce's work context never gives null here: it falls back to
    /// a guest customer, which it creates when the request has none.
    /// </summary>
    public virtual async Task<Customer> GetCurrentCustomerAsync() =>
        _cachedCustomer ??= await (from customer in _customerRepository.Table
                                   join mapping in _customerCustomerRoleMappingRepository.Table on customer.Id equals mapping.CustomerId
                                   join role in _customerRoleRepository.Table on mapping.CustomerRoleId equals role.Id
                                   where role.SystemName == NopCustomerDefaults.AdministratorsRoleName && customer.Active && !customer.Deleted
                                   orderby customer.Id
                                   select customer).FirstOrDefaultAsync();

    public virtual async Task<Language> GetWorkingLanguageAsync()
    {
        if (_cachedLanguage != null)
            return _cachedLanguage;

        var store = await _storeContext.GetCurrentStoreAsync();
        return _cachedLanguage = await _languageRepository.GetByIdAsync(store?.DefaultLanguageId)
            ?? await _languageRepository.Table.Where(language => language.Published).OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).FirstOrDefaultAsync();
    }
}

/// <summary>The store whose URL host is the request's, else the first; the admin's store scope is kept as a generic attribute of the admin.</summary>
public partial class WebStoreContext : IStoreContext
{
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IHttpContextAccessor _httpContextAccessor;
    protected readonly IServiceProvider _serviceProvider;
    protected readonly IStoreService _storeService;

    protected Store _cachedStore;

    public WebStoreContext(IGenericAttributeService genericAttributeService,
        IHttpContextAccessor httpContextAccessor,
        IServiceProvider serviceProvider,
        IStoreService storeService)
    {
        _genericAttributeService = genericAttributeService;
        _httpContextAccessor = httpContextAccessor;
        _serviceProvider = serviceProvider;
        _storeService = storeService;
    }

    public virtual async Task<Store> GetCurrentStoreAsync()
    {
        if (_cachedStore != null)
            return _cachedStore;

        var stores = await _storeService.GetAllStoresAsync();
        var host = _httpContextAccessor.HttpContext?.Request.Host.Host;
        // The request's host, without its port, is matched against the host of each store's Url.
        // nopCommerce matches the Host header against each store's comma-separated Hosts list
        // instead. With no store at all this gives null, where nopCommerce throws.
        return _cachedStore = stores.FirstOrDefault(store => !string.IsNullOrEmpty(host) && Uri.TryCreate(store.Url, UriKind.Absolute, out var url)
                                  && url.Host.Equals(host, StringComparison.InvariantCultureIgnoreCase))
                              ?? stores.FirstOrDefault();
    }

    public virtual async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        if ((await _storeService.GetAllStoresAsync()).Count < 2)
            return 0;

        // the work context is resolved here, not injected: it depends on this store context
        var customer = await _serviceProvider.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
        var storeId = await _genericAttributeService.GetAttributeAsync<int>(customer, NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);
        return (await _storeService.GetStoreByIdAsync(storeId))?.Id ?? 0;
    }
}
