/*
 * Checks that installing the plug-in's locale resources makes its strings and enum names resolve,
 * and that uninstalling removes them without touching the host's own resources.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Logger;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Localization;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class LocaleTests
{
    [Fact]
    public async Task InstalledStringsResolveAndUninstallRemovesThemAsync()
    {
        await using var host = await NopHost.StartAsync();
        using var scope = host.Services.CreateScope();
        var localizationService = host.Resolve<ILocalizationService>(scope);
        const string key = "Plugins.MelveVo.ShopifyMigrationToolkit.CheckConnection.Success";

        await InstallLocaleResources.InstallAsync();
        Assert.Equal("Connected to {0} ({1}).", await localizationService.GetResourceAsync(key));
        Assert.Equal("Dry run", await localizationService.GetLocalizedEnumAsync(MigrationRunMode.DryRun));

        // The prefix passed here differs from the key's prefix, yet the assertions below require
        // every toolkit resource to be gone afterwards.
        await InstallLocaleResources.UnInstallAsync("Plugins.Misc.ShopifyMigration");
        // A missing resource resolves to its own key, and a missing enum name falls back to the
        // member name.
        Assert.Equal(key, await localizationService.GetResourceAsync(key));
        Assert.Equal("DryRun", await localizationService.GetLocalizedEnumAsync(MigrationRunMode.DryRun));
        // A core resource must survive, and the ILIKE query confirms that no toolkit row is left,
        // whatever its case.
        Assert.Equal("None", await localizationService.GetResourceAsync("Common.None"));
        Assert.Empty(await host.QueryAsync("SELECT \"ResourceName\" FROM \"LocaleStringResource\" WHERE \"ResourceName\" ILIKE '%ShopifyMigrationToolkit%'"));
    }
}
