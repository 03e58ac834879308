/*
 * Checks that the schema repair creates the six migration tables and their indexes, and that a
 * second run changes nothing.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Data;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class SchemaTests
{
    /// <summary>
    /// Joins every column with its data type and every index definition of the prefixed tables into
    /// one sorted string, so that two snapshots compare as a whole.
    /// </summary>
    private const string SchemaSnapshot = @"SELECT string_agg(item, ' | ' ORDER BY item) FROM (
        SELECT table_name || '.' || column_name || ':' || data_type AS item FROM information_schema.columns WHERE table_name LIKE 'ZENDATRA_%'
        UNION ALL SELECT indexdef FROM pg_indexes WHERE tablename LIKE 'ZENDATRA_%') items";

    [Fact]
    public async Task EnsureSchemaCreatesTheSixTablesWithTheirIndexesOnceAsync()
    {
        await using var host = await NopHost.StartAsync();

        await SchemaRepair.EnsureSchemaAsync();
        var tables = await host.QueryAsync("SELECT table_name FROM information_schema.tables WHERE table_name LIKE 'ZENDATRA_%' ORDER BY 1");
        var indexes = await host.QueryAsync("SELECT indexname FROM pg_indexes WHERE tablename LIKE 'ZENDATRA_%' AND indexname LIKE 'IX_%'");
        var snapshot = await host.QueryAsync(SchemaSnapshot);

        // The repeated call must leave the schema exactly as the first call left it, as the final
        // snapshot comparison shows.
        await SchemaRepair.EnsureSchemaAsync();

        Assert.Equal(new[] { "Log", "Map", "Redirect", "Run", "Staging", "Step" }.Select(name => "ZENDATRA_ShopifyMigration_" + name), tables);
        Assert.Equal(14, indexes.Count);
        Assert.Contains("ZENDATRA_ShopifyMigration_Map.ShopifyGid:text", snapshot.Single());
        // Redirects are unique per store on a hash of the source path, not on the path itself.
        Assert.Contains("UNIQUE INDEX \"IX_ZENDATRA_ShopifyMigration_Redirect_OldPath\" ON public.\"ZENDATRA_ShopifyMigration_Redirect\" USING btree (\"StoreId\", \"SourcePathHash\")", snapshot.Single());
        Assert.Equal(snapshot, await host.QueryAsync(SchemaSnapshot));
    }
}
