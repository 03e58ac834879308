// Stand-in for nopCommerce's type finder, written from the plug-in's calls.
using System.Reflection;

namespace Nop.Core.Infrastructure;

/// <summary>Finds classes in nopCommerce's assembly and in every loaded assembly that references it (the plug-ins).</summary>
public static class TypeFinder
{
    public static IEnumerable<Assembly> GetAssemblies()
    {
        var nop = typeof(BaseEntity).Assembly;
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => !assembly.IsDynamic && (assembly == nop || assembly.GetReferencedAssemblies().Any(name => name.Name == nop.GetName().Name)));
    }

    public static IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, IEnumerable<Assembly> assemblies = null) =>
        (assemblies ?? GetAssemblies()).SelectMany(GetTypes)
            .Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters
                && (assignTypeFrom.IsAssignableFrom(type) || assignTypeFrom.IsGenericTypeDefinition && type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == assignTypeFrom)));

    public static IEnumerable<Type> FindClassesOfType<T>(IEnumerable<Assembly> assemblies = null) => FindClassesOfType(typeof(T), assemblies);

    private static IEnumerable<Type> GetTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            // nopCommerce's type finder throws here with a message that joins the loader
            // exceptions; this stub keeps the types that did load.
            return exception.Types.Where(type => type != null);
        }
    }
}
