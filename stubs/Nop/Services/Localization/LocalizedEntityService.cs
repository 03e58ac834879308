// Stand-in for nopCommerce's Nop.Services.Localization.ILocalizedEntityService, written from the plug-in's calls.
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Localization;

public partial interface ILocalizedEntityService
{
    /// <summary>Saves the localized value of the entity's property in the language; an empty value removes it.</summary>
    Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId) where T : BaseEntity, ILocalizedEntity;
}

public partial class LocalizedEntityService : ILocalizedEntityService
{
    protected readonly IRepository<LocalizedProperty> _localizedPropertyRepository;

    public LocalizedEntityService(IRepository<LocalizedProperty> localizedPropertyRepository)
    {
        _localizedPropertyRepository = localizedPropertyRepository;
    }

    public virtual async Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId) where T : BaseEntity, ILocalizedEntity
    {
        if (keySelector.Body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' refers to a method, not a property.");

        var group = entity.GetType().Name;
        var key = property.Name;
        var existing = await _localizedPropertyRepository.Table.FirstOrDefaultAsync(item =>
            item.EntityId == entity.Id && item.LanguageId == languageId && item.LocaleKeyGroup == group && item.LocaleKey == key);

        // A value made only of whitespace is saved here, while nopCommerce treats it like an empty
        // value and deletes the localized value or skips saving it.
        if (string.IsNullOrEmpty(localeValue))
        {
            if (existing != null)
                await _localizedPropertyRepository.DeleteAsync(existing);
        }
        else if (existing == null)
            await _localizedPropertyRepository.InsertAsync(new LocalizedProperty { EntityId = entity.Id, LanguageId = languageId, LocaleKeyGroup = group, LocaleKey = key, LocaleValue = localeValue });
        else if (existing.LocaleValue != localeValue)
        {
            existing.LocaleValue = localeValue;
            await _localizedPropertyRepository.UpdateAsync(existing);
        }
    }
}
