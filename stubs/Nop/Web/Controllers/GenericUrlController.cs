// Stand-in for nopCommerce's storefront slug routing ({SeName} to the product, category, topic or blog post page): a plain page of the entity, where the plug-in's redirects land.
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Topics;
using Nop.Data;
using Nop.Services.Seo;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers;

public partial class GenericUrlController : BaseController
{
    protected readonly IRepository<BlogPost> _blogPostRepository;
    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<Topic> _topicRepository;
    protected readonly IUrlRecordService _urlRecordService;

    public GenericUrlController(IRepository<BlogPost> blogPostRepository, IRepository<Category> categoryRepository,
        IRepository<Product> productRepository, IRepository<Topic> topicRepository, IUrlRecordService urlRecordService)
    {
        _blogPostRepository = blogPostRepository;
        _categoryRepository = categoryRepository;
        _productRepository = productRepository;
        _topicRepository = topicRepository;
        _urlRecordService = urlRecordService;
    }

    /// <summary>The page of the entity whose active slug this is; an old slug moves to the active one.</summary>
    public virtual async Task<IActionResult> Index(string seName)
    {
        var urlRecord = await _urlRecordService.GetBySlugAsync(seName);
        if (urlRecord == null)
            return NotFound();

        if (!urlRecord.IsActive)
        {
            var active = await _urlRecordService.GetActiveSlugAsync(urlRecord.EntityId, urlRecord.EntityName, urlRecord.LanguageId);
            return string.IsNullOrEmpty(active) ? NotFound() : RedirectPermanent("/" + active);
        }

        // Products and categories show unless deleted, even when unpublished, and blog posts
        // always show, whereas nopCommerce's storefront also requires them published and available
        // in the current store and to the customer.
        var (title, body) = urlRecord.EntityName switch
        {
            nameof(Product) => await _productRepository.GetByIdAsync(urlRecord.EntityId) is { Deleted: false } product ? (product.Name, product.FullDescription) : default,
            nameof(Category) => await _categoryRepository.GetByIdAsync(urlRecord.EntityId) is { Deleted: false } category ? (category.Name, category.Description) : default,
            nameof(Topic) => await _topicRepository.GetByIdAsync(urlRecord.EntityId) is { Published: true } topic ? (topic.Title, topic.Body) : default,
            nameof(BlogPost) => await _blogPostRepository.GetByIdAsync(urlRecord.EntityId) is { } post ? (post.Title, post.Body) : default,
            _ => default((string, string))
        };

        if (title == null)
            return NotFound();

        title = WebUtility.HtmlEncode(title);
        return Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>", "text/html");
    }
}
