/*
 * Undoes a migration run by walking its map rows. UndoAsync reads the target run and the hard or
 * soft choice from the undo run's options, and it refuses a run that is missing or is itself an
 * undo or a clear. RemoveAsync then takes the entity kinds from the highest enum value down and
 * pages through each kind's maps by map Id. A map of an entity the plugin created goes to
 * DeleteEntityAsync, which dispatches on NopEntityName. Any other map goes to RestoreEntityAsync,
 * which puts back values saved in the map's ExtraJson. A map row is deleted only after its entity
 * step succeeds; a failure is logged, keeps the row and makes the result false.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;
using Nop.Core.Domain.Blogs;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Menus;
using Nop.Core.Domain.Topics;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Vendors;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Discounts;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Blogs;
using Nop.Services.Menus;
using Nop.Services.Topics;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Removes what a migration run created, by walking its map rows, latest kinds first; entities the run only
/// matched or updated are left in place, and only their map rows go.
/// </summary>
public class MigrationUndoService
{
    protected readonly IAddressService _addressService;
    protected readonly IWarehouseService _warehouseService;
    protected readonly MigrationLogService _logService;
    protected readonly MigrationMapService _mapService;
    protected readonly MigrationRedirectService _redirectService;
    protected readonly MigrationRunService _runService;
    protected readonly IBlogService _blogService;
    protected readonly IMenuService _menuService;
    protected readonly IRepository<LocalizedProperty> _localizedPropertyRepository;
    protected readonly ITopicService _topicService;
    protected readonly IRepository<Category> _categoryRepository;
    protected readonly IRepository<Manufacturer> _manufacturerRepository;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductCategory> _productCategoryRepository;
    protected readonly IRepository<ProductManufacturer> _productManufacturerRepository;
    protected readonly IRepository<UrlRecord> _urlRecordRepository;
    protected readonly IRepository<Vendor> _vendorRepository;
    protected readonly IPictureService _pictureService;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IProductTagService _productTagService;
    protected readonly ISpecificationAttributeService _specificationAttributeService;
    protected readonly IVideoService _videoService;
    protected readonly ICustomerService _customerService;
    protected readonly IDiscountService _discountService;
    protected readonly IGiftCardService _giftCardService;
    protected readonly INewsLetterSubscriptionService _newsLetterSubscriptionService;
    protected readonly IOrderService _orderService;
    protected readonly IShipmentService _shipmentService;
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;
    protected readonly IRepository<CustomerPassword> _customerPasswordRepository;
    protected readonly IRepository<GenericAttribute> _genericAttributeRepository;
    protected readonly IRepository<Order> _orderRepository;

    public MigrationUndoService(IAddressService addressService,
        IBlogService blogService,
        IMenuService menuService,
        IRepository<LocalizedProperty> localizedPropertyRepository,
        ITopicService topicService,
        IWarehouseService warehouseService,
        MigrationLogService logService,
        MigrationMapService mapService,
        MigrationRedirectService redirectService,
        MigrationRunService runService,
        IRepository<Category> categoryRepository,
        IRepository<Manufacturer> manufacturerRepository,
        IRepository<Product> productRepository,
        IRepository<ProductCategory> productCategoryRepository,
        IRepository<ProductManufacturer> productManufacturerRepository,
        IRepository<UrlRecord> urlRecordRepository,
        IRepository<Vendor> vendorRepository,
        IPictureService pictureService,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IProductTagService productTagService,
        ISpecificationAttributeService specificationAttributeService,
        IVideoService videoService,
        ICustomerService customerService,
        IDiscountService discountService,
        IGiftCardService giftCardService,
        INewsLetterSubscriptionService newsLetterSubscriptionService,
        IOrderService orderService,
        IShipmentService shipmentService,
        IRepository<Customer> customerRepository,
        IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository,
        IRepository<CustomerPassword> customerPasswordRepository,
        IRepository<GenericAttribute> genericAttributeRepository,
        IRepository<Order> orderRepository)
    {
        _addressService = addressService;
        _blogService = blogService;
        _menuService = menuService;
        _localizedPropertyRepository = localizedPropertyRepository;
        _topicService = topicService;
        _warehouseService = warehouseService;
        _logService = logService;
        _mapService = mapService;
        _redirectService = redirectService;
        _runService = runService;
        _categoryRepository = categoryRepository;
        _manufacturerRepository = manufacturerRepository;
        _productRepository = productRepository;
        _productCategoryRepository = productCategoryRepository;
        _productManufacturerRepository = productManufacturerRepository;
        _urlRecordRepository = urlRecordRepository;
        _vendorRepository = vendorRepository;
        _pictureService = pictureService;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productTagService = productTagService;
        _specificationAttributeService = specificationAttributeService;
        _videoService = videoService;
        _customerService = customerService;
        _discountService = discountService;
        _giftCardService = giftCardService;
        _newsLetterSubscriptionService = newsLetterSubscriptionService;
        _orderService = orderService;
        _shipmentService = shipmentService;
        _customerRepository = customerRepository;
        _customerRoleMappingRepository = customerRoleMappingRepository;
        _customerPasswordRepository = customerPasswordRepository;
        _genericAttributeRepository = genericAttributeRepository;
        _orderRepository = orderRepository;
    }

    #region Customers, discounts, gift cards and orders

    /// <summary>Marks the customer deleted, or removes it with its roles, password, addresses and attributes; a newsletter subscription the run made goes too.</summary>
    protected virtual async Task DeleteCustomerAsync(MigrationMap map, bool hardDelete)
    {
        // When the customer is already gone the method returns before the newsletter step, so its
        // subscriptions are left alone too.
        var customer = await _customerService.GetCustomerByIdAsync(map.NopEntityId);
        if (customer == null)
            return;

        // Subscriptions are looked up by the customer's email in the map's store. They are deleted
        // only when CustomerMigrator.ReadNewsletterFlag returns true for the map, and this happens
        // before either delete path.
        if (CustomerMigrator.ReadNewsletterFlag(map))
            foreach (var subscription in await _newsLetterSubscriptionService.GetNewsLetterSubscriptionsByEmailAsync(customer.Email, map.StoreId))
                await _newsLetterSubscriptionService.DeleteNewsLetterSubscriptionAsync(subscription);

        // The soft path hands the customer to the customer service's own delete; only the hard
        // path below removes rows itself.
        if (!hardDelete)
        {
            await _customerService.DeleteCustomerAsync(customer);
            return;
        }

        // Each address is unlinked from the customer first and then deleted as a row of its own.
        foreach (var address in await _customerService.GetAddressesByCustomerIdAsync(customer.Id))
        {
            await _customerService.RemoveCustomerAddressAsync(customer, address);
            await _addressService.DeleteAddressAsync(address);
        }

        // Role mappings, passwords and generic attributes are removed before the customer row that
        // they refer to by CustomerId or EntityId. Generic attributes are matched only where
        // KeyGroup is "Customer".
        await _customerRoleMappingRepository.DeleteAsync(mapping => mapping.CustomerId == customer.Id);
        await _customerPasswordRepository.DeleteAsync(password => password.CustomerId == customer.Id);
        await _genericAttributeRepository.DeleteAsync(attribute => attribute.KeyGroup == nameof(Customer) && attribute.EntityId == customer.Id);
        await _customerRepository.DeleteAsync(customer);
    }

    /// <summary>Marks the order deleted, or removes it with its shipments, items, notes, discount usage and addresses.</summary>
    protected virtual async Task DeleteOrderAsync(MigrationMap map, bool hardDelete)
    {
        // An order that can no longer be found is skipped without error, so the caller still
        // removes its map row.
        var order = await _orderService.GetOrderByIdAsync(map.NopEntityId);
        if (order == null)
            return;

        if (!hardDelete)
        {
            await _orderService.DeleteOrderAsync(order);
            return;
        }

        // Shipments, items, notes and discount usage are removed before the order row; only the
        // hard path deletes these by hand.
        foreach (var shipment in await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
            await _shipmentService.DeleteShipmentAsync(shipment);
        foreach (var item in await _orderService.GetOrderItemsAsync(order.Id))
            await _orderService.DeleteOrderItemAsync(item);
        foreach (var note in await _orderService.GetOrderNotesByOrderIdAsync(order.Id))
            await _orderService.DeleteOrderNoteAsync(note);
        foreach (var usage in await _discountService.GetAllDiscountUsageHistoryAsync(orderId: order.Id))
            await _discountService.DeleteDiscountUsageHistoryAsync(usage);

        // The addresses go after the order row that points at them.
        await _orderRepository.DeleteAsync(order);
        // Distinct keeps an address shared by billing and shipping from being deleted twice:
        // billing 5 and shipping 5 give [5], while billing 5 with no shipping address gives [5,
        // 0]. An address is deleted only when the lookup returns a row.
        foreach (var addressId in new[] { order.BillingAddressId, order.ShippingAddressId ?? 0 }.Distinct())
            if (await _addressService.GetAddressByIdAsync(addressId) is { } address)
                await _addressService.DeleteAddressAsync(address);
    }

    #endregion

    /// <summary>Soft-deletes a catalog entity (Deleted = true), or removes its row, its slugs and the rows linking products to it.</summary>
    protected virtual async Task DeleteCatalogEntityAsync<TEntity>(IRepository<TEntity> repository, int id, bool hardDelete, Action<TEntity> softDelete) where TEntity : Nop.Core.BaseEntity
    {
        // A missing entity ends the call without error, for either kind of delete.
        if (await repository.GetByIdAsync(id) is not { } entity)
            return;

        if (!hardDelete)
        {
            // The soft path runs only the caller's callback, which sets Deleted = true, and saves
            // the entity; slugs, localized values and links stay in place.
            softDelete(entity);
            await repository.UpdateAsync(entity);
            return;
        }

        // The CLR type name, such as "Product", is the key used to match slugs by EntityName and
        // localized values by LocaleKeyGroup in DeleteDependantsAsync.
        var entityName = typeof(TEntity).Name;
        await repository.DeleteAsync(entity);
        await DeleteDependantsAsync(entityName, id);
        // The link predicates depend on the type. For a Product they match ProductId, for a
        // Category or Manufacturer the matching column, and for a Vendor both expressions are
        // false, so no link rows are deleted.
        await _productCategoryRepository.DeleteAsync(item => entityName == nameof(Product) ? item.ProductId == id : entityName == nameof(Category) && item.CategoryId == id);
        await _productManufacturerRepository.DeleteAsync(item => entityName == nameof(Product) ? item.ProductId == id : entityName == nameof(Manufacturer) && item.ManufacturerId == id);
    }

    /// <summary>Deletes the nopCommerce entity a map row points at (soft where nopCommerce soft-deletes it, unless a hard delete is asked).</summary>
    protected virtual async Task DeleteEntityAsync(MigrationMap map, bool hardDelete)
    {
        // Names not listed below match no case and delete nothing, and the caller still removes
        // the map row. A warehouse and its address are deleted whatever hardDelete says.
        switch (map.NopEntityName)
        {
            case nameof(Warehouse):
                var warehouse = await _warehouseService.GetWarehouseByIdAsync(map.NopEntityId);
                if (warehouse == null)
                    break;

                await _warehouseService.DeleteWarehouseAsync(warehouse);
                if (await _addressService.GetAddressByIdAsync(warehouse.AddressId) is { } address)
                    await _addressService.DeleteAddressAsync(address);
                break;

            //catalog: collections, vendors, product types, products and their parts, metafields
            case nameof(Product):
                // The hard path clears tags by setting an empty tag list, then deletes warehouse
                // inventory and specification attribute links before the product row goes.
                if (hardDelete && await _productService.GetProductByIdAsync(map.NopEntityId) is { } product)
                {
                    await _productTagService.UpdateProductTagsAsync(product, []);
                    foreach (var record in await _productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id))
                        await _productService.DeleteProductWarehouseInventoryAsync(record);
                    foreach (var attribute in await _specificationAttributeService.GetProductSpecificationAttributesAsync(product.Id))
                        await _specificationAttributeService.DeleteProductSpecificationAttributeAsync(attribute);
                }

                await DeleteCatalogEntityAsync(_productRepository, map.NopEntityId, hardDelete, item => item.Deleted = true);
                break;
            case nameof(Category):
            // A "taxonomy" map points at a Category row and is undone exactly like one.
            case "taxonomy":
                await DeleteCatalogEntityAsync(_categoryRepository, map.NopEntityId, hardDelete, item => item.Deleted = true);
                break;
            case nameof(Manufacturer):
                await DeleteCatalogEntityAsync(_manufacturerRepository, map.NopEntityId, hardDelete, item => item.Deleted = true);
                break;
            case nameof(Vendor):
                await DeleteCatalogEntityAsync(_vendorRepository, map.NopEntityId, hardDelete, item => item.Deleted = true);
                break;
            case nameof(ProductAttributeCombination):
                if (await _productAttributeService.GetProductAttributeCombinationByIdAsync(map.NopEntityId) is { } combination)
                    await _productAttributeService.DeleteProductAttributeCombinationAsync(combination);
                break;
            case nameof(ProductAttributeMapping):
                // The mapping is looked up among the attribute mappings of the parent product by
                // its Id. Slugs and localized values are removed even when the mapping is already
                // gone.
                if ((await _productAttributeService.GetProductAttributeMappingsByProductIdAsync(map.ParentNopEntityId)).FirstOrDefault(item => item.Id == map.NopEntityId) is { } mapping)
                    await _productAttributeService.DeleteProductAttributeMappingAsync(mapping);
                await DeleteDependantsAsync(nameof(ProductAttributeMapping), map.NopEntityId);
                break;
            case nameof(ProductAttributeValue):
                // ParentNopEntityId is passed as the owner when the value's list is read; the
                // value is then matched by Id.
                if ((await _productAttributeService.GetProductAttributeValuesAsync(map.ParentNopEntityId)).FirstOrDefault(item => item.Id == map.NopEntityId) is { } value)
                    await _productAttributeService.DeleteProductAttributeValueAsync(value);
                await DeleteDependantsAsync(nameof(ProductAttributeValue), map.NopEntityId);
                break;
            case "MediaImage":
            // Both names are handled as pictures: the parent product's links to this picture are
            // removed first, and then the picture itself.
            case ShopifyMigrationDefaults.UrlRecord.Picture:
                foreach (var productPicture in (await _productService.GetProductPicturesByProductIdAsync(map.ParentNopEntityId)).Where(item => item.PictureId == map.NopEntityId))
                    await _productService.DeleteProductPictureAsync(productPicture);
                if (await _pictureService.GetPictureByIdAsync(map.NopEntityId) is { } picture)
                    await _pictureService.DeletePictureAsync(picture);
                break;
            case nameof(Video):
                // Links from the parent product to the video go before the video row.
                foreach (var productVideo in (await _productService.GetProductVideosByProductIdAsync(map.ParentNopEntityId)).Where(item => item.VideoId == map.NopEntityId))
                    await _productService.DeleteProductVideoAsync(productVideo);
                if (await _videoService.GetVideoByIdAsync(map.NopEntityId) is { } video)
                    await _videoService.DeleteVideoAsync(video);
                break;
            case nameof(SpecificationAttribute):
                if (await _specificationAttributeService.GetSpecificationAttributeByIdAsync(map.NopEntityId) is { } specificationAttribute)
                    await _specificationAttributeService.DeleteSpecificationAttributeAsync(specificationAttribute);
                break;
            case nameof(SpecificationAttributeOption):
                // The option is looked up among the options of the parent specification attribute.
                if ((await _specificationAttributeService.GetSpecificationAttributeOptionsBySpecificationAttributeAsync(map.ParentNopEntityId)).FirstOrDefault(item => item.Id == map.NopEntityId) is { } option)
                    await _specificationAttributeService.DeleteSpecificationAttributeOptionAsync(option);
                break;
            case nameof(ProductSpecificationAttribute):
                // The product's specification attribute link is looked up among the parent
                // product's links.
                if ((await _specificationAttributeService.GetProductSpecificationAttributesAsync(map.ParentNopEntityId)).FirstOrDefault(item => item.Id == map.NopEntityId) is { } productAttribute)
                    await _specificationAttributeService.DeleteProductSpecificationAttributeAsync(productAttribute);
                break;

            // content: topics, blog posts with comments, article images, menus and their items
            case nameof(Topic):
                // Slugs and localized values are removed only when the topic still exists, unlike
                // menu items below.
                if (await _topicService.GetTopicByIdAsync(map.NopEntityId) is { } topic)
                {
                    await _topicService.DeleteTopicAsync(topic);
                    await DeleteDependantsAsync(nameof(Topic), topic.Id);
                }
                break;
            case nameof(BlogPost):
                if (await _blogService.GetBlogPostByIdAsync(map.NopEntityId) is { } post)
                {
                    await _blogService.DeleteBlogPostAsync(post);
                    await DeleteDependantsAsync(nameof(BlogPost), post.Id);
                }
                break;
            case nameof(BlogComment):
                if (await _blogService.GetBlogCommentByIdAsync(map.NopEntityId) is { } comment)
                    await _blogService.DeleteBlogCommentAsync(comment);
                break;
            case nameof(Menu):
                var menu = await _menuService.GetMenuByIdAsync(map.NopEntityId);
                if (menu == null)
                    break;

                // A hard delete removes the menu and its slugs and localized values; a soft delete
                // only sets Deleted and saves the menu, so those stay.
                if (hardDelete)
                {
                    await _menuService.DeleteMenuAsync(menu);
                    await DeleteDependantsAsync(nameof(Menu), menu.Id);
                }
                else
                {
                    menu.Deleted = true;
                    await _menuService.UpdateMenuAsync(menu);
                }
                break;
            case nameof(MenuItem):
                // an item may be gone with its menu or parent already; its localized values go all the same
                if (await _menuService.GetMenuItemByIdAsync(map.NopEntityId) is { } menuItem)
                    await _menuService.DeleteMenuItemAsync(menuItem);
                await DeleteDependantsAsync(nameof(MenuItem), map.NopEntityId);
                break;

            // customers, discounts, gift cards and orders
            case nameof(Customer):
            // Guest customers are undone through the same path as registered ones.
            case "guest-customer":
                await DeleteCustomerAsync(map, hardDelete);
                break;
            case nameof(Address):
                // A soft delete leaves addresses in place. A hard delete unlinks the address from
                // its owner customer when that customer still exists, and then deletes the
                // address.
                if (!hardDelete || await _addressService.GetAddressByIdAsync(map.NopEntityId) is not { } customerAddress)
                    break;

                if (await _customerService.GetCustomerByIdAsync(map.ParentNopEntityId) is { } owner)
                    await _customerService.RemoveCustomerAddressAsync(owner, customerAddress);
                await _addressService.DeleteAddressAsync(customerAddress);
                break;
            case nameof(Discount):
                if (await _discountService.GetDiscountByIdAsync(map.NopEntityId) is { } discount)
                    await _discountService.DeleteDiscountAsync(discount);
                break;
            case nameof(GiftCard):
                if (await _giftCardService.GetGiftCardByIdAsync(map.NopEntityId) is { } giftCard)
                    await _giftCardService.DeleteGiftCardAsync(giftCard);
                break;
            case nameof(Order):
                await DeleteOrderAsync(map, hardDelete);
                break;
            // This takes the plain catalog path, without the tag, inventory and specification
            // cleanup that a Product map gets.
            case "deleted-product":
                await DeleteCatalogEntityAsync(_productRepository, map.NopEntityId, hardDelete, item => item.Deleted = true);
                break;
        }
    }

    /// <summary>Removes the slugs and localized values of a deleted entity.</summary>
    protected virtual async Task DeleteDependantsAsync(string entityName, int entityId)
    {
        // Both deletes match on the name string and id, so entityName has to match what was
        // stored, for example "Product" or "MenuItem".
        await _urlRecordRepository.DeleteAsync(record => record.EntityName == entityName && record.EntityId == entityId);
        await _localizedPropertyRepository.DeleteAsync(property => property.LocaleKeyGroup == entityName && property.EntityId == entityId);
    }

    /// <summary>Puts back what a run changed on an entity it did not create: a menu's published state, a topic's body.</summary>
    protected virtual async Task RestoreEntityAsync(MigrationMap map)
    {
        // Empty ExtraJson or JSON that is not an object restores nothing. Malformed JSON makes
        // Parse throw, and RemoveAsync catches and logs that.
        if (string.IsNullOrEmpty(map.ExtraJson) || JsonNode.Parse(map.ExtraJson) is not JsonObject extra)
            return;

        switch (map.NopEntityName)
        {
            // The case applies only when "published" is present as a value. GetValue<bool> throws
            // when it is not a boolean, so {"published": true} restores Published to true.
            case nameof(Menu) when extra["published"] is JsonValue published:
                if (await _menuService.GetMenuByIdAsync(map.NopEntityId) is { } menu)
                {
                    menu.Published = published.GetValue<bool>();
                    await _menuService.UpdateMenuAsync(menu);
                }
                break;
            // The topic body is set back to the saved "originalBody" text; other topic fields are
            // not touched.
            case nameof(Topic) when extra["originalBody"] is JsonValue originalBody:
                if (await _topicService.GetTopicByIdAsync(map.NopEntityId) is { } topic)
                {
                    topic.Body = originalBody.GetValue<string>();
                    await _topicService.UpdateTopicAsync(topic);
                }
                break;
        }
    }

    /// <summary>Removes what the run created (run 0: every run) in the run's store; true when nothing failed.</summary>
    public virtual async Task<bool> RemoveAsync(MigrationContext context, int runId, bool hardDelete)
    {
        var succeeded = true;
        // The kinds are sorted by descending enum value, so kinds with higher numbers are removed
        // before those with lower numbers.
        var types = Enum.GetValues<ShopifyEntityType>().OrderByDescending(type => (int)type).ToArray();

        foreach (var type in types)
        {
            // afterId starts at 0 for each kind and is the paging cursor handed to the map
            // service.
            var afterId = 0;
            while (true)
            {
                // Cancellation is checked once per page. It throws out of the method, so the
                // redirect cleanup at the end does not run.
                context.CancellationToken.ThrowIfCancellationRequested();
                var maps = await _mapService.GetForUndoAsync(runId, context.StoreId, [type], afterId, ShopifyMigrationDefaults.SqlInChunk);
                // An empty page ends the current kind, and the loop moves on to the next one.
                if (!maps.Any())
                    break;

                foreach (var map in maps)
                {
                    try
                    {
                        if (map.CreatedByPlugin)
                            await DeleteEntityAsync(map, hardDelete);
                        else
                            await RestoreEntityAsync(map);

                        // The map row is deleted inside the try and only after the entity step
                        // succeeds, so a failed map stays for a later undo.
                        await _mapService.DeleteAsync(map);
                    }
                    catch (Exception exception)
                    {
                        succeeded = false;
                        // The log entry is filed under Undo or Clear according to the mode of the
                        // run doing the work, not the run being removed.
                        await _logService.LogAsync(context.Settings, context.Run.Id, context.Run.Mode == MigrationRunMode.Undo ? MigrationStepType.Undo : MigrationStepType.Clear,
                            MigrationLogLevel.Error, $"{map.EntityType} {map.ShopifyGid}: {exception.Message}", exception.ToString(), map.EntityType, map.ShopifyGid, map.NopEntityId);
                    }
                }

                // The cursor moves to the last map of this page, so maps kept after a failure are
                // not asked for again and the loop still ends.
                afterId = maps[^1].Id;
            }
        }

        // The run's redirects in this store are removed after all kinds, even when some maps
        // failed.
        await _redirectService.DeleteByRunAsync(runId, context.StoreId);
        return succeeded;
    }

    /// <summary>Removes what the run named in the undo run's options created.</summary>
    public virtual async Task<bool> UndoAsync(MigrationContext context)
    {
        // Options give both the run to undo and whether to hard-delete.
        var (undoRunId, hardDelete) = MigrationUndoOptions.Read(context.Run.OptionsJson);
        var undone = await _runService.GetRunByIdAsync(undoRunId);
        // A missing run, or a run that was itself an undo or a clear, is refused: an error is
        // logged and false is returned before anything is removed.
        if (undone == null || undone.Mode is MigrationRunMode.Undo or MigrationRunMode.Clear)
        {
            await _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Undo, MigrationLogLevel.Error, $"Run {undoRunId} cannot be undone.");
            return false;
        }

        var succeeded = await RemoveAsync(context, undoRunId, hardDelete);
        // The info line is written even when some maps failed; the returned flag is what reports
        // those failures.
        await _logService.LogAsync(context.Settings, context.Run.Id, MigrationStepType.Undo, MigrationLogLevel.Info,
            $"Removed what run {undoRunId} created ({(hardDelete ? "hard" : "soft")} delete).");
        return succeeded;
    }
}
