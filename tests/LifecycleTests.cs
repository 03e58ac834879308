using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Data;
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
    public async Task InstallUpdateAndUninstallAsync()
    {
        await using var host = await NopHost.StartAsync();
        using var scope = host.Services.CreateScope();
        var settingService = host.Resolve<ISettingService>(scope);
        var taskService = host.Resolve<IScheduleTaskService>(scope);
        var localizationService = host.Resolve<ILocalizationService>(scope);
        var pluginService = host.Resolve<IPluginService>(scope);
        const string resource = "MelveVo.ShopifyMigrationToolkit.ConnectionNotConfigured";

        // installed on first start, as an administrator would
        var settings = await settingService.LoadSettingAsync<ShopifyMigrationSettings>();
        Assert.Equal(ShopifyMigrationDefaults.DefaultApiVersion, settings.ApiVersion);
        Assert.Equal(6, (await host.QueryAsync("SELECT table_name FROM information_schema.tables WHERE table_name LIKE 'ZENDATRA_%'")).Count);
        Assert.NotNull(await taskService.GetTaskByTypeAsync(ShopifyMigrationDefaults.WatchdogTask.Type));
        Assert.NotEqual(resource, await localizationService.GetResourceAsync(resource));

        settings.BulkThreshold = 7;
        await settingService.SaveSettingAsync(settings);
        var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(ShopifyMigrationDefaults.SystemName);
        descriptor.Version = "1.10";
        await pluginService.UpdatePluginAsync(descriptor);
        Assert.Equal(7, (await settingService.LoadSettingAsync<ShopifyMigrationSettings>()).BulkThreshold);

        await pluginService.UninstallPluginAsync(descriptor);
        Assert.False(await settingService.SettingExistsAsync(settings, s => s.BulkThreshold));
        Assert.Null(await taskService.GetTaskByTypeAsync(ShopifyMigrationDefaults.WatchdogTask.Type));
        Assert.Equal(resource, await localizationService.GetResourceAsync(resource));
    }
}
