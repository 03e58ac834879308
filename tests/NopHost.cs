using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Nop.Web.Framework.Infrastructure.Extensions;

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

    public IServiceProvider Services => _app.Services;

    public static async Task<NopHost> StartAsync()
    {
        var host = new NopHost();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory, EnvironmentName = "Testing" });
        var connection = new NpgsqlConnectionStringBuilder(builder.Configuration.GetConnectionString("Nop"));
        connection.Database = $"nop_test_{Guid.NewGuid():N}";
        host._connectionString = connection.ConnectionString;
        builder.Configuration["ConnectionStrings:Nop"] = host._connectionString;

        builder.Services.ConfigureApplicationServices(builder);
        host._app = builder.Build();
        await host._app.StartEngineAsync();

        return host;
    }

    public T Resolve<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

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
}
