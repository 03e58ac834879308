namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit;

/// <summary>
/// Option values of the settings page's lists
/// </summary>
public static class MigrationSettings
{
    /// <summary>Redirect status code: moved permanently</summary>
    public const string RedirectStatusCodeMoved = "301";

    /// <summary>Redirect status code: found (temporary)</summary>
    public const string RedirectStatusCodeTemporary = "302";

    /// <summary>Shopify quantity name read as stock: out of stock at zero</summary>
    public const string StorefrontOutOfStockZero = "available";

    /// <summary>Shopify quantity name read as stock: out of stock below zero</summary>
    public const string StorefrontOutOfStockNegative = "on_hand";
}
