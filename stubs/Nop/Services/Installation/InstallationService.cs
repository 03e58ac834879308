// Stand-in for nopCommerce's installation data, written from what the plug-in's jobs need of a fresh store.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Topics;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Services.Installation;

public partial interface IInstallationService
{
    /// <summary>Seeds what a fresh nopCommerce store has, when the database holds no store yet; true when it seeded.</summary>
    Task<bool> InstallRequiredDataAsync();
}

public partial class InstallationService : IInstallationService
{
    protected readonly IServiceProvider _serviceProvider;

    public InstallationService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    protected IRepository<T> Repository<T>() where T : BaseEntity => _serviceProvider.GetRequiredService<IRepository<T>>();

    protected async Task<IList<T>> InsertAsync<T>(params T[] entities) where T : BaseEntity
    {
        await Repository<T>().InsertAsync(entities);
        return entities;
    }

    /// <summary>
    /// nopCommerce's required-data installer takes the admin's email and password, a language pack
    /// and a culture, and returns nothing. This one takes no arguments, returns false without
    /// writing anything when any store already exists, and seeds only what follows. It leaves out,
    /// for example, message templates and schedule tasks.
    /// </summary>
    public virtual async Task<bool> InstallRequiredDataAsync()
    {
        if (await Repository<Store>().Table.AnyAsync())
            return false;

        var language = (await InsertAsync(new Language { Name = "English", LanguageCulture = "en-US", UniqueSeoCode = "en", Published = true, DisplayOrder = 1 }))[0];
        // Only these five resources are seeded, where nopCommerce imports a whole language pack.
        // For any other name, GetResourceAsync returns the key itself.
        await InsertAsync(new Dictionary<string, string>
        {
            ["Admin.Common.All"] = "All", ["Admin.Plugins.Saved"] = "The plugin has been updated successfully.",
            ["Common.None"] = "None", ["Common.Default"] = "Default", ["Common.NotSet"] = "Not set"
        }.Select(resource => new LocaleStringResource { LanguageId = language.Id, ResourceName = resource.Key, ResourceValue = resource.Value }).ToArray());
        await InsertAsync(new Store { Name = "Your store name", Url = "http://localhost/", DefaultLanguageId = language.Id, DisplayOrder = 1 });

        var currencies = await InsertAsync(
            new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1, DisplayLocale = "en-US", Published = true, DisplayOrder = 1, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow },
            new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 0.86m, DisplayLocale = string.Empty, CustomFormatting = "€0.00", DisplayOrder = 2, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });
        var weights = await InsertAsync(
            new MeasureWeight { Name = "ounce(s)", SystemKeyword = "ounce", Ratio = 16m, DisplayOrder = 1 },
            new MeasureWeight { Name = "lb(s)", SystemKeyword = "lb", Ratio = 1m, DisplayOrder = 2 },
            new MeasureWeight { Name = "kg(s)", SystemKeyword = "kg", Ratio = 0.45359237m, DisplayOrder = 3 },
            new MeasureWeight { Name = "gram(s)", SystemKeyword = "grams", Ratio = 453.59237m, DisplayOrder = 4 });
        var settingService = _serviceProvider.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currencies[0].Id, PrimaryExchangeRateCurrencyId = currencies[0].Id });
        await settingService.SaveSettingAsync(new MeasureSettings { BaseWeightId = weights[1].Id });

        var countries = await InsertAsync(
            new Country { Name = "United States", TwoLetterIsoCode = "US", ThreeLetterIsoCode = "USA", Published = true, DisplayOrder = 1 },
            new Country { Name = "Germany", TwoLetterIsoCode = "DE", ThreeLetterIsoCode = "DEU", Published = true, DisplayOrder = 100 });
        await InsertAsync(
            new StateProvince { CountryId = countries[0].Id, Name = "California", Abbreviation = "CA", Published = true },
            new StateProvince { CountryId = countries[0].Id, Name = "New York", Abbreviation = "NY", Published = true },
            new StateProvince { CountryId = countries[1].Id, Name = "Berlin", Abbreviation = "BE", Published = true },
            new StateProvince { CountryId = countries[1].Id, Name = "Bayern", Abbreviation = "BY", Published = true });

        await InsertAsync(new[] { "Books", "Electronics & Software", "Downloadable Products", "Jewelry", "Apparel" }
            .Select((name, index) => new TaxCategory { Name = name, DisplayOrder = index + 1 }).ToArray());

        var topicTemplate = (await InsertAsync(new TopicTemplate { Name = "Default template", ViewPath = "TopicDetails", DisplayOrder = 1 }))[0];
        var topics = await InsertAsync(new[] { "AboutUs", "CheckoutAsGuestOrRegister", "ConditionsOfUse", "ContactUs", "ForumWelcomeMessage", "HomepageText",
                "LoginRegistrationInfo", "PrivacyInfo", "PageNotFound", "ShippingInfo", "ApplyVendor", "VendorTermsOfService" }
            .Select(name => new Topic { SystemName = name, Title = name, Body = $"<p>{name}</p>", Published = true, TopicTemplateId = topicTemplate.Id }).ToArray());
        await InsertAsync(topics.Select(topic => new UrlRecord { EntityId = topic.Id, EntityName = nameof(Topic), Slug = topic.SystemName.ToLowerInvariant(), IsActive = true }).ToArray());

        await InsertAsync(new ProductTemplate());
        await InsertAsync(new CategoryTemplate());
        await InsertAsync(new ManufacturerTemplate());
        await settingService.SaveSettingAsync(new CatalogSettings { DefaultCategoryPageSize = 6, DefaultCategoryPageSizeOptions = "6, 3, 9", DefaultManufacturerPageSize = 6, DefaultManufacturerPageSizeOptions = "6, 3, 9" });
        await settingService.SaveSettingAsync(new VendorSettings { DefaultVendorPageSizeOptions = "6, 3, 9" });

        await InsertAsync(
            new Menu { Name = "Main menu", MenuType = MenuType.TopMenu, Published = true, DisplayOrder = 1 },
            new Menu { Name = "Information", MenuType = MenuType.FooterMenu, Published = true, DisplayOrder = 1 },
            new Menu { Name = "Categories", MenuType = MenuType.Category, DisplayAllCategories = true, DisplayOrder = 1 });

        var roles = await InsertAsync(new[]
        {
            NopCustomerDefaults.AdministratorsRoleName, NopCustomerDefaults.ForumModeratorsRoleName, NopCustomerDefaults.RegisteredRoleName,
            NopCustomerDefaults.GuestsRoleName, NopCustomerDefaults.VendorsRoleName
        }.Select(name => new CustomerRole { Name = name, SystemName = name, Active = true, IsSystemRole = true }).ToArray());

        // No password record is created for this customer. nopCommerce stores the password passed
        // to its installer.
        var admin = (await InsertAsync(new Customer
        {
            CustomerGuid = Guid.NewGuid(), Email = "admin@yourstore.com", Username = "admin@yourstore.com", FirstName = "John", LastName = "Smith",
            Active = true, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow, RegisteredInStoreId = 1
        }))[0];
        await InsertAsync(roles.Where(role => role.SystemName is "Administrators" or "ForumModerators" or "Registered")
            .Select(role => new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = role.Id }).ToArray());
        await settingService.SaveSettingAsync(new CustomerSettings { DefaultPasswordFormat = PasswordFormat.Hashed, HashedPasswordFormat = "SHA512" });
        await settingService.SaveSettingAsync(new SecuritySettings { EncryptionKey = Guid.NewGuid().ToString("N")[..16] });
        await InsertAsync(new NewsLetterSubscriptionType { Name = "Newsletter", DisplayOrder = 1 });
        return true;
    }
}
