// Stand-in for nopCommerce's Nop.Services.Tax tax category service, written from the plug-in's calls.
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace Nop.Services.Tax;

public partial interface ITaxCategoryService
{
    Task<IList<TaxCategory>> GetAllTaxCategoriesAsync();
}

public partial class TaxCategoryService : ITaxCategoryService
{
    protected readonly IRepository<TaxCategory> _taxCategoryRepository;

    public TaxCategoryService(IRepository<TaxCategory> taxCategoryRepository)
    {
        _taxCategoryRepository = taxCategoryRepository;
    }

    public virtual async Task<IList<TaxCategory>> GetAllTaxCategoriesAsync() =>
        await _taxCategoryRepository.GetAllAsync(query => query.OrderBy(category => category.DisplayOrder).ThenBy(category => category.Id));
}
