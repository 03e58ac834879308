/*
 * Persists one log entry of a migration run, linked by integer ids to its run, step, level and
 * entity kind, with the Shopify gid and nopCommerce id it concerns.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

/// <summary>
/// Represents a run log entry.
/// </summary>
public class MigrationLog : BaseEntity
{
    public int RunId { get; set; }

    public int StepTypeId { get; set; }

    public int LogLevelId { get; set; }

    public int EntityTypeId { get; set; }

    public string ShopifyGid { get; set; }

    public int NopEntityId { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
