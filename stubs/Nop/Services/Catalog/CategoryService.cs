// Stand-in for nopCommerce's Nop.Services.Catalog categories, written from the plug-in's calls.
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface ICategoryService
{
    Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);
}

public partial class CategoryService : ICategoryService
{
    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<ProductCategory> _productCategoryRepository;

    public CategoryService(IRepository<Category> categoryRepository, IRepository<ProductCategory> productCategoryRepository)
    {
        _categoryRepository = categoryRepository;
        _productCategoryRepository = productCategoryRepository;
    }

    public virtual async Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false) =>
        await (from productCategory in _productCategoryRepository.Table
               join category in _categoryRepository.Table on productCategory.CategoryId equals category.Id
               where productCategory.ProductId == productId && !category.Deleted && (showHidden || category.Published)
               orderby productCategory.DisplayOrder, productCategory.Id
               select productCategory).ToListAsync();
}
