/*
 * Static rules for migration steps: which API scopes each step needs, which steps can be chosen,
 * and whether saved settings switch a step on. The three methods share only the step enum. The
 * only state is a fixed table that is built once, when the class is first used.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs
{
    public static class MigrationSteps
    {
        /// <summary>
        /// Scope table keyed by step. Shop, Redirects, Undo and Clear map to empty arrays and need
        /// no scope. Translations is the only step needing two scopes. Collections, Vendors,
        /// ProductTypes, Products and Metafields all share the product read scope.
        /// </summary>
        static readonly Dictionary<MigrationStepType, string[]> _scopes = new()
        {
            [MigrationStepType.Shop] = [],
            [MigrationStepType.Locations] = [ShopifyMigrationDefaults.LocationsScope],
            [MigrationStepType.Collections] = [ShopifyMigrationDefaults.ProductsReadScope],
            [MigrationStepType.Vendors] = [ShopifyMigrationDefaults.ProductsReadScope],
            [MigrationStepType.ProductTypes] = [ShopifyMigrationDefaults.ProductsReadScope],
            [MigrationStepType.Products] = [ShopifyMigrationDefaults.ProductsReadScope],
            [MigrationStepType.Inventory] = [ShopifyMigrationDefaults.InventoryScope],
            [MigrationStepType.Customers] = [ShopifyMigrationDefaults.CustomersScope],
            [MigrationStepType.Discounts] = [ShopifyMigrationDefaults.DiscountsScope],
            [MigrationStepType.GiftCards] = [ShopifyMigrationDefaults.GiftCardsScope],
            [MigrationStepType.Orders] = [ShopifyMigrationDefaults.OrdersScope],
            [MigrationStepType.Pages] = [ShopifyMigrationDefaults.ContentScope],
            [MigrationStepType.Blogs] = [ShopifyMigrationDefaults.ContentScope],
            [MigrationStepType.Policies] = [ShopifyMigrationDefaults.LegalPoliciesScope],
            [MigrationStepType.Menus] = [ShopifyMigrationDefaults.NavigationScope],
            [MigrationStepType.Redirects] = [],
            [MigrationStepType.Translations] = [ShopifyMigrationDefaults.TranslationsScope, ShopifyMigrationDefaults.LocalesScope],
            [MigrationStepType.Metafields] = [ShopifyMigrationDefaults.ProductsReadScope],
            [MigrationStepType.Undo] = [],
            [MigrationStepType.Clear] = []
        };

        /// <summary>
        /// Any step absent from the table falls back to an empty sequence, so the result is never
        /// null. For a listed step, the table's own array is returned.
        /// </summary>
        public static IEnumerable<string> GetRequiredScopes(MigrationStepType stepType) =>
            _scopes.TryGetValue(stepType, out var scopes) ? scopes : Array.Empty<string>();

        /// <summary>
        /// Builds a new list on each call from every enum value except Shop, Undo and Clear. The
        /// list is sorted by numeric value, so its order follows the enum's declared numbers.
        /// </summary>
        public static IList<MigrationStepType> GetSelectableSteps() =>
            Enum.GetValues<MigrationStepType>()
                .Where(type => type is not MigrationStepType.Shop and not MigrationStepType.Undo and not MigrationStepType.Clear)
                .OrderBy(type => (int)type)
                .ToList();

        /// <summary>
        /// Shop, Undo, Clear and any unlisted value yield false. Vendors and ProductTypes need
        /// product import plus a mode that is not switched off. Inventory is selected only when
        /// products are not imported: ImportInventory true with ImportProducts true gives false,
        /// and with ImportProducts false gives true.
        /// </summary>
        public static bool IsSelectedBySettings(ShopifyMigrationSettings settings, MigrationStepType stepType) =>
            stepType switch
            {
                MigrationStepType.Locations => settings.ImportLocations,
                MigrationStepType.Collections => settings.ImportCollections,
                MigrationStepType.Vendors => settings.ImportProducts && settings.VendorMode != VendorMode.None,
                MigrationStepType.ProductTypes => settings.ImportProducts && settings.ProductTypeMode != ProductTypeMode.Disabled,
                MigrationStepType.Products => settings.ImportProducts,
                MigrationStepType.Inventory => settings.ImportInventory && !settings.ImportProducts,
                MigrationStepType.Customers => settings.ImportCustomers,
                MigrationStepType.Discounts => settings.ImportDiscounts,
                MigrationStepType.GiftCards => settings.ImportGiftCards,
                MigrationStepType.Orders => settings.ImportOrders,
                MigrationStepType.Pages => settings.ImportPages,
                MigrationStepType.Blogs => settings.ImportBlogs,
                MigrationStepType.Policies => settings.ImportPolicies,
                MigrationStepType.Menus => settings.ImportMenus,
                MigrationStepType.Redirects => settings.ImportRedirects,
                MigrationStepType.Translations => settings.ImportTranslations,
                MigrationStepType.Metafields => settings.ImportMetafields,
                _ => false
            };
    }
}
