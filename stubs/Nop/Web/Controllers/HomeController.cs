// Stand-in for nopCommerce's storefront home page: a plain page where the plug-in's redirects can land.
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Web.Framework.Controllers;

namespace Nop.Web.Controllers;

public partial class HomeController : BaseController
{
    protected readonly IStoreContext _storeContext;

    public HomeController(IStoreContext storeContext)
    {
        _storeContext = storeContext;
    }

    public virtual async Task<IActionResult> Index()
    {
        var name = WebUtility.HtmlEncode((await _storeContext.GetCurrentStoreAsync())?.Name);
        return Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{name}</title></head><body><h1>{name}</h1></body></html>", "text/html");
    }
}
