// Stand-in for nopCommerce's Nop.Services.Security permissions, written from the plug-in's calls.
namespace Nop.Services.Security;

/// <summary>System names of the standard permissions; the built-in administrator holds every one.</summary>
public static partial class StandardPermission
{
    public static partial class Configuration
    {
        public const string MANAGE_PLUGINS = $"{nameof(Configuration)}.ManagePlugins";
    }
}
