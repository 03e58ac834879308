// Stand-in for nopCommerce's Nop.Web.Framework.Menu: the plug-in imports the namespace and calls nothing in it.
namespace Nop.Web.Framework.Menu;

/// <summary>An item of the admin menu.</summary>
public partial class AdminMenuItem
{
}
