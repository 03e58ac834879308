/*
 * Runs content migration steps (pages, policies, blogs, menus, redirects and translations) against
 * a started test shop and nopCommerce host, then checks the resulting rows with raw SQL and the
 * storefront over HTTP. Each test starts its own shop and host, runs a migration, asserts on what
 * it produced, then removes it through RemoveAsync and asserts what is gone and what came back.
 * AddGermanAsync has to run before the migration whenever a test needs the second language,
 * because its Id goes into settings and queries. SlugsAsync reads the active URL slugs the steps
 * leave behind.
 */
using System.Net;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class ContentTests
{
    /// <summary>An undo (or, with run 0, clear) run through the job runner.</summary>
    private static async Task<MigrationRun> RemoveAsync(NopHost host, int runId, bool hard = false)
    {
        using var scope = host.Services.CreateScope();
        // Doubled braces are literal braces, so runId 5 with hard false gives
        // {"<UndoRunIdKey>":5,"<HardDeleteKey>":false}, with the two key constants spliced in.
        var options = $"{{\"{MigrationUndoOptions.UndoRunIdKey}\":{runId},\"{MigrationUndoOptions.HardDeleteKey}\":{(hard ? "true" : "false")}}}";
        // Run id 0 picks Clear mode instead of Undo. The run is created with no steps, and the
        // options JSON carries what to remove.
        var run = await host.Resolve<MigrationRunService>(scope).CreateRunAsync(1, runId == 0 ? MigrationRunMode.Clear : MigrationRunMode.Undo, "shop", [], options);
        // The test fails here if the runner refuses to start the run.
        Assert.True(await host.Services.GetRequiredService<MigrationJobRunner>().TryStartAsync(run.Id));
        // WaitAsync hands back the run once it has finished, so callers assert on its Status.
        return await host.WaitAsync(run.Id);
    }

    /// <summary>The shop's second locale as a store language, as an administrator adds it before translating.</summary>
    private static async Task<Language> AddGermanAsync(NopHost host)
    {
        using var scope = host.Services.CreateScope();
        // The returned entity's Id is what the tests put into BlogLanguageId and into the
        // LocalizedProperty and BlogPost queries.
        var german = new Language { Name = "Deutsch", LanguageCulture = "de-DE", UniqueSeoCode = "de", Published = true, DisplayOrder = 2 };
        await host.Resolve<IRepository<Language>>(scope).InsertAsync(german);
        return german;
    }

    /// <summary>
    /// The result is sorted by slug, so list equality in the tests does not depend on insert order.
    /// </summary>
    private static Task<List<string>> SlugsAsync(NopHost host, string entityName) =>
        host.QueryAsync($"SELECT \"Slug\" FROM \"UrlRecord\" WHERE \"EntityName\" = '{entityName}' AND \"IsActive\" ORDER BY \"Slug\"");

    [Fact]
    public async Task PagesAndPoliciesBecomeTopicsAndUndoRemovesOrRestoresThemAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        var template = new TopicTemplate { Name = "Shopify", ViewPath = "TopicDetails", DisplayOrder = 2 };
        using (var scope = host.Services.CreateScope())
        {
            // The template is inserted before ConfigureAsync so that its generated Id can be
            // written into TopicTemplateId.
            await host.Resolve<IRepository<TopicTemplate>>(scope).InsertAsync(template);
            //an admin's topic with the system name of a page: linked, kept and not removed by the undo
            await host.Resolve<IRepository<Topic>>(scope).InsertAsync(new Topic { SystemName = "page-migrated-shipping-faq", Title = "Ours", Body = "<p>Ours</p>" });
        }
        await host.ConfigureAsync(settings => settings.TopicTemplateId = template.Id);

        // Pages and Policies run together in one run, and both produce topics.
        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Pages, MigrationStepType.Policies);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // Only topics with Id above 12 are listed, ordered by Id. Published prints as t or f.
        var topics = string.Join("|", await host.QueryAsync("SELECT concat(\"SystemName\", ',', \"Published\", ',', \"TopicTemplateId\", ',', \"Title\") FROM \"Topic\" WHERE \"Id\" > 12 ORDER BY \"Id\""));
        // The admin's topic comes first and is unchanged (unpublished, template 0, its own title).
        // The migrated page and the refund policy are published with the configured template, and
        // the policy is stored under the system name SHFY_Policy_RefundPolicy.
        Assert.Equal($"page-migrated-shipping-faq,f,0,Ours|page-migrated-about-us,t,{template.Id},About us|SHFY_Policy_RefundPolicy,t,{template.Id},Refund policy", topics);
        Assert.Contains("about-us", await SlugsAsync(host, "Topic"));
        Assert.Contains("refund-policy", await SlugsAsync(host, "Topic"));
        // No privacy row appears above, because the existing PrivacyInfo topic takes the shop's
        // privacy policy body.
        Assert.Equal(["<p>We only keep what we need to ship your order.</p>"], await host.QueryAsync("SELECT \"Body\" FROM \"Topic\" WHERE \"SystemName\" = 'PrivacyInfo'"));

        // This is a soft undo of the normal run, since hard defaults to false.
        Assert.Equal(MigrationRunStatus.Completed, (await RemoveAsync(host, run.Id)).Status);

        // 13 topics remain, among them the admin's with its body intact, so the two topics the run
        // created are gone.
        Assert.Equal(["13|<p>Ours</p>"], await host.QueryAsync("SELECT concat(count(*), '|', max(\"Body\") FILTER (WHERE \"Title\" = 'Ours')) FROM \"Topic\""));
        // Undo writes back the PrivacyInfo body that the run overwrote.
        Assert.Equal(["<p>PrivacyInfo</p>"], await host.QueryAsync("SELECT \"Body\" FROM \"Topic\" WHERE \"SystemName\" = 'PrivacyInfo'"));
        Assert.DoesNotContain("about-us", await SlugsAsync(host, "Topic"));
    }

    [Fact]
    public async Task ArticlesBecomeBlogPostsWithCommentsAndImageAndClearRemovesThemAsync()
    {
        //the sample shop with the second article in a second blog
        await using var shop = await TestShop.StartAsync(data =>
        {
            // The first blog is cloned and re-identified as a second blog, journal, and the second
            // article is moved into it, so the two posts carry different blog tags.
            var journal = data["blogs"]![0]!.DeepClone();
            (journal["id"], journal["handle"], journal["title"]) = ("gid://shopify/Blog/1502", "journal", "Our Journal");
            data["blogs"]!.AsArray().Add(journal);
            data["articles"]![1]!["blog"] = "gid://shopify/Blog/1502";
        });
        await using var host = await NopHost.StartAsync(shop);
        var german = await AddGermanAsync(host);
        // Posts are written in the German language, which LanguageId shows below.
        await host.ConfigureAsync(settings => settings.BlogLanguageId = german.Id);

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Blogs);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        var posts = await host.QueryAsync("SELECT concat(\"LanguageId\", '|', \"Tags\", '|', \"Body\") FROM \"BlogPost\" ORDER BY \"Id\"");
        Assert.Equal(2, posts.Count);
        // The first post's tags end with shopify-blog:news, and its body begins with a figure for
        // the article image, served from the store's picture thumbs.
        Assert.StartsWith($"{german.Id}|launch, summer, shopify-blog:news|<figure><img src=\"http://localhost/images/thumbs/", posts[0]);
        // The moved article gets the journal tag, and its body has no figure.
        Assert.Equal($"{german.Id}|craft, shopify-blog:journal|<p>How our tees are made.</p>", posts[1]);
        // The one comment is imported as approved.
        Assert.Equal(["Love the blue one!|t"], await host.QueryAsync("SELECT concat(\"CommentText\", '|', \"IsApproved\") FROM \"BlogComment\""));
        Assert.Equal(["behind-the-seams", "summer-collection-launch"], await SlugsAsync(host, "BlogPost"));

        // Hard clear: run id 0 with hard delete on.
        Assert.Equal(MigrationRunStatus.Completed, (await RemoveAsync(host, 0, true)).Status);

        // Nothing of the blogs is left, including the Picture rows for the article image.
        Assert.Equal(["0|0|0"], await host.QueryAsync("SELECT concat((SELECT count(*) FROM \"BlogPost\"), '|', (SELECT count(*) FROM \"BlogComment\"), '|', (SELECT count(*) FROM \"Picture\"))"));
    }

    [Fact]
    public async Task MenusBecomeMenusWithNestedItemsAndUndoRestoresTheStockMenuAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);

        // Pages and Policies are migrated in the same run, and items that link to them resolve to
        // topic slugs such as /about-us and /refund-policy.
        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Pages, MigrationStepType.Policies, MigrationStepType.Menus);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // collections and products are not migrated here, so their items keep the old Shopify paths (the redirects answer them)
        Assert.Equal(["Main menu|-|Home|Homepage", "Main menu|-|Shop|/collections/summer-picks", "Main menu|Shop|Classic Tee|/products/classic-tee",
                "Main menu|Shop|Northwind|/collections/northwind", "Main menu|Northwind|Wool Beanie|/products/wool-beanie", "Main menu|-|About|/about-us",
                "Main menu|-|News|Blog", "Footer menu|-|Search|ProductSearch", "Footer menu|-|Shipping FAQ|/shipping-faq", "Footer menu|-|Refund policy|/refund-policy",
                "Footer menu|-|Instagram|https://social.example/demo-outfitters"],
            await host.QueryAsync("SELECT concat(m.\"Name\", '|', coalesce(p.\"Title\", '-'), '|', i.\"Title\", '|', coalesce(i.\"Url\", i.\"RouteName\")) FROM \"MenuItem\" i " +
                "JOIN \"Menu\" m ON m.\"Id\" = i.\"MenuId\" LEFT JOIN \"MenuItem\" p ON p.\"Id\" = i.\"ParentId\" ORDER BY i.\"Id\""));
        // Name|Published|Deleted for every menu, ordered by Id.
        const string menus = "SELECT concat(\"Name\", '|', \"Published\", '|', \"Deleted\") FROM \"Menu\" ORDER BY \"Id\"";
        // The migration unpublishes the first Main menu and leaves Information and Categories as
        // they were. It adds a published Main menu and Footer menu.
        Assert.Equal(["Main menu|f|f", "Information|t|f", "Categories|f|f", "Main menu|t|f", "Footer menu|t|f"], await host.QueryAsync(menus));

        Assert.Equal(MigrationRunStatus.Completed, (await RemoveAsync(host, run.Id)).Status);

        // Undo publishes the first Main menu again and marks the two migrated menus Deleted while
        // keeping their rows. All menu items are removed.
        Assert.Equal(["Main menu|t|f", "Information|t|f", "Categories|f|f", "Main menu|t|t", "Footer menu|t|t"], await host.QueryAsync(menus));
        Assert.Equal(["0"], await host.QueryAsync("SELECT count(*) FROM \"MenuItem\""));
    }

    [Fact]
    public async Task TranslationsAndRedirectsLandOnTheStorefrontUntilClearedAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        var german = await AddGermanAsync(host);

        // All content steps run together, so the redirects and translations cover pages, blogs,
        // policies and menus.
        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Pages, MigrationStepType.Blogs, MigrationStepType.Policies,
            MigrationStepType.Menus, MigrationStepType.Redirects, MigrationStepType.Translations);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // Every localized value for German, as Group.Key=Value.
        var localized = await host.QueryAsync($"SELECT concat(\"LocaleKeyGroup\", '.', \"LocaleKey\", '=', \"LocaleValue\") FROM \"LocalizedProperty\" WHERE \"LanguageId\" = {german.Id}");
        Assert.Contains("Topic.Title=Über uns", localized);
        Assert.Contains("Topic.Body=<p>Wir machen <em>einfache</em> Kleidung, die hält.</p>", localized);
        Assert.Contains("Topic.Body=<p>Rücksendungen sind innerhalb von 30 Tagen nach Lieferung möglich.</p>", localized);
        Assert.Contains("MenuItem.Title=Über uns", localized);
        Assert.Equal(["Die Sommerkollektion ist da"], await host.QueryAsync($"SELECT \"Title\" FROM \"BlogPost\" WHERE \"LanguageId\" = {german.Id}"));
        // Redirect rows as source>target. A policy can map to a nopCommerce page such as
        // /conditionsofuse, and a blog article maps to its post slug.
        var redirects = await host.QueryAsync("SELECT concat(\"SourcePath\", '>', \"TargetUrl\") FROM \"ZENDATRA_ShopifyMigration_Redirect\"");
        Assert.Contains("/old-tee>/products/classic-tee", redirects);
        Assert.Contains("/pages/about>/about-us", redirects);
        Assert.Contains("/policies/terms-of-service>/conditionsofuse", redirects);
        Assert.Contains("/blogs/news/summer-collection-launch>/summer-collection-launch", redirects);

        var moved = await host.Client.GetAsync("/pages/about-us?utm_source=mail&variant=7");
        // The redirect is permanent.
        Assert.Equal(HttpStatusCode.MovedPermanently, moved.StatusCode);
        // utm_source survives into the target, while variant is dropped.
        Assert.Equal("/about-us?utm_source=mail", moved.Headers.Location?.OriginalString);
        // Following the Location reaches the migrated topic page.
        Assert.Contains("<h1>About us</h1>", await host.Client.GetStringAsync(moved.Headers.Location));
        // The single request counted one hit on the matching row.
        Assert.Equal(["1"], await host.QueryAsync("SELECT \"HitCount\" FROM \"ZENDATRA_ShopifyMigration_Redirect\" WHERE \"SourcePath\" = '/pages/about-us'"));
        // An old path with no redirect row gets a plain 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/pages/no-such-page")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/search")).StatusCode); // a nopCommerce route, though Shopify's /search has a row

        // Hard clear of everything migrated.
        Assert.Equal(MigrationRunStatus.Completed, (await RemoveAsync(host, 0, true)).Status);

        // Clear empties the redirects, every localized property and the blog posts.
        Assert.Equal(["0|0|0"], await host.QueryAsync("SELECT concat((SELECT count(*) FROM \"ZENDATRA_ShopifyMigration_Redirect\"), '|', (SELECT count(*) FROM \"LocalizedProperty\"), '|', (SELECT count(*) FROM \"BlogPost\"))"));
        // With its row gone, the old path no longer redirects.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync("/pages/about-us")).StatusCode);
    }
}
