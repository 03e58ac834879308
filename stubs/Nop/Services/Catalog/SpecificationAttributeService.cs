// Stand-in for nopCommerce's Nop.Services.Catalog specification attributes, written from the plug-in's calls.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface ISpecificationAttributeService
{
    Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId);
    Task<IList<SpecificationAttribute>> GetSpecificationAttributesByNameAsync(string name, int pageIndex = 0, int pageSize = int.MaxValue);
    Task InsertSpecificationAttributeAsync(SpecificationAttribute specificationAttribute);
    Task DeleteSpecificationAttributeAsync(SpecificationAttribute specificationAttribute);
    Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsBySpecificationAttributeAsync(int specificationAttributeId);
    Task InsertSpecificationAttributeOptionAsync(SpecificationAttributeOption specificationAttributeOption);
    Task DeleteSpecificationAttributeOptionAsync(SpecificationAttributeOption specificationAttributeOption);
    Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0, bool? allowFiltering = null, bool? showOnProductPage = null, int? specificationAttributeGroupId = 0);
    Task InsertProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute);
    Task UpdateProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute);
    Task DeleteProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute);
}

public partial class SpecificationAttributeService : ISpecificationAttributeService
{
    protected readonly IRepository<SpecificationAttribute> _specificationAttributeRepository;
    protected readonly IRepository<SpecificationAttributeOption> _specificationAttributeOptionRepository;
    protected readonly IRepository<ProductSpecificationAttribute> _productSpecificationAttributeRepository;

    public SpecificationAttributeService(IRepository<SpecificationAttribute> specificationAttributeRepository,
        IRepository<SpecificationAttributeOption> specificationAttributeOptionRepository,
        IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository)
    {
        _specificationAttributeRepository = specificationAttributeRepository;
        _specificationAttributeOptionRepository = specificationAttributeOptionRepository;
        _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
    }

    public virtual async Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId) =>
        await _specificationAttributeRepository.GetByIdAsync(specificationAttributeId);

    /// <summary>Specification attributes whose name contains the text.</summary>
    public virtual async Task<IList<SpecificationAttribute>> GetSpecificationAttributesByNameAsync(string name, int pageIndex = 0, int pageSize = int.MaxValue) =>
        await _specificationAttributeRepository.Table.Where(attribute => string.IsNullOrEmpty(name) || attribute.Name.Contains(name))
            .OrderBy(attribute => attribute.DisplayOrder).ThenBy(attribute => attribute.Id).ToPagedListAsync(pageIndex, pageSize);

    public virtual async Task InsertSpecificationAttributeAsync(SpecificationAttribute specificationAttribute) =>
        await _specificationAttributeRepository.InsertAsync(specificationAttribute);

    /// <summary>Deletes the attribute with its options and their product values.</summary>
    public virtual async Task DeleteSpecificationAttributeAsync(SpecificationAttribute specificationAttribute)
    {
        foreach (var option in await GetSpecificationAttributeOptionsBySpecificationAttributeAsync(specificationAttribute.Id))
            await DeleteSpecificationAttributeOptionAsync(option);

        await _specificationAttributeRepository.DeleteAsync(specificationAttribute);
    }

    public virtual async Task<IList<SpecificationAttributeOption>> GetSpecificationAttributeOptionsBySpecificationAttributeAsync(int specificationAttributeId) =>
        await _specificationAttributeOptionRepository.GetAllAsync(query => query.Where(option => option.SpecificationAttributeId == specificationAttributeId)
            .OrderBy(option => option.DisplayOrder).ThenBy(option => option.Id));

    public virtual async Task InsertSpecificationAttributeOptionAsync(SpecificationAttributeOption specificationAttributeOption) =>
        await _specificationAttributeOptionRepository.InsertAsync(specificationAttributeOption);

    /// <summary>Deletes the option with its product values.</summary>
    public virtual async Task DeleteSpecificationAttributeOptionAsync(SpecificationAttributeOption specificationAttributeOption)
    {
        await _productSpecificationAttributeRepository.DeleteAsync(item => item.SpecificationAttributeOptionId == specificationAttributeOption.Id);
        await _specificationAttributeOptionRepository.DeleteAsync(specificationAttributeOption);
    }

    /// <summary>
    /// The stub ignores specificationAttributeGroupId, while nopCommerce uses it to filter by the
    /// specification attribute's group, so results here can include attributes from any group.
    /// </summary>
    public virtual async Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0, bool? allowFiltering = null, bool? showOnProductPage = null, int? specificationAttributeGroupId = 0) =>
        await _productSpecificationAttributeRepository.GetAllAsync(query => query
            .Where(item => (productId == 0 || item.ProductId == productId)
                && (specificationAttributeOptionId == 0 || item.SpecificationAttributeOptionId == specificationAttributeOptionId)
                && (allowFiltering == null || item.AllowFiltering == allowFiltering)
                && (showOnProductPage == null || item.ShowOnProductPage == showOnProductPage))
            .OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id));

    public virtual async Task InsertProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute) =>
        await _productSpecificationAttributeRepository.InsertAsync(productSpecificationAttribute);

    public virtual async Task UpdateProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute) =>
        await _productSpecificationAttributeRepository.UpdateAsync(productSpecificationAttribute);

    public virtual async Task DeleteProductSpecificationAttributeAsync(ProductSpecificationAttribute productSpecificationAttribute) =>
        await _productSpecificationAttributeRepository.DeleteAsync(productSpecificationAttribute);
}
