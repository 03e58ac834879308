// Stand-in for nopCommerce's Nop.Core.Domain.Media videos, written from the plug-in's calls.
namespace Nop.Core.Domain.Media;

public partial class Video : BaseEntity
{
    public string VideoUrl { get; set; }
}
