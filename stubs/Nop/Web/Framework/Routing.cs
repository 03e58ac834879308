// Stand-in for nopCommerce's Nop.Web.Framework.Mvc.Routing, written from the plug-in's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Nop.Web.Framework.Mvc.Routing;

/// <summary>A plug-in's routes; the host registers them before its own, higher Priority first.</summary>
public partial interface IRouteProvider
{
    void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);

    int Priority { get; }
}

public partial interface INopUrlHelper
{
    /// <summary>The URL of a named route: a path, or an absolute URL when a protocol or host is given.</summary>
    string RouteUrl(string routeName, object values = null, string protocol = null, string host = null, string fragment = null);
}

public partial class NopUrlHelper : INopUrlHelper
{
    protected readonly IHttpContextAccessor _httpContextAccessor;
    protected readonly LinkGenerator _linkGenerator;

    public NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator)
    {
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
    }

    public virtual string RouteUrl(string routeName, object values = null, string protocol = null, string host = null, string fragment = null)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        var fragmentString = string.IsNullOrEmpty(fragment) ? default : new FragmentString("#" + fragment);
        if (string.IsNullOrEmpty(protocol) && string.IsNullOrEmpty(host))
        {
            return httpContext != null
                ? _linkGenerator.GetPathByRouteValues(httpContext, routeName, values, fragment: fragmentString)
                : _linkGenerator.GetPathByRouteValues(routeName, values, fragment: fragmentString);
        }

        var request = httpContext?.Request;
        return _linkGenerator.GetUriByRouteValues(routeName, values, protocol ?? request?.Scheme ?? Uri.UriSchemeHttp,
            new HostString(host ?? request?.Host.Value ?? "localhost"), request?.PathBase ?? default, fragmentString);
    }
}
