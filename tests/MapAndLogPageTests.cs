/*
 * Drives the admin map and log pages over HTTP against a running host. It checks list filters,
 * edit links, CSV export, single and bulk deletion, and log filtering. Rows are seeded straight
 * through the services and then read back from the JSON grid responses. GridAsync always asks for
 * the first page of fifteen rows and appends any filters it is given.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class MapAndLogPageTests
{
    private static async Task<JsonElement> GridAsync(NopHost host, string url, params (string, string)[] filters) =>
        JsonDocument.Parse(await (await host.PostFormAsync(url, [("Start", "0"), ("Length", "15"), .. filters])).Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task MapPageListsDeletesAndExportsRowsWithFormulaCellsEscapedAsync()
    {
        await using var host = await NopHost.StartAsync();
        using var scope = host.Services.CreateScope();
        var mapService = host.Resolve<MigrationMapService>(scope);
        // This handle begins with an equals sign, so a spreadsheet would treat the exported cell
        // as a formula.
        var formula = await mapService.SaveAsync(1, ShopifyEntityType.Product, "gid://shopify/Product/1", "Product", 5, 7, handle: "=HYPERLINK(\"http://evil\")");
        var first = await mapService.SaveAsync(1, ShopifyEntityType.Location, "gid://shopify/Location/1", "Warehouse", 1, 7);
        // This row is saved under run 8 with parent id 4, so its edit link points at customer 4
        // rather than at entity 2.
        var second = await mapService.SaveAsync(1, ShopifyEntityType.CustomerAddress, "gid://shopify/MailingAddress/2", "Address", 2, 8, parentNopEntityId: 4);

        Assert.Contains("<input type=\"number\" id=\"RunId\" name=\"RunId\" value=\"7\"", await host.Client.GetStringAsync("/Admin/ShopifyMigrationMap/List?runId=7"));
        // Run 7 holds two rows, and the entity-type filter leaves only the warehouse row.
        var rows = (await GridAsync(host, "/Admin/ShopifyMigrationMap/MapList", ("RunId", "7"), ("EntityTypeId", "1"))).GetProperty("Data");
        Assert.Equal(first.Id, rows.EnumerateArray().Single().GetProperty("Id").GetInt32());
        Assert.Equal("/Admin/Warehouse/Edit/1", rows[0].GetProperty("NopEditUrl").GetString());
        var csv = await (await host.PostFormAsync("/Admin/ShopifyMigrationMap/Export", ("RunId", "7"))).Content.ReadAsStringAsync();
        // The export prefixes the formula cell with an apostrophe and doubles its inner quotes.
        // The run 8 row is left out because the export asks only for run 7.
        Assert.Contains(",\"'=HYPERLINK(\"\"http://evil\"\")\",", csv);
        Assert.DoesNotContain("MailingAddress/2", csv);
        Assert.Equal("/Admin/Customer/Edit/4", (await GridAsync(host, "/Admin/ShopifyMigrationMap/MapList", ("RunId", "8"))).GetProperty("Data")[0].GetProperty("NopEditUrl").GetString());

        await host.PostFormAsync("/Admin/ShopifyMigrationMap/Delete", ("id", formula.Id.ToString()));
        Assert.Equal(2, (await GridAsync(host, "/Admin/ShopifyMigrationMap/MapList")).GetProperty("recordsTotal").GetInt32());
        // selectedIds is posted once per id. After the bulk delete, the map table is empty.
        await host.PostFormAsync("/Admin/ShopifyMigrationMap/DeleteSelected", ("selectedIds", first.Id.ToString()), ("selectedIds", second.Id.ToString()));
        Assert.Empty(await host.QueryAsync("SELECT \"Id\" FROM \"ZENDATRA_ShopifyMigration_Map\""));
    }

    [Fact]
    public async Task LogPageFiltersTheRunLogAsync()
    {
        await using var host = await NopHost.StartAsync();
        using var scope = host.Services.CreateScope();
        var logService = host.Resolve<MigrationLogService>(scope);
        // Run 1 gets a debug entry. Run 2 gets an error with an entity type and a Shopify id, plus
        // a warning, so each filter below matches exactly one entry.
        await logService.LogAsync(null, 1, MigrationStepType.Locations, MigrationLogLevel.Debug, "Locations started");
        await logService.LogAsync(null, 2, MigrationStepType.Locations, MigrationLogLevel.Error, "Warehouse failed", "stack", ShopifyEntityType.Location, "gid://shopify/Location/9");
        await logService.LogAsync(null, 2, MigrationStepType.Locations, MigrationLogLevel.Warning, "Location skipped");

        Assert.Contains("<option value=\"30\">Error</option>", await host.Client.GetStringAsync("/Admin/ShopifyMigrationLog/View?runId=2"));
        var errors = await GridAsync(host, "/Admin/ShopifyMigrationLog/LogList", ("RunId", "2"), ("LogLevelId", "30"));
        var debug = await GridAsync(host, "/Admin/ShopifyMigrationLog/LogList", ("LogLevelId", "5"));
        // The search text differs in case from the stored id and appears in no message, so it
        // matches on the gid. A date-only CreatedTo must still include entries made today.
        var found = await GridAsync(host, "/Admin/ShopifyMigrationLog/LogList", ("SearchText", "location/9"), ("CreatedTo", DateTime.UtcNow.ToString("yyyy-MM-dd")));

        var error = errors.GetProperty("Data").EnumerateArray().Single();
        // The grid returns enum names as text, not their numeric ids.
        Assert.Equal(("Warehouse failed", "Error", "Location", "Locations"), (error.GetProperty("Message").GetString(), error.GetProperty("LogLevel").GetString(),
            error.GetProperty("EntityType").GetString(), error.GetProperty("StepType").GetString()));
        Assert.Equal("Locations started", debug.GetProperty("Data").EnumerateArray().Single().GetProperty("Message").GetString());
        Assert.Equal("Warehouse failed", found.GetProperty("Data").EnumerateArray().Single().GetProperty("Message").GetString());
    }
}
