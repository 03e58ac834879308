/*
 * Gives nopCommerce's data layer the table names for the toolkit's six entities, each under the
 * ZENDATRA_ShopifyMigration_ prefix.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Data;

/// <summary>
/// Maps the toolkit's entities onto the ZENDATRA_ShopifyMigration_* tables.
/// </summary>
public class NameCompatibility : INameCompatibility
{
    /// <summary>
    /// Expression-bodied, so each access builds a new dictionary.
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(MigrationRun), "ZENDATRA_ShopifyMigration_Run" },
        { typeof(MigrationStep), "ZENDATRA_ShopifyMigration_Step" },
        { typeof(MigrationStaging), "ZENDATRA_ShopifyMigration_Staging" },
        { typeof(MigrationMap), "ZENDATRA_ShopifyMigration_Map" },
        { typeof(MigrationRedirect), "ZENDATRA_ShopifyMigration_Redirect" },
        { typeof(MigrationLog), "ZENDATRA_ShopifyMigration_Log" }
    };

    /// <summary>
    /// Empty, so no column is renamed and every column keeps its default name.
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new();
}
