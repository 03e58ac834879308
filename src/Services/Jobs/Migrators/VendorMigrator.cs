/*
 * Turns a Shopify product's vendor string into either a nopCommerce vendor or a manufacturer,
 * chosen by VendorMode, and records the link in the migration map. The base class uses GetValue to
 * read the string and LoadValueAsync to load it, and IsActive switches the step off when the mode
 * is None. LoadValueAsync first follows an existing map entry. If there is none, it adopts an
 * entity with the same name, and only then creates one. It saves the map entry with a flag that
 * tells whether the plugin created the entity.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Vendors;
using Nop.Services.Catalog;
using Nop.Services.Vendors;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Imports Shopify vendors as nopCommerce manufacturers or vendors, depending on the selected destination.
/// </summary>
public class VendorMigrator : ProductValueMigratorBase
{
    protected readonly CatalogSettings _catalogSettings;
    protected readonly IManufacturerService _manufacturerService;
    protected readonly IManufacturerTemplateService _manufacturerTemplateService;
    protected readonly IVendorService _vendorService;
    protected readonly VendorSettings _vendorSettings;

    public VendorMigrator(
        MigrationServices services,
        CatalogSettings catalogSettings,
        IManufacturerService manufacturerService,
        IManufacturerTemplateService manufacturerTemplateService,
        IVendorService vendorService,
        VendorSettings vendorSettings)
        : base(services)
    {
        _catalogSettings = catalogSettings;
        _manufacturerService = manufacturerService;
        _manufacturerTemplateService = manufacturerTemplateService;
        _vendorService = vendorService;
        _vendorSettings = vendorSettings;
    }

    public override MigrationStepType StepType => MigrationStepType.Vendors;

    protected override bool IsActive(MigrationContext context)
        => context.Settings.VendorMode != VendorMode.None;

    /// <inheritdoc />
    protected override string GetValue(JsonElement product)
        => ShopifyJson.Str(product, "vendor");

    /// <inheritdoc />
    protected override async Task<LoadResult> LoadValueAsync(MigrationContext context, string value)
    {
        var settings = context.Settings;
        // The name is capped at 400 characters, while the slug and gid are built from the full
        // value.
        var name = CommonHelper.EnsureMaximumLength(value, 400);
        var slug = await _services.SlugHelper.ToSlugAsync(value);
        // The gid depends only on the slug, so vendor strings that produce the same slug share one
        // map entry.
        var gid = ShopifyMigrationDefaults.VendorGidPrefix + slug;
        var existing = await _services.MapService.GetAsync(context.StoreId, gid);

        if (settings.VendorMode == VendorMode.Vendor)
        {
            // A map entry that points at a manufacturer is not used here, and the vendor is
            // resolved by name instead.
            var vendor = existing?.NopEntityName == nameof(Vendor)
                ? await _vendorService.GetVendorByIdAsync(existing.NopEntityId)
                : null;

            // A soft-deleted vendor is treated as absent, so the name search or a new insert takes
            // its place.
            if (vendor?.Deleted == true)
            {
                vendor = null;
            }

            if (vendor is not null)
            {
                // An already mapped, live vendor is reported as skipped, and no map entry is
                // saved.
                return LoadResult.Skipped(entityId: vendor.Id);
            }

            var createdByPlugin = true;
            // The results of this name search are narrowed below to an exact, case-insensitive
            // name match.
            var vendors = await _vendorService.GetAllVendorsAsync(name, "", 0, int.MaxValue, true);

            vendor = vendors.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));

            if (vendor is not null)
            {
                // A vendor found by name is adopted unchanged and reported as Updated. The false
                // flag records that the plugin did not create it.
                createdByPlugin = false;
            }
            else
            {
                // New vendors get page size 6 and the settings' page size options, or "6, 3, 9,
                // 18" when those are empty.
                vendor = new Vendor
                {
                    Name = name,
                    Email = string.Empty,
                    Description = string.Empty,
                    AdminComment = "Imported from Shopify by Shopify Migration Toolkit",
                    Active = true,
                    PageSize = 6,
                    AllowCustomersToSelectPageSize = true,
                    PageSizeOptions = string.IsNullOrEmpty(_vendorSettings.DefaultVendorPageSizeOptions)
                        ? "6, 3, 9, 18" : _vendorSettings.DefaultVendorPageSizeOptions
                };
                await _vendorService.InsertVendorAsync(vendor);
                // The slug is ensured after the insert, once the vendor has an id.
                await _services.SlugHelper.EnsureSlugAsync(vendor, slug, name);
            }

            // The map entry is saved for both adopted and created vendors, linking the gid to the
            // vendor id and the current run.
            await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Vendor, gid,
                nameof(Vendor), vendor.Id, context.Run.Id, createdByPlugin, slug);
            return createdByPlugin ? LoadResult.Inserted(vendor.Id) : LoadResult.Updated(vendor.Id);
        }

        // Any mode other than Vendor reaches this manufacturer path, which follows the same steps
        // as the vendor path.
        var manufacturer = existing?.NopEntityName == nameof(Manufacturer)
            ? await _manufacturerService.GetManufacturerByIdAsync(existing.NopEntityId)
            : null;

        if (manufacturer?.Deleted == true)
        {
            manufacturer = null;
        }

        if (manufacturer is not null)
        {
            return LoadResult.Skipped(entityId: manufacturer.Id);
        }

        var isCreated = true;
        // Uses the same two-stage lookup as for vendors: a name search, then an exact
        // case-insensitive match.
        var manufacturers = await _manufacturerService.GetAllManufacturersAsync(name, 0, 0, int.MaxValue, true);

        manufacturer = manufacturers.FirstOrDefault(item =>
            string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));

        if (manufacturer is not null)
        {
            isCreated = false;
        }
        else
        {
            // A new manufacturer takes the first manufacturer template, or 0 if there is none. It
            // uses the default page size when that is positive, otherwise 6. It is limited to
            // stores when LimitToTargetStore is set.
            manufacturer = new Manufacturer
            {
                Name = name,
                ManufacturerTemplateId = (await _manufacturerTemplateService.GetAllManufacturerTemplatesAsync())
                    .FirstOrDefault()?.Id ?? 0,
                PageSize = _catalogSettings.DefaultManufacturerPageSize > 0
                    ? _catalogSettings.DefaultManufacturerPageSize : 6,
                AllowCustomersToSelectPageSize = true,
                PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultManufacturerPageSizeOptions)
                    ? "6, 3, 9, 18" : _catalogSettings.DefaultManufacturerPageSizeOptions,
                Published = true,
                LimitedToStores = settings.LimitToTargetStore,
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            };
            await _manufacturerService.InsertManufacturerAsync(manufacturer);
            await _services.SlugHelper.EnsureSlugAsync(manufacturer, slug, name);
            // Store mapping is saved only for newly created manufacturers, so an adopted
            // manufacturer keeps its store settings.
            await SaveStoreMappingAsync(context, manufacturer);
        }

        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Vendor, gid,
            nameof(Manufacturer), manufacturer.Id, context.Run.Id, isCreated, slug);
        // Returns Inserted for created manufacturers and Updated for adopted ones.
        return isCreated ? LoadResult.Inserted(manufacturer.Id) : LoadResult.Updated(manufacturer.Id);
    }
}
