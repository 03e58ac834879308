using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Infrastructure;

/// <summary>
/// Registers the plug-in's services: each migrator as an <see cref="IEntityMigrator"/>, the job runner as a singleton.
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddScoped<FNSLogger>();
        services.AddScoped<MigrationSettingsService>();
        services.AddScoped<MigrationRunService>();
        services.AddScoped<MigrationStagingService>();
        services.AddScoped<MigrationMapService>();
        services.AddScoped<MigrationLogService>();
        services.AddScoped<MigrationRedirectService>();
        services.AddScoped<MigrationUndoService>();
        services.AddScoped<MigrationClearService>();
        services.AddScoped<PasswordRecoveryService>();

        services.AddHttpClient<ShopifyGraphQlClient>();
        services.AddHttpClient<ShopifyFileDownloader>();
        services.AddScoped<ShopifyPagedReader>();
        services.AddScoped<ShopifyBulkOperationService>();

        services.AddScoped<SlugHelper>();
        services.AddScoped<AddressHelper>();
        services.AddScoped<WeightHelper>();
        services.AddScoped<MenuHelper>();

        services.AddScoped<MigrationServices>();
        services.AddScoped<MigrationEngine>();
        foreach (var migrator in typeof(NopStartup).Assembly.GetTypes().Where(type => typeof(IEntityMigrator).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract))
            services.AddScoped(typeof(IEntityMigrator), migrator);

        services.AddSingleton<MigrationJobRunner>();
        services.AddHostedService(provider => provider.GetRequiredService<MigrationJobRunner>());
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    public int Order => 3000;
}
