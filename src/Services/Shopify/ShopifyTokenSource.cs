/*
 * Defines the two access modes; an unset value defaults to ClientCredentials.
 */
namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify
{
    public enum ShopifyTokenSource
    {
        ClientCredentials,
        AccessToken
    }
}
