// Stand-in for nopCommerce's installation data, written from what the plug-in's jobs need of a fresh store.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Installation;

public partial interface IInstallationService
{
    /// <summary>Seeds what a fresh nopCommerce store has, when the database holds no store yet.</summary>
    Task InstallRequiredDataAsync();
}

public partial class InstallationService : IInstallationService
{
    protected readonly IRepository<Store> _storeRepository;
    protected readonly IRepository<Language> _languageRepository;
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerRole> _customerRoleRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
    protected readonly IRepository<LocaleStringResource> _lsrRepository;

    public InstallationService(IRepository<Store> storeRepository,
        IRepository<Language> languageRepository,
        IRepository<Customer> customerRepository,
        IRepository<CustomerRole> customerRoleRepository,
        IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
        IRepository<LocaleStringResource> lsrRepository)
    {
        _storeRepository = storeRepository;
        _languageRepository = languageRepository;
        _customerRepository = customerRepository;
        _customerRoleRepository = customerRoleRepository;
        _customerRoleMappingRepository = customerRoleMappingRepository;
        _lsrRepository = lsrRepository;
    }

    public virtual async Task InstallRequiredDataAsync()
    {
        if (await _storeRepository.Table.AnyAsync())
            return;

        var language = new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 };
        await _languageRepository.InsertAsync(language);
        await _lsrRepository.InsertAsync(new Dictionary<string, string>
        {
            ["Admin.Common.All"] = "All", ["Admin.Plugins.Saved"] = "The plugin has been updated successfully.",
            ["Common.None"] = "None", ["Common.Default"] = "Default", ["Common.NotSet"] = "Not set"
        }.Select(resource => new LocaleStringResource { LanguageId = language.Id, ResourceName = resource.Key, ResourceValue = resource.Value }).ToList());
        await _storeRepository.InsertAsync(new Store { Name = "Your store name", Url = "http://localhost/", DefaultLanguageId = language.Id, DisplayOrder = 1 });

        var roles = new[]
        {
            NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.ForumModeratorsRoleName, NopCustomerDefaults.RegisteredRoleName,
            NopCustomerDefaults.GuestsRoleName, NopCustomerDefaults.VendorsRoleName
        }.Select(name => new CustomerRole { Name = name, SystemName = name, Active = true, IsSystemRole = true }).ToList();
        await _customerRoleRepository.InsertAsync(roles);

        var admin = new Customer
        {
            CustomerGuid = Guid.NewGuid(), Email = "admin@yourstore.com", Username = "admin@yourstore.com", FirstName = "John", LastName = "Smith",
            Active = true, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow, RegisteredInStoreId = 1
        };
        await _customerRepository.InsertAsync(admin);
        foreach (var role in roles.Where(role => role.SystemName is "Administrators" or "ForumModerators" or "Registered"))
            await _customerRoleMappingRepository.InsertAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = role.Id });
    }
}
