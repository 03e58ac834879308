// Stand-in for nopCommerce's Nop.Core.Domain.Customers, written from the plug-in's calls.
namespace Nop.Core.Domain.Customers;

public partial class Customer : BaseEntity
{
    public Guid CustomerGuid { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
    public bool IsSystemAccount { get; set; }
    public string SystemName { get; set; }
    public int RegisteredInStoreId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime LastActivityDateUtc { get; set; }
    public string Phone { get; set; }
    public string Company { get; set; }
    public string StreetAddress { get; set; }
    public string StreetAddress2 { get; set; }
    public string City { get; set; }
    public string ZipPostalCode { get; set; }
    public int CountryId { get; set; }
    public int StateProvinceId { get; set; }
    public bool IsTaxExempt { get; set; }
    public int? LanguageId { get; set; }
    public bool MustChangePassword { get; set; }
    public int? BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }
}

public partial class CustomerAddressMapping : BaseEntity
{
    public int CustomerId { get; set; }
    public int AddressId { get; set; }
}

public partial class CustomerPassword : BaseEntity
{
    public int CustomerId { get; set; }
    public string Password { get; set; }
    public int PasswordFormatId { get; set; }
    public string PasswordSalt { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public PasswordFormat PasswordFormat
    {
        get => (PasswordFormat)PasswordFormatId;
        set => PasswordFormatId = (int)value;
    }
}

public enum PasswordFormat
{
    Clear = 0,
    Hashed = 1,
    Encrypted = 2
}

public partial class CustomerSettings : Nop.Core.Configuration.ISettings
{
    public PasswordFormat DefaultPasswordFormat { get; set; }
    public string HashedPasswordFormat { get; set; }
    public bool UsernamesEnabled { get; set; }
}

public partial class CustomerRole : BaseEntity
{
    public string Name { get; set; }
    public string SystemName { get; set; }
    public bool Active { get; set; }
    public bool IsSystemRole { get; set; }
}

public partial class CustomerCustomerRoleMapping : BaseEntity
{
    public int CustomerId { get; set; }
    public int CustomerRoleId { get; set; }
}

public static partial class NopCustomerDefaults
{
    public static string AdministratorsRoleName => "Administrators";
    public static string ForumModeratorsRoleName => "ForumModerators";
    public static string RegisteredRoleName => "Registered";
    public static string GuestsRoleName => "Guests";
    public static string VendorsRoleName => "Vendors";
    public static string PasswordRecoveryTokenAttribute => "PasswordRecoveryToken";
    public static string PasswordRecoveryTokenDateGeneratedAttribute => "PasswordRecoveryTokenDateGenerated";
}
