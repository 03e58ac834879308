// Stand-in for nopCommerce's web application plumbing (start-up and service registration), written from the plug-in's calls.
using FluentMigrator.Runner;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Installation;

namespace Nop.Web.Framework.Infrastructure.Extensions;

public static partial class ServiceCollectionExtensions
{
    /// <summary>Registers nopCommerce's services, the settings classes and the plug-ins' services.</summary>
    public static void ConfigureApplicationServices(this IServiceCollection services, WebApplicationBuilder builder)
    {
        builder.Host.UseDefaultServiceProvider(options =>
        {
            options.ValidateScopes = false;
            options.ValidateOnBuild = false;
        });

        var dataProvider = new NopDataProvider(builder.Configuration);
        services.AddSingleton(dataProvider);
        services.AddHttpContextAccessor();
        services.AddMemoryCache();
        services.AddSingleton<MemoryCacheManager>();
        services.AddSingleton<IStaticCacheManager>(provider => provider.GetRequiredService<MemoryCacheManager>());
        services.AddSingleton<ILocker>(provider => provider.GetRequiredService<MemoryCacheManager>());
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));

        services.AddFluentMigratorCore().ConfigureRunner(runner => runner.AddPostgres()
            .WithGlobalConnectionString(dataProvider.ConnectionString)
            .ScanIn(typeof(BaseEntity).Assembly).For.Migrations());
        services.AddScoped<IMigrationManager, MigrationManager>();

        // nopCommerce's services: each class of the Nop.Services namespaces with an interface I{ClassName}
        foreach (var type in typeof(BaseEntity).Assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract && type.Namespace?.StartsWith("Nop.Services") == true))
        {
            var contract = type.GetInterface("I" + type.Name);
            if (contract != null)
                services.AddScoped(contract, type);
        }

        foreach (var settingsType in TypeFinder.FindClassesOfType<ISettings>())
        {
            services.AddScoped(settingsType, provider =>
                provider.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType).GetAwaiter().GetResult());
        }
    }
}

public static partial class ApplicationBuilderExtensions
{
    /// <summary>Prepares the database (created when missing, the stand-in's tables made) and the engine context.</summary>
    public static async Task StartEngineAsync(this IApplicationBuilder application)
    {
        EngineContext.Create().ServiceProvider = application.ApplicationServices;

        var dataProvider = application.ApplicationServices.GetRequiredService<NopDataProvider>();
        dataProvider.CreateDatabaseIfMissing();

        using var scope = application.ApplicationServices.CreateScope();
        scope.ServiceProvider.GetRequiredService<IMigrationManager>().ApplyUpMigration(new StandInSchemaMigration());
        await scope.ServiceProvider.GetRequiredService<IInstallationService>().InstallRequiredDataAsync();
    }
}
