// Stand-in for nopCommerce's Nop.Services.Customers, written from the plug-in's calls.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public partial interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);
    Task<Customer> GetCustomerByEmailAsync(string email);
    Task InsertCustomerAsync(Customer customer);
    Task UpdateCustomerAsync(Customer customer);
    Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false);
    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
    Task InsertCustomerRoleAsync(CustomerRole customerRole);
    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);
    Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);
}

public partial class CustomerService : ICustomerService
{
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerRole> _customerRoleRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerCustomerRoleMappingRepository;

    public CustomerService(IRepository<Customer> customerRepository,
        IRepository<CustomerRole> customerRoleRepository,
        IRepository<CustomerCustomerRoleMapping> customerCustomerRoleMappingRepository)
    {
        _customerRepository = customerRepository;
        _customerRoleRepository = customerRoleRepository;
        _customerCustomerRoleMappingRepository = customerCustomerRoleMappingRepository;
    }

    public virtual async Task<Customer> GetCustomerByIdAsync(int customerId) => await _customerRepository.GetByIdAsync(customerId);

    public virtual async Task<Customer> GetCustomerByEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;

        var lowered = email.Trim().ToLowerInvariant();
        return await _customerRepository.Table.OrderBy(customer => customer.Id)
            .FirstOrDefaultAsync(customer => customer.Email.ToLower() == lowered);
    }

    public virtual async Task InsertCustomerAsync(Customer customer) => await _customerRepository.InsertAsync(customer);

    public virtual async Task UpdateCustomerAsync(Customer customer) => await _customerRepository.UpdateAsync(customer);

    public virtual async Task<IList<CustomerRole>> GetAllCustomerRolesAsync(bool showHidden = false) =>
        await _customerRoleRepository.GetAllAsync(query => query.Where(role => showHidden || role.Active).OrderBy(role => role.Name));

    public virtual async Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName) =>
        string.IsNullOrWhiteSpace(systemName) ? null : await _customerRoleRepository.Table.FirstOrDefaultAsync(role => role.SystemName == systemName);

    public virtual async Task InsertCustomerRoleAsync(CustomerRole customerRole) => await _customerRoleRepository.InsertAsync(customerRole);

    public virtual async Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping) =>
        await _customerCustomerRoleMappingRepository.InsertAsync(roleMapping);

    public virtual async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true) =>
        await (from mapping in _customerCustomerRoleMappingRepository.Table
               join role in _customerRoleRepository.Table on mapping.CustomerRoleId equals role.Id
               where mapping.CustomerId == customer.Id && role.SystemName == customerRoleSystemName && (!onlyActiveCustomerRoles || role.Active)
               select role).AnyAsync();
}
