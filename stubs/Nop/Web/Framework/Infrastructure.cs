// Stand-in for nopCommerce's web application plumbing (start-up and service registration), written from the plug-in's calls.
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using FluentMigrator.Runner;
using FluentValidation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Configuration;
using Nop.Services.Installation;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Framework.Validators;

namespace Nop.Web.Framework.Infrastructure.Extensions;

/// <summary>The host's settings besides the connection string.</summary>
public static partial class NopHostDefaults
{
    /// <summary>
    /// PEM or DER file (a path relative to the application's folder, or absolute) of a certificate that every HttpClient
    /// made through IHttpClientFactory trusts besides the system's roots.
    /// </summary>
    public const string TrustedCertificateFileSetting = "Nop:TrustedCertificateFile";

    /// <summary>false turns off the runner of schedule tasks (default true).</summary>
    public const string RunScheduleTasksSetting = "Nop:RunScheduleTasks";
}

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

        // the plug-ins: loaded first, so that their settings classes, validators and start-ups are found
        var pluginsInfo = PluginsInfo.Load(AppContext.BaseDirectory);
        services.AddSingleton(pluginsInfo);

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

        // nopCommerce's services: each class of the Nop.Services namespaces with an interface I{ClassName} (DefaultX: IX)
        foreach (var type in typeof(BaseEntity).Assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract && type.Namespace?.StartsWith("Nop.Services") == true))
        {
            var contract = type.GetInterface("I" + type.Name) ?? type.GetInterface("I" + type.Name.Replace("Default", string.Empty));
            if (contract != null)
                services.AddScoped(contract, type);
        }

        foreach (var settingsType in TypeFinder.FindClassesOfType<ISettings>())
        {
            services.AddScoped(settingsType, provider =>
                provider.GetRequiredService<ISettingService>().LoadSettingAsync(settingsType).GetAwaiter().GetResult());
        }

        services.AddScoped<IWorkContext, WebWorkContext>();
        services.AddScoped<IStoreContext, WebStoreContext>();
        services.AddScoped<INopUrlHelper, NopUrlHelper>();

        services.AddNopMvc(pluginsInfo);
        services.AddNopHttpClients();

        if (builder.Configuration.GetValue(NopHostDefaults.RunScheduleTasksSetting, true))
            services.AddHostedService<ScheduleTaskBackgroundService>();

        foreach (var startup in GetStartups(pluginsInfo))
            startup.ConfigureServices(services, builder.Configuration);
    }

    /// <summary>The plug-ins' INopStartup classes, by Order.</summary>
    internal static IList<INopStartup> GetStartups(PluginsInfo pluginsInfo) =>
        TypeFinder.FindClassesOfType<INopStartup>(pluginsInfo.Assemblies)
            .Select(type => (INopStartup)Activator.CreateInstance(type))
            .OrderBy(startup => startup.Order)
            .ToList();

    /// <summary>
    /// MVC with the plug-ins' assemblies as application parts, their validators, and Razor views compiled at run time from files
    /// under the application's folder, so that ~/Plugins/{folder}/... and ~/Areas/Admin/Views/Shared/_AdminLayout.cshtml are found
    /// (the host's content root must be that folder too: Razor finds _ViewStart and _ViewImports files relative to it).
    /// </summary>
    public static void AddNopMvc(this IServiceCollection services, PluginsInfo pluginsInfo)
    {
        var assemblies = pluginsInfo.Assemblies.Prepend(typeof(BaseEntity).Assembly).ToList();

        services.AddControllersWithViews(options =>
            {
                options.Filters.Add<FluentValidationActionFilter>();
                // as in nopCommerce, whose models know no nullable annotations: an empty string field is no error by itself
                options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
                options.ModelBinderProviders.Insert(0, new StringTrimModelBinderProvider());
            })
            .AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null)
            .AddRazorRuntimeCompilation(options =>
            {
                options.FileProviders.Clear();
                options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory) { UsePollingFileWatcher = true });
            })
            .ConfigureApplicationPartManager(manager =>
            {
                foreach (var assembly in assemblies.Where(assembly => !manager.ApplicationParts.OfType<AssemblyPart>().Any(part => part.Assembly == assembly)))
                    manager.ApplicationParts.Add(new AssemblyPart(assembly));
            });

        foreach (var validatorType in TypeFinder.FindClassesOfType(typeof(IValidator<>), assemblies))
        {
            foreach (var contract in validatorType.GetInterfaces().Where(contract => contract.IsGenericType && contract.GetGenericTypeDefinition() == typeof(IValidator<>)))
                services.AddScoped(contract, validatorType);
        }
    }

    /// <summary>Every HttpClient made through IHttpClientFactory trusts the certificate in the file named by Nop:TrustedCertificateFile, besides the system's roots.</summary>
    public static void AddNopHttpClients(this IServiceCollection services)
    {
        services.AddHttpClient();
        services.ConfigureHttpClientDefaults(http => http.ConfigurePrimaryHttpMessageHandler(provider =>
        {
            var file = provider.GetRequiredService<IConfiguration>()[NopHostDefaults.TrustedCertificateFileSetting];
            if (!string.IsNullOrEmpty(file))
                file = Path.Combine(AppContext.BaseDirectory, file);

            return new SocketsHttpHandler
            {
                SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, errors) => IsTrusted(file, certificate, errors) }
            };
        }));
    }

    /// <summary>Trusted: valid for the system, or exactly the certificate in the file, for the right host name.</summary>
    private static bool IsTrusted(string file, X509Certificate certificate, SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None)
            return true;

        if (errors != SslPolicyErrors.RemoteCertificateChainErrors || certificate == null || string.IsNullOrEmpty(file) || !File.Exists(file))
            return false;

        var data = File.ReadAllBytes(file);
        var text = Encoding.ASCII.GetString(data);
        using var trusted = text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal)
            ? X509Certificate2.CreateFromPem(text)
            : X509CertificateLoader.LoadCertificate(data);
        return trusted.RawData.AsSpan().SequenceEqual(certificate.GetRawCertData());
    }
}

public static partial class ApplicationBuilderExtensions
{
    /// <summary>
    /// The request pipeline: routing (400), the plug-ins' start-ups by Order, then the endpoints (900): the plug-ins'
    /// routes (higher Priority first), the Admin area's conventional route, the default route and the storefront's slug route.
    /// </summary>
    public static void ConfigureRequestPipeline(this IApplicationBuilder application)
    {
        var pluginsInfo = application.ApplicationServices.GetRequiredService<PluginsInfo>();
        var steps = ServiceCollectionExtensions.GetStartups(pluginsInfo)
            .Select(startup => (startup.Order, Configure: (Action<IApplicationBuilder>)startup.Configure))
            .Append((400, app => app.UseRouting()))
            .Append((900, app => app.UseEndpoints(endpoints => RegisterRoutes(endpoints, pluginsInfo))))
            .OrderBy(step => step.Order);

        foreach (var (_, configure) in steps)
            configure(application);
    }

    private static void RegisterRoutes(IEndpointRouteBuilder endpoints, PluginsInfo pluginsInfo)
    {
        foreach (var routeProvider in TypeFinder.FindClassesOfType<IRouteProvider>(pluginsInfo.Assemblies)
                     .Select(type => (IRouteProvider)Activator.CreateInstance(type))
                     .OrderByDescending(provider => provider.Priority))
        {
            routeProvider.RegisterRoutes(endpoints);
        }

        endpoints.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        endpoints.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
        endpoints.MapControllerRoute("GenericUrl", "{SeName}", new { controller = "GenericUrl", action = "Index" });
    }

    /// <summary>
    /// Prepares the database (created when missing, the stand-in's tables made) and the engine context; on a store just
    /// seeded installs the plug-ins, as an administrator would; updates those whose plugin.json version is newer.
    /// </summary>
    public static async Task StartEngineAsync(this IApplicationBuilder application)
    {
        EngineContext.Create().ServiceProvider = application.ApplicationServices;

        var dataProvider = application.ApplicationServices.GetRequiredService<NopDataProvider>();
        dataProvider.CreateDatabaseIfMissing();

        using var scope = application.ApplicationServices.CreateScope();
        scope.ServiceProvider.GetRequiredService<IMigrationManager>().ApplyUpMigration(new StandInSchemaMigration());
        var seeded = await scope.ServiceProvider.GetRequiredService<IInstallationService>().InstallRequiredDataAsync();

        var pluginService = scope.ServiceProvider.GetRequiredService<IPluginService>();
        if (seeded)
            await pluginService.InstallPluginsAsync();
        await pluginService.UpdatePluginsAsync();
    }
}
