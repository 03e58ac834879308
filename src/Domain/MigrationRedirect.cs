/*
 * Stores one redirect from an old Shopify path to a target URL in a store, with its kind, the
 * nopCommerce entity it points at, and hit tracking.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

/// <summary>
/// Represents a storefront redirect of an old Shopify path.
/// </summary>
public class MigrationRedirect : BaseEntity
{
    public int StoreId { get; set; }

    public string SourcePath { get; set; }

    public string SourcePathHash { get; set; }

    public string TargetUrl { get; set; }

    public int KindId { get; set; }

    public string NopEntityName { get; set; }

    public int NopEntityId { get; set; }

    /// <summary>
    /// When this is 0 or less, NopStartup's redirect middleware answers with the settings'
    /// RedirectStatusCode instead.
    /// </summary>
    public int StatusCode { get; set; }

    public bool IsActive { get; set; }

    public int HitCount { get; set; }

    public DateTime? LastHitUtc { get; set; }

    public int RunId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public RedirectKind Kind
    {
        get => (RedirectKind)KindId;
        set => KindId = (int)value;
    }
}
