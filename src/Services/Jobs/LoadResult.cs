/*
 * Describes what loading one staged record did. It is built through three factories, each setting
 * the Outcome plus an optional nopCommerce id and message.
 */
namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;

public enum LoadOutcome
{
    Inserted,
    Updated,
    Skipped
}

/// <summary>The outcome of loading one staged record.</summary>
public class LoadResult
{
    public LoadOutcome Outcome { get; init; }

    public int NopEntityId { get; init; }

    public string Message { get; init; }

    public static LoadResult Inserted(int nopEntityId) => new() { Outcome = LoadOutcome.Inserted, NopEntityId = nopEntityId };

    /// <summary>
    /// The id defaults to 0, so callers that omit it record no entity id.
    /// </summary>
    public static LoadResult Updated(int nopEntityId = 0) => new() { Outcome = LoadOutcome.Updated, NopEntityId = nopEntityId };

    public static LoadResult Skipped(string message = null, int entityId = 0) => new() { Outcome = LoadOutcome.Skipped, NopEntityId = entityId, Message = message };
}
