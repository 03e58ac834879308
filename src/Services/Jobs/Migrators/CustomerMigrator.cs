/*
 * Moves Shopify customers into the nopCommerce store in two phases. ExtractAsync stages customers
 * and their addresses as rows, using a bulk export or a paged query. LoadAsync then works through
 * staged customers in batches: for each batch it first gathers the staged child addresses into
 * _addresses, and then LoadCustomerAsync runs for each row. LoadCustomerAsync finds or creates the
 * customer by map entry or e-mail, then sets profile fields, roles, password, addresses,
 * newsletter subscription and password-recovery marker. Map entries record whether the plugin
 * created each entity, and that flag decides whether existing store data may be overwritten.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Shopify customers - profiles, addresses, tags and newsletter consent.
/// </summary>
public class CustomerMigrator : EntityMigratorBase
{
    #region Fields

    /// <summary>
    /// Supplies the default password format, the hash format and whether usernames are enabled.
    /// </summary>
    protected readonly CustomerSettings _customerSettings;
    protected readonly IAddressService _addressService;
    protected readonly ICustomerService _customerService;
    protected readonly IEncryptionService _encryptionService;
    protected readonly INewsLetterSubscriptionService _newsLetterSubscriptionService;
    protected readonly INewsLetterSubscriptionTypeService _newsLetterSubscriptionTypeService;

    /// <summary>
    /// Addresses pulled under each customer, keyed by owner GID. Filled once per load
    /// batch so a bulk-operation customer JSONL (customers without addresses) can still
    /// be migrated with its addresses.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _addresses = [];

    #endregion

    #region Ctor

    public CustomerMigrator(MigrationServices services,
        CustomerSettings customerSettings,
        IAddressService addressService,
        ICustomerService customerService,
        IEncryptionService encryptionService,
        INewsLetterSubscriptionService newsLetterSubscriptionService,
        INewsLetterSubscriptionTypeService newsLetterSubscriptionTypeService) : base(services)
    {
        _customerSettings = customerSettings;
        _addressService = addressService;
        _customerService = customerService;
        _encryptionService = encryptionService;
        _newsLetterSubscriptionService = newsLetterSubscriptionService;
        _newsLetterSubscriptionTypeService = newsLetterSubscriptionTypeService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets a customer role by system name, creates it when missing. Roles are cached for
    /// the whole run.
    /// </summary>
    public async Task<CustomerRole> GetOrCreateRoleAsync(MigrationContext context, string systemName, string name)
    {
        // A blank system name gives null, and AddRoleAsync ignores a null role, so callers can
        // pass optional settings straight through.
        if (string.IsNullOrWhiteSpace(systemName))
            return null;

        // The name is trimmed and capped at 255 characters before the cache lookup and any insert,
        // so " Vip " and "Vip" resolve to the same entry.
        systemName = CommonHelper.EnsureMaximumLength(systemName.Trim(), 255);

        // The cache dictionary is kept in the context under a fixed key, so it lasts for the whole
        // run. Keys ignore case, so "VIP" and "vip" share one role.
        var roles = await context.GetOrAddAsync($"{nameof(CustomerMigrator)}.{nameof(GetOrCreateRoleAsync)}",
            () => Task.FromResult(new Dictionary<string, CustomerRole>(StringComparer.OrdinalIgnoreCase)));

        if (roles.TryGetValue(systemName, out var cached))
            return cached;

        // The database is only asked on a cache miss, and a role found there is cached the same
        // way as a newly created one.
        var role = await _customerService.GetCustomerRoleBySystemNameAsync(systemName);
        if (role is null)
        {
            // The registered role is requested with a null name, so if it has to be created here
            // its name falls back to its system name.
            role = new CustomerRole
            {
                Name = CommonHelper.EnsureMaximumLength(name ?? systemName, 255),
                SystemName = systemName,
                Active = true,
                IsSystemRole = false
            };

            await _customerService.InsertCustomerRoleAsync(role);
        }

        roles[systemName] = role;

        return role;
    }

    /// <summary>
    /// Adds a customer to a role once.
    /// </summary>
    protected async Task AddRoleAsync(Customer customer, CustomerRole role)
    {
        // Membership is checked by system name before a mapping is added, so loading the same
        // customer again in a later run adds no duplicate mapping.
        if (role is null || await _customerService.IsInCustomerRoleAsync(customer, role.SystemName))
            return;

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = role.Id
        });
    }

    /// <summary>
    /// Resolves a Shopify locale (such as <c>en</c> or <c>fr-FR</c>) to a nopCommerce
    /// language id.
    /// </summary>
    public static int? GetLanguageId(MigrationContext context, string locale)
    {
        // An empty locale gives null, which leaves the customer's language unset.
        if (string.IsNullOrWhiteSpace(locale))
            return null;

        var code = locale.Trim();

        // Three passes are tried in turn. First an exact culture match ("fr-FR" finds "fr-FR").
        // Then the SEO code against the part before the hyphen ("fr-FR" gives "fr"). Then any
        // culture starting with that part plus a hyphen (locale "fr" finds "fr-CA"). In each pass
        // the first language in context order wins.
        var language = context.Languages.FirstOrDefault(item => string.Equals(item.LanguageCulture, code, StringComparison.OrdinalIgnoreCase))
            ?? context.Languages.FirstOrDefault(item => string.Equals(item.UniqueSeoCode, code.Split('-')[0], StringComparison.OrdinalIgnoreCase))
            ?? context.Languages.FirstOrDefault(item => item.LanguageCulture?.StartsWith(code.Split('-')[0] + "-", StringComparison.OrdinalIgnoreCase) == true);

        // Null when no pass finds a language.
        return language?.Id;
    }

    /// <summary>
    /// Sets a fixed or a random password for a migrated customer - Shopify passwords
    /// cannot be migrated.
    /// </summary>
    protected async Task SetPasswordAsync(MigrationContext context, Customer customer)
    {
        // The fixed password is used only when that mode is chosen and the setting is non-empty.
        // Otherwise 24 random bytes, base64-encoded, give a 32-character password that nobody is
        // told.
        var password = context.Settings.PasswordMode == PasswordMode.FixedPasswordFromSetting && !string.IsNullOrEmpty(context.Settings.FixedPassword)
            ? context.Settings.FixedPassword
            : Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));

        var customerPassword = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = DateTime.UtcNow
        };

        // The stored form follows the store's default password format. A format outside these
        // three cases leaves Password unset.
        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Clear:
                customerPassword.Password = password;
                break;
            case PasswordFormat.Encrypted:
                customerPassword.Password = _encryptionService.EncryptText(password);
                break;
            case PasswordFormat.Hashed:
                // Hashed storage gets a new salt for each customer, and the salt is saved next to
                // the hash.
                var saltKey = _encryptionService.CreateSaltKey(NopCustomerServicesDefaults.PasswordSaltKeySize);
                customerPassword.PasswordSalt = saltKey;
                customerPassword.Password = _encryptionService.CreatePasswordHash(password, saltKey, _customerSettings.HashedPasswordFormat);
                break;
        }

        await _customerService.InsertCustomerPasswordAsync(customerPassword);
    }

    /// <summary>
    /// Reads whether the newsletter was already subscribed from the map extra payload.
    /// </summary>
    public static bool ReadNewsletterFlag(MigrationMap map)
    {
        // No map, or a map without an extra payload, means no earlier run recorded a subscription.
        if (string.IsNullOrEmpty(map?.ExtraJson))
            return false;

        try
        {
            // Only a boolean "newsletterSubscribed" inside a JSON object counts. A string, a
            // number or a missing key falls through to false.
            if (JsonNode.Parse(map.ExtraJson) is JsonObject root
                && root["newsletterSubscribed"] is JsonValue value
                && value.TryGetValue<bool>(out var subscribed))
                return subscribed;
        }
        catch (JsonException)
        {
            // a malformed payload is treated as not subscribed
        }

        return false;
    }

    /// <summary>
    /// Subscribes an e-mail address to the newsletter inside the migrated store.
    /// </summary>
    protected async Task<bool> SubscribeAsync(MigrationContext context, string email, int languageId, DateTime createdOnUtc)
    {
        // The store's first subscription type by display order is looked up once and cached in the
        // context for the run. Zero stands for "none found".
        var typeId = await context.GetOrAddAsync($"{nameof(CustomerMigrator)}.Newsletter.Type", async () =>
            (await _newsLetterSubscriptionTypeService.GetAllNewsLetterSubscriptionTypesAsync(context.StoreId))
                .OrderBy(type => type.DisplayOrder)
                .FirstOrDefault()?.Id ?? 0);

        // Without any subscription type, every subscription is skipped and the warning is raised
        // only once for its key.
        if (typeId == 0)
        {
            await WarnOnceAsync(context, "Newsletter.NoType",
                "No newsletter subscription type exists in the target store - newsletter subscriptions are skipped");
            return false;
        }

        // The lookup is by e-mail, store and type, so an address already on the list is not
        // inserted a second time.
        var existing = (await _newsLetterSubscriptionService.GetNewsLetterSubscriptionsByEmailAsync(email, context.StoreId, typeId)).FirstOrDefault();

        if (existing is not null)
        {
            if (!existing.Active)
            {
                // An inactive existing subscription is switched back on. The method still returns
                // false, because no new subscription was inserted.
                existing.Active = true;
                await _newsLetterSubscriptionService.UpdateNewsLetterSubscriptionAsync(existing, false);
            }

            return false;
        }

        await _newsLetterSubscriptionService.InsertNewsLetterSubscriptionAsync(new NewsLetterSubscription
        {
            NewsLetterSubscriptionGuid = Guid.NewGuid(),
            Email = CommonHelper.EnsureMaximumLength(email, 255),
            Active = true,
            StoreId = context.StoreId,
            CreatedOnUtc = createdOnUtc,
            LanguageId = languageId,
            TypeId = typeId
        }, false);

        // True only when a new subscription row was inserted. LoadCustomerAsync ORs this with the
        // flag stored from earlier runs.
        return true;
    }

    /// <summary>
    /// Saves the addresses pulled for a customer and returns a gid-to-address map.
    /// </summary>
    protected async Task<IDictionary<string, Address>> SaveAddressesAsync(MigrationContext context, Customer customer, string customerGid, JsonElement json)
    {
        // Keys are Shopify address GIDs, compared exactly.
        var result = new Dictionary<string, Address>(StringComparer.Ordinal);

        // Addresses embedded in the customer JSON are combined with the addresses staged as
        // separate child rows for this customer in the current batch.
        var addresses = ShopifyJson.Nodes(json, "addressesV2").ToList();

        if (_addresses.TryGetValue(customerGid, out var children))
            addresses.AddRange(children.Select(row => ShopifyJson.Parse(row.Json)));

        var existing = await _customerService.GetAddressesByCustomerIdAsync(customer.Id);

        // Duplicates from the two sources collapse by "id" and the first one wins, so an embedded
        // address takes precedence over a staged copy with the same id.
        foreach (var address in addresses.GroupBy(address => ShopifyJson.Str(address, "id")).Select(group => group.First()))
        {
            var gid = ShopifyJson.Str(address, "id");

            // An address without an id cannot be mapped, so it is skipped.
            if (string.IsNullOrEmpty(gid))
                continue;

            // The builder receives the customer's e-mail and "First Last" name. Its warnings go
            // through WarnOnceAsync with their own key.
            var built = await _services.AddressHelper.BuildAsync(address, customer.Email, customer.FirstName + " " + customer.LastName,
                (key, message) => WarnOnceAsync(context, key, message));

            // Matching order: first the address the map points to, if it is still among this
            // customer's addresses; otherwise any address of the customer that
            // AddressHelper.AddressesEqual finds equal to the built one.
            var map = await _services.MapService.GetAsync(context.StoreId, gid);
            var stored = map is null ? null : existing.FirstOrDefault(item => item.Id == map.NopEntityId);
            stored ??= existing.FirstOrDefault(item => AddressHelper.AddressesEqual(item, built));

            // With no match, the built address is inserted and attached to the customer.
            if (stored is null)
            {
                await _addressService.InsertAddressAsync(built);
                await _customerService.InsertCustomerAddressAsync(customer, built);

                stored = built;
            }
            else if (map is not null)
            {
                // Only an address that is already mapped gets its fields overwritten. An unmapped
                // address that merely equals the built one is reused unchanged.
                stored.FirstName = built.FirstName;
                stored.LastName = built.LastName;
                stored.Email = built.Email;
                stored.Company = built.Company;
                stored.CountryId = built.CountryId;
                stored.StateProvinceId = built.StateProvinceId;
                stored.City = built.City;
                stored.Address1 = built.Address1;
                stored.Address2 = built.Address2;
                stored.ZipPostalCode = built.ZipPostalCode;
                stored.PhoneNumber = built.PhoneNumber;

                await _addressService.UpdateAddressAsync(stored);
            }

            result[gid] = stored;

            // An existing map keeps its CreatedByPlugin value. A new map gets true only when the
            // built address was just inserted (stored is the same object as built), and false when
            // an equal store address was adopted. The customer id is saved as the parent.
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.CustomerAddress, gid, nameof(Address),
                stored.Id, context.Run.Id, map?.CreatedByPlugin ?? ReferenceEquals(stored, built), parentNopEntityId: customer.Id);
        }

        return result;
    }

    /// <summary>
    /// Loads a single staged customer into the store.
    /// </summary>
    protected async Task<LoadResult> LoadCustomerAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        // The numeric Shopify id comes from legacyResourceId, or from the GID when that field is
        // missing.
        var shopifyId = ShopifyJson.Long(json, "legacyResourceId") ?? ShopifyGid.LegacyId(row.ShopifyGid);
        // The e-mail is trimmed and lower-cased, so the lookup by e-mail and the placeholder check
        // below all see one form.
        var email = ShopifyJson.Str(json, "defaultEmailAddress.emailAddress")?.Trim().ToLowerInvariant();

        // When invalid addresses are not allowed, the e-mail is dropped after the warning, which
        // sends the customer into the no-e-mail branch below.
        if (!string.IsNullOrEmpty(email) && !CommonHelper.IsValidEmail(email) && !context.Settings.AllowInvalidEmails)
        {
            await WarnAsync(context, $"Invalid e-mail {email} of customer {shopifyId} is migrated as it is",
                entityType: ShopifyEntityType.Customer, gid: row.ShopifyGid);

            email = null;
        }

        var isPlaceholderEmail = string.IsNullOrEmpty(email);

        if (isPlaceholderEmail)
        {
            // Unless guest import is turned on, a customer without an e-mail is skipped entirely.
            if (!context.Settings.ImportCustomersWithoutEmailAsGuests)
                return LoadResult.Skipped("Customer without an e-mail address");

            // The placeholder is unique per Shopify id. For example, id 123 gives "customer-123@"
            // followed by the configured placeholder domain.
            email = $"customer-{shopifyId}@{ShopifyMigrationDefaults.PlaceholderEmailDomain}";

            await WarnOnceAsync(context, "Customer.NoEmail", $"Customers without an e-mail address are imported with a generated placeholder address");
        }

        var updatedAt = ShopifyJson.Date(json, "updatedAt");
        // Hash of the raw staged JSON. ShouldUpdate weighs it together with updatedAt to decide
        // whether a re-run has to touch an already loaded customer.
        var contentHash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
        var customer = map is null ? null : await _customerService.GetCustomerByIdAsync(map.NopEntityId);

        // A soft-deleted mapped customer that the plugin did not create is treated as not found,
        // so the e-mail lookup below decides again.
        if (customer?.Deleted == true && map?.CreatedByPlugin != true)
            customer = null;

        // Skip untouched customers on a re-run
        if (customer is not null && !customer.Deleted && !ShouldUpdate(context, map, updatedAt, contentHash))
            return LoadResult.Skipped(entityId: customer.Id);

        // Without a map, the customer counts as plugin-created until the e-mail lookup finds an
        // existing account.
        var createdByPlugin = map?.CreatedByPlugin ?? true;

        // Shopify e-mails are case insensitive - reuse an existing account
        if (customer is null)
        {
            // The e-mail lookup runs only when no usable mapped customer was found.
            customer = await _customerService.GetCustomerByEmailAsync(email);

            if (customer is not null && map is null)
            {
                // An unmapped account found by e-mail belongs to the store. Marking it as not
                // plugin-created limits overwrites below to the OverwriteExisting setting.
                createdByPlugin = false;

                if (customer.Deleted)
                {
                    if (!context.Settings.OverwriteExisting)
                    {
                        await WarnAsync(context, $"Deleted customer {email} already exists in the store and overwriting is turned off",
                            entityType: ShopifyEntityType.Customer, gid: row.ShopifyGid, nopEntityId: customer.Id);

                        return LoadResult.Skipped("Customer already exists");
                    }

                    await WarnAsync(context, $"Soft deleted customer {email} is activated by the import",
                        entityType: ShopifyEntityType.Customer, gid: row.ShopifyGid, nopEntityId: customer.Id);
                }
            }
        }

        // Any deleted customer that reaches this point is revived.
        if (customer?.Deleted == true)
            customer.Deleted = false;

        var isNew = customer is null;
        var now = DateTime.UtcNow;

        if (isNew)
        {
            customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Email = CommonHelper.EnsureMaximumLength(email, 1000),
                Active = true,
                CreatedOnUtc = now,
                LastActivityDateUtc = now
            };

            await _customerService.InsertCustomerAsync(customer);

            // The new id is mapped straight away with an empty content hash. The full entry, with
            // hash and extra payload, is saved again at the end of the load.
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Customer, row.ShopifyGid, nameof(Customer),
                customer.Id, context.Run.Id, true, email, 0, null, string.Empty);
        }

        var tags = ShopifyJson.Strings(json, "tags");
        var (firstName, lastName) = (ShopifyJson.Str(json, "firstName"), ShopifyJson.Str(json, "lastName"));

        // When both names are blank, displayName is split by NameHelper instead.
        if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
            (firstName, lastName) = NameHelper.Split(ShopifyJson.Str(json, "displayName"));

        // Uses the same merge of embedded and staged addresses as SaveAddressesAsync, so the
        // default address can also be found among the staged children.
        var addresses = ShopifyJson.Nodes(json, "addressesV2").ToList();

        if (_addresses.TryGetValue(row.ShopifyGid, out var children))
            addresses.AddRange(children.Select(address => ShopifyJson.Parse(address.Json)));

        var defaultAddressId = ShopifyJson.Str(json, "defaultAddress.id");

        // With no match, defaultAddress is a default JsonElement whose ValueKind is Undefined, so
        // the default-address block below is skipped.
        var defaultAddress = addresses.FirstOrDefault(address => ShopifyJson.Str(address, "id") == defaultAddressId);

        // Profile fields are written for new customers, for plugin-created customers, or when
        // overwriting is on. Otherwise an existing store account keeps its own data.
        var allowUpdate = isNew || createdByPlugin || context.Settings.OverwriteExisting;

        if (allowUpdate)
        {
            customer.Email = CommonHelper.EnsureMaximumLength(email, 1000);

            // The username is filled from the e-mail only when usernames are enabled and the
            // account has none yet.
            if (_customerSettings.UsernamesEnabled && string.IsNullOrEmpty(customer.Username))
                customer.Username = customer.Email;

            customer.FirstName = CommonHelper.EnsureMaximumLength(firstName, 1000);
            customer.LastName = CommonHelper.EnsureMaximumLength(lastName, 1000);
            customer.Phone = ShopifyJson.Str(json, "defaultPhoneNumber.phoneNumber");
            customer.IsTaxExempt = ShopifyJson.Bool(json, "taxExempt");
            // An unmatched locale sets LanguageId to null.
            customer.LanguageId = GetLanguageId(context, ShopifyJson.Str(json, "locale"));

            if (defaultAddress.ValueKind == JsonValueKind.Object)
            {
                // The state is only looked up when the country resolves. Anything that does not
                // resolve is stored as 0.
                var country = await _services.AddressHelper.GetCountryAsync(ShopifyJson.Str(defaultAddress, "countryCodeV2"));
                var state = country is null ? null : await _services.AddressHelper.GetStateAsync(country.Id, ShopifyJson.Str(defaultAddress, "provinceCode"), ShopifyJson.Str(defaultAddress, "province"));

                customer.Company = ShopifyJson.Str(defaultAddress, "company");
                customer.StreetAddress = ShopifyJson.Str(defaultAddress, "address1");
                customer.StreetAddress2 = ShopifyJson.Str(defaultAddress, "address2");
                customer.City = ShopifyJson.Str(defaultAddress, "city");
                customer.ZipPostalCode = ShopifyJson.Str(defaultAddress, "zip");
                customer.CountryId = country?.Id ?? 0;
                customer.StateProvinceId = state?.Id ?? 0;
            }
        }

        var note = ShopifyJson.Str(json, "note");
        var verifiedEmail = ShopifyJson.Bool(json, "verifiedEmail");

        // Data with no customer field of its own goes into the admin comment. For example, id 123,
        // note "vip", a verified e-mail and tags a and b give "Shopify customer ID: 123 - note:
        // vip - verified e-mail - tags: a, b". SMS consent and the e-mail marketing states are
        // appended when present.
        var adminComment = $"Shopify customer ID: {shopifyId} - note: {note}{(verifiedEmail ? " - verified e-mail" : string.Empty)}{(tags.Any() ? $" - tags: {string.Join(", ", tags)}" : string.Empty)}{(string.IsNullOrEmpty(ShopifyJson.Str(json, "defaultPhoneNumber.smsMarketingConsent.state")) ? string.Empty : $" - SMS consent: {ShopifyJson.Str(json, "defaultPhoneNumber.smsMarketingConsent.state")}")}" +
            $"{(ShopifyJson.Arr(json, "emailMarketingConsents").Any() ? $" - e-mail marketing consent variants: {string.Join(", ", ShopifyJson.Arr(json, "emailMarketingConsents").Select(profile => ShopifyJson.Str(profile, "marketingState")))}" : string.Empty)}";

        // A next-page link for the customer's addresses is appended on a new line.
        if (!string.IsNullOrWhiteSpace(ShopifyJson.Str(json, "addressesV2.links.next")))
            adminComment += $"{Environment.NewLine}{ShopifyJson.Str(json, "addressesV2.links.next")}";

        if (allowUpdate)
            customer.AdminComment = adminComment;

        // A password is set only when the account has none yet
        var passwordRequired = isNew || await _customerService.GetCurrentPasswordAsync(customer.Id) is null;

        // Every loaded customer is activated, even when allowUpdate is false. The registering
        // store is set only when none is recorded yet.
        customer.Active = true;
        customer.RegisteredInStoreId = customer.RegisteredInStoreId > 0 ? customer.RegisteredInStoreId : context.StoreId;
        // Last activity takes Shopify's updatedAt, or the current time when it is missing.
        customer.LastActivityDateUtc = updatedAt ?? now;

        // The creation date comes from Shopify only for inserted customers, so existing accounts
        // keep their own date.
        if (isNew)
            customer.CreatedOnUtc = ShopifyJson.Date(json, "createdAt") ?? now;

        // A change is forced under the fixed password, or whenever the account has a real e-mail.
        // A placeholder account in random mode gets false here.
        if (passwordRequired)
            customer.MustChangePassword = context.Settings.PasswordMode == PasswordMode.FixedPasswordFromSetting || !isPlaceholderEmail;

        // The customer is saved before roles, the password and addresses are attached.
        await _customerService.UpdateCustomerAsync(customer);

        // Every loaded customer gets the registered role.
        var registeredRole = await GetOrCreateRoleAsync(context, NopCustomerDefaults.RegisteredRoleName, null);
        await AddRoleAsync(customer, registeredRole);

        // The default role is added only when it is set and differs from the registered role,
        // ignoring case and surrounding spaces.
        if (!string.IsNullOrWhiteSpace(context.Settings.DefaultCustomerRoleSystemName)
            && !string.Equals(context.Settings.DefaultCustomerRoleSystemName.Trim(), NopCustomerDefaults.RegisteredRoleName, StringComparison.OrdinalIgnoreCase))
        {
            var defaultRole = await GetOrCreateRoleAsync(context, context.Settings.DefaultCustomerRoleSystemName, context.Settings.DefaultCustomerRoleSystemName);
            await AddRoleAsync(customer, defaultRole);
        }

        // A registered customer loses the guests role
        var guestsRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName);
        // The guests role is checked only after the registered mapping above, and is removed only
        // when the customer holds it and IsRegisteredAsync confirms registration.
        if (guestsRole is not null && await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName) && await _customerService.IsRegisteredAsync(customer))
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guestsRole);

        // The password is written only when the account had none, so an existing store password is
        // never replaced.
        if (passwordRequired)
            await SetPasswordAsync(context, customer);

        // The extra role is added on top of the registered and default roles.
        if (!string.IsNullOrWhiteSpace(context.Settings.ExtraCustomerRoleSystemName))
        {
            var extraRole = await GetOrCreateRoleAsync(context, context.Settings.ExtraCustomerRoleSystemName, context.Settings.ExtraCustomerRoleSystemName);
            await AddRoleAsync(customer, extraRole);
        }

        if (context.Settings.ImportCustomerTagsAsRoles)
            foreach (var tag in tags)
            {
                // Each tag becomes a prefixed role. For example, tag " vip " gives the prefix
                // followed by "vip". Role names are capped and cached ignoring case, so "VIP" and
                // "vip" share one role.
                var roleName = ShopifyMigrationDefaults.TagRolePrefix + tag.Trim();
                var role = await GetOrCreateRoleAsync(context, roleName, roleName);

                await AddRoleAsync(customer, role);
            }

        // Addresses are saved only after the customer exists and holds its roles, because each
        // address map stores the customer id as its parent.
        var savedAddresses = await SaveAddressesAsync(context, customer, row.ShopifyGid, json);

        // The default address becomes both billing and shipping address when writes are allowed,
        // or when no billing address is set yet. If the default address was skipped for lacking an
        // id, both stay as they were.
        if (!string.IsNullOrEmpty(defaultAddressId)
            && savedAddresses.TryGetValue(defaultAddressId, out var savedDefault) && (allowUpdate || customer.BillingAddressId is null))
        {
            customer.BillingAddressId = savedDefault.Id;
            customer.ShippingAddressId = savedDefault.Id;

            await _customerService.UpdateCustomerAsync(customer);
        }

        // The flag from earlier runs carries over, so a customer subscribed before stays marked
        // even when this run inserts nothing new.
        var newsletterSubscribed = ReadNewsletterFlag(map);

        // A subscription is made only for the SUBSCRIBED state and a real e-mail. The language
        // falls back to the context default, then 0. The date falls back from the marketing update
        // to createdAt, then to now.
        if (context.Settings.ImportNewsletterSubscriptions && !isPlaceholderEmail && ShopifyJson.Str(json, "defaultEmailAddress.marketingState") == "SUBSCRIBED")
            newsletterSubscribed |= await SubscribeAsync(context, customer.Email, customer.LanguageId ?? context.DefaultLanguage?.Id ?? 0,
                ShopifyJson.Date(json, "defaultEmailAddress.marketingUpdatedAt") ?? ShopifyJson.Date(json, "createdAt") ?? now);

        // Recovery is queued as a generic attribute holding the run id. It applies only to
        // accounts that just got a random password and have a real e-mail, and optionally only to
        // customers with orders. A missing order count fails the "is > 0" test.
        if (passwordRequired && !isPlaceholderEmail && context.Settings.PasswordMode == PasswordMode.RandomPasswordAndQueuePasswordRecovery
            && (!context.Settings.SendPasswordRecoveryOnlyToCustomersWithOrders || ShopifyJson.Int(json, "numberOfOrders") is > 0))
            await _services.GenericAttributeService.SaveAttributeAsync(customer, ShopifyMigrationDefaults.PasswordRecoveryPendingAttribute, context.Run.Id, 0);

        // The extra payload is stored with the map. Its newsletterSubscribed value is what
        // ReadNewsletterFlag reads on the next run.
        var extra = new JsonObject
        {
            ["note"] = note,
            ["numberOfOrders"] = ShopifyJson.Int(json, "numberOfOrders"),
            ["placeholderEmail"] = isPlaceholderEmail,
            ["newsletterSubscribed"] = newsletterSubscribed
        };

        // The final map save records updatedAt and the content hash that ShouldUpdate compares on
        // later runs.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Customer, row.ShopifyGid, nameof(Customer),
            customer.Id, context.Run.Id, createdByPlugin, customer.Email, 0, updatedAt, contentHash, extra.ToJsonString());

        return isNew ? LoadResult.Inserted(customer.Id) : LoadResult.Updated(customer.Id);
    }

    #endregion

    #region EntityMigratorBase

    public override MigrationStepType StepType => MigrationStepType.Customers;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // The bulk export is used when ShouldUseBulk allows it; otherwise the paged query is used.
        // In bulk lines, a line with a parent GID is staged as an address and one without as a
        // customer. The paged query fetches 50 customers per page and stages each node as a single
        // customer row, so there the addresses stay embedded in the customer JSON.
        var extracted = await ExtractWithFallbackAsync(context, ShouldUseBulk(context, MigrationStepType.Customers),
            () => ExtractBulkAsync(context, ShopifyQueries.CustomersBulk,
                (line, gid, parentGid) => string.IsNullOrEmpty(parentGid)
                    ? (ShopifyEntityType.Customer, gid)
                    : (ShopifyEntityType.CustomerAddress, gid),
                phase: "lastNameSearch:a lastNameSearch:b lastNameSearch:c lastNameSearch:d lastNameSearch:e lastNameSearch:f lastNameSearch:g " +
                "lastNameSearch:h lastNameSearch:i lastNameSearch:j lastNameSearch:k lastNameSearch:l lastNameSearch:m lastNameSearch:n lastNameSearch:o " +
                "lastNameSearch:p lastNameSearch:q lastNameSearch:r lastNameSearch:s lastNameSearch:t lastNameSearch:u lastNameSearch:v lastNameSearch:w " +
                "lastNameSearch:x lastNameSearch:y lastNameSearch:z lastNameSearch:0 lastNameSearch:1 lastNameSearch:2 lastNameSearch:3 lastNameSearch:4 " +
                "lastNameSearch:5 lastNameSearch:6 lastNameSearch:7 lastNameSearch:8 lastNameSearch:9"),
            () => ExtractPagedAsync(context, ShopifyQueries.CustomersPaged, "customers", null, 50,
                (node, position) => Task.FromResult<IList<MigrationStaging>>([
                    NewRow(context, ShopifyEntityType.Customer, ShopifyJson.Str(node, "id"), null, position, node.GetRawText())
                ]), allowPartialErrors: true));

        await EndExtractAsync(context, extracted);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // LoadRootsAsync takes the staged Customer rows in batches of the configured size. It is
        // given a batch callback that prepares the addresses and a per-row callback that loads
        // each customer.
        await LoadRootsAsync(context, [ShopifyEntityType.Customer], ShopifyMigrationDefaults.LoadBatchCustomers,
            async batch =>
            {
                var gids = batch.Select(row => row.ShopifyGid).ToList();
                var children = await _services.StagingService.GetChildrenAsync(context.Run.Id, gids, ShopifyEntityType.CustomerAddress);

                // _addresses is replaced for each batch, so it only holds child addresses of the
                // current batch's customers. LoadCustomerAsync and SaveAddressesAsync read it by
                // customer GID.
                _addresses = children.GroupBy(row => row.ParentGid).ToDictionary(group => group.Key, group => group.ToList());

                // Prefetch the maps of the batch customers and their addresses
                await _services.MapService.GetManyAsync(context.StoreId, gids.Concat(children.Select(row => row.ShopifyGid)));
            },
            (row, json) => LoadCustomerAsync(context, row, json));
    }

    #endregion
}
