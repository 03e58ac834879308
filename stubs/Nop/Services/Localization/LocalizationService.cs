// Stand-in for nopCommerce's Nop.Services.Localization.ILocalizationService, written from the plug-in's calls.
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Localization;

public static partial class NopLocalizationDefaults
{
    public static string EnumLocaleStringResourcesPrefix => "Enums.";

    /// <summary>All resource values of a language, by name ({0}: language id)</summary>
    public static CacheKey LocaleStringResourcesAllCacheKey => new("Nop.localestringresource.all.{0}", LocaleStringResourcePrefix);

    public static string LocaleStringResourcePrefix => "Nop.localestringresource.";
}

public partial interface ILocalizationService
{
    /// <summary>The resource value in the working language; the key itself when there is none.</summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>The value of resource "Enums.{enum type}.{member}"; the member name when there is none.</summary>
    Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;

    /// <summary>Adds the resources, or replaces their values, in the language given or else in every language.</summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);

    /// <summary>Deletes the resources whose names start with the prefix, in the language given or else in every language.</summary>
    Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
}

public partial class LocalizationService : ILocalizationService
{
    protected readonly ILanguageService _languageService;
    protected readonly IRepository<LocaleStringResource> _lsrRepository;
    protected readonly IStaticCacheManager _staticCacheManager;
    protected readonly IStoreService _storeService;
    protected int? _workingLanguageId;

    public LocalizationService(ILanguageService languageService,
        IRepository<LocaleStringResource> lsrRepository,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService)
    {
        _languageService = languageService;
        _lsrRepository = lsrRepository;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
    }

    /// <summary>The working language: the first store's default language, else the first language (kept for the scope, as the work context keeps it).</summary>
    protected virtual async Task<int> GetWorkingLanguageIdAsync()
    {
        if (_workingLanguageId is > 0)
            return _workingLanguageId.Value;

        var languageId = (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.DefaultLanguageId ?? 0;
        if (await _languageService.GetLanguageByIdAsync(languageId) == null)
            languageId = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault()?.Id ?? 0;

        return (_workingLanguageId = languageId).Value;
    }

    protected virtual async Task<IDictionary<string, string>> GetAllResourceValuesAsync(int languageId) =>
        await _staticCacheManager.GetAsync(_staticCacheManager.PrepareKeyForDefaultCache(NopLocalizationDefaults.LocaleStringResourcesAllCacheKey, languageId), async () =>
            (IDictionary<string, string>)(await _lsrRepository.GetAllAsync(query => query.Where(lsr => lsr.LanguageId == languageId)))
                .GroupBy(lsr => lsr.ResourceName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().ResourceValue, StringComparer.OrdinalIgnoreCase));

    protected virtual async Task<string> GetResourceAsync(string resourceKey, int languageId) =>
        (await GetAllResourceValuesAsync(languageId)).TryGetValue((resourceKey ?? string.Empty).Trim(), out var value) ? value : null;

    public virtual async Task<string> GetResourceAsync(string resourceKey) =>
        await GetResourceAsync(resourceKey, await GetWorkingLanguageIdAsync()) ?? resourceKey;

    public virtual async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
    {
        if (!typeof(TEnum).IsEnum)
            throw new ArgumentException("T must be an enumerated type");

        var resourceName = $"{NopLocalizationDefaults.EnumLocaleStringResourcesPrefix}{typeof(TEnum)}.{enumValue}";
        var result = await GetResourceAsync(resourceName, languageId ?? await GetWorkingLanguageIdAsync());

        // When the resource is missing, this returns the bare member name. nopCommerce instead
        // splits the name into words, so "NotSet" comes back as "Not Set".
        return string.IsNullOrEmpty(result) ? enumValue.ToString() : result;
    }

    public virtual async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        var names = resources.Keys.Select(name => name.Trim().ToLowerInvariant()).ToList();
        await _lsrRepository.DeleteAsync(lsr => (!languageId.HasValue || lsr.LanguageId == languageId.Value) && names.Contains(lsr.ResourceName.ToLower()));

        var locales = (await _languageService.GetAllLanguagesAsync(true))
            .Where(language => !languageId.HasValue || language.Id == languageId.Value)
            .SelectMany(language => resources.Select(resource => new LocaleStringResource
            {
                LanguageId = language.Id,
                ResourceName = resource.Key.Trim(),
                ResourceValue = resource.Value
            }))
            .ToList();
        await _lsrRepository.InsertAsync(locales, false);

        await _staticCacheManager.RemoveByPrefixAsync(NopLocalizationDefaults.LocaleStringResourcePrefix);
    }

    public virtual async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
        await _lsrRepository.DeleteAsync(lsr => (!languageId.HasValue || lsr.LanguageId == languageId.Value) && lsr.ResourceName.ToLower().StartsWith(prefix));

        await _staticCacheManager.RemoveByPrefixAsync(NopLocalizationDefaults.LocaleStringResourcePrefix);
    }
}
