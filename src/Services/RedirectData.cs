/*
 * Property bags with no logic or validation carry redirect data between callers, so any string may
 * be null and any integer, status codes included, goes unchecked.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

public class RedirectEntry
{
    public int Id { get; set; }
    public string TargetUrl { get; set; }
    public int StatusCode { get; set; }
    public string NopEntityName { get; set; }
    public int NopEntityId { get; set; }
    /// <summary>
    /// Stored as a raw integer, unlike RedirectMatch.Kind, which uses the RedirectKind type.
    /// </summary>
    public int KindId { get; set; }
}

public class RedirectEntity
{
    public string EntityName { get; set; }
    public int EntityId { get; set; }
}

public class RedirectMatch
{
    public int RedirectId { get; set; }
    public string TargetUrl { get; set; }
    public int StatusCode { get; set; }
    public RedirectKind Kind { get; set; }
}
