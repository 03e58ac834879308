/*
 * Builds and tears down the toolkit's database schema through FluentMigrator, and the attribute
 * marks it as an installation migration. Up creates each of the six tables from its entity type,
 * then adds each named index, skipping anything already present so a rerun on a partly built
 * schema fills only the gaps. Down drops the tables in the reverse of their creation order.
 * Existence checks, index targets and drops all locate tables through the name constants, so each
 * constant must match the table that TableFor creates for its entity.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Data;

/// <summary>
/// Base schema for the Shopify migration toolkit.
/// Creates the six toolkit tables and their indexes.
/// </summary>
[NopMigration("2026/10/15 09:41:07:2519843", "MelveVo.ShopifyMigrationToolkit base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    #region Fields

    /// <summary>
    /// Up and Down both use these names, so a rename here changes which tables both directions look
    /// for.
    /// </summary>
    private const string RunTable = "ZENDATRA_ShopifyMigration_Run";
    private const string StepTable = "ZENDATRA_ShopifyMigration_Step";
    private const string StagingTable = "ZENDATRA_ShopifyMigration_Staging";
    private const string MapTable = "ZENDATRA_ShopifyMigration_Map";
    private const string RedirectTable = "ZENDATRA_ShopifyMigration_Redirect";
    private const string LogTable = "ZENDATRA_ShopifyMigration_Log";

    #endregion

    #region Methods

    /// <summary>
    /// Asks the live database through FluentMigrator's Schema API and returns true only when the
    /// named index is already on the table, which lets Up create indexes one at a time without
    /// failing on duplicates.
    /// </summary>
    private bool IndexExists(string tableName, string indexName)
    {
        return Schema.Table(tableName).Index(indexName).Exists();
    }

    /// <summary>
    /// All tables are created before any index, because every index below targets one of these
    /// tables.
    /// </summary>
    public override void Up()
    {
        // A table counts as present when its Id column exists, so a table of that name without an
        // Id column would be created again.
        if (!Schema.Table(RunTable).Column(nameof(MigrationRun.Id)).Exists())
        {
            Create.TableFor<MigrationRun>();
        }

        if (!Schema.Table(StepTable).Column(nameof(MigrationStep.Id)).Exists())
        {
            Create.TableFor<MigrationStep>();
        }

        if (!Schema.Table(StagingTable).Column(nameof(MigrationStaging.Id)).Exists())
        {
            Create.TableFor<MigrationStaging>();
        }

        if (!Schema.Table(MapTable).Column(nameof(MigrationMap.Id)).Exists())
        {
            Create.TableFor<MigrationMap>();
        }

        if (!Schema.Table(RedirectTable).Column(nameof(MigrationRedirect.Id)).Exists())
        {
            Create.TableFor<MigrationRedirect>();
        }

        if (!Schema.Table(LogTable).Column(nameof(MigrationLog.Id)).Exists())
        {
            Create.TableFor<MigrationLog>();
        }

        // Key order is ModeId then StatusId, so this index can serve filters on ModeId alone or on
        // both, but not on StatusId alone.
        if (!IndexExists(RunTable, "IX_ZENDATRA_ShopifyMigration_Run_RunType_Status"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Run_RunType_Status").OnTable(RunTable)
                .OnColumn(nameof(MigrationRun.ModeId)).Ascending()
                .OnColumn(nameof(MigrationRun.StatusId)).Ascending()
                .WithOptions().NonClustered();
        }

        // Sorted newest first to match ordering by creation time descending.
        if (!IndexExists(RunTable, "IX_ZENDATRA_ShopifyMigration_Run_CreatedOnUtc"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Run_CreatedOnUtc").OnTable(RunTable)
                .OnColumn(nameof(MigrationRun.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();
        }

        // Unique on the pair StepTypeId and RunId, so a run holds at most one row per step type,
        // and inserting a second row for the same pair fails.
        if (!IndexExists(StepTable, "IX_ZENDATRA_ShopifyMigration_Step_Unique"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Step_Unique").OnTable(StepTable)
                .OnColumn(nameof(MigrationStep.StepTypeId)).Ascending()
                .OnColumn(nameof(MigrationStep.RunId)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
        }

        // Covers RunId, StepTypeId, EntityTypeId and StatusId in that order, so a query must fix
        // RunId first to use it.
        if (!IndexExists(StagingTable, "IX_ZENDATRA_ShopifyMigration_Staging_Run_Step_Action_Status"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Staging_Run_Step_Action_Status").OnTable(StagingTable)
                .OnColumn(nameof(MigrationStaging.RunId)).Ascending()
                .OnColumn(nameof(MigrationStaging.StepTypeId)).Ascending()
                .OnColumn(nameof(MigrationStaging.EntityTypeId)).Ascending()
                .OnColumn(nameof(MigrationStaging.StatusId)).Ascending()
                .WithOptions().NonClustered();
        }

        // Pairs EntityTypeId with SortOrder so rows of one entity type can be read in their sort
        // order.
        if (!IndexExists(StagingTable, "IX_ZENDATRA_ShopifyMigration_Staging_Entity"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Staging_Entity").OnTable(StagingTable)
                .OnColumn(nameof(MigrationStaging.EntityTypeId)).Ascending()
                .OnColumn(nameof(MigrationStaging.SortOrder)).Ascending()
                .WithOptions().NonClustered();
        }

        // Not unique, so staging may hold several rows for the same EntityTypeId and ShopifyGid,
        // unlike the map table below.
        if (!IndexExists(StagingTable, "IX_ZENDATRA_ShopifyMigration_Staging_SourceKey"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Staging_SourceKey").OnTable(StagingTable)
                .OnColumn(nameof(MigrationStaging.EntityTypeId)).Ascending()
                .OnColumn(nameof(MigrationStaging.ShopifyGid)).Ascending()
                .WithOptions().NonClustered();
        }

        // Unique on EntityTypeId with ShopifyGid, so each Shopify identifier maps at most once per
        // entity type, and a duplicate insert fails.
        if (!IndexExists(MapTable, "IX_ZENDATRA_ShopifyMigration_Map_BusinessKey"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Map_BusinessKey").OnTable(MapTable)
                .OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending()
                .OnColumn(nameof(MigrationMap.ShopifyGid)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
        }

        // Lookup by EntityTypeId and ShopifyLegacyId, without a uniqueness rule.
        if (!IndexExists(MapTable, "IX_ZENDATRA_ShopifyMigration_Map_SourceId"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Map_SourceId").OnTable(MapTable)
                .OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending()
                .OnColumn(nameof(MigrationMap.ShopifyLegacyId)).Ascending()
                .WithOptions().NonClustered();
        }

        // Serves the reverse lookup from a nop entity, given its type, name and id, back to its
        // map row.
        if (!IndexExists(MapTable, "IX_ZENDATRA_ShopifyMigration_Map_NopEntityId"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Map_NopEntityId").OnTable(MapTable)
                .OnColumn(nameof(MigrationMap.EntityTypeId)).Ascending()
                .OnColumn(nameof(MigrationMap.NopEntityName)).Ascending()
                .OnColumn(nameof(MigrationMap.NopEntityId)).Ascending()
                .WithOptions().NonClustered();
        }

        // Lets map rows be found by the run that wrote them.
        if (!IndexExists(MapTable, "IX_ZENDATRA_ShopifyMigration_Map_MigrationRunId"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Map_MigrationRunId").OnTable(MapTable)
                .OnColumn(nameof(MigrationMap.RunId)).Ascending()
                .WithOptions().NonClustered();
        }

        // Unique on StoreId with SourcePathHash, so one store holds at most one redirect for a
        // given path hash, while different stores may reuse it.
        if (!IndexExists(RedirectTable, "IX_ZENDATRA_ShopifyMigration_Redirect_OldPath"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Redirect_OldPath").OnTable(RedirectTable)
                .OnColumn(nameof(MigrationRedirect.StoreId)).Ascending()
                .OnColumn(nameof(MigrationRedirect.SourcePathHash)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
        }

        if (!IndexExists(RedirectTable, "IX_ZENDATRA_ShopifyMigration_Redirect_NopEntity"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Redirect_NopEntity").OnTable(RedirectTable)
                .OnColumn(nameof(MigrationRedirect.NopEntityName)).Ascending()
                .WithOptions().NonClustered();
        }

        // Lets a run's log rows be filtered by level.
        if (!IndexExists(LogTable, "IX_ZENDATRA_ShopifyMigration_Log_Run_Severity"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Log_Run_Severity").OnTable(LogTable)
                .OnColumn(nameof(MigrationLog.RunId)).Ascending()
                .OnColumn(nameof(MigrationLog.LogLevelId)).Ascending()
                .WithOptions().NonClustered();
        }

        // Descending so the newest log rows come first.
        if (!IndexExists(LogTable, "IX_ZENDATRA_ShopifyMigration_Log_CreatedOnUtc"))
        {
            Create.Index("IX_ZENDATRA_ShopifyMigration_Log_CreatedOnUtc").OnTable(LogTable)
                .OnColumn(nameof(MigrationLog.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();
        }
    }

    public override void Down()
    {
        // This is the reverse of the order in which Up creates the tables, so the log table goes
        // first and the run table last.
        foreach (var tableName in new[]
        {
            LogTable,
            RedirectTable,
            MapTable,
            StagingTable,
            StepTable,
            RunTable
        })
        {
            // Uses the same Id-column probe as Up, so a table that is already gone is skipped
            // instead of raising an error.
            if (Schema.Table(tableName).Column("Id").Exists())
            {
                Delete.Table(tableName);
            }
        }
    }

    #endregion
}
