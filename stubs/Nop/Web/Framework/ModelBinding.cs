// Stand-in for nopCommerce's model binding and FluentValidation plumbing, written from the plug-in's calls.
using System.ComponentModel;
using FluentValidation;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>A display name read from the locale string resources each time it is shown.</summary>
    public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; set; }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>()?.GetResourceAsync(ResourceKey).GetAwaiter().GetResult() ?? ResourceKey;
    }

    /// <summary>Keeps a posted string as it is: the others are trimmed on binding.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public sealed class NoTrimAttribute : Attribute
    {
    }

    /// <summary>Binds strings trimmed, except those marked NoTrim.</summary>
    public partial class StringTrimModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context.Metadata.ModelType != typeof(string) || context.BindingInfo.BindingSource?.CanAcceptDataFrom(BindingSource.Body) == true)
                return null;

            if (context.Metadata is DefaultModelMetadata metadata && metadata.Attributes.Attributes.OfType<NoTrimAttribute>().Any())
                return null;

            return new StringTrimModelBinder(new SimpleTypeModelBinder(typeof(string), context.Services.GetRequiredService<ILoggerFactory>()));
        }

        protected class StringTrimModelBinder : IModelBinder
        {
            private readonly IModelBinder _binder;

            public StringTrimModelBinder(IModelBinder binder)
            {
                _binder = binder;
            }

            public async Task BindModelAsync(ModelBindingContext bindingContext)
            {
                await _binder.BindModelAsync(bindingContext);
                if (bindingContext.Result.IsModelSet && bindingContext.Result.Model is string value)
                    bindingContext.Result = ModelBindingResult.Success(value.Trim());
            }
        }
    }
}

namespace Nop.Web.Framework.Validators
{
    public abstract partial class BaseNopValidator<TModel> : AbstractValidator<TModel> where TModel : class
    {
    }

    public static partial class ValidatorExtensions
    {
        /// <summary>Sets the rule's message from a locale string that is still being read.</summary>
        public static IRuleBuilderOptions<TModel, TProperty> WithMessageAwait<TModel, TProperty>(this IRuleBuilderOptions<TModel, TProperty> ruleBuilder, Task<string> errorMessage) =>
            ruleBuilder.WithMessage(errorMessage.GetAwaiter().GetResult());
    }

    /// <summary>Runs the registered validator of each bound action argument and adds its errors to the model state.</summary>
    public partial class FluentValidationActionFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            foreach (var argument in context.ActionArguments.Values.Where(argument => argument != null))
            {
                var validatorType = typeof(IValidator<>).MakeGenericType(argument.GetType());
                if (context.HttpContext.RequestServices.GetService(validatorType) is not IValidator validator)
                    continue;

                var result = await validator.ValidateAsync(new ValidationContext<object>(argument), context.HttpContext.RequestAborted);
                foreach (var error in result.Errors)
                    context.ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
            }

            await next();
        }
    }
}
