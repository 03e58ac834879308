/*
 * Walks a manual redirect through its whole life on the admin page: create, refused duplicate,
 * list, edit, path test and bulk delete. At each stage it checks what the public site returns.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class RedirectPageTests
{
    [Fact]
    public async Task RedirectPageAddsRefusesDuplicatesEditsTestsAndDeletesAsync()
    {
        await using var host = await NopHost.StartAsync();
        (string, string)[] form = [("StoreId", "1"), ("StatusCode", "302"), ("IsActive", "true")];

        // The source path is stored lowercased and without its trailing slash. That is why a
        // request for /old/sale redirects here and a later create for /old/sale is refused as a
        // duplicate.
        Assert.Equal(HttpStatusCode.Redirect, (await host.PostFormAsync("/Admin/ShopifyMigrationRedirect/Create", [.. form, ("SourcePath", "/Old/Sale/"), ("TargetUrl", "/new-sale")])).StatusCode);
        Assert.Contains("The redirect has been saved.", await host.Client.GetStringAsync("/Admin/ShopifyMigrationRedirect/List"));
        Assert.Equal("/new-sale", (await host.Client.GetAsync("/old/sale")).Headers.Location?.OriginalString);
        Assert.Contains("already has a redirect", await (await host.PostFormAsync("/Admin/ShopifyMigrationRedirect/Create", [.. form, ("SourcePath", "/old/sale"), ("TargetUrl", "/other")])).Content.ReadAsStringAsync());

        var grid = JsonDocument.Parse(await (await host.PostFormAsync("/Admin/ShopifyMigrationRedirect/RedirectList", ("KindId", "-1"), ("Start", "0"), ("Length", "15"))).Content.ReadAsStringAsync()).RootElement;
        var row = grid.GetProperty("Data").EnumerateArray().Single();
        // The row is listed as Manual with RunId 0, since no migration run created it.
        Assert.Equal(("/old/sale", "Manual", 0), (row.GetProperty("SourcePath").GetString(), row.GetProperty("Kind").GetString(), row.GetProperty("RunId").GetInt32()));
        var id = row.GetProperty("Id").GetInt32().ToString();

        await host.PostFormAsync("/Admin/ShopifyMigrationRedirect/Edit", [.. form, ("Id", id), ("SourcePath", "/old/sale"), ("TargetUrl", "/sale-2025")]);
        // The query string of the tested path is carried over onto the target URL.
        var test = await (await host.PostFormAsync("/Admin/ShopifyMigrationRedirect/TestPath", ("TestPath", "/old/sale?page=2"))).Content.ReadAsStringAsync();
        Assert.Contains("\"TargetUrl\":\"/sale-2025?page=2\",\"StatusCode\":302", test);

        await host.PostFormAsync("/Admin/ShopifyMigrationRedirect/DeleteSelected", ("selectedIds", id));
        // Once the redirect is deleted, the old path answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/old/sale")).StatusCode);
    }
}
