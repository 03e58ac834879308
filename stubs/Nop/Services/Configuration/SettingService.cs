// Stand-in for nopCommerce's Nop.Services.Configuration, written from the plug-in's calls.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Configuration;

public static partial class NopSettingsDefaults
{
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.", "Nop.setting.");
}

public partial interface ISettingService
{
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    Task<ISettings> LoadSettingAsync(Type type, int storeId = 0);

    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();

    Task DeleteSettingAsync<T>() where T : ISettings, new();

    Task ClearCacheAsync();
}

/// <summary>One Setting row per class.property and store; a store without its own row falls back to store 0.</summary>
public partial class SettingService : ISettingService
{
    protected readonly IRepository<Setting> _settingRepository;
    protected readonly IStaticCacheManager _staticCacheManager;

    public SettingService(IRepository<Setting> settingRepository, IStaticCacheManager staticCacheManager)
    {
        _settingRepository = settingRepository;
        _staticCacheManager = staticCacheManager;
    }

    protected static string GetKey(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

    protected static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
        keySelector.Body is MemberExpression { Member: PropertyInfo property }
            ? GetKey(typeof(T), property.Name)
            : throw new ArgumentException("The expression must select a property.", nameof(keySelector));

    protected static IEnumerable<PropertyInfo> GetProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(property => property.CanRead && property.CanWrite
            && TypeDescriptor.GetConverter(property.PropertyType).CanConvertFrom(typeof(string)));

    protected virtual async Task<IDictionary<string, IList<Setting>>> GetAllSettingsDictionaryAsync() =>
        await _staticCacheManager.GetAsync(_staticCacheManager.PrepareKeyForDefaultCache(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey), async () =>
            (IDictionary<string, IList<Setting>>)(await _settingRepository.GetAllAsync())
                .GroupBy(setting => setting.Name.ToLowerInvariant())
                .ToDictionary(group => group.Key, group => (IList<Setting>)group.ToList()));

    protected virtual async Task<Setting> GetSettingAsync(string key, int storeId, bool loadSharedValueIfNotFound)
    {
        if (!(await GetAllSettingsDictionaryAsync()).TryGetValue(key, out var settings))
            return null;

        return settings.FirstOrDefault(setting => setting.StoreId == storeId)
            ?? (loadSharedValueIfNotFound && storeId > 0 ? settings.FirstOrDefault(setting => setting.StoreId == 0) : null);
    }

    protected virtual async Task SetSettingAsync(string key, object value, Type type, int storeId, bool clearCache)
    {
        var valueString = TypeDescriptor.GetConverter(type).ConvertToInvariantString(value) ?? string.Empty;
        var setting = (await _settingRepository.GetAllAsync(query => query.Where(item => item.Name == key && item.StoreId == storeId))).FirstOrDefault();
        if (setting == null)
            await _settingRepository.InsertAsync(new Setting { Name = key, Value = valueString, StoreId = storeId });
        else
        {
            setting.Value = valueString;
            await _settingRepository.UpdateAsync(setting);
        }

        if (clearCache)
            await ClearCacheAsync();
    }

    public virtual async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() =>
        (T)await LoadSettingAsync(typeof(T), storeId);

    public virtual async Task<ISettings> LoadSettingAsync(Type type, int storeId = 0)
    {
        var settings = Activator.CreateInstance(type);
        foreach (var property in GetProperties(type))
        {
            var setting = await GetSettingAsync(GetKey(type, property.Name), storeId, true);
            if (setting == null)
                continue;

            var converter = TypeDescriptor.GetConverter(property.PropertyType);
            if (property.PropertyType == typeof(string))
                property.SetValue(settings, setting.Value);
            else if (converter.IsValid(setting.Value))
                property.SetValue(settings, converter.ConvertFromInvariantString(setting.Value));
        }

        return (ISettings)settings;
    }

    public virtual async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in GetProperties(typeof(T)))
            await SetSettingAsync(GetKey(typeof(T), property.Name), property.GetValue(settings), property.PropertyType, storeId, false);

        await ClearCacheAsync();
    }

    public virtual async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new() =>
        await SetSettingAsync(GetKey(keySelector), keySelector.Compile()(settings), typeof(TPropType), storeId, clearCache);

    public virtual async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
        {
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
            return;
        }

        var key = GetKey(keySelector);
        await _settingRepository.DeleteAsync(setting => setting.Name == key && setting.StoreId == storeId);
        if (clearCache)
            await ClearCacheAsync();
    }

    public virtual async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
        await GetSettingAsync(GetKey(keySelector), storeId, false) != null;

    public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        // Builds keys only from the properties that GetProperties keeps (readable, writable and
        // convertible from a string), so a stored row for any other property of T is left in
        // place; nopCommerce builds a key from every public property of T and deletes the matching
        // rows.
        var keys = GetProperties(typeof(T)).Select(property => GetKey(typeof(T), property.Name)).ToList();
        await _settingRepository.DeleteAsync(setting => keys.Contains(setting.Name));
        await ClearCacheAsync();
    }

    public virtual async Task ClearCacheAsync() =>
        await _staticCacheManager.RemoveByPrefixAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey.Prefixes.First());
}
