// Stand-in for nopCommerce's Nop.Core.Domain.Localization, written from the plug-in's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Localization;

public partial class Language : BaseEntity
{
    public string Name { get; set; }
    public string LanguageCulture { get; set; }
    public string UniqueSeoCode { get; set; }
    public bool Published { get; set; }
    public int DisplayOrder { get; set; }
}

public partial class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }
    public string ResourceName { get; set; }
    public string ResourceValue { get; set; }
}

public partial class LocalizationSettings : ISettings
{
    public int DefaultAdminLanguageId { get; set; }
    public bool SeoFriendlyUrlsForLanguagesEnabled { get; set; }
}
