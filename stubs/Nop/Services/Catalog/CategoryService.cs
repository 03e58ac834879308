// Stand-in for nopCommerce's Nop.Services.Catalog categories, written from the plug-in's calls.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface ICategoryService
{
    Task<Category> GetCategoryByIdAsync(int categoryId);
    Task<IList<Category>> GetAllCategoriesByParentCategoryIdAsync(int parentCategoryId, bool showHidden = false);
    Task<IPagedList<Category>> GetAllCategoriesAsync(string categoryName, int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
    Task InsertCategoryAsync(Category category);
    Task UpdateCategoryAsync(Category category);
    Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);
    Task InsertProductCategoryAsync(ProductCategory productCategory);
    Task UpdateProductCategoryAsync(ProductCategory productCategory);
}

public partial class CategoryService : ICategoryService
{
    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<ProductCategory> _productCategoryRepository;
    protected readonly IRepository<DiscountCategoryMapping> _discountCategoryMappingRepository;

    public CategoryService(IRepository<Category> categoryRepository, IRepository<ProductCategory> productCategoryRepository,
        IRepository<DiscountCategoryMapping> discountCategoryMappingRepository)
    {
        _discountCategoryMappingRepository = discountCategoryMappingRepository;
        _categoryRepository = categoryRepository;
        _productCategoryRepository = productCategoryRepository;
    }

    public virtual async Task<Category> GetCategoryByIdAsync(int categoryId) => await _categoryRepository.GetByIdAsync(categoryId);

    /// <summary>
    /// Categories are filtered here only by their deleted and published flags; when hidden ones are
    /// excluded, nopCommerce also applies ACL and store mappings.
    /// </summary>
    public virtual async Task<IList<Category>> GetAllCategoriesByParentCategoryIdAsync(int parentCategoryId, bool showHidden = false) =>
        await _categoryRepository.GetAllAsync(query => query
            .Where(category => category.ParentCategoryId == parentCategoryId && !category.Deleted && (showHidden || category.Published))
            .OrderBy(category => category.DisplayOrder).ThenBy(category => category.Id));

    /// <summary>Categories whose name contains the text; store mappings are not checked (storeId is ignored).</summary>
    public virtual async Task<IPagedList<Category>> GetAllCategoriesAsync(string categoryName, int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false) =>
        await _categoryRepository.Table
            .Where(category => !category.Deleted && (showHidden || category.Published) && (string.IsNullOrEmpty(categoryName) || category.Name.Contains(categoryName)))
            .OrderBy(category => category.ParentCategoryId).ThenBy(category => category.DisplayOrder).ThenBy(category => category.Id)
            .ToPagedListAsync(pageIndex, pageSize);

    public virtual async Task InsertCategoryAsync(Category category) => await _categoryRepository.InsertAsync(category);

    public virtual async Task UpdateCategoryAsync(Category category) => await _categoryRepository.UpdateAsync(category);

    /// <summary>
    /// As with the category lists, ACL and store mappings are not applied to these links, unlike
    /// nopCommerce when hidden categories are excluded.
    /// </summary>
    public virtual async Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false) =>
        await (from productCategory in _productCategoryRepository.Table
               join category in _categoryRepository.Table on productCategory.CategoryId equals category.Id
               where productCategory.ProductId == productId && !category.Deleted && (showHidden || category.Published)
               orderby productCategory.DisplayOrder, productCategory.Id
               select productCategory).ToListAsync();

    public virtual async Task InsertProductCategoryAsync(ProductCategory productCategory) => await _productCategoryRepository.InsertAsync(productCategory);

    public virtual async Task UpdateProductCategoryAsync(ProductCategory productCategory) => await _productCategoryRepository.UpdateAsync(productCategory);
}

public partial interface ICategoryTemplateService
{
    Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync();
}

public partial class CategoryTemplateService : ICategoryTemplateService
{
    protected readonly IRepository<CategoryTemplate> _categoryTemplateRepository;

    public CategoryTemplateService(IRepository<CategoryTemplate> categoryTemplateRepository)
    {
        _categoryTemplateRepository = categoryTemplateRepository;
    }

    public virtual async Task<IList<CategoryTemplate>> GetAllCategoryTemplatesAsync() =>
        await _categoryTemplateRepository.GetAllAsync(query => query.OrderBy(template => template.Id));
}
