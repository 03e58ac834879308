/*
 * Turns a Shopify address JSON object into an unsaved nopCommerce Address, and compares two
 * addresses field by field. BuildAsync reads a country code and resolves it through
 * GetCountryAsync. It then passes the country id, province code and province name to
 * GetStateAsync. Both lookups fill per-instance dictionaries that are never cleared, so each
 * repeated country or state reaches the services once per instance. AddressesEqual is static and
 * uses neither cache.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;

/// <summary>
/// Converts Shopify addresses to nopCommerce addresses, resolving countries and states from their ISO codes.
/// </summary>
/// <remarks>
/// Countries and states are cached by this instance so that recurring countries/states
/// do not generate repeated database queries.
/// </remarks>
public class AddressHelper
{
    protected readonly ICountryService _countryService;
    protected readonly IStateProvinceService _stateProvinceService;

    /// <summary>
    /// Keyed case-insensitively, so "us" and "US" share one entry. A code that resolves to no
    /// country is stored as null and is not queried again.
    /// </summary>
    private readonly Dictionary<string, Country> _countries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the full state list for each country id, so GetStateAsync filters in memory instead of
    /// querying once per address.
    /// </summary>
    private readonly Dictionary<int, IList<StateProvince>> _states = [];

    public AddressHelper(ICountryService countryService, IStateProvinceService stateProvinceService)
    {
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
    }

    public virtual async Task<Country> GetCountryAsync(string code)
    {
        // A null or blank code returns null without touching the cache or the service.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Trimming before the lookup lets " DE" and "DE" share one cache entry.
        code = code.Trim();

        if (_countries.TryGetValue(code, out var cached))
        {
            return cached;
        }

        var country = await _countryService.GetCountryByTwoLetterIsoCodeAsync(code);
        // The result is stored even when it is null, which is what caches failed lookups.
        _countries[code] = country;

        return country;
    }

    public virtual async Task<StateProvince> GetStateAsync(int countryId, string code, string name)
    {
        // A zero country id, or a call with neither a code nor a name, yields null before any
        // state list is loaded.
        if (countryId == 0 || (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(name)))
        {
            return null;
        }

        if (!_states.TryGetValue(countryId, out var states))
        {
            // The state list for a country is loaded once, with the third argument true, and
            // reused by every later call with the same id.
            states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(countryId, 0, true);
            _states[countryId] = states;
        }

        var abbreviation = code?.Trim();

        // A code such as "US-CA" is cut after its last hyphen to "CA"; a code without a hyphen is
        // used as is.
        if (!string.IsNullOrEmpty(abbreviation) && abbreviation.Contains('-'))
        {
            abbreviation = abbreviation[(abbreviation.LastIndexOf('-') + 1)..];
        }

        // An abbreviation match wins. The trimmed name is compared only when no state has that
        // abbreviation or no code was given. Both comparisons ignore case, and no match returns
        // null.
        return states.FirstOrDefault(state =>
                   !string.IsNullOrEmpty(abbreviation)
                   && string.Equals(state.Abbreviation, abbreviation, StringComparison.OrdinalIgnoreCase))
               ?? states.FirstOrDefault(state => !string.IsNullOrWhiteSpace(name)
                   && string.Equals(state.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds an unsaved nopCommerce address from a Shopify address JSON object.
    /// </summary>
    public virtual async Task<Address> BuildAsync(
        JsonElement address,
        string email = null,
        string fallbackName = null,
        Func<string, string, Task> warnOnce = null)
    {
        // The first non-null of countryCodeV2, countryCode and country is used, in that order.
        var countryCode = ShopifyJson.Str(address, "countryCodeV2") ?? ShopifyJson.Str(address, "countryCode") ?? ShopifyJson.Str(address, "country");
        var country = await GetCountryAsync(countryCode);

        // The warning fires only when a code was present but did not resolve. A missing code stays
        // silent and leaves CountryId null.
        if (country is null && !string.IsNullOrEmpty(countryCode) && warnOnce is not null)
        {
            await warnOnce($"Shopify address country cannot be resolved: {countryCode}",
                $"Country '{countryCode}' was not found in nopCommerce.");
        }

        // Without a resolved country the state lookup is skipped, so StateProvinceId is also null.
        var stateProvince = country is null
            ? null
            : await GetStateAsync(country.Id, ShopifyJson.Str(address, "provinceCode"), ShopifyJson.Str(address, "province"));

        var firstName = ShopifyJson.Str(address, "firstName");
        var lastName = ShopifyJson.Str(address, "lastName");

        // The "name" field, or fallbackName when that is empty, is split only when both name parts
        // are blank. If one part is present, both parts are kept as read.
        if (string.IsNullOrWhiteSpace(firstName) && string.IsNullOrWhiteSpace(lastName))
        {
            (firstName, lastName) = NameHelper.Split(NameHelper.FirstNotEmpty(ShopifyJson.Str(address, "name"), fallbackName));
        }

        // Name parts are capped at 1000 characters, and County and FaxNumber are always null.
        return new Address
        {
            FirstName = Nop.Core.CommonHelper.EnsureMaximumLength(NameHelper.OrDash(firstName), 1000),
            LastName = Nop.Core.CommonHelper.EnsureMaximumLength(NameHelper.OrDash(lastName), 1000),
            Email = email,
            Company = ShopifyJson.Str(address, "company"),
            CountryId = country?.Id,
            StateProvinceId = stateProvince?.Id,
            County = null,
            City = ShopifyJson.Str(address, "city"),
            Address1 = ShopifyJson.Str(address, "address1"),
            Address2 = ShopifyJson.Str(address, "address2"),
            ZipPostalCode = ShopifyJson.Str(address, "zip"),
            PhoneNumber = ShopifyJson.Str(address, "phone"),
            FaxNumber = null,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Determines whether two addresses describe the same physical location.
    /// </summary>
    public static bool AddressesEqual(Address first, Address second)
    {
        // Null and whitespace-only values compare equal to an empty string, and the comparison
        // ignores case and surrounding spaces.
        static bool same(string a, string b) => string.Equals(a?.Trim() ?? string.Empty, b?.Trim() ?? string.Empty,
            StringComparison.OrdinalIgnoreCase);

        // Either side being null gives false, and so does both being null.
        if (first is null || second is null)
        {
            return false;
        }

        // Email, County, FaxNumber and CreatedOnUtc are not compared, so addresses that differ
        // only in those count as equal.
        return same(first.FirstName, second.FirstName)
               && same(first.LastName, second.LastName)
               && same(first.Company, second.Company)
               && same(first.Address1, second.Address1)
               && same(first.Address2, second.Address2)
               && same(first.City, second.City)
               && same(first.ZipPostalCode, second.ZipPostalCode)
               && same(first.PhoneNumber, second.PhoneNumber)
               && first.CountryId == second.CountryId
               && first.StateProvinceId == second.StateProvinceId;
    }
}
