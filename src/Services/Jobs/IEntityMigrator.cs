using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;

/// <summary>Migrates one kind of Shopify data: one implementation per migration step.</summary>
public interface IEntityMigrator
{
    MigrationStepType StepType { get; }

    IEnumerable<string> RequiredScopes { get; }

    /// <summary>The step whose staged rows this step loads (products feed vendors, product types and metafields).</summary>
    MigrationStepType SourceStepType { get; }

    /// <summary>The staged kinds this step loads; null when it owns every kind of its source step.</summary>
    ShopifyEntityType[]? RootEntityTypes { get; }

    Task<int?> CountAsync(MigrationContext context);

    Task ExtractAsync(MigrationContext context);

    Task LoadAsync(MigrationContext context);

    Task PostLoadAsync(MigrationContext context);
}
