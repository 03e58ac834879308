/*
 * Extracts Shopify orders into staging rows as the first half of the order step. If the currency
 * check blocks orders, it throws a skip exception before anything starts. Otherwise it builds an
 * orders filter from the settings and lets ExtractWithFallbackAsync choose between a bulk-file
 * extract and a paged GraphQL extract. The run is then closed with the row count that was
 * returned.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using LinqToDB.Common;
using LinqToDB.Data;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Orders (GraphQL paged or bulk)
/// </summary>
public partial class OrderMigrator : EntityMigratorBase
{
    /// <summary>
    /// BeginExtractAsync is reached only after the currency check passes, so a blocked run ends
    /// with MigrationStepSkippedException and no extract is ever begun.
    /// </summary>
    public override async Task ExtractAsync(MigrationContext context)
    {
        // Fail fast on a currency mismatch instead of importing orders in the
        // wrong currency.
        if (IsCurrencyBlocked(context))
            throw new MigrationStepSkippedException(
                $"Orders are blocked: the Nop store currency is still '{context.Shop?.CurrencyCode}' (a " +
                "non-GBP source) — importing now would corrupt order totals. Fix it in Settings → Shop → Sync Now.");

        await BeginExtractAsync(context);
        var filter = MigrationSettingsService.BuildOrdersFilter(context.Settings);
        // An empty filter is sent as a null "query" variable rather than an empty string. In the
        // paged path, each order node becomes exactly one staging row that carries the node's id,
        // its position and its raw JSON.
        var total = await ExtractWithFallbackAsync(context, ShouldUseBulk(context, MigrationStepType.Orders),
            () => ExtractBulkFilesAsync(context, filter),
            () => ExtractPagedAsync(context, ShopifyQueries.OrdersPaged, "orders", new Dictionary<string, object?> { ["query"] = string.IsNullOrEmpty(filter) ? null : filter }, 5,
                (node, position) => Task.FromResult<IList<MigrationStaging>>(new List<MigrationStaging>
                {
                    NewRow(context, ShopifyEntityType.Order, ShopifyJson.Str(node, "id"), null, position, node.GetRawText())
                }), true));
        await EndExtractAsync(context, total);
    }
}
