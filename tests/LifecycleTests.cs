/*
 * Checks the plug-in's install, update, uninstall and reinstall cycle on a running host. Settings
 * survive an update. Uninstalling through the admin removes the plug-in's settings, tables,
 * schedule task and locale strings, which stay gone across a restart until installing again brings
 * them back.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class LifecycleTests
{
    [Fact]
    public async Task InstallUpdateUninstallAndInstallAgainAsync()
    {
        // installed on first start, as an administrator would
        await using var host = await NopHost.StartAsync();
        await AssertInstalledAsync(host, true);

        using (var scope = host.Services.CreateScope())
        {
            var settingService = host.Resolve<ISettingService>(scope);
            var pluginService = host.Resolve<IPluginService>(scope);
            var settings = await settingService.LoadSettingAsync<ShopifyMigrationSettings>();
            // A saved BulkThreshold has to survive UpdatePluginAsync with a new version.
            settings.BulkThreshold = 7;
            await settingService.SaveSettingAsync(settings);
            var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(ShopifyMigrationDefaults.SystemName);
            descriptor.Version = "1.10";
            await pluginService.UpdatePluginAsync(descriptor);
            Assert.Equal(7, (await settingService.LoadSettingAsync<ShopifyMigrationSettings>()).BulkThreshold);
        }

        // uninstalled on the admin's plug-ins page, it stays so after a restart until installed there again
        await host.PostFormAsync("/Admin/Home/Uninstall", ("systemName", ShopifyMigrationDefaults.SystemName));
        // The restart shows that the uninstall persists and is not undone at startup.
        await host.RestartAsync();
        await AssertInstalledAsync(host, false);
        await host.PostFormAsync("/Admin/Home/Install", ("systemName", ShopifyMigrationDefaults.SystemName));
        await AssertInstalledAsync(host, true);
        // After reinstalling, the configuration page answers again.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync("/Admin/ShopifyMigrationSettings/Configure")).StatusCode);
    }

    /// <summary>The plug-in's settings, tables, schedule task and locale strings are all there, or all gone.</summary>
    private static async Task AssertInstalledAsync(NopHost host, bool installed)
    {
        using var scope = host.Services.CreateScope();
        const string resource = "MelveVo.ShopifyMigrationToolkit.ConnectionNotConfigured";
        // The ApiVersion setting is the one checked for the settings.
        Assert.Equal(installed, await host.Resolve<ISettingService>(scope).SettingExistsAsync(new ShopifyMigrationSettings(), s => s.ApiVersion));
        // Six tables carry the ZENDATRA_ prefix when installed, and none otherwise.
        Assert.Equal(installed ? 6 : 0, (await host.QueryAsync("SELECT table_name FROM information_schema.tables WHERE table_name LIKE 'ZENDATRA_%'")).Count);
        Assert.Equal(installed, await host.Resolve<IScheduleTaskService>(scope).GetTaskByTypeAsync(ShopifyMigrationDefaults.WatchdogTask.Type) != null);
        // GetResourceAsync is compared with the key itself, so getting back anything other than
        // the key means the string is installed.
        Assert.Equal(installed, await host.Resolve<ILocalizationService>(scope).GetResourceAsync(resource) != resource);
    }
}
