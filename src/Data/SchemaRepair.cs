using Nop.Core.Infrastructure;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Data;

/// <summary>
/// Applies the schema migration on install and update: missing tables and indexes are added,
/// existing ones are left as they are.
/// </summary>
public static class SchemaRepair
{
    public static Task EnsureSchemaAsync()
    {
        EngineContext.Current.Resolve<IMigrationManager>().ApplyUpMigration(new SchemaMigration());
        return Task.CompletedTask;
    }
}
