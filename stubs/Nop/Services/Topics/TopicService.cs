// Stand-in for nopCommerce's Nop.Services.Topics, written from the plug-in's calls.
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Topics;
using Nop.Data;

namespace Nop.Services.Topics;

public partial interface ITopicService
{
    /// <summary>
    /// Customer role (ACL) limits on topics are not applied anywhere in this stub, while
    /// nopCommerce also filters the topic by the current customer's roles.
    /// </summary>
    Task<Topic> GetTopicBySystemNameAsync(string systemName, int storeId = 0);
    Task<Topic> GetTopicByIdAsync(int topicId);
    Task InsertTopicAsync(Topic topic);
    Task UpdateTopicAsync(Topic topic);
    Task DeleteTopicAsync(Topic topic);
}

public partial class TopicService : ITopicService
{
    protected readonly IRepository<Topic> _topicRepository;
    protected readonly IRepository<StoreMapping> _storeMappingRepository;

    public TopicService(IRepository<Topic> topicRepository, IRepository<StoreMapping> storeMappingRepository)
    {
        _topicRepository = topicRepository;
        _storeMappingRepository = storeMappingRepository;
    }

    /// <summary>A published topic with the system name, available in the store.</summary>
    public virtual async Task<Topic> GetTopicBySystemNameAsync(string systemName, int storeId = 0) =>
        string.IsNullOrEmpty(systemName) ? null
            : await _topicRepository.Table.Where(topic => topic.SystemName == systemName && topic.Published
                    && (storeId == 0 || !topic.LimitedToStores || _storeMappingRepository.Table.Any(mapping =>
                        mapping.EntityName == nameof(Topic) && mapping.EntityId == topic.Id && mapping.StoreId == storeId)))
                .OrderBy(topic => topic.Id).FirstOrDefaultAsync();

    public virtual async Task<Topic> GetTopicByIdAsync(int topicId) => await _topicRepository.GetByIdAsync(topicId);

    public virtual async Task InsertTopicAsync(Topic topic) => await _topicRepository.InsertAsync(topic);

    public virtual async Task UpdateTopicAsync(Topic topic) => await _topicRepository.UpdateAsync(topic);

    public virtual async Task DeleteTopicAsync(Topic topic) => await _topicRepository.DeleteAsync(topic);
}

public partial interface ITopicTemplateService
{
    Task<IList<TopicTemplate>> GetAllTopicTemplatesAsync();
}

public partial class TopicTemplateService : ITopicTemplateService
{
    protected readonly IRepository<TopicTemplate> _topicTemplateRepository;

    public TopicTemplateService(IRepository<TopicTemplate> topicTemplateRepository)
    {
        _topicTemplateRepository = topicTemplateRepository;
    }

    public virtual async Task<IList<TopicTemplate>> GetAllTopicTemplatesAsync() =>
        await _topicTemplateRepository.GetAllAsync(query => query.OrderBy(template => template.DisplayOrder));
}
