// Stand-in for nopCommerce's Nop.Core.Domain.Orders, written from the plug-in's calls.
namespace Nop.Core.Domain.Orders;

public partial class Order : BaseEntity
{
    public int CustomerId { get; set; }
    public bool Deleted { get; set; }
}
