// Stand-in for nopCommerce's Nop.Services.Catalog: the look-ups the plug-in's translation step uses.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface ICategoryService
{
    Task<Category> GetCategoryByIdAsync(int categoryId);
}

public partial class CategoryService
{
    public virtual async Task<Category> GetCategoryByIdAsync(int categoryId) => await _categoryRepository.GetByIdAsync(categoryId);
}

public partial interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
}

public partial class ProductService : IProductService
{
    protected readonly IRepository<Product> _productRepository;

    public ProductService(IRepository<Product> productRepository)
    {
        _productRepository = productRepository;
    }

    public virtual async Task<Product> GetProductByIdAsync(int productId) => await _productRepository.GetByIdAsync(productId);
}

public partial interface IProductAttributeService
{
    Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
    Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId);
    Task<ProductAttributeValue> GetProductAttributeValueByIdAsync(int productAttributeValueId);
}

public partial class ProductAttributeService : IProductAttributeService
{
    protected readonly IRepository<ProductAttribute> _productAttributeRepository;
    protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
    protected readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;

    public ProductAttributeService(IRepository<ProductAttribute> productAttributeRepository,
        IRepository<ProductAttributeMapping> productAttributeMappingRepository,
        IRepository<ProductAttributeValue> productAttributeValueRepository)
    {
        _productAttributeRepository = productAttributeRepository;
        _productAttributeMappingRepository = productAttributeMappingRepository;
        _productAttributeValueRepository = productAttributeValueRepository;
    }

    public virtual async Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => await _productAttributeRepository.GetByIdAsync(productAttributeId);

    public virtual async Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId) => await _productAttributeMappingRepository.GetByIdAsync(productAttributeMappingId);

    public virtual async Task<ProductAttributeValue> GetProductAttributeValueByIdAsync(int productAttributeValueId) => await _productAttributeValueRepository.GetByIdAsync(productAttributeValueId);
}
