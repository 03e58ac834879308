/*
 * Tests the plug-in's configure page: saving settings through the validator, checking the Shopify
 * connection, and downloading and clearing the debug log file. Valid supplies the fields that must
 * be non-zero, so each post fails validation only on the field under test.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Logger;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class SettingsPageTests
{
    internal const string Configure = "/Admin/ShopifyMigrationSettings/Configure";

    /// <summary>The fields whose zero value the validator refuses.</summary>
    internal static readonly (string, string)[] Valid = [("MaxCodesPerDiscount", "100"),
        ("BulkOperationTimeoutMinutes", "60"), ("StaleAfterMinutes", "10"), ("PasswordRecoveryBatchSize", "100")];

    private static async Task<ShopifyMigrationSettings> LoadAsync(NopHost host)
    {
        using var scope = host.Services.CreateScope();
        return await host.Resolve<MigrationSettingsService>(scope).LoadAsync();
    }

    [Fact]
    public async Task SaveStoresValidValuesAndShowsTheValidatorsMessageForInvalidOnesAsync()
    {
        await using var host = await NopHost.StartAsync();
        Assert.Contains("<label for=\"ImageDownloadParallelism\">Parallel image downloads</label>", await host.Client.GetStringAsync(Configure));

        // The two posts differ only in ImageDownloadParallelism: 8 lies within 1 to 16 and 99 does
        // not, so only the first post saves.
        var saved = await (await host.PostFormAsync(Configure, [("save", ""), .. Valid, ("ImageDownloadParallelism", "8")])).Content.ReadAsStringAsync();
        var refused = await (await host.PostFormAsync(Configure, [("save", ""), .. Valid, ("ImageDownloadParallelism", "99")])).Content.ReadAsStringAsync();

        Assert.Contains("The plugin has been updated successfully.", saved);
        Assert.Contains("Parallel image downloads must be between 1 and 16.", refused);
        Assert.DoesNotContain("The plugin has been updated successfully.", refused);
        // The stored value is still 8, so the refused post changed nothing.
        Assert.Equal(8, (await LoadAsync(host)).ImageDownloadParallelism);
    }

    [Fact]
    public async Task CheckConnectionShowsTheShopAndReportsAWrongTokenAsync()
    {
        // The shop's first customer has an empty email, and the token gets three scopes. The
        // report below shows redacted customer data and lists read_gift_cards among the missing
        // scopes.
        await using var shop = await TestShop.StartAsync(data => data["customers"]![0]!["email"] = "", "--Shopify:Scopes=read_products,read_locations,read_customers");
        await using var host = await NopHost.StartAsync(shop);

        // The first check authenticates with the client id and secret, and the second sends only
        // an access token that the shop rejects.
        var connected = await (await host.PostFormAsync(Configure, [("check-connection", ""), .. Valid, ("ImageDownloadParallelism", "4"), ("ShopDomain", shop.Domain),
            ("ClientId", TestShop.ClientId), ("ClientSecret", TestShop.ClientSecret)])).Content.ReadAsStringAsync();
        var failed = await (await host.PostFormAsync(Configure, [("check-connection", ""), .. Valid, ("ImageDownloadParallelism", "4"), ("ShopDomain", shop.Domain),
            ("AccessToken", "wrong-token")])).Content.ReadAsStringAsync();

        Assert.Contains("Connected to Demo Outfitters", connected);
        // Granted scopes are listed sorted and comma-separated.
        Assert.Contains("<td>Granted scopes</td><td>read_customers, read_locations, read_products</td>", connected);
        Assert.Contains("<tr><td>Customer data redacted</td><td>True</td></tr>", connected);
        Assert.Matches("<td>Missing required scopes</td><td>[^<]*read_gift_cards", connected);
        Assert.Contains("<tr><td>Locations</td><td>2</td></tr>", connected);
        Assert.Contains("The connection to Shopify failed", failed);
        Assert.DoesNotContain("<td>Granted scopes</td>", failed);
        // The failed check still saves the posted token to the settings.
        Assert.Equal("wrong-token", (await LoadAsync(host)).AccessToken);
    }

    [Fact]
    public async Task DebugLogFileIsDownloadedAndClearedAsync()
    {
        await using var host = await NopHost.StartAsync();
        using var scope = host.Services.CreateScope();
        await host.Resolve<FNSLogger>(scope).LogMessageAsync("debug line");

        var file = await host.Client.GetAsync("/Admin/ShopifyMigrationSettings/GetLogFile");
        var cleared = await host.PostFormAsync("/Admin/ShopifyMigrationSettings/ClearLogFile");
        var missing = await host.Client.GetAsync("/Admin/ShopifyMigrationSettings/GetLogFile");

        Assert.Contains("debug line", await file.Content.ReadAsStringAsync());
        // Clearing redirects to the debug panel of the configure page.
        Assert.Equal($"{Configure}#pnlZENDATRADebug", cleared.Headers.Location?.OriginalString);
        // With the file gone, a download request redirects to the log view, which says there is no
        // file yet.
        Assert.Equal("/Admin/ShopifyMigrationLog/View", missing.Headers.Location?.OriginalString);
        Assert.Contains("There is no debug log file yet.", await host.Client.GetStringAsync(missing.Headers.Location));
    }
}
