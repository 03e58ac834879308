/*
 * Turns a Shopify shop-information JSON payload into a flat ShopInfo record and answers whether
 * the app's granted access scopes cover a requested scope. Parse reads shop settings from the
 * "shop" block, plus the top-level "currentAppInstallation" and "publicApiVersions" blocks.
 * HasScope then checks against the scope handles that Parse collected.
 */
using System.Text.Json;
using Nop.Core;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

/// <summary>Normalized Shopify shop record.</summary>
public class ShopInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public string MyshopifyDomain { get; set; }
    public string PrimaryDomainHost { get; set; }
    public string CurrencyCode { get; set; }
    public string WeightUnit { get; set; }
    public bool TaxesIncluded { get; set; }
    public bool TaxShipping { get; set; }
    /// <summary>
    /// The set ignores case, so "READ_ORDERS" and "read_orders" count as one entry, and duplicate
    /// handles in the payload collapse to one.
    /// </summary>
    public ISet<string> GrantedScopes { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public string IanaTimezone { get; set; }
    public string OrderNumberFormatPrefix { get; set; }
    public string OrderNumberFormatSuffix { get; set; }
    public string PlanName { get; set; }
    public string CustomerAccountsVersion { get; set; }
    public string CountryCode { get; set; }
    public DateTime? CreatedAtUtc { get; set; }
    /// <summary>
    /// Parse appends one (handle, supported) pair per listed version, in payload order.
    /// </summary>
    public IList<(string Handle, bool Supported)> ApiVersions { get; set; } = new List<(string, bool)>();
    public IList<(string Locale, bool Primary)> Locales { get; set; }

    /// <summary>True when the access token can satisfy the given Shopify scope.</summary>
    public bool HasScope(string scope)
    {
        // An exact match ignores case because of how GrantedScopes is built.
        if (GrantedScopes.Contains(scope))
            return true;
        // A granted "write_x" scope also covers "read_x".
        if (scope.StartsWith("read_") && GrantedScopes.Contains("write_" + scope.Substring("read_".Length)))
            return true;
        // A granted "read_user_accounts" also satisfies "read_user_authorization_agreements"; any
        // other scope that reaches this line is not covered.
        return scope == "read_user_authorization_agreements" && GrantedScopes.Contains("read_user_accounts");
    }

    /// <summary>Parse the <c>shopInformation</c> payload (plus the <c>app</c> block, if the caller queried it).</summary>
    public static ShopInfo Parse(JsonElement data)
    {
        // If "shop" is absent, the reads below run against a default JsonElement instead of null.
        var shop = ShopifyJson.Get(data, "shop") ?? default;
        // Dotted keys such as "primaryDomain.host" reach into nested objects. "contactEmail" is
        // preferred over "email". A missing prefix becomes "#" and a missing suffix becomes empty,
        // so order 1001 reads "#1001".
        var info = new ShopInfo
        {
            Id = ShopifyJson.Str(shop, "id"),
            Name = ShopifyJson.Str(shop, "name"),
            Email = ShopifyJson.Str(shop, "contactEmail") ?? ShopifyJson.Str(shop, "email"),
            MyshopifyDomain = ShopifyJson.Str(shop, "myshopifyDomain"),
            PrimaryDomainHost = ShopifyJson.Str(shop, "primaryDomain.host"),
            CurrencyCode = ShopifyJson.Str(shop, "currencyCode"),
            WeightUnit = ShopifyJson.Str(shop, "weightUnit"),
            TaxesIncluded = ShopifyJson.Bool(shop, "taxesIncluded"),
            TaxShipping = ShopifyJson.Bool(shop, "taxShipping"),
            IanaTimezone = ShopifyJson.Str(shop, "ianaTimezone"),
            OrderNumberFormatPrefix = ShopifyJson.Str(shop, "orderNumberFormatPrefix") ?? "#",
            OrderNumberFormatSuffix = ShopifyJson.Str(shop, "orderNumberFormatSuffix") ?? string.Empty,
            PlanName = ShopifyJson.Str(shop, "plan.publicDisplayName"),
            CustomerAccountsVersion = ShopifyJson.Str(shop, "customerAccountsV2.customerAccountsVersion"),
            CountryCode = ShopifyJson.Str(shop, "shopAddress.countryCodeV2"),
            CreatedAtUtc = ShopifyJson.Date(shop, "createdAt")
        };

        // Scopes are read from the payload root, not from the shop block.
        foreach (var scope in ShopifyJson.Arr(data, "currentAppInstallation.accessScopes"))
        {
            var handle = ShopifyJson.Str(scope, "handle");
            // Scope entries with no handle, or an empty one, are skipped.
            if (!string.IsNullOrEmpty(handle))
                info.GrantedScopes.Add(handle);
        }

        foreach (var version in ShopifyJson.Arr(data, "publicApiVersions"))
            info.ApiVersions.Add((ShopifyJson.Str(version, "handle"), ShopifyJson.Bool(version, "supported")));

        return info;
    }
}
