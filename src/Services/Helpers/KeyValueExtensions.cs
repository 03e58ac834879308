namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;

/// <summary>Lookups in lists of key and value pairs.</summary>
public static class KeyValueExtensions
{
    /// <summary>The value of the first pair with the key (case-insensitive), or null.</summary>
    public static string FirstValue(this IEnumerable<(string Key, string Value)> pairs, string key) =>
        pairs.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
}
