// Stand-in for nopCommerce's Nop.Core.Domain.Vendors, written from the plug-in's calls.
using Nop.Core.Configuration;
using Nop.Core.Domain.Seo;

namespace Nop.Core.Domain.Vendors;

public partial class Vendor : BaseEntity, ISlugSupported
{
    public string Name { get; set; }
    public string Email { get; set; }
    public string Description { get; set; }
    public string AdminComment { get; set; }
    public bool Active { get; set; }
    /// <summary>
    /// nopCommerce's Vendor implements ISoftDeletedEntity; this stub's does not.
    /// </summary>
    public bool Deleted { get; set; }
    public int PageSize { get; set; }
    public bool AllowCustomersToSelectPageSize { get; set; }
    public string PageSizeOptions { get; set; }
}

public partial class VendorSettings : ISettings
{
    public string DefaultVendorPageSizeOptions { get; set; }
}
