using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

/// <summary>Reads and builds Shopify global ids (<c>gid://shopify/{Type}/{id}</c>).</summary>
public static class ShopifyGid
{
    private const string Prefix = "gid://shopify/";

    /// <summary>Trims a gid; strings that are not gids (handles, synthetic keys) are returned unchanged.</summary>
    public static string Normalize(string gid) => string.IsNullOrWhiteSpace(gid) ? null : gid.Trim();

    /// <summary>The type segment of a gid, e.g. "ProductVariant"; null for a string that is not a gid.</summary>
    public static string TypeName(string gid)
    {
        if (gid?.StartsWith(Prefix, StringComparison.Ordinal) != true)
            return null;

        var rest = gid[Prefix.Length..];
        var slash = rest.IndexOf('/');
        return slash > 0 ? rest[..slash] : rest;
    }

    /// <summary>The numeric id of a gid; 0 when it has none.</summary>
    public static long LegacyId(string gid)
    {
        if (string.IsNullOrEmpty(gid))
            return 0;

        var value = gid.Split('?')[0];
        return long.TryParse(value[(value.LastIndexOf('/') + 1)..], out var id) ? id : 0;
    }

    public static string For(string typeName, long legacyId) => $"{Prefix}{typeName}/{legacyId}";

    /// <summary>Classifies a record by its gid's type; metafields by their parent's type.</summary>
    public static ShopifyEntityType ToEntityType(string gid, string parentGid, ShopifyEntityType fallback) => TypeName(gid) switch
    {
        "Location" => ShopifyEntityType.Location,
        "Collection" => ShopifyEntityType.Collection,
        "Product" => ShopifyEntityType.Product,
        ShopifyGidTypes.ProductVariant => ShopifyEntityType.ProductVariant,
        "ProductOption" => ShopifyEntityType.ProductOption,
        "ProductOptionValue" => ShopifyEntityType.ProductOptionValue,
        "MediaImage" or "Video" or "ExternalVideo" or "Model3d" => ShopifyEntityType.ProductMedia,
        "InventoryItem" => ShopifyEntityType.InventoryItem,
        "InventoryLevel" => ShopifyEntityType.InventoryLevel,
        "Metafield" => TypeName(parentGid) == "Order" ? ShopifyEntityType.OrderMetafield : ShopifyEntityType.ProductMetafield,
        "Customer" => ShopifyEntityType.Customer,
        "MailingAddress" => ShopifyEntityType.CustomerAddress,
        "DiscountCodeNode" or "DiscountAutomaticNode" => ShopifyEntityType.Discount,
        "DiscountRedeemCode" => ShopifyEntityType.DiscountCode,
        "GiftCard" => ShopifyEntityType.GiftCard,
        "Order" => ShopifyEntityType.Order,
        "LineItem" => ShopifyEntityType.OrderLineItem,
        "ShippingLine" => ShopifyEntityType.OrderShippingLine,
        "Fulfillment" or "FulfillmentLineItem" => ShopifyEntityType.OrderFulfillment,
        "Refund" => ShopifyEntityType.OrderRefund,
        "OrderTransaction" => ShopifyEntityType.OrderTransaction,
        "Page" => ShopifyEntityType.Page,
        "Blog" => ShopifyEntityType.Blog,
        "Article" => ShopifyEntityType.Article,
        "Comment" => ShopifyEntityType.Comment,
        "ShopPolicy" => ShopifyEntityType.Policy,
        "Menu" => ShopifyEntityType.Menu,
        "UrlRedirect" => ShopifyEntityType.UrlRedirect,
        _ => fallback
    };
}

/// <summary>Type names of Shopify gids.</summary>
public static class ShopifyGidTypes
{
    public const string ProductVariant = "ProductVariant";
}
