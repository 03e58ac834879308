// Stand-in for nopCommerce's Nop.Core.Domain.Messages newsletter subscriptions, written from the plug-in's calls.
namespace Nop.Core.Domain.Messages;

public partial class NewsLetterSubscription : BaseEntity
{
    public Guid NewsLetterSubscriptionGuid { get; set; }
    public string Email { get; set; }
    public bool Active { get; set; }
    public int StoreId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public int LanguageId { get; set; }
    public int TypeId { get; set; }
}

public partial class NewsLetterSubscriptionType : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}
