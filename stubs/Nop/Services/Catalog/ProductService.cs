// Stand-in for nopCommerce's Nop.Services.Catalog products, written from the plug-in's calls.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Discounts;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);
    Task<Product> GetProductBySkuAsync(string sku);
    Task InsertProductAsync(Product product);
    Task UpdateProductAsync(Product product);
    Task<IList<ProductPicture>> GetProductPicturesByProductIdAsync(int productId);
    Task InsertProductPictureAsync(ProductPicture productPicture);
    Task UpdateProductPictureAsync(ProductPicture productPicture);
    Task DeleteProductPictureAsync(ProductPicture productPicture);
    Task<IList<ProductVideo>> GetProductVideosByProductIdAsync(int productId);
    Task InsertProductVideoAsync(ProductVideo productVideo);
    Task DeleteProductVideoAsync(ProductVideo productVideo);
    Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId);
    Task InsertProductWarehouseInventoryAsync(ProductWarehouseInventory productWarehouseInventory);
    Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory productWarehouseInventory);
    Task DeleteProductWarehouseInventoryAsync(ProductWarehouseInventory productWarehouseInventory);
    Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId = 0, string message = "", int? combinationId = null);
}

public partial class ProductService : IProductService
{
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductPicture> _productPictureRepository;
    protected readonly IRepository<ProductVideo> _productVideoRepository;
    protected readonly IRepository<ProductWarehouseInventory> _productWarehouseInventoryRepository;
    protected readonly IRepository<StockQuantityHistory> _stockQuantityHistoryRepository;
    protected readonly IRepository<DiscountProductMapping> _discountProductMappingRepository;

    public ProductService(IRepository<Product> productRepository,
        IRepository<ProductPicture> productPictureRepository,
        IRepository<ProductVideo> productVideoRepository,
        IRepository<ProductWarehouseInventory> productWarehouseInventoryRepository,
        IRepository<StockQuantityHistory> stockQuantityHistoryRepository,
        IRepository<DiscountProductMapping> discountProductMappingRepository)
    {
        _discountProductMappingRepository = discountProductMappingRepository;
        _productRepository = productRepository;
        _productPictureRepository = productPictureRepository;
        _productVideoRepository = productVideoRepository;
        _productWarehouseInventoryRepository = productWarehouseInventoryRepository;
        _stockQuantityHistoryRepository = stockQuantityHistoryRepository;
    }

    public virtual async Task<Product> GetProductByIdAsync(int productId) => await _productRepository.GetByIdAsync(productId);

    public virtual async Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;

        sku = sku.Trim();
        return await _productRepository.Table.OrderBy(product => product.Id).FirstOrDefaultAsync(product => !product.Deleted && product.Sku == sku);
    }

    public virtual async Task InsertProductAsync(Product product) => await _productRepository.InsertAsync(product);

    public virtual async Task UpdateProductAsync(Product product) => await _productRepository.UpdateAsync(product);

    public virtual async Task<IList<ProductPicture>> GetProductPicturesByProductIdAsync(int productId) =>
        await _productPictureRepository.GetAllAsync(query => query.Where(item => item.ProductId == productId).OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id));

    public virtual async Task InsertProductPictureAsync(ProductPicture productPicture) => await _productPictureRepository.InsertAsync(productPicture);

    public virtual async Task UpdateProductPictureAsync(ProductPicture productPicture) => await _productPictureRepository.UpdateAsync(productPicture);

    public virtual async Task DeleteProductPictureAsync(ProductPicture productPicture) => await _productPictureRepository.DeleteAsync(productPicture);

    public virtual async Task<IList<ProductVideo>> GetProductVideosByProductIdAsync(int productId) =>
        await _productVideoRepository.GetAllAsync(query => query.Where(item => item.ProductId == productId).OrderBy(item => item.DisplayOrder).ThenBy(item => item.Id));

    public virtual async Task InsertProductVideoAsync(ProductVideo productVideo) => await _productVideoRepository.InsertAsync(productVideo);

    public virtual async Task DeleteProductVideoAsync(ProductVideo productVideo) => await _productVideoRepository.DeleteAsync(productVideo);

    public virtual async Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId) =>
        await _productWarehouseInventoryRepository.GetAllAsync(query => query.Where(item => item.ProductId == productId).OrderBy(item => item.Id));

    public virtual async Task InsertProductWarehouseInventoryAsync(ProductWarehouseInventory productWarehouseInventory) =>
        await _productWarehouseInventoryRepository.InsertAsync(productWarehouseInventory);

    public virtual async Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory productWarehouseInventory) =>
        await _productWarehouseInventoryRepository.UpdateAsync(productWarehouseInventory);

    public virtual async Task DeleteProductWarehouseInventoryAsync(ProductWarehouseInventory productWarehouseInventory) =>
        await _productWarehouseInventoryRepository.DeleteAsync(productWarehouseInventory);

    public virtual async Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId = 0, string message = "", int? combinationId = null)
    {
        if (quantityAdjustment == 0)
            return;

        await _stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
        {
            ProductId = product.Id,
            CombinationId = combinationId,
            WarehouseId = warehouseId > 0 ? warehouseId : null,
            QuantityAdjustment = quantityAdjustment,
            StockQuantity = stockQuantity,
            Message = message,
            CreatedOnUtc = DateTime.UtcNow
        });
    }
}

public partial interface IProductTemplateService
{
    Task<IList<ProductTemplate>> GetAllProductTemplatesAsync();
}

public partial class ProductTemplateService : IProductTemplateService
{
    protected readonly IRepository<ProductTemplate> _productTemplateRepository;

    public ProductTemplateService(IRepository<ProductTemplate> productTemplateRepository)
    {
        _productTemplateRepository = productTemplateRepository;
    }

    public virtual async Task<IList<ProductTemplate>> GetAllProductTemplatesAsync() =>
        await _productTemplateRepository.GetAllAsync(query => query.OrderBy(template => template.Id));
}

public partial interface IProductTagService
{
    Task UpdateProductTagsAsync(Product product, string[] productTags);
}

/// <summary>Product tags: one tag row per name, linked to products.</summary>
public partial class ProductTagService : IProductTagService
{
    protected readonly IRepository<ProductTag> _productTagRepository;
    protected readonly IRepository<ProductTagProductMapping> _productTagMappingRepository;

    public ProductTagService(IRepository<ProductTag> productTagRepository, IRepository<ProductTagProductMapping> productTagMappingRepository)
    {
        _productTagRepository = productTagRepository;
        _productTagMappingRepository = productTagMappingRepository;
    }

    public virtual async Task UpdateProductTagsAsync(Product product, string[] productTags)
    {
        var names = productTags.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var mappings = await _productTagMappingRepository.GetAllAsync(query => query.Where(mapping => mapping.ProductId == product.Id));
        var tagIds = mappings.Select(mapping => mapping.ProductTagId).ToList();
        var tags = await _productTagRepository.GetAllAsync(query => query.Where(tag => tagIds.Contains(tag.Id)));

        foreach (var mapping in mappings.Where(mapping => !names.Contains(tags.FirstOrDefault(tag => tag.Id == mapping.ProductTagId)?.Name, StringComparer.OrdinalIgnoreCase)))
            await _productTagMappingRepository.DeleteAsync(mapping);

        foreach (var name in names.Where(name => !tags.Any(tag => string.Equals(tag.Name, name, StringComparison.OrdinalIgnoreCase))))
        {
            var lowered = name.ToLower();
            var tag = await _productTagRepository.Table.FirstOrDefaultAsync(item => item.Name.ToLower() == lowered);
            // A tag created here gets no search engine friendly name; nopCommerce also saves a URL
            // slug for each tag it creates.
            if (tag == null)
                await _productTagRepository.InsertAsync(tag = new ProductTag { Name = name });

            await _productTagMappingRepository.InsertAsync(new ProductTagProductMapping { ProductId = product.Id, ProductTagId = tag.Id });
        }
    }
}
