// Stand-in for nopCommerce's Nop.Services.Media videos and the picture update with its binary check flag, written from the plug-in's calls.
using Nop.Core.Domain.Media;
using Nop.Data;

namespace Nop.Services.Media;

public partial interface IVideoService
{
    Task<Video> InsertVideoAsync(Video video);
    Task<Video> GetVideoByIdAsync(int videoId);
    Task DeleteVideoAsync(Video video);
}

public partial class VideoService : IVideoService
{
    protected readonly IRepository<Video> _videoRepository;

    public VideoService(IRepository<Video> videoRepository)
    {
        _videoRepository = videoRepository;
    }

    public virtual async Task<Video> InsertVideoAsync(Video video)
    {
        await _videoRepository.InsertAsync(video);
        return video;
    }

    public virtual async Task<Video> GetVideoByIdAsync(int videoId) => await _videoRepository.GetByIdAsync(videoId);

    public virtual async Task DeleteVideoAsync(Video video) => await _videoRepository.DeleteAsync(video);
}

public partial interface IPictureService
{
    Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute, string titleAttribute, bool isNew, bool validateBinary);
}

public partial class PictureService
{
    /// <summary>Updates the picture; the binary is stored as given (no validation in the stand-in).</summary>
    public virtual Task<Picture> UpdatePictureAsync(int pictureId, byte[] pictureBinary, string mimeType, string seoFilename, string altAttribute, string titleAttribute, bool isNew, bool validateBinary) =>
        UpdatePictureAsync(pictureId, pictureBinary, mimeType, seoFilename, altAttribute, titleAttribute, isNew);
}
