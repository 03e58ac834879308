// Stand-in for nopCommerce's Nop.Services.Common addresses, written from the plug-in's calls.
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public partial interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
    Task InsertAddressAsync(Address address);
    Task UpdateAddressAsync(Address address);
    Task DeleteAddressAsync(Address address);
}

public partial class AddressService : IAddressService
{
    protected readonly IRepository<Address> _addressRepository;

    public AddressService(IRepository<Address> addressRepository)
    {
        _addressRepository = addressRepository;
    }

    public virtual async Task<Address> GetAddressByIdAsync(int addressId) => await _addressRepository.GetByIdAsync(addressId);

    public virtual async Task InsertAddressAsync(Address address)
    {
        // nopCommerce also turns a zero CountryId and StateProvinceId into null; this stub keeps
        // them.
        if (address.CreatedOnUtc == default)
            address.CreatedOnUtc = DateTime.UtcNow;
        await _addressRepository.InsertAsync(address);
    }

    public virtual async Task UpdateAddressAsync(Address address) => await _addressRepository.UpdateAsync(address);

    public virtual async Task DeleteAddressAsync(Address address) => await _addressRepository.DeleteAsync(address);
}

