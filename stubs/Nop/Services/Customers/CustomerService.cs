// Stand-in for nopCommerce's Nop.Services.Customers, written from the plug-in's calls.
using Nop.Core.Domain.Common;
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
    Task DeleteCustomerAsync(Customer customer);
    Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
    Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);
    Task<CustomerPassword> GetCurrentPasswordAsync(int customerId);
    Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId);
    Task InsertCustomerAddressAsync(Customer customer, Address address);
    Task RemoveCustomerAddressAsync(Customer customer, Address address);
}

public partial class CustomerService : ICustomerService
{
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerRole> _customerRoleRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerCustomerRoleMappingRepository;
    protected readonly IRepository<Address> _addressRepository;
    protected readonly IRepository<CustomerAddressMapping> _customerAddressMappingRepository;
    protected readonly IRepository<CustomerPassword> _customerPasswordRepository;

    public CustomerService(IRepository<Customer> customerRepository,
        IRepository<CustomerRole> customerRoleRepository,
        IRepository<CustomerCustomerRoleMapping> customerCustomerRoleMappingRepository,
        IRepository<Address> addressRepository,
        IRepository<CustomerAddressMapping> customerAddressMappingRepository,
        IRepository<CustomerPassword> customerPasswordRepository)
    {
        _customerRepository = customerRepository;
        _customerRoleRepository = customerRoleRepository;
        _customerCustomerRoleMappingRepository = customerCustomerRoleMappingRepository;
        _addressRepository = addressRepository;
        _customerAddressMappingRepository = customerAddressMappingRepository;
        _customerPasswordRepository = customerPasswordRepository;
    }

    public virtual async Task<Customer> GetCustomerByIdAsync(int customerId) => await _customerRepository.GetByIdAsync(customerId);

    public virtual async Task<Customer> GetCustomerByEmailAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return null;

        // nopCommerce compares the email as given; this stub trims it and lowercases both sides,
        // so differently cased addresses match here.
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

    /// <summary>Marks the customer deleted (nopCommerce keeps the row).</summary>
    public virtual async Task DeleteCustomerAsync(Customer customer)
    {
        // nopCommerce also throws for system accounts and may suffix the email and username; this
        // stub only sets Deleted.
        customer.Deleted = true;
        await UpdateCustomerAsync(customer);
    }

    public virtual async Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role) =>
        await _customerCustomerRoleMappingRepository.DeleteAsync(mapping => mapping.CustomerId == customer.Id && mapping.CustomerRoleId == role.Id);

    public virtual async Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) => await _customerPasswordRepository.InsertAsync(customerPassword);

    public virtual async Task<CustomerPassword> GetCurrentPasswordAsync(int customerId) =>
        await _customerPasswordRepository.Table.Where(password => password.CustomerId == customerId)
            .OrderByDescending(password => password.CreatedOnUtc).ThenByDescending(password => password.Id).FirstOrDefaultAsync();

    public virtual async Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId) =>
        await (from mapping in _customerAddressMappingRepository.Table
               join address in _addressRepository.Table on mapping.AddressId equals address.Id
               where mapping.CustomerId == customerId
               select address).ToListAsync();

    /// <summary>
    /// nopCommerce skips the insert when the mapping already exists; this stub always inserts, so
    /// repeated calls add duplicate mappings.
    /// </summary>
    public virtual async Task InsertCustomerAddressAsync(Customer customer, Address address) =>
        await _customerAddressMappingRepository.InsertAsync(new CustomerAddressMapping { CustomerId = customer.Id, AddressId = address.Id });

    /// <summary>
    /// nopCommerce also clears the customer's billing and shipping address ids that point at this
    /// address; this stub only removes the mapping.
    /// </summary>
    public virtual async Task RemoveCustomerAddressAsync(Customer customer, Address address) =>
        await _customerAddressMappingRepository.DeleteAsync(mapping => mapping.CustomerId == customer.Id && mapping.AddressId == address.Id);
}

public static partial class NopCustomerServicesDefaults
{
    public static int PasswordSaltKeySize => 5;
}
