/*
 * Carries an access token with its granted scope, receipt time, optional expiry and source.
 */
namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;

public class ShopifyToken
{
    public string AccessToken { get; set; }
    public string Scope { get; set; }
    public DateTime ReceivedOnUtc { get; set; }
    public DateTime? ExpiresOnUtc { get; set; }
    public ShopifyTokenSource Source { get; set; }
}
