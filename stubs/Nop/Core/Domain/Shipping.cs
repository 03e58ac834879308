// Stand-in for nopCommerce's Nop.Core.Domain.Shipping, written from the plug-in's calls.
namespace Nop.Core.Domain.Shipping;

public partial class Warehouse : BaseEntity
{
    public string Name { get; set; }
    public string AdminComment { get; set; }
    public int AddressId { get; set; }
}
