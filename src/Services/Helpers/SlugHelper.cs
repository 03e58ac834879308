using Nop.Core;
using Nop.Core.Domain.Seo;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;

/// <summary>Builds nopCommerce slugs from Shopify handles and names.</summary>
public class SlugHelper
{
    protected readonly IUrlRecordService _urlRecordService;

    public SlugHelper(IUrlRecordService urlRecordService)
    {
        _urlRecordService = urlRecordService;
    }

    /// <summary>The slug form of a value, e.g. of a vendor or product type name.</summary>
    public virtual async Task<string> ToSlugAsync(string value) =>
        await _urlRecordService.GetSeNameAsync(value, true, false);

    /// <summary>Gives the entity an active slug made from the handle, or from the name when the handle is empty.</summary>
    public virtual async Task EnsureSlugAsync<T>(T entity, string preferredSlug, string name) where T : BaseEntity, ISlugSupported
    {
        var slug = await _urlRecordService.ValidateSeNameAsync(entity, preferredSlug, name, true);
        slug = CommonHelper.EnsureMaximumLength(slug, ShopifyMigrationDefaults.NewSlugMaxLength);
        await _urlRecordService.SaveSlugAsync(entity, slug, 0);
    }
}
