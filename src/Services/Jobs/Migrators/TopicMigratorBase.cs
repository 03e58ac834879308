using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Topics;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Shared topic look-ups of the steps that migrate Shopify content into nopCommerce <see cref="Topic"/> records (pages, policies).
/// </summary>
public abstract class TopicMigratorBase : EntityMigratorBase
{
    protected readonly IRepository<Topic> _topicRepository;
    protected readonly ITopicService _topicService;
    protected readonly ITopicTemplateService _topicTemplateService;

    protected TopicMigratorBase(MigrationServices services, IRepository<Topic> topicRepository, ITopicService topicService, ITopicTemplateService topicTemplateService)
        : base(services)
    {
        _topicRepository = topicRepository;
        _topicService = topicService;
        _topicTemplateService = topicTemplateService;
    }

    /// <summary>The topic with exactly this system name, in any store and published or not.</summary>
    protected virtual async Task<Topic?> GetTopicBySystemNameAsync(string systemName) =>
        await _topicRepository.Table.Where(topic => topic.SystemName == systemName).OrderBy(topic => topic.Id).FirstOrDefaultAsync();

    /// <summary>The topic with exactly this system name, only while no map row of a page or policy points at it.</summary>
    protected virtual async Task<Topic?> GetUnmappedTopicAsync(string systemName)
    {
        var topic = await GetTopicBySystemNameAsync(systemName);
        if (topic == null)
            return null;

        foreach (var type in new[] { ShopifyEntityType.Page, ShopifyEntityType.Policy })
        {
            var maps = await _services.MapService.SearchAsync(null, (int)type, null, null, 0, int.MaxValue);
            if (maps.Any(map => map.NopEntityName == nameof(Topic) && map.NopEntityId == topic.Id))
                return null;
        }

        return topic;
    }

    /// <summary>The system name, with a numeric suffix when another topic already has it.</summary>
    protected virtual async Task<string> GetUniqueSystemNameAsync(string systemName)
    {
        var candidate = systemName;
        for (var suffix = 2; await _topicRepository.Table.AnyAsync(topic => topic.SystemName == candidate); suffix++)
            candidate = $"{systemName}-{suffix}";

        return candidate;
    }

    /// <summary>The configured topic template when it exists, otherwise the first template.</summary>
    protected virtual async Task<int> GetTopicTemplateIdAsync(MigrationContext context)
    {
        var templates = await _topicTemplateService.GetAllTopicTemplatesAsync();

        return templates.FirstOrDefault(template => template.Id == context.Settings.TopicTemplateId)?.Id ?? templates.FirstOrDefault()?.Id ?? 0;
    }
}
