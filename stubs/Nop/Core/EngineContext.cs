// Stand-in for nopCommerce's Nop.Core.Infrastructure engine, written from the plug-in's calls.
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure;

/// <summary>Resolves services for static classes: from the current request's scope, else from the root provider.</summary>
public partial class NopEngine
{
    public IServiceProvider ServiceProvider { get; set; }

    protected IServiceProvider GetServiceProvider(IServiceScope scope = null) =>
        scope?.ServiceProvider
        ?? ServiceProvider?.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
        ?? ServiceProvider;

    public T Resolve<T>(IServiceScope scope = null) where T : class => (T)Resolve(typeof(T), scope);

    public object Resolve(Type type, IServiceScope scope = null) => GetServiceProvider(scope)?.GetService(type);

    /// <summary>Creates an instance of a type that is not registered, its constructor parameters resolved.</summary>
    public object ResolveUnregistered(Type type) => ActivatorUtilities.CreateInstance(GetServiceProvider(), type);
}

public static class EngineContext
{
    public static NopEngine Current { get; private set; } = new();

    public static NopEngine Create() => Current = new NopEngine();
}
