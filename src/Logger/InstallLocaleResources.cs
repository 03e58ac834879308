using System.Text.Json;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Logger;

/// <summary>
/// The plug-in's English locale strings, kept in LocaleResources.json (embedded): key prefix → (rest of the key → value).
/// </summary>
public static class InstallLocaleResources
{
    private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> _resources = new(() =>
    {
        using var stream = typeof(InstallLocaleResources).Assembly.GetManifestResourceStream(typeof(InstallLocaleResources), "LocaleResources.json");
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream);
    });

    private static Dictionary<string, string> Resources =>
        _resources.Value.SelectMany(group => group.Value, (group, resource) => (Key: group.Key + resource.Key, resource.Value))
            .ToDictionary(resource => resource.Key, resource => resource.Value);

    /// <summary>Adds the strings, or resets them to the shipped English text.</summary>
    public static async Task InstallAsync() =>
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);

    /// <summary>Adds the strings that are missing (new in this version); the values already there are kept.</summary>
    public static async Task UpdateAsync()
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var missing = new Dictionary<string, string>();
        foreach (var (key, value) in Resources)
        {
            if (await localizationService.GetResourceAsync(key) == key)
                missing[key] = value;
        }

        if (missing.Any())
            await localizationService.AddOrUpdateLocaleResourceAsync(missing);
    }

    /// <summary>Deletes the strings by the prefixes they are installed under, and by the prefix given.</summary>
    public static async Task UnInstallAsync(string prefix)
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        foreach (var resourcePrefix in _resources.Value.Keys.Append(prefix))
            await localizationService.DeleteLocaleResourcesAsync(resourcePrefix);
    }
}
