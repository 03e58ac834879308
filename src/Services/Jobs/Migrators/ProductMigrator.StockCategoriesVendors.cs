/*
 * Writes stock, categories, manufacturers, specification attributes and vendor links for a
 * migrated product, resolving Shopify ids through the migration map. SaveSingleStockAsync turns a
 * variant's inventory levels into either per-warehouse inventory rows or a single stock quantity
 * with one warehouse, logging history for each change. GetTaxonomyCategoryIdAsync builds a
 * category tree from a Shopify taxonomy path under a fixed root, using a path cache stored in the
 * context. SaveCategoriesAsync joins that with collection memberships and product-type categories.
 * SaveVendorAndTypeAsync and GetVendorIdAsync look up vendor and product-type entities by a prefix
 * plus a slug, and use only map rows that name the expected nop entity.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

public partial class ProductMigrator : EntityMigratorBase
{
    /// <summary>
    /// Stock and warehouse fields are set on the product in memory, while warehouse inventory rows
    /// and history entries are written through the product service.
    /// </summary>
    public async Task SaveSingleStockAsync(MigrationContext context, Product product, string variantGid,
            JsonElement variant)
        {
            ShopifyMigrationSettings settings = context.Settings;
            // The old stock is read before any change, so history entries can record the
            // difference.
            int oldStock = product.StockQuantity;

            //Read the Shopify levels into a plain list.
            List<(string LocationGid, int Quantity)> levels = GetVariantLevels(variantGid, variant)
                .Select(level => (LocationGid: ShopifyJson.Str(level, "location.id"), Quantity: GetQuantity(level, settings.InventoryQuantityName)))
                .Where(level => !string.IsNullOrEmpty(level.LocationGid))
                .ToList();
            // Levels without a location id were already dropped. This keeps only the locations
            // that hold non-zero stock.
            List<(string LocationGid, int Quantity)> stockedLevels = levels.Where(level => level.Quantity != 0).ToList();

            // When the product does not manage plain stock, only the default warehouse is set and
            // the stock quantity is left untouched.
            if (product.ManageInventoryMethod != ManageInventoryMethod.ManageStock)
            {
                product.WarehouseId = await GetDefaultWarehouseIdAsync(context);
                return;
            }

            // Per-warehouse inventory is used only when the setting is on and more than one
            // location holds non-zero stock. Every other case takes the single-quantity path
            // below.
            if (settings.UseAdvancedInventoryPerLocation && stockedLevels.Count > 1)
            {
                product.UseMultipleWarehouses = true;
                // The existing inventory rows are loaded once and matched by warehouse id inside
                // the loop.
                IList<ProductWarehouseInventory> records = await _productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id);
                int total = 0;

                // All levels are visited, including zero ones, so a location that dropped to zero
                // has its row updated.
                foreach ((string locationGid, int quantity) in levels)
                {
                    // A result of 0 means the location has no mapped warehouse.
                    int warehouseId = await _services.MapService.GetNopIdAsync(context.StoreId, locationGid);
                    if (warehouseId == 0)
                    {
                        // The warning key includes the location gid, so each unmapped location has
                        // its own key.
                        await WarnOnceAsync(context, $"Warehouse missing, no row for: {locationGid}",
                            $"Inventory for location '{locationGid}' was skipped because there is no Nop warehouse mapped to it. "
                            + "Create a warehouse and AutoMap again.");
                        continue;
                    }

                     // Only mapped locations count toward the total. For example, 3 at a mapped
                     // location and 5 at an unmapped one give a product stock of 3.
                     total += quantity;
                    ProductWarehouseInventory? warehouseRecord = records.FirstOrDefault(item => item.WarehouseId == warehouseId);
                    // A new row starts from 0, so its full quantity is logged as the history
                    // delta.
                    int oldQuantity = warehouseRecord?.StockQuantity ?? 0;
                    if (warehouseRecord == null)
                    {
                        warehouseRecord = new ProductWarehouseInventory
                        {
                            ProductId = product.Id,
                            WarehouseId = warehouseId,
                            StockQuantity = quantity,
                            ReservedQuantity = 0
                        };
                        await _productService.InsertProductWarehouseInventoryAsync(warehouseRecord);
                    }
                    else if (warehouseRecord.StockQuantity != quantity)
                    {
                        warehouseRecord.StockQuantity = quantity;
                        await _productService.UpdateProductWarehouseInventoryAsync(warehouseRecord);
                    }

                    if (quantity != oldQuantity)
                    {
                        await _productService.AddStockQuantityHistoryEntryAsync(product, quantity - oldQuantity, quantity,
                            warehouseId, "Added by the Shopify importer");
                    }
                }

                // Rows for warehouses that no longer appear in the levels are left unchanged.
                product.StockQuantity = total;
                product.WarehouseId = await GetDefaultWarehouseIdAsync(context);
                return;
            }

            product.UseMultipleWarehouses = false;
            // This sum includes every level with a location id, whether its warehouse is mapped or
            // not.
            product.StockQuantity = levels.Sum(level => level.Quantity);

            //A single stocked location maps to that warehouse; otherwise the
            //default warehouse holds the total.
            int mappedWarehouseId = stockedLevels.Count == 1
                ? await _services.MapService.GetNopIdAsync(context.StoreId, stockedLevels[0].LocationGid)
                : 0;
            // When exactly one location holds stock but it has no mapped warehouse, the result 0
            // also falls back to the default warehouse.
            product.WarehouseId = mappedWarehouseId > 0 ? mappedWarehouseId : await GetDefaultWarehouseIdAsync(context);

            // The history entry is logged against whichever warehouse was chosen above.
            if (product.StockQuantity != oldStock)
            {
                await _productService.AddStockQuantityHistoryEntryAsync(product, product.StockQuantity - oldStock,
                    product.StockQuantity, product.WarehouseId, "Added by the Shopify importer");
            }
        }

        /// <summary>
        /// Both full paths and every prefix path are cached as category ids, so products sharing a
        /// taxonomy branch do not look the nodes up again.
        /// </summary>
        protected async Task<int> GetTaxonomyCategoryIdAsync(MigrationContext context, string fullName)
        {
            //The Shopify taxonomy path becomes a category tree by walking it
            //node by node, reusing nodes already imported under the same path.
            Dictionary<string, int> cache = await context.GetOrAddAsync("taxonomy:path-cache",
                () => Task.FromResult(new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)));

            // On a hit for the exact full path, the stored leaf id is returned without any
            // lookups.
            if (cache.TryGetValue(fullName, out int cachedId))
            {
                return cachedId;
            }

            int parentId = 0;
            string path = string.Empty;

            // The walk starts at a fixed root name and continues through the path split on '>',
            // with entries trimmed and empty ones removed. For example, "A > B" visits root, A, B
            // with paths "root", "root > A" and "root > A > B".
            foreach (string name in new[] { ShopifyMigrationDefaults.TaxonomyRootCategoryName }.Concat(fullName.Split('>', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
            {
                // Prefix paths include the root and use " > " as separator. This is why the raw
                // fullName is cached separately at the end.
                path = string.IsNullOrEmpty(path) ? name : $"{path} > {name}";

                if (cache.TryGetValue(path, out int existingId))
                {
                    parentId = existingId;
                    continue;
                }

                // The map key is the taxonomy prefix plus the slug of the accumulated path.
                string gid = ShopifyMigrationDefaults.TaxonomyGidPrefix + await _services.SlugHelper.ToSlugAsync(path);
                MigrationMap? map = await _services.MapService.GetAsync(context.StoreId, gid);
                // A mapped category is used only when it still exists and is not marked deleted.
                // Otherwise the sibling search below runs.
                Category? category = map == null ? null : await _categoryService.GetCategoryByIdAsync(map.NopEntityId);

                if (category == null || category.Deleted)
                {
                    //Reuse a category that already has this name under the same
                    //parent, so that a rerun does not duplicate tree nodes.
                    IList<Category> siblings = await _categoryService.GetAllCategoriesByParentCategoryIdAsync(parentId, true);
                    // Siblings are matched by name, ignoring case, under the current parent.
                    category = siblings.FirstOrDefault(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));

                    // The created flag is passed as the map row's plugin-created flag, so a reused
                    // category is recorded as not created by the plugin.
                    bool created = category == null;
                    if (category == null)
                    {
                        // Page size falls back to 6 and the page size options to "6, 3, 9" when
                        // catalog settings give none.
                        category = new Category
                        {
                            Name = CommonHelper.EnsureMaximumLength(name, 400),
                            ParentCategoryId = parentId,
                            CategoryTemplateId = (await _categoryTemplateService.GetAllCategoryTemplatesAsync()).FirstOrDefault()?.Id ?? 0,
                            PageSize = _catalogSettings.DefaultCategoryPageSize > 0 ? _catalogSettings.DefaultCategoryPageSize : 6,
                            AllowCustomersToSelectPageSize = true,
                            PageSizeOptions = string.IsNullOrEmpty(_catalogSettings.DefaultCategoryPageSizeOptions) ? "6, 3, 9" : _catalogSettings.DefaultCategoryPageSizeOptions,
                            Published = true,
                            LimitedToStores = context.Settings.LimitToTargetStore,
                            CreatedOnUtc = DateTime.UtcNow,
                            UpdatedOnUtc = DateTime.UtcNow
                        };

                        await _categoryService.InsertCategoryAsync(category);
                        // The slug and store mapping are added after the insert, once the category
                        // has an id.
                        await _services.SlugHelper.EnsureSlugAsync(category, null, name);
                        await SaveStoreMappingAsync(context, category);
                    }

                    // The map row is saved whether the category was reused or created, so the next
                    // run resolves the node through the map. The parent id is recorded with it.
                    await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.ProductType, gid, "taxonomy", category.Id, context.Run.Id, created, parentNopEntityId: parentId);
                }

                // This node becomes the parent of the next segment.
                cache[path] = category.Id;
                parentId = category.Id;
            }

            // The returned id is the last node visited. A path with no segments therefore returns
            // the root category's id.
            cache[fullName] = parentId;
            return parentId;
        }

        protected async Task SaveCategoriesAsync(MigrationContext context, Product product, string productGid, JsonElement json)
        {
            ShopifyMigrationSettings settings = context.Settings;
            // The dictionary maps category id to display order. The first source to claim an id
            // wins, in this order: collections, then product type, then taxonomy.
            Dictionary<int, int> wanted = new();

            //Collection memberships gathered earlier, keyed by the product gid.
            List<(string CollectionGid, int Position)> collections = _collections.TryGetValue(productGid, out List<(string CollectionGid, int Position)>? memberships) ? memberships : new List<(string CollectionGid, int Position)>();
            // A collection's position becomes the display order. Unmapped collections, which
            // return 0, are skipped.
            foreach ((string collectionGid, int position) in collections)
            {
                int categoryId = await _services.MapService.GetNopIdAsync(context.StoreId, collectionGid);
                if (categoryId > 0 && !wanted.ContainsKey(categoryId))
                {
                    wanted[categoryId] = position;
                }
            }

            //Category mode: the ProductType is its own Nop category.
            string productType = ShopifyJson.Str(json, "productType")?.Trim();
            // In category mode, the product type's map row is used only if it names a Category.
            // Its link gets display order 0.
            if (settings.ProductTypeMode == ProductTypeMode.Category && !string.IsNullOrEmpty(productType))
            {
                MigrationMap? typeMap = await _services.MapService.GetAsync(context.StoreId, ShopifyMigrationDefaults.ProductTypeGidPrefix + await _services.SlugHelper.ToSlugAsync(productType));
                if (typeMap?.NopEntityName == nameof(Category) && !wanted.ContainsKey(typeMap.NopEntityId))
                {
                    wanted[typeMap.NopEntityId] = 0;
                }
            }

            string taxonomyPath = ShopifyJson.Str(json, "category.fullName");
            // Taxonomy categories are added only when the setting is on and the product has a
            // category path.
            if (settings.ImportTaxonomyCategories && !string.IsNullOrWhiteSpace(taxonomyPath))
            {
                int categoryId = await GetTaxonomyCategoryIdAsync(context, taxonomyPath);
                if (categoryId > 0 && !wanted.ContainsKey(categoryId))
                {
                    wanted[categoryId] = 0;
                }
            }

            // Links are only added or updated here. Existing product-category rows for categories
            // outside this dictionary are never removed.
            if (!wanted.Any())
            {
                return;
            }

            IList<ProductCategory> existing = await _categoryService.GetProductCategoriesByProductIdAsync(product.Id, true);
            foreach ((int categoryId, int displayOrder) in wanted)
            {
                // An existing link is matched by category id against the product's current rows.
                ProductCategory? row = existing.FirstOrDefault(item => item.CategoryId == categoryId);
                if (row == null)
                {
                    await _categoryService.InsertProductCategoryAsync(new ProductCategory
                    {
                        ProductId = product.Id,
                        CategoryId = categoryId,
                        DisplayOrder = displayOrder,
                        IsFeaturedProduct = false
                    });
                }
                else if (settings.OverwriteAdminEditableFields && row.DisplayOrder != displayOrder)
                {
                    // The display order of an existing link is changed only when
                    // OverwriteAdminEditableFields is on.
                    row.DisplayOrder = displayOrder;
                    await _categoryService.UpdateProductCategoryAsync(row);
                }
            }
        }

        protected async Task SaveVendorAndTypeAsync(MigrationContext context, Product product, JsonElement json)
        {
            ShopifyMigrationSettings settings = context.Settings;

            //Vendor as a manufacturer; an existing link is not added twice.
            string vendor = ShopifyJson.Str(json, "vendor")?.Trim();
            // The vendor becomes a manufacturer link only in Manufacturer mode, and only when its
            // map row names a Manufacturer.
            if (settings.VendorMode == VendorMode.Manufacturer && !string.IsNullOrEmpty(vendor))
            {
                MigrationMap? map = await _services.MapService.GetAsync(context.StoreId, ShopifyMigrationDefaults.VendorGidPrefix + await _services.SlugHelper.ToSlugAsync(vendor));
                if (map?.NopEntityName == nameof(Manufacturer))
                {
                    IList<ProductManufacturer> existing = await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id, true);
                    // The existing-link check keeps reruns from adding the same manufacturer
                    // twice.
                    if (!existing.Any(item => item.ManufacturerId == map.NopEntityId))
                    {
                        await _manufacturerService.InsertProductManufacturerAsync(new ProductManufacturer
                        {
                            ProductId = product.Id,
                            ManufacturerId = map.NopEntityId,
                            IsFeaturedProduct = false,
                            DisplayOrder = 0
                        });
                    }
                }
            }

            //Product type as a filterable specification attribute.
            string productType = ShopifyJson.Str(json, "productType")?.Trim();
            // The type becomes a filterable option that is not shown on the product page. An
            // existing link to the same option is not added twice.
            if (settings.ProductTypeMode == ProductTypeMode.SpecificationAttribute && !string.IsNullOrEmpty(productType))
            {
                MigrationMap? map = await _services.MapService.GetAsync(context.StoreId, ShopifyMigrationDefaults.ProductTypeGidPrefix + await _services.SlugHelper.ToSlugAsync(productType));
                if (map?.NopEntityName == nameof(SpecificationAttributeOption))
                {
                    IList<ProductSpecificationAttribute> existing = await _specificationAttributeService.GetProductSpecificationAttributesAsync(product.Id);
                    if (!existing.Any(item => item.SpecificationAttributeOptionId == map.NopEntityId))
                    {
                        await _specificationAttributeService.InsertProductSpecificationAttributeAsync(new ProductSpecificationAttribute
                        {
                            ProductId = product.Id,
                            AttributeType = SpecificationAttributeType.Option,
                            SpecificationAttributeOptionId = map.NopEntityId,
                            AllowFiltering = true,
                            ShowOnProductPage = false,
                            DisplayOrder = 0
                        });
                    }
                }
            }
        }

        protected async Task<int> GetVendorIdAsync(MigrationContext context, JsonElement json)
        {
            string vendor = ShopifyJson.Str(json, "vendor")?.Trim();
            // Returns 0 outside Vendor mode, when the vendor is blank, or when the map row is
            // missing or names another entity.
            if (context.Settings.VendorMode != VendorMode.Vendor || string.IsNullOrEmpty(vendor))
            {
                return 0;
            }

            MigrationMap? map = await _services.MapService.GetAsync(context.StoreId, ShopifyMigrationDefaults.VendorGidPrefix + await _services.SlugHelper.ToSlugAsync(vendor));
            return map?.NopEntityName == nameof(Nop.Core.Domain.Vendors.Vendor) ? map.NopEntityId : 0;
        }
}
