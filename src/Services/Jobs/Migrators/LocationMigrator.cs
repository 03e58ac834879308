/*
 * Moves Shopify locations into nopCommerce warehouses in two phases: ExtractAsync pages through
 * the locations query and stages one row per node, and LoadAsync then hands each staged Location
 * row to LoadLocationAsync. Loading looks up the mapping for the store and Shopify GID, skips rows
 * whose content hash says they are unchanged, and can match an existing warehouse by name. It then
 * inserts or updates the warehouse and its address. Warehouses the plugin did not create are
 * linked but not modified, and each row that is not skipped ends by saving its mapping, hash and a
 * small JSON summary.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Shopify locations to nopCommerce warehouses.
/// </summary>
public class LocationMigrator : EntityMigratorBase
{
    protected readonly IAddressService _addressService;
    protected readonly IWarehouseService _warehouseService;

    public LocationMigrator(MigrationServices services, IAddressService addressService, IWarehouseService warehouseService)
        : base(services)
    {
        _addressService = addressService;
        _warehouseService = warehouseService;
    }
    /// <summary>
    /// Loads a Shopify location into a nopCommerce warehouse.
    /// </summary>
    protected async Task<LoadResult> LoadLocationAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        var isActive = ShopifyJson.Bool(json, "isActive", true);
        // A missing isActive flag counts as active, so only locations explicitly marked inactive
        // can be skipped here.
        if (!isActive && !settings.ImportInactiveLocations)
            return LoadResult.Skipped("Shopify location is inactive and ImportInactiveLocations is disabled.");

        var hash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);
        // A mapping whose warehouse has since been deleted yields null here, so the location is
        // treated as new and the mapping is later overwritten.
        var warehouse = map != null ? await _warehouseService.GetWarehouseByIdAsync(map.NopEntityId) : null;
        if (warehouse != null && !ShouldUpdate(context, map, null, hash))
            return LoadResult.Skipped(entityId: warehouse.Id);

        // The name falls back to the Shopify GID when absent and is cut to 400 characters.
        var name = CommonHelper.EnsureMaximumLength(ShopifyJson.Str(json, "name") ?? row.ShopifyGid, 400);
        // Ownership is inherited from an existing mapping; with no mapping the warehouse is
        // assumed to be plugin-created unless the name match below says otherwise.
        var createdByPlugin = map?.CreatedByPlugin ?? true;
        if (warehouse == null && settings.MatchExistingWarehousesByName)
        {
            var warehouses = await _warehouseService.GetAllWarehousesAsync();
            // Matching trims both names and ignores case; when several warehouses share a name,
            // the first returned wins.
            warehouse = warehouses.FirstOrDefault(item =>
                string.Equals(item.Name?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
            // A name-matched warehouse is marked as not plugin-owned only on first contact, so its
            // name, comment and address are never overwritten.
            if (warehouse != null && map == null)
                createdByPlugin = false;
        }
        // The fulfillment-service note is appended only when isFulfillmentService is true;
        // otherwise the comment ends at the Local Delivery line.
        var comment = $$"""
Imported by Shopify Migration Toolkit.
Shopify Location ID: {{ShopifyJson.Long(json, "legacyResourceId") ?? ShopifyGid.LegacyId(row.ShopifyGid)}}
Active: {{isActive}}
Pickup: {{ShopifyJson.Bool(json, "isPickupEnabled", false)}}
Local Delivery: {{ShopifyJson.Bool(json, "isLocalDeliveryEnabled", false)}}
""" + (ShopifyJson.Bool(json, "isFulfillmentService", false) ? "\nImported as a non-fulfillment location; manual nopCommerce/ERP handoff may be required." + ShopifyJson.Str(json, "fulfillmentService.serviceName") : string.Empty);
        // A missing address property becomes a default JsonElement, and address warnings go
        // through WarnOnceAsync so each key is reported once per context.
        var address = await _services.AddressHelper.BuildAsync(ShopifyJson.Get(json, "address").GetValueOrDefault(), warnOnce: (key, message) => WarnOnceAsync(context, key, message));
        // Person names are cleared so the warehouse address holds only location fields.
        address.FirstName = null;
        address.LastName = null;
        LoadResult result;
        if (warehouse == null)
        {
            // The address is inserted first so that its generated Id can be stored in the new
            // warehouse's AddressId.
            await _addressService.InsertAddressAsync(address);
            warehouse = new Warehouse
            {
                Name = name,
                AdminComment = comment,
                AddressId = address.Id
            };
            await _warehouseService.InsertWarehouseAsync(warehouse);
            createdByPlugin = true;
            result = LoadResult.Inserted(warehouse.Id);
        }
        else
        {
            // Warehouses not owned by the plugin fall through untouched and are only mapped and
            // reported.
            if (createdByPlugin)
            {
                warehouse.Name = name;
                warehouse.AdminComment = comment;
                var existingAddress = await _addressService.GetAddressByIdAsync(warehouse.AddressId);
                // If the linked address no longer exists, the freshly built one is inserted and
                // relinked instead.
                if (existingAddress == null)
                {
                    await _addressService.InsertAddressAsync(address);
                    warehouse.AddressId = address.Id;
                }
                else
                {
                    // Only location fields are copied, so person names and any other fields on the
                    // existing address keep their values.
                    existingAddress.Company = address.Company;
                    existingAddress.CountryId = address.CountryId;
                    existingAddress.StateProvinceId = address.StateProvinceId;
                    existingAddress.City = address.City;
                    existingAddress.Address1 = address.Address1;
                    existingAddress.Address2 = address.Address2;
                    existingAddress.ZipPostalCode = address.ZipPostalCode;
                    existingAddress.PhoneNumber = address.PhoneNumber;
                    await _addressService.UpdateAddressAsync(existingAddress);
                }
                await _warehouseService.UpdateWarehouseAsync(warehouse);
            }
            // Linking a matched warehouse for the first time counts as Inserted even though no
            // warehouse was created.
            result = map == null ? LoadResult.Inserted(warehouse.Id) : LoadResult.Updated(warehouse.Id);
        }
        var mapJson = new JsonObject
        {
            ["name"] = ShopifyJson.Str(json, "name"), ["isActive"] = isActive,
            ["isPickupEnabled"] = ShopifyJson.Bool(json, "isPickupEnabled", false), ["isLocalDeliveryEnabled"] = ShopifyJson.Bool(json, "isLocalDeliveryEnabled", false),
            ["isFulfillmentService"] = ShopifyJson.Bool(json, "isFulfillmentService", false)
        };
        // Saving the hash and ownership flag lets the next run's ShouldUpdate check skip unchanged
        // locations and keep protecting foreign warehouses.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.Location, row.ShopifyGid, nameof(Warehouse), warehouse.Id, context.Run.Id, createdByPlugin, contentHash: hash, extraJson: mapJson.ToJsonString());
        return result;
    }

    public override MigrationStepType StepType => MigrationStepType.Locations;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Each location node becomes exactly one staging row keyed by its GraphQL id, with no
        // parent.
        var count = await ExtractPagedAsync(context, ShopifyQueries.Locations, "locations", variables: null,
            pageSize: ShopifyMigrationDefaults.PageSize, flatten: (node, position) => Task.FromResult<IList<MigrationStaging>>(new List<MigrationStaging>
            {
                NewRow(context, ShopifyEntityType.Location, ShopifyJson.Str(node, "id"), null, position, node.GetRawText())
            }));
        await EndExtractAsync(context, count);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        await LoadRootsAsync(context, new[] { ShopifyEntityType.Location }, ShopifyMigrationDefaults.LoadBatchDefault, null, (row, json) => LoadLocationAsync(context, row, json));
    }
}
