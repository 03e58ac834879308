// Stand-in for nopCommerce's Nop.Services.Vendors, written from the plug-in's calls.
using Nop.Core;
using Nop.Core.Domain.Vendors;
using Nop.Data;

namespace Nop.Services.Vendors;

public partial interface IVendorService
{
    Task<Vendor> GetVendorByIdAsync(int vendorId);
    Task<IPagedList<Vendor>> GetAllVendorsAsync(string name = "", string email = "", int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
    Task InsertVendorAsync(Vendor vendor);
}

public partial class VendorService : IVendorService
{
    protected readonly IRepository<Vendor> _vendorRepository;

    public VendorService(IRepository<Vendor> vendorRepository)
    {
        _vendorRepository = vendorRepository;
    }

    public virtual async Task<Vendor> GetVendorByIdAsync(int vendorId) => await _vendorRepository.GetByIdAsync(vendorId);

    /// <summary>Vendors whose name and e-mail contain the texts.</summary>
    public virtual async Task<IPagedList<Vendor>> GetAllVendorsAsync(string name = "", string email = "", int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false) =>
        await _vendorRepository.Table
            .Where(vendor => !vendor.Deleted && (showHidden || vendor.Active)
                && (string.IsNullOrEmpty(name) || vendor.Name.Contains(name)) && (string.IsNullOrEmpty(email) || vendor.Email.Contains(email)))
            .OrderBy(vendor => vendor.Name).ThenBy(vendor => vendor.Id)
            .ToPagedListAsync(pageIndex, pageSize);

    public virtual async Task InsertVendorAsync(Vendor vendor) => await _vendorRepository.InsertAsync(vendor);
}
