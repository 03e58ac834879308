/*
 * Runs the locations step end to end against a test Shopify shop. On a first run it must create
 * warehouses with resolved addresses, and on a second run it must update them rather than add
 * duplicates. A step whose scope the access token lacks must be skipped.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class MigrationRunTests
{
    [Fact]
    public async Task ShopAndLocationsRunCreatesWarehousesThenUpdatesThemAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Locations);
        // The second run must find the map rows from the first and update those warehouses, which
        // keeps the count below at two.
        var second = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Locations);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        Assert.Equal(MigrationRunStatus.Completed, second.Status);
        Assert.Contains("\"Locations\"", run.SummaryJson);
        using var scope = host.Services.CreateScope();
        var warehouses = await host.Resolve<IRepository<Warehouse>>(scope).GetAllAsync();
        Assert.Equal(2, warehouses.Count);
        var addresses = await host.Resolve<IRepository<Address>>(scope).GetAllAsync();
        var states = await host.Resolve<IRepository<StateProvince>>(scope).GetAllAsync();
        // Each address needs a country and a state, and the NY state must be referenced by some
        // address.
        Assert.Contains(addresses, address => address.Id == warehouses[0].AddressId && address.StateProvinceId != null && address.CountryId != null);
        Assert.Contains(states, state => state.Abbreviation == "NY" && addresses.Any(address => address.StateProvinceId == state.Id));
        var maps = await host.Resolve<MigrationMapService>(scope).GetByTypeAsync(1, ShopifyEntityType.Location);
        Assert.Equal(warehouses.Select(warehouse => warehouse.Id).Order(), maps.Select(map => map.NopEntityId).Order());
        // Map rows keep the id of the run that created them, even after the second run has updated
        // the warehouses.
        Assert.All(maps, map => Assert.Equal(run.Id, map.RunId));
        Assert.NotEmpty(await host.QueryAsync($"SELECT \"Message\" FROM \"ZENDATRA_ShopifyMigration_Log\" WHERE \"RunId\" = {second.Id}"));
    }

    [Fact]
    public async Task StepWhoseScopeTheTokenLacksIsSkippedAsync()
    {
        // The token gets only read_products, so the locations step is skipped, names
        // read_locations in its message and creates nothing.
        await using var shop = await TestShop.StartAsync("--Shopify:Scopes=read_products");
        await using var host = await NopHost.StartAsync(shop);

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Locations);

        using var scope = host.Services.CreateScope();
        var steps = await host.Resolve<MigrationRunService>(scope).GetStepsAsync(run.Id);
        var locations = steps.Single(step => step.StepType == MigrationStepType.Locations);
        Assert.Equal(MigrationStepStatus.Skipped, locations.Status);
        Assert.Contains("read_locations", locations.Message);
        Assert.Empty(await host.Resolve<IRepository<Warehouse>>(scope).GetAllAsync());
    }
}
