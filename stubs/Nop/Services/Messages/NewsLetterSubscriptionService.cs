// Stand-in for nopCommerce's Nop.Services.Messages newsletter subscriptions, written from the plug-in's calls.
using Nop.Core.Domain.Messages;
using Nop.Data;

namespace Nop.Services.Messages;

public partial interface INewsLetterSubscriptionService
{
    Task<IList<NewsLetterSubscription>> GetNewsLetterSubscriptionsByEmailAsync(string email, int storeId = 0, int subscriptionTypeId = 0);
    Task InsertNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true);
    Task UpdateNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true);
    Task DeleteNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true);
}

public partial class NewsLetterSubscriptionService : INewsLetterSubscriptionService
{
    protected readonly IRepository<NewsLetterSubscription> _subscriptionRepository;

    public NewsLetterSubscriptionService(IRepository<NewsLetterSubscription> subscriptionRepository)
    {
        _subscriptionRepository = subscriptionRepository;
    }

    public virtual async Task<IList<NewsLetterSubscription>> GetNewsLetterSubscriptionsByEmailAsync(string email, int storeId = 0, int subscriptionTypeId = 0)
    {
        var lowered = email?.Trim().ToLowerInvariant();
        return await _subscriptionRepository.GetAllAsync(query => query.Where(subscription => subscription.Email.ToLower() == lowered
            && (storeId == 0 || subscription.StoreId == storeId) && (subscriptionTypeId == 0 || subscription.TypeId == subscriptionTypeId)));
    }

    /// <summary>
    /// Insert, update and delete ignore publishSubscriptionEvents here and publish no subscribe or
    /// unsubscribe event. nopCommerce's service publishes those events when the flag is true.
    /// </summary>
    public virtual async Task InsertNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true) =>
        await _subscriptionRepository.InsertAsync(newsLetterSubscription);

    public virtual async Task UpdateNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true) =>
        await _subscriptionRepository.UpdateAsync(newsLetterSubscription);

    public virtual async Task DeleteNewsLetterSubscriptionAsync(NewsLetterSubscription newsLetterSubscription, bool publishSubscriptionEvents = true) =>
        await _subscriptionRepository.DeleteAsync(newsLetterSubscription);
}

public partial interface INewsLetterSubscriptionTypeService
{
    Task<IList<NewsLetterSubscriptionType>> GetAllNewsLetterSubscriptionTypesAsync(int storeId = 0);
}

public partial class NewsLetterSubscriptionTypeService : INewsLetterSubscriptionTypeService
{
    protected readonly IRepository<NewsLetterSubscriptionType> _typeRepository;

    public NewsLetterSubscriptionTypeService(IRepository<NewsLetterSubscriptionType> typeRepository)
    {
        _typeRepository = typeRepository;
    }

    public virtual async Task<IList<NewsLetterSubscriptionType>> GetAllNewsLetterSubscriptionTypesAsync(int storeId = 0) =>
        await _typeRepository.GetAllAsync(query => query.OrderBy(type => type.DisplayOrder).ThenBy(type => type.Id));
}
