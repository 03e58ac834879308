/*
 * End-to-end xUnit tests of the catalog steps of the Shopify migration plug-in, each starting a
 * TestShop, optionally with its JSON data edited first, then a NopHost bound to that shop. Each
 * test sets plug-in settings with ConfigureAsync, runs steps with RunAsync and asserts on rows
 * read back by SQL. The SQL helpers let queries be written with backquoted names and a ~ shorthand
 * for the plug-in's own tables, and most asserts compare rows joined with '|' into one string per
 * row. Some tests run several times against one host, so later asserts depend on what the earlier
 * runs left in the database.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Seo;
using Xunit;
using static MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain.MigrationStepType;
using static MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain.MigrationRunStatus;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class CatalogTests
{
    /// <summary>
    /// A subquery that is spliced into other queries to stand for the Classic Tee's Id; it yields
    /// one value only while a single product has that name.
    /// </summary>
    private const string Tee = "(SELECT `Id` FROM `Product` WHERE `Name` = 'Classic Tee')";

    private static readonly MigrationStepType[] _catalog = [Locations, Collections, Vendors, ProductTypes, Products];

    /// <summary>Rows of a query written with `quoted` names, ~ for the plug-in's table prefix.</summary>
    private static Task<List<string>> RowsAsync(NopHost host, string sql) => host.QueryAsync(sql.Replace('`', '"').Replace("\"~", "\"ZENDATRA_ShopifyMigration_"));

    /// <summary>
    /// Single makes the test fail unless the query returns exactly one row.
    /// </summary>
    private static async Task<string> ScalarAsync(NopHost host, string sql) => (await RowsAsync(host, sql)).Single();

    /// <summary>
    /// Reads the given counter columns of one run's row for one step, joined with '|', so
    /// "`Updated`, `Skipped`" gives for example "1|2".
    /// </summary>
    private static Task<string> StepAsync(NopHost host, MigrationRun run, MigrationStepType step, string counts) =>
        ScalarAsync(host, $"SELECT concat_ws('|', {counts}) FROM `~Step` WHERE `RunId` = {run.Id} AND `StepTypeId` = {(int)step}");

    /// <summary>
    /// Each insert gets its own DI scope, which is disposed once the insert returns; the entity
    /// passed in is returned so callers can read its Id afterwards.
    /// </summary>
    private static async Task<T> InsertAsync<T>(NopHost host, T entity) where T : Nop.Core.BaseEntity
    {
        using var scope = host.Services.CreateScope();
        await host.Resolve<IRepository<T>>(scope).InsertAsync(entity);
        return entity;
    }

    [Fact]
    public async Task CollectionsBecomeCategoriesAsync()
    {
        //the sample shop with a frontpage collection added
        await using var shop = await TestShop.StartAsync(data =>
        {
            // DeepClone is needed because a JsonNode can belong to only one parent, and adding the
            // first collection itself to the array again would throw.
            var frontpage = data["collections"]![0]!.DeepClone();
            (frontpage["id"], frontpage["handle"]) = ("gid://shopify/Collection/803", "frontpage");
            data["collections"]!.AsArray().Add(frontpage);
        });
        await using var host = await NopHost.StartAsync(shop);
        var parent = await InsertAsync(host, new Category { Name = "Shop", Published = true });
        var existing = await InsertAsync(host, new Category { Name = "Northwind (ours)", Published = true });
        // The slug "northwind" lets collection 802 land on this existing category instead of
        // getting a new one, as the Map row checked below shows with CreatedByPlugin false.
        using (var scope = host.Services.CreateScope())
            await host.Resolve<IUrlRecordService>(scope).SaveSlugAsync(existing, "northwind", 0);
        // CollectionsParentCategoryId is what sets ParentCategoryId on the created category,
        // checked as parent.Id in the row below.
        await host.ConfigureAsync(settings => (settings.BulkThreshold, settings.CollectionsParentCategoryId) = (0, parent.Id));

        var run = await host.RunAsync(MigrationRunMode.Normal, Collections);

        Assert.Equal(Completed, run.Status);
        // The inner joins drop a category that lacks a slug or a picture, so this Single also
        // proves that Summer Picks got both.
        var created = (await RowsAsync(host, "SELECT concat_ws('|', c.`Name`, c.`ParentCategoryId`, u.`Slug`, p.`MimeType`) FROM `Category` c JOIN `UrlRecord` u ON u.`EntityId` = c.`Id` AND u.`EntityName` = 'Category' JOIN `Picture` p ON p.`Id` = c.`PictureId`")).Single();
        Assert.Equal($"Summer Picks|{parent.Id}|summer-picks|image/png", created);
        // Three categories: the parent, the existing one and Summer Picks; neither the frontpage
        // collection nor collection 802 adds one.
        Assert.Equal("3", await ScalarAsync(host, "SELECT count(*) FROM `Category`"));
        var maps = await RowsAsync(host, "SELECT concat_ws('|', `NopEntityId`, `CreatedByPlugin`, `ExtraJson`) FROM `~Map` WHERE `ShopifyGid` = 'gid://shopify/Collection/802'");
        // Booleans print as t or f in these rows, so "|f|" means the plug-in did not create the
        // mapped category.
        Assert.StartsWith($"{existing.Id}|f|", maps.Single());
        Assert.Contains("\"automated\":true", maps.Single());
    }

    [Fact]
    public async Task VendorsBecomeVendorsAndProductTypesASpecificationAttributeAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(settings => (settings.VendorMode, settings.ProductTypeMode) = (VendorMode.Vendor, ProductTypeMode.SpecificationAttribute));

        var run = await host.RunAsync(MigrationRunMode.Normal, Vendors, ProductTypes, Products);

        Assert.Equal(Completed, run.Status);
        Assert.Equal(["Harbor Goods", "Northwind Apparel"], await RowsAsync(host, "SELECT `Name` FROM `Vendor` ORDER BY 1"));
        Assert.Equal("Northwind Apparel", await ScalarAsync(host, $"SELECT `Name` FROM `Vendor` WHERE `Id` = (SELECT `VendorId` FROM `Product` WHERE `Id` = {Tee})"));
        Assert.Equal(["Bags", "Hats", "T-Shirts"], await RowsAsync(host, "SELECT `Name` FROM `SpecificationAttributeOption` ORDER BY `Name`"));
        Assert.Equal("T-Shirts", await ScalarAsync(host, $"SELECT o.`Name` FROM `ProductSpecificationAttribute` s JOIN `SpecificationAttributeOption` o ON o.`Id` = s.`SpecificationAttributeOptionId` WHERE s.`ProductId` = {Tee}"));
        // With these modes, and no Collections step run, nothing is written to manufacturers or
        // categories.
        Assert.Equal("0|0", await ScalarAsync(host, "SELECT concat_ws('|', (SELECT count(*) FROM `Manufacturer`), (SELECT count(*) FROM `Category`))"));
    }

    [Fact]
    public async Task ProductsBecomeProductsAndASecondRunUpdatesOnlyWhatChangedAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        // Inserted into an empty table, the tote gets the first Id; matching by Sku makes the
        // shop's TOTE-NAT product update this row and rename it, while the other two products are
        // created with the next Ids.
        var tote = await InsertAsync(host, new Product { Name = "Our tote", Sku = "TOTE-NAT", Published = true });
        await host.ConfigureAsync(settings => (settings.ImportHostedVideosAsLinks, settings.MatchExistingProductsBy, settings.BulkThreshold, settings.GenerateShortDescription) = (true, MatchExistingProductsBy.Sku, 1000, true));

        var run = await host.RunAsync(MigrationRunMode.Normal, _catalog);

        Assert.Equal(Completed, run.Status);
        // concat_ws skips null values, so products without a Sku have one field fewer: "2|Classic
        // Tee|25.0000|…" goes straight from name to price.
        Assert.Equal([$"{tote.Id}|Canvas Tote|TOTE-NAT|30.0000|0.0000|0.7716|t|1", "2|Classic Tee|25.0000|30.0000|0.3968|t|2", "3|Wool Beanie|18.0000|0.0000|0.2205|f|2"],
            await RowsAsync(host, "SELECT concat_ws('|', `Id`, `Name`, `Sku`, `Price`, `OldPrice`, round(`Weight`, 4), `Published`, `ManageInventoryMethodId`) FROM `Product` ORDER BY `Name`"));
        Assert.Equal(["TEE-BLUE-M|25.0000|6|4006381333962", "TEE-RED-M|25.0000|11|4006381333948", "TEE-RED-S|25.0000|16|4006381333931"],
            await RowsAsync(host, "SELECT concat_ws('|', `Sku`, `OverriddenPrice`, `StockQuantity`, `Gtin`) FROM `ProductAttributeCombination` WHERE `Sku` LIKE 'TEE%' ORDER BY `Sku`"));
        // Kept as a string because the same check is repeated after the shop's options change.
        var values = $"SELECT a.`Name` || '|' || v.`Name` FROM `ProductAttributeValue` v JOIN `ProductAttributeMapping` m ON m.`Id` = v.`ProductAttributeMappingId` JOIN `ProductAttribute` a ON a.`Id` = m.`ProductAttributeId` WHERE m.`ProductId` = {Tee} ORDER BY 1";
        Assert.Equal(["Color|Blue", "Color|Red", "Size|M", "Size|S"], await RowsAsync(host, values));
        Assert.Equal("A soft cotton tee for every day.", await ScalarAsync(host, $"SELECT `ShortDescription` FROM `Product` WHERE `Id` = {Tee}"));
        Assert.Equal(["cotton", "summer"], await RowsAsync(host, $"SELECT t.`Name` FROM `ProductTag` t JOIN `ProductTagProductMapping` m ON m.`ProductTagId` = t.`Id` WHERE m.`ProductId` = {Tee} ORDER BY 1"));
        //the featured image first, both downloaded from the shop; the video as a link
        Assert.Equal(["0|gid://shopify/MediaImage/5001", "1|gid://shopify/MediaImage/5002"], await RowsAsync(host, $"SELECT pp.`DisplayOrder` || '|' || m.`ShopifyGid` FROM `ProductPicture` pp JOIN `PictureBinary` b ON b.`PictureId` = pp.`PictureId` JOIN `~Map` m ON m.`NopEntityId` = pp.`PictureId` AND m.`NopEntityName` = 'MediaImage' WHERE pp.`ProductId` = {Tee} AND length(b.`BinaryData`) > 0 ORDER BY 1"));
        Assert.EndsWith("/cdn/shop/videos/classic-tee-360.mp4", await ScalarAsync(host, $"SELECT `VideoUrl` FROM `Video` WHERE `Id` IN (SELECT `VideoId` FROM `ProductVideo` WHERE `ProductId` = {Tee})"));
        // Manufacturer names get an "m:" prefix so they can be told apart from category names in
        // one sorted list.
        Assert.Equal(["Northwind Apparel", "Summer Picks", "T-Shirts", "m:Northwind Apparel"], await RowsAsync(host, $"SELECT `Name` FROM `Category` WHERE `Id` IN (SELECT `CategoryId` FROM `ProductCategory` WHERE `ProductId` = {Tee}) UNION SELECT 'm:' || `Name` FROM `Manufacturer` WHERE `Id` IN (SELECT `ManufacturerId` FROM `ProductManufacturer` WHERE `ProductId` = {Tee}) ORDER BY 1"));
        //stock per warehouse with UseAdvancedInventoryPerLocation
        Assert.Equal(["20", "10"], await RowsAsync(host, $"SELECT `StockQuantity` FROM `ProductWarehouseInventory` WHERE `ProductId` = {tote.Id} ORDER BY `WarehouseId`"));

        //the tote changed in Shopify, the others did not; stock now on the product
        await RowsAsync(host, $"UPDATE `~Map` SET `ContentHash` = 'changed' WHERE `ShopifyGid` = 'gid://shopify/Product/1002'; UPDATE `Product` SET `Price` = 1 RETURNING 1");
        // Just before this, the tote's content hash was made stale and every price set to 1, so
        // only products the run rewrites get their price back.
        await host.ConfigureAsync(settings => settings.UseAdvancedInventoryPerLocation = false);
        var second = await host.RunAsync(MigrationRunMode.Normal, Products);

        Assert.Equal(Completed, second.Status);
        // One product updated, the tote with its stale hash, and two skipped as unchanged.
        Assert.Equal("1|2", await StepAsync(host, second, Products, "`Updated`, `Skipped`"));
        // The tote is back at 30.0000 and its stock is on the product as 30, the 20 plus 10 from
        // the two warehouses; the tee and the beanie were skipped and keep the price of 1.
        Assert.Equal(["Canvas Tote|30.0000|30|f", "Classic Tee|1.0000|0|f", "Wool Beanie|1.0000|0|f"],
            await RowsAsync(host, "SELECT concat_ws('|', `Name`, `Price`, `StockQuantity`, `UseMultipleWarehouses`) FROM `Product` ORDER BY `Name`"));

        //Blue / M and its colour removed in Shopify: the combination stays, and so does the value it is made of
        await using var changed = await TestShop.StartAsync(data =>
        {
            // Index 2 of the first product's variants is Blue / M, and index 1 of its first
            // option's values is Blue.
            data["products"]![0]!["variants"]!.AsArray().RemoveAt(2);
            data["products"]![0]!["options"]![0]!["optionValues"]!.AsArray().RemoveAt(1);
        });
        // The host is pointed at a new shop whose domain differs, so ShopDomain has to be set to
        // it too before the run.
        await host.RestartAsync(changed);
        await host.ConfigureAsync(settings => settings.ShopDomain = changed.Domain);
        Assert.Equal(Completed, (await host.RunAsync(MigrationRunMode.Normal, Products)).Status);
        // Same four values as before: the removed colour is still there.
        Assert.Equal(["Color|Blue", "Color|Red", "Size|M", "Size|S"], await RowsAsync(host, values));
    }

    [Fact]
    public async Task InventoryStepAloneUpdatesTheStockOfMappedProductsAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        await host.RunAsync(MigrationRunMode.Normal, Locations, Products);
        // Zeroes all stock so the Inventory step alone must restore it; ImportProducts off keeps
        // the product data from being rewritten.
        await RowsAsync(host, "UPDATE `ProductAttributeCombination` SET `StockQuantity` = 0; UPDATE `ProductWarehouseInventory` SET `StockQuantity` = 0 RETURNING 1");
        await host.ConfigureAsync(settings => settings.ImportProducts = false);

        var run = await host.RunAsync(MigrationRunMode.Normal, Inventory);

        Assert.Equal(Completed, run.Status);
        // The values are the shop's stock levels, the same as after the first import in the
        // product test.
        Assert.Equal(["BEANIE-GREY|9", "BEANIE-NAVY|5", "TEE-BLUE-M|6", "TEE-RED-M|11", "TEE-RED-S|16"], await RowsAsync(host, "SELECT `Sku` || '|' || `StockQuantity` FROM `ProductAttributeCombination` ORDER BY `Sku`"));
        Assert.Equal(["20", "10"], await RowsAsync(host, "SELECT `StockQuantity` FROM `ProductWarehouseInventory` ORDER BY `WarehouseId`"));
    }

    [Fact]
    public async Task MetafieldsOfTheChosenNamespacesBecomeSpecificationsAsync()
    {
        //the tee with a second metafield shown as "Material": the first value stays
        await using var shop = await TestShop.StartAsync(data => data["products"]![0]!["metafields"]!.AsArray().Add(
            JsonNode.Parse("""{"id":"gid://shopify/Metafield/10015","namespace":"custom","key":"fabric","type":"single_line_text_field","value":"Jersey","definition":{"name":"Material"}}""")));
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(settings => (settings.MetafieldNamespaces, settings.BulkThreshold) = ("custom", 0));

        var run = await host.RunAsync(MigrationRunMode.Normal, Products, Metafields);

        Assert.Equal(Completed, run.Status);
        Assert.Equal(["Canvas Tote|Material|Cotton canvas", "Classic Tee|Care instructions|Machine wash cold.\nTumble dry low.", "Classic Tee|Material|100% organic cotton", "Wool Beanie|Material|Merino wool"],
            await RowsAsync(host, "SELECT concat_ws('|', p.`Name`, a.`Name`, s.`CustomValue`) FROM `ProductSpecificationAttribute` s JOIN `SpecificationAttributeOption` o ON o.`Id` = s.`SpecificationAttributeOptionId` JOIN `SpecificationAttribute` a ON a.`Id` = o.`SpecificationAttributeId` JOIN `Product` p ON p.`Id` = s.`ProductId` ORDER BY 1"));
        Assert.Equal("4", await StepAsync(host, run, Metafields, "`Skipped`"));
    }

    [Fact]
    public async Task UndoAndClearRemoveWhatTheCatalogStepsCreatedAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(settings => settings.BulkThreshold = 0);
        var run = await host.RunAsync(MigrationRunMode.Normal, [.. _catalog, Metafields]);
        Assert.Equal(Completed, run.Status);
        // Seven count subqueries in one row: live products, live categories, live manufacturers,
        // pictures, combinations, specification attributes and map rows.
        var counts = "SELECT concat_ws('|', " + string.Join(", ", new[] { "`Product` WHERE NOT `Deleted`", "`Category` WHERE NOT `Deleted`", "`Manufacturer` WHERE NOT `Deleted`", "`Picture`", "`ProductAttributeCombination`", "`SpecificationAttribute`", "`~Map`" }.Select(table => $"(SELECT count(*) FROM {table})")) + ")";
        // After the full catalog run with metafields the counts read 3|6|2|6|5|5|47, and both undo
        // and clear must bring them all to 0.
        Assert.Equal("3|6|2|6|5|5|47", await ScalarAsync(host, counts));

        MigrationRun undo;
        // The options name the run to undo and turn hard delete off, so products are marked
        // deleted rather than removed, as the total of 3 below shows.
        using (var scope = host.Services.CreateScope())
            undo = await host.Resolve<MigrationRunService>(scope).CreateRunAsync(1, MigrationRunMode.Undo, shop.Domain, [], $"{{\"{MigrationUndoOptions.UndoRunIdKey}\": {run.Id}, \"{MigrationUndoOptions.HardDeleteKey}\": false}}");
        // The undo run is started by hand through the job runner and then awaited, instead of
        // going through RunAsync.
        Assert.True(await host.Services.GetRequiredService<MigrationJobRunner>().TryStartAsync(undo.Id));
        Assert.Equal(Completed, (await host.WaitAsync(undo.Id)).Status);
        Assert.Equal("0|0|0|0|0|0|0", await ScalarAsync(host, counts));
        Assert.Equal("3", await ScalarAsync(host, "SELECT count(*) FROM `Product`"));

        // The catalog is imported again so Clear has something to remove.
        await host.RunAsync(MigrationRunMode.Normal, _catalog);
        var clear = await host.RunAsync(MigrationRunMode.Clear);

        Assert.Equal(Completed, clear.Status);
        Assert.Equal("0|0|0|0|0|0|0", await ScalarAsync(host, counts));
        // Rows of three products and six categories are still present after Clear, yet the live
        // counts above are 0.
        Assert.Equal("3|6", await ScalarAsync(host, "SELECT concat_ws('|', (SELECT count(*) FROM `Product`), (SELECT count(*) FROM `Category`))"));
        // No product that is still live keeps a category link.
        Assert.Equal("0", await ScalarAsync(host, "SELECT count(*) FROM `ProductCategory` pc JOIN `Product` p ON p.`Id` = pc.`ProductId` WHERE NOT p.`Deleted`"));
    }
}
