/*
 * Attaches a staged product's Shopify media to a nopCommerce product. Images are downloaded only
 * when new or when their URL changed, are linked with the featured image first, and can optionally
 * be removed when they no longer appear in Shopify. External and hosted videos become video links,
 * while 3D models are skipped. The returned dictionary of media gid to picture id is what the
 * loader passes on to variant mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    protected async Task<IDictionary<string, int>> SaveMediaAsync(MigrationContext context, Product product, JsonElement json, IList<MigrationStaging> mediaRows)
    {
        var settings = context.Settings;
        // Media gid to picture id, filled both by reused pictures and by new downloads.
        var pictures = new Dictionary<string, int>(StringComparer.Ordinal);
        var featured = ShopifyJson.Str(json, "featuredMedia.id");
        var media = mediaRows.Select(row => (row, json: ShopifyJson.Parse(row.Json))).ToList();
        // The gids of all staged media, used below to decide whether a mapped picture is gone from
        // Shopify.
        var shopifyMediaGids = media.Select(item => item.row.ShopifyGid).ToHashSet(StringComparer.Ordinal);
        var images = new List<(MigrationStaging Staging, JsonElement Json, string Url, MigrationMap? Map)>();

        // An image is media whose content type is IMAGE or whose gid type is MediaImage; it must
        // have a URL and a width other than "0".
        foreach (var item in media.Where(item => ShopifyJson.Str(item.json, "mediaContentType") == "IMAGE" || ShopifyGid.TypeName(item.row.ShopifyGid) == "MediaImage"))
        {
            var url = ShopifyJson.Str(item.json, "image.url");
            var width = ShopifyJson.Str(item.json, "image.width");
            if (!string.IsNullOrEmpty(url) && width != "0")
                images.Add((item.row, item.json, url!, await _services.MapService.GetAsync(context.StoreId, item.row.ShopifyGid)));
        }

        var existingPictures = await _productService.GetProductPicturesByProductIdAsync(product.Id);
        // The whole picture block runs only when downloading is enabled and at least one image
        // qualifies; otherwise existing pictures are left untouched.
        if (settings.DownloadImages && images.Any())
        {
            var toDownload = new List<string>();
            foreach (var image in images)
            {
                var picture = image.Map == null ? null : await _services.PictureService.GetPictureByIdAsync(image.Map.NopEntityId);
                // A picture is reused only when it still exists and the URL stored in its map's
                // ExtraJson equals the current URL; anything else is downloaded again.
                if (picture == null || image.Map!.ExtraJson != image.Url)
                    toDownload.Add(image.Url);
                else
                    pictures[image.Staging.ShopifyGid] = picture.Id;
            }

            // Downloads are keyed by URL.
            var downloads = toDownload.Any() ? await DownloadImagesAsync(context, toDownload) : new Dictionary<string, (byte[]? Data, string? MimeType, string? Error)>();
            var order = 1;
            foreach (var image in images)
            {
                // The featured image gets 0 and the rest 1, 2, ... in staging order; e.g. X, F
                // (featured), Y gives X 1, F 0, Y 2.
                var displayOrder = image.Staging.ShopifyGid == featured ? 0 : order++;
                // Alt text falls back from altText to alt to the product name, flattened to a
                // single line.
                var alt = HtmlHelper.SingleLine(ShopifyJson.Str(image.Json, "altText") ?? ShopifyJson.Str(image.Json, "alt") ?? product.Name);
                if (!pictures.TryGetValue(image.Staging.ShopifyGid, out var pictureId))
                {
                    // A URL missing from the downloads counts as not attempted.
                    var download = downloads.TryGetValue(image.Url, out var item) ? item : (null, null, "Download was not attempted.");
                    if (download.Data == null)
                    {
                        await WarnAsync(context, $"Product image {image.Url} was not attached to {product.Name}: {download.Error}", ShopifyEntityType.ProductMedia, image.Staging.ShopifyGid, product.Id);
                        continue;
                    }
                    Picture picture;
                    try
                    {
                        // A mapped picture that still exists is updated in place, keeping its id;
                        // otherwise a new picture is inserted. Alt and title are both cut to 500
                        // characters.
                        var existingPicture = image.Map == null ? null : await _services.PictureService.GetPictureByIdAsync(image.Map.NopEntityId);
                        picture = existingPicture == null
                            ? await InsertPictureAsync(download.Data, download.MimeType, product.Name, alt)
                            : await _services.PictureService.UpdatePictureAsync(existingPicture.Id, download.Data, download.MimeType, await _services.PictureService.GetPictureSeNameAsync(product.Name), CommonHelper.EnsureMaximumLength(alt, 500), CommonHelper.EnsureMaximumLength(alt, 500), true, true);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // Any error except cancellation only warns and skips this image;
                        // cancellation is passed on.
                        await WarnAsync(context, $"Product image {image.Url} was not attached to {product.Name}: {exception.Message}", ShopifyEntityType.ProductMedia, image.Staging.ShopifyGid, product.Id);
                        continue;
                    }
                    pictureId = picture.Id;
                    pictures[image.Staging.ShopifyGid] = pictureId;
                    // The map keeps the URL in extraJson, which the reuse check above compares on
                    // the next run.
                    await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductMedia, image.Staging.ShopifyGid, "MediaImage", pictureId, context.Run.Id, true, parentNopEntityId: product.Id, extraJson: image.Url);
                }

                // The product-picture link is created, or its display order is corrected.
                var productPicture = existingPictures.FirstOrDefault(item => item.PictureId == pictureId);
                if (productPicture == null)
                    await _productService.InsertProductPictureAsync(new ProductPicture() { ProductId = product.Id, PictureId = pictureId, DisplayOrder = displayOrder });
                else if (productPicture.DisplayOrder != displayOrder)
                {
                    productPicture.DisplayOrder = displayOrder;
                    await _productService.UpdateProductPictureAsync(productPicture);
                }
            }
            if (settings.RemoveMissingPictures)
            {
                // A link is removed only when its picture is not in this run's set, is mapped as
                // media of this product, and its gid is no longer staged; pictures without such a
                // map are kept.
                var current = pictures.Values.ToHashSet();
                foreach (var productPicture in existingPictures.Where(item => !current.Contains(item.PictureId)))
                {
                    var pictureMap = await _services.MapService.GetByNopIdAsync(context.StoreId, ShopifyEntityType.ProductMedia, productPicture.PictureId, "MediaImage");
                    if (pictureMap?.ParentNopEntityId == product.Id && !shopifyMediaGids.Contains(pictureMap.ShopifyGid))
                    {
                        await _productService.DeleteProductPictureAsync(productPicture);
                        var picture = await _services.PictureService.GetPictureByIdAsync(productPicture.PictureId);
                        if (picture != null) await _services.PictureService.DeletePictureAsync(picture);
                        await _services.MapService.DeleteAsync(pictureMap);
                    }
                }
            }
        }

        // New videos are appended after the existing ones.
        var existingVideos = await _productService.GetProductVideosByProductIdAsync(product.Id);
        var videoOrder = existingVideos.Count;
        foreach (var item in media)
        {
            var staging = item.row;
            var element = item.json;
            // The type comes from mediaContentType or, when that is missing, from the gid type, so
            // both naming forms are checked.
            var type = ShopifyJson.Str(element, "mediaContentType") ?? ShopifyGid.TypeName(staging.ShopifyGid);
            string? videoUrl = null;
            if (type == "EXTERNAL_VIDEO" || type == "ExternalVideo")
                videoUrl = ShopifyJson.Str(element, "originUrl") ?? ShopifyJson.Str(element, "embedUrl");
            else if (type == "VIDEO" || type == "Video")
            {
                if (!settings.ImportHostedVideosAsLinks)
                {
                    await WarnAsync(context, "Hosted product video was skipped for " + product.Name, ShopifyEntityType.ProductMedia, staging.ShopifyGid, product.Id);
                    continue;
                }
                // A hosted video is linked through the URL of its first source.
                videoUrl = ShopifyJson.Str(ShopifyJson.Arr(element, "sources").FirstOrDefault(), "url");
            }
            else if (type == "MODEL_3D" || type == "Model3d")
            {
                await LogAsync(context, MigrationLogLevel.Info, "Skipped 3D model for " + product.Name, entityType: ShopifyEntityType.ProductMedia, shopifyGid: staging.ShopifyGid, nopEntityId: product.Id);
                continue;
            }

            // Images and unknown types have no video URL and are skipped here.
            if (string.IsNullOrWhiteSpace(videoUrl)) continue;
            var videoMap = await _services.MapService.GetAsync(context.StoreId, staging.ShopifyGid);
            // A video is inserted only when it has no map or its mapped video is not linked to
            // this product; existing videos are not updated when their URL changes.
            if (videoMap == null || !existingVideos.Any(productVideo => productVideo.VideoId == videoMap.NopEntityId))
            {
                var video = await _videoService.InsertVideoAsync(new Video { VideoUrl = videoUrl });
                await _productService.InsertProductVideoAsync(new ProductVideo { ProductId = product.Id, VideoId = video.Id, DisplayOrder = videoOrder++ });
                await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductMedia, staging.ShopifyGid, "Video", video.Id, context.Run.Id, true, parentNopEntityId: product.Id, extraJson: videoUrl);
            }
        }
        return pictures;
    }
}
