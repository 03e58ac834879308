using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using ShopifyStandIn;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

/// <summary>The Shopify stand-in with its sample shop, in-process on a loopback port, its certificate in a file of its own.</summary>
public sealed class TestShop : IAsyncDisposable
{
    public const string ClientId = "standin-client-id";
    public const string ClientSecret = "standin-client-secret";

    private WebApplication _app;
    private string _dataFile;

    public string CertificateFile { get; private set; }

    /// <summary>The shop domain setting: 127.0.0.1:port</summary>
    public string Domain { get; private set; }

    public static async Task<TestShop> StartAsync(params string[] settings)
    {
        var shop = new TestShop { CertificateFile = $"shopify-standin-{Guid.NewGuid():N}.pem" };
        shop._app = ShopifyServer.Build(["--urls", "https://127.0.0.1:0", $"--Shopify:CertificateFile={shop.CertificateFile}", "--Shopify:BulkDelayMilliseconds=0", .. settings]);
        await shop._app.StartAsync();
        shop.Domain = new Uri(shop._app.Urls.First()).Authority;
        return shop;
    }

    /// <summary>Starts the stand-in on a copy of the sample shop that <paramref name="change"/> edits; the copy goes with the shop.</summary>
    public static async Task<TestShop> StartAsync(Action<JsonNode> change, params string[] settings)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "shop.json")))!;
        change(data);
        var file = $"shop-{Guid.NewGuid():N}.json";
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, file), data.ToJsonString());
        var shop = await StartAsync([$"--Shopify:DataFile={file}", .. settings]);
        shop._dataFile = file;
        return shop;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.DisposeAsync();
        File.Delete(Path.Combine(AppContext.BaseDirectory, CertificateFile));
        if (_dataFile != null)
            File.Delete(Path.Combine(AppContext.BaseDirectory, _dataFile));
    }
}
