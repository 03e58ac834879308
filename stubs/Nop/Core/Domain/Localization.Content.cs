// Stand-in for nopCommerce's localized properties (Nop.Core.Domain.Localization), written from the plug-in's calls.
namespace Nop.Core.Domain.Localization;

/// <summary>An entity with localized properties.</summary>
public partial interface ILocalizedEntity
{
}

/// <summary>One localized value of an entity's property in a language.</summary>
public partial class LocalizedProperty : BaseEntity
{
    public int EntityId { get; set; }
    public int LanguageId { get; set; }
    public string LocaleKeyGroup { get; set; }
    public string LocaleKey { get; set; }
    public string LocaleValue { get; set; }
}
