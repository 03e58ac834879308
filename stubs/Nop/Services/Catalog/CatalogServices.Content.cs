// Stand-in for nopCommerce's Nop.Services.Catalog: the look-ups the plug-in's translation step uses.
using Nop.Core.Domain.Catalog;

namespace Nop.Services.Catalog;

public partial interface IProductAttributeService
{
    Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
    Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId);
    Task<ProductAttributeValue> GetProductAttributeValueByIdAsync(int productAttributeValueId);
}

public partial class ProductAttributeService
{
    public virtual async Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => await _productAttributeRepository.GetByIdAsync(productAttributeId);

    public virtual async Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId) => await _productAttributeMappingRepository.GetByIdAsync(productAttributeMappingId);

    public virtual async Task<ProductAttributeValue> GetProductAttributeValueByIdAsync(int productAttributeValueId) => await _productAttributeValueRepository.GetByIdAsync(productAttributeValueId);
}
