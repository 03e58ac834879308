// Stand-in for nopCommerce's Nop.Services.Customers: the guest and registered checks the plug-in's blog step uses for comment authors.
using Nop.Core.Domain.Customers;

namespace Nop.Services.Customers;

public partial interface ICustomerService
{
    Task<Customer> InsertGuestCustomerAsync();
    Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true);
}

public partial class CustomerService
{
    /// <summary>Inserts a guest: an active customer in the Guests role.</summary>
    public virtual async Task<Customer> InsertGuestCustomerAsync()
    {
        var customer = new Customer { CustomerGuid = Guid.NewGuid(), Active = true, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow };
        await InsertCustomerAsync(customer);

        if (await GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName) is { } guestRole)
            await AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = customer.Id, CustomerRoleId = guestRole.Id });

        return customer;
    }

    public virtual async Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true) =>
        await IsInCustomerRoleAsync(customer, NopCustomerDefaults.RegisteredRoleName, onlyActiveCustomerRoles);
}
