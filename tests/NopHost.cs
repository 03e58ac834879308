using System.Net;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Npgsql;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using Nop.Services.Configuration;
using Nop.Web.Framework.Infrastructure.Extensions;
using Xunit;

// Each host sets the static EngineContext.Current, so hosts must not run side by side.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

/// <summary>
/// The plug-in in nopCommerce's stand-in, wired as the host wires it, on a database of its own that starts empty.
/// </summary>
public sealed class NopHost : IAsyncDisposable
{
    private WebApplication _app;
    private string _connectionString;
    private readonly CookieContainer _cookies = new();
    private HttpClient _client;

    public IServiceProvider Services => _app.Services;

    /// <summary>The admin's browser on the host (in memory): cookies kept, redirects not followed.</summary>
    public HttpClient Client => _client ??= new HttpClient(new CookieHandler(_cookies) { InnerHandler = _app.GetTestServer().CreateHandler() })
    {
        BaseAddress = _app.GetTestServer().BaseAddress
    };

    /// <summary>Starts the host; with a Shopify stand-in, the host trusts its certificate and the plug-in's settings point at it.</summary>
    public static async Task<NopHost> StartAsync(TestShop shop = null)
    {
        var host = new NopHost();
        await host.StartAppAsync(shop?.CertificateFile);
        if (shop != null)
            await host.ConfigureAsync(settings =>
            {
                settings.Enabled = true;
                settings.ShopDomain = shop.Domain;
                settings.ClientId = TestShop.ClientId;
                settings.ClientSecret = TestShop.ClientSecret;
            });

        return host;
    }

    private async Task StartAppAsync(string trustedCertificateFile)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory, EnvironmentName = "Testing" });
        var connection = new NpgsqlConnectionStringBuilder(builder.Configuration.GetConnectionString("Nop"));
        connection.Database = $"nop_test_{Guid.NewGuid():N}";
        _connectionString ??= connection.ConnectionString;
        builder.Configuration["ConnectionStrings:Nop"] = _connectionString;
        builder.Configuration["Nop:RunScheduleTasks"] = "false";
        builder.Configuration["Nop:TrustedCertificateFile"] = trustedCertificateFile;
        builder.WebHost.UseTestServer();

        builder.Services.ConfigureApplicationServices(builder);
        _app = builder.Build();
        _app.ConfigureRequestPipeline();
        await _app.StartEngineAsync();
        await _app.StartAsync();
    }

    /// <summary>Stops the host as a stopping host process does, then starts it again on the same database.</summary>
    public async Task RestartAsync(TestShop shop = null)
    {
        _client?.Dispose();
        _client = null;
        await _app.StopAsync();
        await _app.DisposeAsync();
        await StartAppAsync(shop?.CertificateFile);
    }

    public T Resolve<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>Changes and saves the plug-in's settings.</summary>
    public async Task<ShopifyMigrationSettings> ConfigureAsync(Action<ShopifyMigrationSettings> configure)
    {
        using var scope = Services.CreateScope();
        var settingService = Resolve<ISettingService>(scope);
        var settings = await settingService.LoadSettingAsync<ShopifyMigrationSettings>();
        configure(settings);
        await settingService.SaveSettingAsync(settings);
        return settings;
    }

    /// <summary>Creates a run of the steps from the saved settings, starts it through the job runner and waits for its end.</summary>
    public async Task<MigrationRun> RunAsync(MigrationRunMode mode, params MigrationStepType[] steps)
    {
        using var scope = Services.CreateScope();
        var settings = await Resolve<MigrationSettingsService>(scope).LoadAsync();
        var run = await Resolve<MigrationRunService>(scope).CreateRunAsync(1, mode, settings.ShopDomain, steps, MigrationSettingsService.ToOptionsJson(settings));
        Assert.True(await Services.GetRequiredService<MigrationJobRunner>().TryStartAsync(run.Id));
        return await WaitAsync(run.Id);
    }

    /// <summary>Waits until the job runner is idle and returns the run as stored.</summary>
    public async Task<MigrationRun> WaitAsync(int runId)
    {
        var runner = Services.GetRequiredService<MigrationJobRunner>();
        for (var i = 0; i < 600 && await runner.IsRunningAsync(); i++)
            await Task.Delay(100);

        using var scope = Services.CreateScope();
        return await Resolve<MigrationRunService>(scope).GetRunByIdAsync(runId);
    }

    /// <summary>Posts a form as the admin's browser does: with the antiforgery cookie and token.</summary>
    public async Task<HttpResponseMessage> PostFormAsync(string url, params (string Name, string Value)[] fields)
    {
        var tokens = Services.GetRequiredService<IAntiforgery>().GetAndStoreTokens(new DefaultHttpContext { RequestServices = Services });
        _cookies.Add(Client.BaseAddress, new Cookie(Services.GetRequiredService<IOptions<AntiforgeryOptions>>().Value.Cookie.Name, tokens.CookieToken));
        var form = fields.Select(field => KeyValuePair.Create(field.Name, field.Value)).Append(KeyValuePair.Create(tokens.FormFieldName, tokens.RequestToken));
        return await Client.PostAsync(url, new FormUrlEncodedContent(form));
    }

    /// <summary>Runs a query on the test database and returns the first column of each row.</summary>
    public async Task<List<string>> QueryAsync(string sql)
    {
        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<string>();
        while (await reader.ReadAsync())
            rows.Add(reader.GetValue(0)?.ToString());
        return rows;
    }

    public async ValueTask DisposeAsync()
    {
        _client?.Dispose();
        await _app.StopAsync();
        await _app.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        var connection = new NpgsqlConnectionStringBuilder(_connectionString);
        var database = connection.Database;
        connection.Database = "postgres";
        await using var admin = new NpgsqlConnection(connection.ConnectionString);
        await admin.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)", admin);
        await drop.ExecuteNonQueryAsync();
    }

    private sealed class CookieHandler(CookieContainer cookies) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var cookieHeader = cookies.GetCookieHeader(request.RequestUri);
            if (cookieHeader.Length > 0)
                request.Headers.Add("Cookie", cookieHeader);

            var response = await base.SendAsync(request, cancellationToken);
            foreach (var setCookie in response.Headers.TryGetValues("Set-Cookie", out var values) ? values : [])
                cookies.SetCookies(request.RequestUri, setCookie);

            return response;
        }
    }
}
