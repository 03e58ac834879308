/*
 * Stores one mapping row per Shopify record of a store. It links the record's gid, legacy id and
 * handle to the nopCommerce entity by name and id, with the run that wrote it and an optional
 * extra JSON payload.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

/// <summary>
/// Maps a Shopify record to the nopCommerce entity made from it.
/// </summary>
public class MigrationMap : BaseEntity
{
    public int StoreId { get; set; }

    public int EntityTypeId { get; set; }

    public string ShopifyGid { get; set; }

    public long ShopifyLegacyId { get; set; }

    public string Handle { get; set; }

    public string NopEntityName { get; set; }

    public int NopEntityId { get; set; }

    public int ParentNopEntityId { get; set; }

    /// <summary>
    /// MenuHelper treats only rows with this flag set as entities the migration made; its
    /// SetPublishedAsync saves menu rows with the flag false.
    /// </summary>
    public bool CreatedByPlugin { get; set; }

    public int RunId { get; set; }

    public DateTime? ShopifyUpdatedAtUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public string ExtraJson { get; set; }

    public string ContentHash { get; set; }

    /// <summary>
    /// A typed view over EntityTypeId: both accessors cast the same stored integer, so setting
    /// either one changes the other.
    /// </summary>
    public ShopifyEntityType EntityType
    {
        get => (ShopifyEntityType)EntityTypeId;
        set => EntityTypeId = (int)value;
    }
}
