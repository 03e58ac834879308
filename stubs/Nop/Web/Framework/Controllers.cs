// Stand-in for nopCommerce's base controllers and their attributes, written from the plug-in's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;

namespace Nop.Web.Framework.Controllers
{
    public abstract partial class BaseController : Controller
    {
    }

    /// <summary>Selects the action only for a POST whose form holds one of the named fields (the submit button pressed).</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public partial class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        protected readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames)
        {
            _submitButtonNames = submitButtonNames;
        }

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            if (!HttpMethods.IsPost(request.Method) || !request.HasFormContentType)
                return false;

            return _submitButtonNames.Any(name => request.Form.Keys.Any(key => key.Equals(name, StringComparison.InvariantCultureIgnoreCase)));
        }
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>Base of the admin area's controllers: area Admin, antiforgery token checked on every unsafe request.</summary>
    [Area("Admin")]
    [AutoValidateAntiforgeryToken]
    public abstract partial class BaseAdminController : Nop.Web.Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Lets the action run only for a customer holding the permission: here, the administrators, who hold every one.</summary>
    public sealed class CheckPermissionAttribute : TypeFilterAttribute
    {
        public CheckPermissionAttribute(string permissionSystemName) : base(typeof(CheckPermissionFilter))
        {
            PermissionSystemName = permissionSystemName;
            Arguments = [permissionSystemName];
        }

        public string PermissionSystemName { get; }

        private sealed class CheckPermissionFilter : IAsyncAuthorizationFilter
        {
            private readonly string _permissionSystemName;
            private readonly ICustomerService _customerService;
            private readonly IWorkContext _workContext;

            public CheckPermissionFilter(string permissionSystemName, ICustomerService customerService, IWorkContext workContext)
            {
                _permissionSystemName = permissionSystemName;
                _customerService = customerService;
                _workContext = workContext;
            }

            public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
            {
                if (string.IsNullOrEmpty(_permissionSystemName))
                    return;

                var customer = await _workContext.GetCurrentCustomerAsync();
                if (customer == null || !await _customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName))
                    context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
            }
        }
    }
}
