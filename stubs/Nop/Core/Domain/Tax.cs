// Stand-in for nopCommerce's Nop.Core.Domain.Tax, written from the plug-in's calls.
namespace Nop.Core.Domain.Tax;

public partial class TaxCategory : BaseEntity
{
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
}
