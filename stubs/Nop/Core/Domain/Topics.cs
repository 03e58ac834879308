// Stand-in for nopCommerce's Nop.Core.Domain.Topics, written from the plug-in's calls.
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;

namespace Nop.Core.Domain.Topics;

public partial class Topic : BaseEntity, ILocalizedEntity, ISlugSupported, IStoreMappingSupported
{
    public string SystemName { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    public bool Published { get; set; }
    public int TopicTemplateId { get; set; }
    public bool LimitedToStores { get; set; }
    public string MetaTitle { get; set; }
    public string MetaDescription { get; set; }
    public bool IncludeInSitemap { get; set; }
    public bool AccessibleWhenStoreClosed { get; set; }
    public bool IsPasswordProtected { get; set; }
    /// <summary>
    /// nopCommerce's Topic also implements IAclSupported; this stub keeps SubjectToAcl but not that
    /// interface.
    /// </summary>
    public bool SubjectToAcl { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime? AvailableStartDateTimeUtc { get; set; }
    public DateTime? AvailableEndDateTimeUtc { get; set; }
}

public partial class TopicTemplate : BaseEntity
{
    public string Name { get; set; }
    public string ViewPath { get; set; }
    public int DisplayOrder { get; set; }
}
