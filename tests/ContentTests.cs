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
        var options = $"{{\"{MigrationUndoOptions.UndoRunIdKey}\":{runId},\"{MigrationUndoOptions.HardDeleteKey}\":{(hard ? "true" : "false")}}}";
        var run = await host.Resolve<MigrationRunService>(scope).CreateRunAsync(1, runId == 0 ? MigrationRunMode.Clear : MigrationRunMode.Undo, "shop", [], options);
        Assert.True(await host.Services.GetRequiredService<MigrationJobRunner>().TryStartAsync(run.Id));
        return await host.WaitAsync(run.Id);
    }

    /// <summary>The shop's second locale as a store language, as an administrator adds it before translating.</summary>
    private static async Task<Language> AddGermanAsync(NopHost host)
    {
        using var scope = host.Services.CreateScope();
        var german = new Language { Name = "Deutsch", LanguageCulture = "de-DE", UniqueSeoCode = "de", Published = true, DisplayOrder = 2 };
        await host.Resolve<IRepository<Language>>(scope).InsertAsync(german);
        return german;
    }

    private static Task<List<string>> SlugsAsync(NopHost host, string entityName) =>
        host.QueryAsync($"SELECT \"Slug\" FROM \"UrlRecord\" WHERE \"EntityName\" = '{entityName}' AND \"IsActive\" ORDER BY \"Slug\"");

    [Fact]
    public async Task PagesAndPoliciesBecomeTopicsAndUndoRemovesOrRestoresThemAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        var template = new TopicTemplate { Name = "Shopify", ViewPath = "TopicDetails", DisplayOrder = 2 };
        using (var scope = host.Services.CreateScope())
            await host.Resolve<IRepository<TopicTemplate>>(scope).InsertAsync(template);
        await host.ConfigureAsync(settings => settings.TopicTemplateId = template.Id);

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Pages, MigrationStepType.Policies);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        var topics = string.Join("|", await host.QueryAsync("SELECT concat(\"SystemName\", ',', \"Published\", ',', \"TopicTemplateId\", ',', \"Title\") FROM \"Topic\" WHERE \"Id\" > 12 ORDER BY \"Id\""));
        Assert.Equal($"page-migrated-about-us,t,{template.Id},About us|SHFY_Policy_RefundPolicy,t,{template.Id},Refund policy", topics);
        Assert.Contains("about-us", await SlugsAsync(host, "Topic"));
        Assert.Contains("refund-policy", await SlugsAsync(host, "Topic"));
        Assert.Equal(["<p>We only keep what we need to ship your order.</p>"], await host.QueryAsync("SELECT \"Body\" FROM \"Topic\" WHERE \"SystemName\" = 'PrivacyInfo'"));

        Assert.Equal(MigrationRunStatus.Completed, (await RemoveAsync(host, run.Id)).Status);

        Assert.Equal(["12"], await host.QueryAsync("SELECT count(*) FROM \"Topic\""));
        Assert.Equal(["<p>PrivacyInfo</p>"], await host.QueryAsync("SELECT \"Body\" FROM \"Topic\" WHERE \"SystemName\" = 'PrivacyInfo'"));
        Assert.DoesNotContain("about-us", await SlugsAsync(host, "Topic"));
    }

    [Fact]
    public async Task ArticlesBecomeBlogPostsWithCommentsAndImageAndClearRemovesThemAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        var german = await AddGermanAsync(host);
        await host.ConfigureAsync(settings => settings.BlogLanguageId = german.Id);

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Blogs);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        var posts = await host.QueryAsync("SELECT concat(\"LanguageId\", '|', \"Tags\", '|', \"Body\") FROM \"BlogPost\" ORDER BY \"Id\"");
        Assert.Equal(2, posts.Count);
        Assert.StartsWith($"{german.Id}|launch, summer|<figure><img src=\"http://localhost/images/thumbs/", posts[0]);
        Assert.Equal($"{german.Id}|craft|<p>How our tees are made.</p>", posts[1]);
        Assert.Equal(["Love the blue one!|t"], await host.QueryAsync("SELECT concat(\"CommentText\", '|', \"IsApproved\") FROM \"BlogComment\""));
        Assert.Equal(["behind-the-seams", "summer-collection-launch"], await SlugsAsync(host, "BlogPost"));

        Assert.Equal(MigrationRunStatus.Completed, (await RemoveAsync(host, 0, true)).Status);

        Assert.Equal(["0|0|0"], await host.QueryAsync("SELECT concat((SELECT count(*) FROM \"BlogPost\"), '|', (SELECT count(*) FROM \"BlogComment\"), '|', (SELECT count(*) FROM \"Picture\"))"));
    }
}
