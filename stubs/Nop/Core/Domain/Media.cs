// Stand-in for nopCommerce's Nop.Core.Domain.Media, written from the plug-in's calls.
namespace Nop.Core.Domain.Media;

public partial class Picture : BaseEntity
{
    public string MimeType { get; set; }
    public string SeoFilename { get; set; }
    public string AltAttribute { get; set; }
    public string TitleAttribute { get; set; }
    public bool IsNew { get; set; }
}

public partial class PictureBinary : BaseEntity
{
    public int PictureId { get; set; }
    public byte[] BinaryData { get; set; }
}
