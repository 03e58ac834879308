/*
 * Turns a product fetched from Shopify as JSON into staging rows for later migration, and sorts
 * incoming lines into product entity types by their gids. FlattenProductAsync emits one row for
 * the product, then rows for its variants, metafields, media and collection links, each with the
 * product gid as parent except the collection links. When the embedded variant list has further
 * pages, it fetches them through the client before the other children are added.
 * ClassifyProductLine makes the same type split for lines that arrive with a gid and an optional
 * parent gid.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Media;
using Nop.Services.Seo;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    protected readonly CatalogSettings _catalogSettings;
    protected readonly ICategoryService _categoryService;
    protected readonly ICategoryTemplateService _categoryTemplateService;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IProductTagService _productTagService;
    protected readonly IProductTemplateService _productTemplateService;
    protected readonly ISpecificationAttributeService _specificationAttributeService;
    protected readonly IVideoService _videoService;

    /// <summary>
    /// Working maps keyed by string that the migrator's other members fill and read; each holds
    /// collected staging rows, variant JSON, level JSON, collection positions or variant barcodes
    /// with a media image gid.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _children = new();
    protected Dictionary<string, JsonElement> _variants = new();
    protected Dictionary<string, List<JsonElement>> _levels = new();
    protected Dictionary<string, List<(string CollectionGid, int Position)>> _collections = new();
    protected Dictionary<string, (IList<string> Barcodes, string MediaImageGid)> _variantExtras = new();

    protected int _variantExtrasChunkSize = 50;

    public ProductMigrator(
        MigrationServices services,
        CatalogSettings catalogSettings,
        ICategoryService categoryService,
        ICategoryTemplateService categoryTemplateService,
        IManufacturerService manufacturerService,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IProductTagService productTagService,
        IProductTemplateService productTemplateService,
        ISpecificationAttributeService specificationAttributeService,
        IVideoService videoService)
        : base(services)
    {
        _catalogSettings = catalogSettings;
        _categoryService = categoryService;
        _categoryTemplateService = categoryTemplateService;
        _manufacturerService = manufacturerService;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTagService = productTagService;
        _productTemplateService = productTemplateService;
        _specificationAttributeService = specificationAttributeService;
        _videoService = videoService;
    }

    /// <summary>
    /// A line with no parent gid is always the product itself. For a child, the type name taken
    /// from its gid decides the type, and both Image and Video fall to the default arm as
    /// ProductMedia. Any other type name is passed to ShopifyGid.ToEntityType together with the
    /// parent gid and ProductMedia. The external id returned is always the gid unchanged.
    /// </summary>
    protected static (ShopifyEntityType Type, string ExternalId) ClassifyProductLine(
        JsonElement line,
        string gid,
        string parentGid)
    {
        if (string.IsNullOrEmpty(parentGid))
            return (ShopifyEntityType.Product, gid);

        var type = ShopifyGid.TypeName(gid);
        if (type is "ProductVariant" or "InventoryLevel" or "Metafield" or "Image" or "Video")
            return type switch
            {
                "ProductVariant" => (ShopifyEntityType.ProductVariant, gid),
                "InventoryLevel" => (ShopifyEntityType.InventoryLevel, gid),
                "Metafield" => (ShopifyEntityType.ProductMetafield, gid),
                _ => (ShopifyEntityType.ProductMedia, gid)
            };

        return (ShopifyGid.ToEntityType(gid, parentGid, ShopifyEntityType.ProductMedia), gid);
    }

    protected async Task<IList<MigrationStaging>> FlattenProductAsync(MigrationContext context, JsonElement node, int position)
    {
        var gid = ShopifyJson.Str(node, "id");
        // The product row comes first, with no parent and the caller's position, so it precedes
        // its children in the returned list.
        var rows = new List<MigrationStaging>
        {
            NewRow(context, ShopifyEntityType.Product, gid, null, position, node.GetRawText())
        };

        // The running index is only consumed when a variant has no position of its own, because ??
        // skips index++ otherwise. For example, positions 3, missing, missing give 3, 0 and 1.
        var index = 0;
        foreach (var child in ShopifyJson.Nodes(node, "variants"))
            rows.Add(NewRow(context, ShopifyEntityType.ProductVariant, ShopifyJson.Str(child, "id"), gid, ShopifyJson.Int(child, "position") ?? index++, child.GetRawText()));

        // Missing pageInfo reads as false, so a product without paging data gets no extra
        // requests.
        var hasNextPage = ShopifyJson.Bool(node, "variants.pageInfo.hasNextPage", false);
        var nextCursor = ShopifyJson.Str(node, "variants.pageInfo.endCursor");

        // Each request asks for 50 variants after the last cursor. The loop also stops if a page
        // reports more data but gives an empty cursor. The index is not reset here, so numbering
        // for variants without a position continues across pages.
        while (hasNextPage && !string.IsNullOrEmpty(nextCursor))
        {
            var variantPage = await _services.Client.QueryDataAsync(context.Settings, ShopifyQueries.ProductVariantsPaged, new Dictionary<string, object?>
            {
                ["id"] = gid,
                ["first"] = 50,
                ["after"] = nextCursor
            }, false, context.CancellationToken);

            foreach (var child in ShopifyJson.Nodes(variantPage, "product.variants"))
                rows.Add(NewRow(context, ShopifyEntityType.ProductVariant, ShopifyJson.Str(child, "id"), gid, ShopifyJson.Int(child, "position") ?? index++, child.GetRawText()));

            hasNextPage = ShopifyJson.Bool(variantPage, "product.variants.pageInfo.hasNextPage", false);
            nextCursor = ShopifyJson.Str(variantPage, "product.variants.pageInfo.endCursor");
        }

        // Metafields and media ignore any position in their JSON and are numbered 0, 1, 2 in the
        // order they appear, each list starting again from zero.
        index = 0;
        foreach (var metafield in ShopifyJson.Nodes(node, "metafields"))
            rows.Add(NewRow(context, ShopifyEntityType.ProductMetafield, ShopifyJson.Str(metafield, "id"), gid, index++, metafield.GetRawText()));

        index = 0;
        foreach (var media in ShopifyJson.Nodes(node, "media"))
            rows.Add(NewRow(context, ShopifyEntityType.ProductMedia, ShopifyJson.Str(media, "id"), gid, index++, media.GetRawText()));

        // Unlike the other children, a collection link uses the product gid as its external id and
        // the collection id as its parent. It takes position int.MaxValue and an empty JSON object
        // as payload, so a product in several collections yields several rows that share one
        // external id.
        foreach (var collection in ShopifyJson.Nodes(node, "collections"))
            rows.Add(NewRow(context, ShopifyEntityType.CollectionProduct, gid, ShopifyJson.Str(collection, "id"), int.MaxValue, "{}"));

        return rows;
    }
}
