/*
 * Holds the outcome of one connection test for an admin page. Success chooses what is shown: the
 * Error text, or the shop details, currency and API version checks, token scopes, per-kind counts
 * and warnings. The constructor sets every collection to an empty list, so a view can loop over
 * them even after a failed check. Nullable flags such as ApiVersionSupported and AllOrdersReadable
 * keep "unknown" apart from a plain no.
 */
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// A snapshot of API reachability + token scopes from the last Test Connection check.
/// Shows either success with shop info and any warnings, or the failure reason.
/// </summary>
public record ConnectionInfoModel : BaseNopModel
{
    /// <summary>
    /// Every list starts empty rather than null, so code that reads a model whose check failed or
    /// stopped early still sees zero items.
    /// </summary>
    public ConnectionInfoModel()
    {
        // SupportedVersions is the list that ApiVersion is compared against when
        // ApiVersionSupported is set. An empty list here gives nothing to match against.
        SupportedVersions      = new List<string>();
        // GrantedScopes and the two missing-scope lists are separate lists. A scope absent from
        // GrantedScopes shows up in a missing list only when something adds it there.
        GrantedScopes          = new List<string>();
        MissingRequiredScopes  = new List<string>();
        MissingRecommendedScopes = new List<string>();
        // Holds one row per kind. A kind that failed keeps its row, with a null Count and its own
        // Error, so one failure does not remove the others.
        Counts                 = new List<ConnectionCountModel>();
        // Per the class summary, warnings go with a successful result. An empty list means none
        // were raised.
        Warnings               = new List<string>();
    }

    // ----- success path -----

    /// <summary>True = the stored token connected (shop info follows); false = failed (see Error)</summary>
    public bool Success { get; set; }

    /// <summary>Error message when Success is false</summary>
    public string Error { get; set; }

    /// <summary>
    /// Shop identity fields belong to the success path and mean something only when Success is
    /// true.
    /// </summary>
    public string ShopName   { get; set; }
    public string ShopDomain { get; set; }
    /// <summary>
    /// PrimaryDomain is held apart from ShopDomain, so the two values may differ.
    /// </summary>
    public string PrimaryDomain { get; set; }

    /// <summary>The store owner / shop contact email</summary>
    public string Email { get; set; }

    /// <summary>Shop plan</summary>
    public string PlanName { get; set; }

    /// <summary>The store's currency</summary>
    public string CurrencyCode { get; set; }

    /// <summary>The target nopCommerce store's primary currency code</summary>
    public string NopPrimaryCurrencyCode { get; set; }

    /// <summary>Whether the Shopify store's currency exists in the target nopCommerce store</summary>
    public bool CurrencyExistsInNop { get; set; }

    /// <summary>Weight unit (GRAMS/KILOGRAMS/OUNCES/POUNDS)</summary>
    public string WeightUnit { get; set; }

    /// <summary>Whether the Shopify store's prices already include tax (its taxesIncluded)</summary>
    public bool TaxesIncluded { get; set; }

    /// <summary>Customer Accounts version</summary>
    public string CustomerAccountsVersion { get; set; }

    /// <summary>The API version reported by Shopify</summary>
    public string ApiVersion { get; set; }

    /// <summary>Whether <see cref="ApiVersion"/> is supported by this toolkit; null when unknown</summary>
    public bool? ApiVersionSupported { get; set; }

    /// <summary>The API versions this toolkit supports</summary>
    public IList<string> SupportedVersions { get; set; }

    /// <summary>The source of the token Test Connection authenticated with</summary>
    public string TokenSource { get; set; }

    /// <summary>The OAuth scopes the token grants</summary>
    public IList<string> GrantedScopes { get; set; }

    /// <summary>Required scopes the token lacks</summary>
    public IList<string> MissingRequiredScopes { get; set; }

    /// <summary>Recommended scopes the token lacks</summary>
    public IList<string> MissingRecommendedScopes { get; set; }

    /// <summary>Whether all orders are readable with the token; null when unknown</summary>
    public bool? AllOrdersReadable { get; set; }

    /// <summary>Whether customer data is redacted for this store</summary>
    public bool PiiRedacted { get; set; }

    /// <summary>Live per-kind object counts on the store</summary>
    public IList<ConnectionCountModel> Counts { get; set; }

    /// <summary>Warnings found during the check</summary>
    public IList<string> Warnings { get; set; }

    /// <summary>UTC timestamp of the check</summary>
    public System.DateTime CheckedOnUtc { get; set; }
}
