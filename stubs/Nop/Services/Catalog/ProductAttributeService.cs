// Stand-in for nopCommerce's Nop.Services.Catalog product attributes, written from the plug-in's calls.
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace Nop.Services.Catalog;

public partial interface IProductAttributeService
{
    Task<IPagedList<ProductAttribute>> GetAllProductAttributesAsync(string name = null, int pageIndex = 0, int pageSize = int.MaxValue);
    Task InsertProductAttributeAsync(ProductAttribute productAttribute);
    Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId);
    Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping);
    Task DeleteProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping);
    Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId);
    Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue);
    Task UpdateProductAttributeValueAsync(ProductAttributeValue productAttributeValue);
    Task DeleteProductAttributeValueAsync(ProductAttributeValue productAttributeValue);
    Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);
    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
    Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination);
    Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
    Task DeleteProductAttributeCombinationAsync(ProductAttributeCombination combination);
    Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int productAttributeCombinationId);
    Task InsertProductAttributeCombinationPictureAsync(ProductAttributeCombinationPicture productAttributeCombinationPicture);
}

public partial class ProductAttributeService : IProductAttributeService
{
    protected readonly IRepository<ProductAttribute> _productAttributeRepository;
    protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
    protected readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;
    protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
    protected readonly IRepository<ProductAttributeCombinationPicture> _productAttributeCombinationPictureRepository;

    public ProductAttributeService(IRepository<ProductAttribute> productAttributeRepository,
        IRepository<ProductAttributeMapping> productAttributeMappingRepository,
        IRepository<ProductAttributeValue> productAttributeValueRepository,
        IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
        IRepository<ProductAttributeCombinationPicture> productAttributeCombinationPictureRepository)
    {
        _productAttributeRepository = productAttributeRepository;
        _productAttributeMappingRepository = productAttributeMappingRepository;
        _productAttributeValueRepository = productAttributeValueRepository;
        _productAttributeCombinationRepository = productAttributeCombinationRepository;
        _productAttributeCombinationPictureRepository = productAttributeCombinationPictureRepository;
    }

    /// <summary>Product attributes, those whose name contains the text when one is given.</summary>
    public virtual async Task<IPagedList<ProductAttribute>> GetAllProductAttributesAsync(string name = null, int pageIndex = 0, int pageSize = int.MaxValue) =>
        await _productAttributeRepository.Table.Where(attribute => string.IsNullOrEmpty(name) || attribute.Name.Contains(name))
            .OrderBy(attribute => attribute.Name).ThenBy(attribute => attribute.Id).ToPagedListAsync(pageIndex, pageSize);

    public virtual async Task InsertProductAttributeAsync(ProductAttribute productAttribute) => await _productAttributeRepository.InsertAsync(productAttribute);

    public virtual async Task<IList<ProductAttributeMapping>> GetProductAttributeMappingsByProductIdAsync(int productId) =>
        await _productAttributeMappingRepository.GetAllAsync(query => query.Where(mapping => mapping.ProductId == productId).OrderBy(mapping => mapping.DisplayOrder).ThenBy(mapping => mapping.Id));

    public virtual async Task InsertProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping) =>
        await _productAttributeMappingRepository.InsertAsync(productAttributeMapping);

    /// <summary>Deletes the mapping with its values.</summary>
    public virtual async Task DeleteProductAttributeMappingAsync(ProductAttributeMapping productAttributeMapping)
    {
        await _productAttributeValueRepository.DeleteAsync(value => value.ProductAttributeMappingId == productAttributeMapping.Id);
        await _productAttributeMappingRepository.DeleteAsync(productAttributeMapping);
    }

    public virtual async Task<IList<ProductAttributeValue>> GetProductAttributeValuesAsync(int productAttributeMappingId) =>
        await _productAttributeValueRepository.GetAllAsync(query => query.Where(value => value.ProductAttributeMappingId == productAttributeMappingId).OrderBy(value => value.DisplayOrder).ThenBy(value => value.Id));

    public virtual async Task InsertProductAttributeValueAsync(ProductAttributeValue productAttributeValue) => await _productAttributeValueRepository.InsertAsync(productAttributeValue);

    public virtual async Task UpdateProductAttributeValueAsync(ProductAttributeValue productAttributeValue) => await _productAttributeValueRepository.UpdateAsync(productAttributeValue);

    public virtual async Task DeleteProductAttributeValueAsync(ProductAttributeValue productAttributeValue) => await _productAttributeValueRepository.DeleteAsync(productAttributeValue);

    public virtual async Task<IList<ProductAttributeCombination>> GetAllProductAttributeCombinationsAsync(int productId) =>
        await _productAttributeCombinationRepository.GetAllAsync(query => query.Where(combination => combination.ProductId == productId).OrderBy(combination => combination.Id));

    public virtual async Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
        await _productAttributeCombinationRepository.GetByIdAsync(productAttributeCombinationId);

    public virtual async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;

        sku = sku.Trim();
        return await _productAttributeCombinationRepository.Table.OrderBy(combination => combination.Id).FirstOrDefaultAsync(combination => combination.Sku == sku);
    }

    public virtual async Task InsertProductAttributeCombinationAsync(ProductAttributeCombination combination) => await _productAttributeCombinationRepository.InsertAsync(combination);

    public virtual async Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination) => await _productAttributeCombinationRepository.UpdateAsync(combination);

    /// <summary>Deletes the combination with its pictures.</summary>
    public virtual async Task DeleteProductAttributeCombinationAsync(ProductAttributeCombination combination)
    {
        await _productAttributeCombinationPictureRepository.DeleteAsync(picture => picture.ProductAttributeCombinationId == combination.Id);
        await _productAttributeCombinationRepository.DeleteAsync(combination);
    }

    public virtual async Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int productAttributeCombinationId) =>
        await _productAttributeCombinationPictureRepository.GetAllAsync(query => query.Where(picture => picture.ProductAttributeCombinationId == productAttributeCombinationId).OrderBy(picture => picture.Id));

    public virtual async Task InsertProductAttributeCombinationPictureAsync(ProductAttributeCombinationPicture productAttributeCombinationPicture) =>
        await _productAttributeCombinationPictureRepository.InsertAsync(productAttributeCombinationPicture);
}

public partial interface IProductAttributeParser
{
    string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value, int? quantity = null);
    Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml, bool ignoreNonCombinableAttributes = true);
}

/// <summary>Attributes XML as nopCommerce writes it: &lt;Attributes&gt;&lt;ProductAttribute ID="mapping"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;value&lt;/Value&gt;...</summary>
public partial class ProductAttributeParser : IProductAttributeParser
{
    protected readonly IProductAttributeService _productAttributeService;

    public ProductAttributeParser(IProductAttributeService productAttributeService)
    {
        _productAttributeService = productAttributeService;
    }

    public virtual string AddProductAttribute(string attributesXml, ProductAttributeMapping productAttributeMapping, string value, int? quantity = null)
    {
        var document = string.IsNullOrEmpty(attributesXml) ? new XDocument(new XElement("Attributes")) : XDocument.Parse(attributesXml);
        var id = productAttributeMapping.Id.ToString();
        var attribute = document.Root!.Elements("ProductAttribute").FirstOrDefault(element => (string)element.Attribute("ID") == id);
        if (attribute == null)
            document.Root.Add(attribute = new XElement("ProductAttribute", new XAttribute("ID", id)));

        var attributeValue = new XElement("ProductAttributeValue", new XElement("Value", value));
        if (quantity > 1)
            attributeValue.Add(new XElement("Quantity", quantity));
        attribute.Add(attributeValue);

        return document.Root.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>The mapping ids and their values of an attributes XML.</summary>
    protected static IDictionary<string, ISet<string>> Parse(string attributesXml) =>
        string.IsNullOrEmpty(attributesXml)
            ? new Dictionary<string, ISet<string>>()
            : XDocument.Parse(attributesXml).Root!.Elements("ProductAttribute")
                .GroupBy(element => (string)element.Attribute("ID"))
                .ToDictionary(group => group.Key, group => (ISet<string>)group.SelectMany(element => element.Elements("ProductAttributeValue"))
                    .Select(value => value.Element("Value")?.Value.Trim()).ToHashSet());

    /// <summary>The product's combination with exactly the same attributes and values.</summary>
    public virtual async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml, bool ignoreNonCombinableAttributes = true)
    {
        // ignoreNonCombinableAttributes has no effect in this stub; when it is true, nopCommerce
        // leaves non-combinable attributes out of the comparison.
        var wanted = Parse(attributesXml);
        foreach (var combination in await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id))
        {
            var candidate = Parse(combination.AttributesXml);
            if (candidate.Count == wanted.Count && wanted.All(item => candidate.TryGetValue(item.Key, out var values) && values.SetEquals(item.Value)))
                return combination;
        }

        return null;
    }
}
