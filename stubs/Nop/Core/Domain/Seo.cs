// Stand-in for nopCommerce's Nop.Core.Domain.Seo, written from the plug-in's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Seo;

public partial class UrlRecord : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
    public string Slug { get; set; }
    public bool IsActive { get; set; }
    public int LanguageId { get; set; }
}

/// <summary>An entity with a search engine friendly URL.</summary>
public partial interface ISlugSupported
{
}

public partial class SeoSettings : ISettings
{
    public List<string> ReservedUrlRecordSlugs { get; set; }
}
