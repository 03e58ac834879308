namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;

/// <summary>Person name helpers.</summary>
public static class NameHelper
{
    /// <summary>Splits a full name into its first word and the rest.</summary>
    public static (string FirstName, string LastName) Split(string fullName)
    {
        var parts = (fullName ?? string.Empty).Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return (parts.ElementAtOrDefault(0), parts.ElementAtOrDefault(1));
    }

    public static string FirstNotEmpty(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>The value, or a dash where nopCommerce needs a non-empty name.</summary>
    public static string OrDash(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
}
