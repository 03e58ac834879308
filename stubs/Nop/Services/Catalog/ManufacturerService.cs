// Stand-in for nopCommerce's Nop.Services.Catalog manufacturers, written from the plug-in's calls.
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IManufacturerService
{
    Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
    Task<IPagedList<Manufacturer>> GetAllManufacturersAsync(string manufacturerName = "", int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false);
    Task InsertManufacturerAsync(Manufacturer manufacturer);
    Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
    Task InsertProductManufacturerAsync(ProductManufacturer productManufacturer);
}

public partial class ManufacturerService : IManufacturerService
{
    protected readonly IRepository<Manufacturer> _manufacturerRepository;
    protected readonly IRepository<ProductManufacturer> _productManufacturerRepository;

    public ManufacturerService(IRepository<Manufacturer> manufacturerRepository, IRepository<ProductManufacturer> productManufacturerRepository)
    {
        _manufacturerRepository = manufacturerRepository;
        _productManufacturerRepository = productManufacturerRepository;
    }

    public virtual async Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => await _manufacturerRepository.GetByIdAsync(manufacturerId);

    /// <summary>Manufacturers whose name contains the text; store mappings are not checked (storeId is ignored).</summary>
    public virtual async Task<IPagedList<Manufacturer>> GetAllManufacturersAsync(string manufacturerName = "", int storeId = 0, int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false) =>
        await _manufacturerRepository.Table
            .Where(manufacturer => !manufacturer.Deleted && (showHidden || manufacturer.Published) && (string.IsNullOrEmpty(manufacturerName) || manufacturer.Name.Contains(manufacturerName)))
            .OrderBy(manufacturer => manufacturer.Name).ThenBy(manufacturer => manufacturer.Id)
            .ToPagedListAsync(pageIndex, pageSize);

    public virtual async Task InsertManufacturerAsync(Manufacturer manufacturer) => await _manufacturerRepository.InsertAsync(manufacturer);

    /// <summary>
    /// Links are filtered only by the manufacturer's deleted and published flags; when hidden ones
    /// are excluded, nopCommerce also applies ACL and store mappings.
    /// </summary>
    public virtual async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false) =>
        await (from productManufacturer in _productManufacturerRepository.Table
               join manufacturer in _manufacturerRepository.Table on productManufacturer.ManufacturerId equals manufacturer.Id
               where productManufacturer.ProductId == productId && !manufacturer.Deleted && (showHidden || manufacturer.Published)
               orderby productManufacturer.DisplayOrder, productManufacturer.Id
               select productManufacturer).ToListAsync();

    public virtual async Task InsertProductManufacturerAsync(ProductManufacturer productManufacturer) => await _productManufacturerRepository.InsertAsync(productManufacturer);
}

public partial interface IManufacturerTemplateService
{
    Task<IList<ManufacturerTemplate>> GetAllManufacturerTemplatesAsync();
}

public partial class ManufacturerTemplateService : IManufacturerTemplateService
{
    protected readonly IRepository<ManufacturerTemplate> _manufacturerTemplateRepository;

    public ManufacturerTemplateService(IRepository<ManufacturerTemplate> manufacturerTemplateRepository)
    {
        _manufacturerTemplateRepository = manufacturerTemplateRepository;
    }

    public virtual async Task<IList<ManufacturerTemplate>> GetAllManufacturerTemplatesAsync() =>
        await _manufacturerTemplateRepository.GetAllAsync(query => query.OrderBy(template => template.Id));
}
