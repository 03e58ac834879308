// Stand-in for nopCommerce's Nop.Core work and store contexts, written from the plug-in's calls.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    /// <summary>The current customer and language of the request.</summary>
    public partial interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();

        Task<Language> GetWorkingLanguageAsync();
    }

    /// <summary>The current store and the store scope chosen for the admin's settings pages.</summary>
    public partial interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();

        /// <summary>0 (all stores) while there is only one store, else the store the admin chose.</summary>
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }
}

namespace Nop.Core.Domain.Customers
{
    public static partial class NopCustomerDefaults
    {
        /// <summary>Generic attribute of the admin holding the chosen store scope.</summary>
        public static string AdminAreaStoreScopeConfigurationAttribute => "AdminAreaStoreScopeConfiguration";
    }
}
