// Stand-in for nopCommerce's Nop.Services.Media, written from the plug-in's calls.
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Seo;

namespace Nop.Services.Media;

public partial interface IPictureService
{
    Task<Picture> GetPictureByIdAsync(int pictureId);
    Task<string> GetPictureSeNameAsync(string name);
    Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute = null, string titleAttribute = null, bool isNew = true);
    Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute = null, string titleAttribute = null, bool isNew = true);
    Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);
    Task DeletePictureAsync(Picture picture);
}

/// <summary>Pictures kept in the database with their binaries.</summary>
public partial class PictureService : IPictureService
{
    protected readonly IRepository<Picture> _pictureRepository;
    protected readonly IRepository<PictureBinary> _pictureBinaryRepository;

    public PictureService(IRepository<Picture> pictureRepository, IRepository<PictureBinary> pictureBinaryRepository)
    {
        _pictureRepository = pictureRepository;
        _pictureBinaryRepository = pictureBinaryRepository;
    }

    public virtual async Task<Picture> GetPictureByIdAsync(int pictureId) => await _pictureRepository.GetByIdAsync(pictureId);

    public virtual Task<string> GetPictureSeNameAsync(string name) => Task.FromResult(UrlRecordService.Slugify(name));

    /// <summary>
    /// The binary always goes to the database as given, with no resizing or validation. nopCommerce
    /// can resize the image and can keep it as a file instead.
    /// </summary>
    public virtual async Task<Picture> InsertPictureAsync(byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute = null, string titleAttribute = null, bool isNew = true)
    {
        var picture = new Picture { MimeType = mimeType, SeoFilename = seoFilename, AltAttribute = altAttribute, TitleAttribute = titleAttribute, IsNew = isNew };
        await _pictureRepository.InsertAsync(picture);
        await _pictureBinaryRepository.InsertAsync(new PictureBinary { PictureId = picture.Id, BinaryData = pictureBinary });
        return picture;
    }

    public virtual async Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute = null, string titleAttribute = null, bool isNew = true)
    {
        var picture = await GetPictureByIdAsync(pictureId);
        if (picture == null)
            return null;

        picture.MimeType = mimeType;
        picture.SeoFilename = seoFilename;
        picture.AltAttribute = altAttribute;
        picture.TitleAttribute = titleAttribute;
        picture.IsNew = isNew;
        await _pictureRepository.UpdateAsync(picture);

        await _pictureBinaryRepository.DeleteAsync(binary => binary.PictureId == pictureId);
        await _pictureBinaryRepository.InsertAsync(new PictureBinary { PictureId = pictureId, BinaryData = pictureBinary });
        return picture;
    }

    public virtual async Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null)
    {
        var picture = await GetPictureByIdAsync(pictureId);
        if (picture == null)
            return showDefaultPicture ? $"{storeLocation?.TrimEnd('/')}/images/default-image.png" : string.Empty;

        var extension = picture.MimeType?.Split('/').LastOrDefault()?.Replace("jpeg", "jpg") ?? "jpg";
        var size = targetSize > 0 ? $"_{targetSize}" : string.Empty;
        // Only the URL is built here, and no thumbnail file is written. nopCommerce creates the
        // resized thumbnail that the URL points to.
        return $"{storeLocation?.TrimEnd('/')}/images/thumbs/{picture.Id:0000000}_{picture.SeoFilename}{size}.{extension}";
    }

    public virtual async Task DeletePictureAsync(Picture picture)
    {
        await _pictureBinaryRepository.DeleteAsync(binary => binary.PictureId == picture.Id);
        await _pictureRepository.DeleteAsync(picture);
    }
}
