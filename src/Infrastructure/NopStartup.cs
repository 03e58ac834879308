/*
 * Wires the plug-in into the host. ConfigureServices registers scoped services, typed HTTP clients
 * for Shopify, every migrator found in the assembly, and a single job runner that also acts as the
 * hosted service. Configure adds middleware that runs RedirectAsync on each request. When
 * RedirectAsync finds an active redirect for an old Shopify path, it writes the status and
 * Location header and ends the request. Otherwise it passes the request on. The Order value places
 * this middleware after routing and before the endpoints.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Infrastructure;

/// <summary>
/// Registers the plug-in's services: each migrator as an <see cref="IEntityMigrator"/>, the job runner as a singleton;
/// and, between routing and the endpoints, answers storefront requests for old Shopify paths with their redirects.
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

        // Typed clients get their HttpClient from the client factory, so the two Shopify classes
        // receive a configured instance rather than creating their own.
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
        // Every concrete class in this assembly that implements IEntityMigrator is registered
        // under that interface, so consumers receive all of them as IEnumerable<IEntityMigrator>.
        // A new migrator needs no change here.
        foreach (var migrator in typeof(NopStartup).Assembly.GetTypes().Where(type => typeof(IEntityMigrator).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract))
            services.AddScoped(typeof(IEntityMigrator), migrator);

        services.AddSingleton<MigrationJobRunner>();
        // The hosted service is resolved from the singleton registration, so the host and any
        // caller of TryStartAsync share one runner. AddHostedService<MigrationJobRunner>() would
        // create a second, separate instance.
        services.AddHostedService(provider => provider.GetRequiredService<MigrationJobRunner>());
    }

    public void Configure(IApplicationBuilder application)
    {
        // Short-circuits the pipeline when a redirect was written. Otherwise next() continues to
        // the endpoints.
        application.Use(async (httpContext, next) =>
        {
            if (!await RedirectAsync(httpContext))
                await next();
        });
    }

    /// <summary>While redirects are enabled, answers a GET or HEAD request for an old Shopify path with its redirect; false when there is none.</summary>
    protected static async Task<bool> RedirectAsync(HttpContext httpContext)
    {
        var request = httpContext.Request;
        // Only GET and HEAD are redirected; other methods on old paths fall through unchanged.
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method))
            return false;

        var services = httpContext.RequestServices;
        // With no current store, the store id falls back to 0 and the settings and redirects are
        // read for that id.
        var storeId = (await services.GetRequiredService<IStoreContext>().GetCurrentStoreAsync())?.Id ?? 0;
        var settings = await services.GetRequiredService<MigrationSettingsService>().LoadAsync(storeId);
        if (!settings.RedirectsEnabled)
            return false;

        var redirectService = services.GetRequiredService<MigrationRedirectService>();
        // The language prefix is split off before the lookup, so stored paths match without it,
        // and it is passed on to be re-applied to the target.
        var (languagePrefix, path) = await redirectService.SplitLanguagePrefixAsync(request.Path.Value, storeId);
        var match = await redirectService.FindAsync(storeId, path, request.Query);
        if (match == null)
            return false;

        await redirectService.IncrementHitAsync(match);
        // For example, a match with StatusCode 0 and a RedirectStatusCode setting of 301 yields
        // 301; a match with 302 keeps 302.
        httpContext.Response.StatusCode = match.StatusCode > 0 ? match.StatusCode : settings.RedirectStatusCode;
        httpContext.Response.Headers.Location = MigrationRedirectService.BuildTargetUrl(match, languagePrefix, request.QueryString, settings.RedirectPreserveQueryString);
        return true;
    }

    /// <summary>After routing (400), before the endpoints (900).</summary>
    public int Order => 500;
}
