/*
 * Holds every value the add-on's admin settings page shows and posts back, as one flat record that
 * MVC model binding fills from the form fields by name. Most settings come in pairs: the value
 * itself and a bool with the _OverrideForStore suffix. Under nopCommerce's store-scope pattern,
 * that bool marks whether the value applies to the store held in ActiveStoreScopeConfiguration.
 * Choice settings add a third member, an IList of SelectListItem that supplies the dropdown
 * options, while the paired property receives only the selected value. Labels come from locale
 * resource keys through NopResourceDisplayName. The members at the end only steer what the page
 * renders.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;

/// <summary>
/// Declared as a record deriving from BaseNopModel, so two instances compare equal when their
/// property values match. A copy with a few properties changed can be made with a with expression,
/// leaving the source instance untouched.
/// </summary>
public record ConfigurationModel : BaseNopModel
{
    /// <summary>
    /// Every option list starts empty rather than null, so the view can enumerate any of them
    /// before anything fills it, and an unfilled list renders as a dropdown with no options. A
    /// model bound from a post is also built through this constructor. A dropdown posts only its
    /// selected value, so on such a model these lists stay empty until they are filled again for
    /// redisplay.
    /// </summary>
    public ConfigurationModel()
    {
        this.AvailableProductPublishModes = new List<SelectListItem>();
        this.AvailableMatchExistingProductsBy = new List<SelectListItem>();
        this.AvailableVendorModes = new List<SelectListItem>();
        this.AvailableProductTypeModes = new List<SelectListItem>();
        this.AvailableTaxCategories = new List<SelectListItem>();
        this.AvailableLocations = new List<SelectListItem>();
        this.AvailableQuantityNames = new List<SelectListItem>();
        this.AvailablePasswordModes = new List<SelectListItem>();
        this.AvailableCustomerRoles = new List<SelectListItem>();
        this.AvailableOrderNumberModes = new List<SelectListItem>();
        this.AvailablePricesIncludeTaxModes = new List<SelectListItem>();
        this.AvailableUnknownCurrencyModes = new List<SelectListItem>();
        this.AvailableTopicTemplates = new List<SelectListItem>();
        this.AvailableLanguages = new List<SelectListItem>();
        this.AvailableRedirectStatusCodes = new List<SelectListItem>();
        this.AvailableLogModes = new List<SelectListItem>();
        this.RecentRuns = new List<RunModel>();
    }

    /// <summary>
    /// Holds the store scope the page is shown for; the _OverrideForStore flags only have meaning
    /// relative to it. It has no display-name key and no override flag of its own, so it is carried
    /// as page state rather than shown as a labelled setting.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }
    /// <summary>
    /// Unlike most settings in this model, it has no _OverrideForStore partner. The form therefore
    /// offers no per-store switch for it, whichever store scope is active.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Settings.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// First of the override flags that follow each setting. ASP.NET Core's checkbox helper posts
    /// false for an unticked box, and a flag left out of the form entirely also stays false. None
    /// of these flags carries a display-name key, so none has a resource label of its own.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ShopDomain")]
    public string ShopDomain { get; set; }
    public bool ShopDomain_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ClientId")]
    public string ClientId { get; set; }
    public bool ClientId_OverrideForStore { get; set; }

    /// <summary>
    /// DataType.Password makes the default editor render a masked input. NoTrim exempts the value
    /// from the string trimming nopCommerce applies to bound model strings, so a secret whose first
    /// or last character is a space arrives intact.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ClientSecret")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string ClientSecret { get; set; }
    public bool ClientSecret_OverrideForStore { get; set; }

    /// <summary>
    /// Masked and left untrimmed in the same way as ClientSecret, so every character of the pasted
    /// token survives binding.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.AccessToken")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string AccessToken { get; set; }
    public bool AccessToken_OverrideForStore { get; set; }

    /// <summary>
    /// A plain string, so unlike the two fields above it is trimmed when bound. Nothing in this
    /// model checks its format.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ApiVersion")]
    public string ApiVersion { get; set; }
    public bool ApiVersion_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.LimitToTargetStore")]
    public bool LimitToTargetStore { get; set; }
    public bool LimitToTargetStore_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportLocations")]
    public bool ImportLocations { get; set; }
    public bool ImportLocations_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportInactiveLocations")]
    public bool ImportInactiveLocations { get; set; }
    public bool ImportInactiveLocations_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.MatchExistingWarehousesByName")]
    public bool MatchExistingWarehousesByName { get; set; }
    public bool MatchExistingWarehousesByName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportCollections")]
    public bool ImportCollections { get; set; }
    public bool ImportCollections_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.SkipFrontpageCollection")]
    public bool SkipFrontpageCollection { get; set; }
    public bool SkipFrontpageCollection_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.MatchExistingCategoriesBySlug")]
    public bool MatchExistingCategoriesBySlug { get; set; }
    public bool MatchExistingCategoriesBySlug_OverrideForStore { get; set; }

    /// <summary>
    /// Bound as a plain int with no option list and no range attribute, so whatever whole number
    /// the form posts is accepted here. This model itself does not check that the number matches an
    /// existing category.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.CollectionsParentCategoryId")]
    public int CollectionsParentCategoryId { get; set; }
    public bool CollectionsParentCategoryId_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportProducts")]
    public bool ImportProducts { get; set; }
    public bool ImportProducts_OverrideForStore { get; set; }

    /// <summary>
    /// Receives the Value of the item selected in AvailableProductPublishModes. SelectListItem
    /// values are strings, so the binder parses that text into this int, and an option whose value
    /// is not a whole number cannot bind here. The same pairing of an int Id property with an
    /// Available list repeats for the other mode settings further down.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ProductPublishMode")]
    public int ProductPublishModeId { get; set; }
    public bool ProductPublishModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableProductPublishModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportArchivedProducts")]
    public bool ImportArchivedProducts { get; set; }
    public bool ImportArchivedProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportDraftProducts")]
    public bool ImportDraftProducts { get; set; }
    public bool ImportDraftProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.SkipSubscriptionOnlyProducts")]
    public bool SkipSubscriptionOnlyProducts { get; set; }
    public bool SkipSubscriptionOnlyProducts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.MatchExistingProductsBy")]
    public int MatchExistingProductsById { get; set; }
    public bool MatchExistingProductsById_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableMatchExistingProductsBy { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.VendorMode")]
    public int VendorModeId { get; set; }
    public bool VendorModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableVendorModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ProductTypeMode")]
    public int ProductTypeModeId { get; set; }
    public bool ProductTypeModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableProductTypeModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ProductTypeParentCategoryName")]
    public string ProductTypeParentCategoryName { get; set; }
    public bool ProductTypeParentCategoryName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportTaxonomyCategories")]
    public bool ImportTaxonomyCategories { get; set; }
    public bool ImportTaxonomyCategories_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportTags")]
    public bool ImportTags { get; set; }
    public bool ImportTags_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.GenerateShortDescription")]
    public bool GenerateShortDescription { get; set; }
    public bool GenerateShortDescription_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ProductSkuForMultiVariant")]
    public string ProductSkuForMultiVariant { get; set; }
    public bool ProductSkuForMultiVariant_OverrideForStore { get; set; }

    /// <summary>
    /// Bound the same way as the mode settings, from AvailableTaxCategories. While that list is
    /// empty the view has nothing to mark as selected, so the shown value cannot match any option.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.DefaultTaxCategoryId")]
    public int DefaultTaxCategoryId { get; set; }
    public bool DefaultTaxCategoryId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableTaxCategories { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.SanitizeHtml")]
    public bool SanitizeHtml { get; set; }
    public bool SanitizeHtml_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.DownloadImages")]
    public bool DownloadImages { get; set; }
    public bool DownloadImages_OverrideForStore { get; set; }

    /// <summary>
    /// A plain int with no Range attribute, so zero and negative numbers bind without a validation
    /// error. The same holds for SkipImagesLargerThanMb and the other counts, sizes and limits in
    /// this form. Any bounds on them are left to the code that reads the model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImageDownloadParallelism")]
    public int ImageDownloadParallelism { get; set; }
    public bool ImageDownloadParallelism_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.SkipImagesLargerThanMb")]
    public int SkipImagesLargerThanMb { get; set; }
    public bool SkipImagesLargerThanMb_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportVariantImagesAsCombinationPictures")]
    public bool ImportVariantImagesAsCombinationPictures { get; set; }
    public bool ImportVariantImagesAsCombinationPictures_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.RemoveMissingPictures")]
    public bool RemoveMissingPictures { get; set; }
    public bool RemoveMissingPictures_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.UseColorSquaresForSwatches")]
    public bool UseColorSquaresForSwatches { get; set; }
    public bool UseColorSquaresForSwatches_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportHostedVideosAsLinks")]
    public bool ImportHostedVideosAsLinks { get; set; }
    public bool ImportHostedVideosAsLinks_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.UseAdvancedInventoryPerLocation")]
    public bool UseAdvancedInventoryPerLocation { get; set; }
    public bool UseAdvancedInventoryPerLocation_OverrideForStore { get; set; }

    /// <summary>
    /// Unlike the int Id settings, this selection is kept as a string, so the chosen value from
    /// AvailableLocations is stored as text with no parsing step. An empty selection binds without
    /// a model error instead of failing a number conversion.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.DefaultWarehouseLocationGid")]
    public string DefaultWarehouseLocationGid { get; set; }
    public bool DefaultWarehouseLocationGid_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableLocations { get; set; }

    /// <summary>
    /// Another string-valued dropdown, paired with AvailableQuantityNames. The posted option text
    /// is taken as it is, and the view preselects the option whose value matches this string
    /// exactly.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.InventoryQuantityName")]
    public string InventoryQuantityName { get; set; }
    public bool InventoryQuantityName_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableQuantityNames { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.AllowBackordersForContinue")]
    public bool AllowBackordersForContinue { get; set; }
    public bool AllowBackordersForContinue_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportInventory")]
    public bool ImportInventory { get; set; }
    public bool ImportInventory_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportMetafields")]
    public bool ImportMetafields { get; set; }
    public bool ImportMetafields_OverrideForStore { get; set; }

    /// <summary>
    /// Held as one string. This model does no splitting or checking of its contents, so any
    /// separators inside it are interpreted wherever the value is consumed.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.MetafieldNamespaces")]
    public string MetafieldNamespaces { get; set; }
    public bool MetafieldNamespaces_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.OverwriteExisting")]
    public bool OverwriteExisting { get; set; }
    public bool OverwriteExisting_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.UpdateOnlyChanged")]
    public bool UpdateOnlyChanged { get; set; }
    public bool UpdateOnlyChanged_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.OverwriteAdminEditableFields")]
    public bool OverwriteAdminEditableFields { get; set; }
    public bool OverwriteAdminEditableFields_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportCustomers")]
    public bool ImportCustomers { get; set; }
    public bool ImportCustomers_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.PasswordMode")]
    public int PasswordModeId { get; set; }
    public bool PasswordModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailablePasswordModes { get; set; }

    /// <summary>
    /// Masked and untrimmed like ClientSecret, so spaces at either end stay part of the password
    /// rather than being stripped by nopCommerce's binder.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.FixedPassword")]
    [DataType(DataType.Password)]
    [NoTrim]
    public string FixedPassword { get; set; }
    public bool FixedPassword_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.SendPasswordRecoveryOnlyToCustomersWithOrders")]
    public bool SendPasswordRecoveryOnlyToCustomersWithOrders { get; set; }
    public bool SendPasswordRecoveryOnlyToCustomersWithOrders_OverrideForStore { get; set; }

    /// <summary>
    /// Selected from AvailableCustomerRoles but stored as a string. The option values must
    /// therefore be the same strings stored here for a saved choice to show as selected when the
    /// page is rendered again.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.DefaultCustomerRoleSystemName")]
    public string DefaultCustomerRoleSystemName { get; set; }
    public bool DefaultCustomerRoleSystemName_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableCustomerRoles { get; set; }

    /// <summary>
    /// No option list is paired with this setting in the model. It binds as a free string, and
    /// nothing here ties it to the values in AvailableCustomerRoles.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ExtraCustomerRoleSystemName")]
    public string ExtraCustomerRoleSystemName { get; set; }
    public bool ExtraCustomerRoleSystemName_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportCustomersWithoutEmailAsGuests")]
    public bool ImportCustomersWithoutEmailAsGuests { get; set; }
    public bool ImportCustomersWithoutEmailAsGuests_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.AllowInvalidEmails")]
    public bool AllowInvalidEmails { get; set; }
    public bool AllowInvalidEmails_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportNewsletterSubscriptions")]
    public bool ImportNewsletterSubscriptions { get; set; }
    public bool ImportNewsletterSubscriptions_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportCustomerTagsAsRoles")]
    public bool ImportCustomerTagsAsRoles { get; set; }
    public bool ImportCustomerTagsAsRoles_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportOrders")]
    public bool ImportOrders { get; set; }
    public bool ImportOrders_OverrideForStore { get; set; }

    /// <summary>
    /// Nullable, so the date can be left blank: an empty input binds as null instead of producing a
    /// conversion error. UIHint picks the DateTimeNullable editor template to render it. The model
    /// sets no rule that this date come before OrdersToDate, so a reversed pair binds without
    /// complaint.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.OrdersFromDateUtc")]
    [UIHint("DateTimeNullable")]
    public DateTime? OrdersFromDate { get; set; }
    public bool OrdersFromDate_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.OrdersToDateUtc")]
    [UIHint("DateTimeNullable")]
    public DateTime? OrdersToDate { get; set; }
    public bool OrdersToDate_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportCancelledOrders")]
    public bool ImportCancelledOrders { get; set; }
    public bool ImportCancelledOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportTestOrders")]
    public bool ImportTestOrders { get; set; }
    public bool ImportTestOrders_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.OrderNumberMode")]
    public int OrderNumberModeId { get; set; }
    public bool OrderNumberModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableOrderNumberModes { get; set; }

    /// <summary>
    /// A plain string, so nopCommerce's binder trims it. A prefix typed with a trailing space
    /// therefore arrives without that space.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.OrderNumberPrefix")]
    public string OrderNumberPrefix { get; set; }
    public bool OrderNumberPrefix_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.PricesIncludeTaxMode")]
    public int PricesIncludeTaxModeId { get; set; }
    public bool PricesIncludeTaxModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailablePricesIncludeTaxModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.UnknownCurrencyMode")]
    public int UnknownCurrencyModeId { get; set; }
    public bool UnknownCurrencyModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableUnknownCurrencyModes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.PaymentMethodFromGateway")]
    public bool PaymentMethodFromGateway { get; set; }
    public bool PaymentMethodFromGateway_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.CreateShipmentsFromFulfillments")]
    public bool CreateShipmentsFromFulfillments { get; set; }
    public bool CreateShipmentsFromFulfillments_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportOrderNotes")]
    public bool ImportOrderNotes { get; set; }
    public bool ImportOrderNotes_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.PlaceholderProductsForDeletedVariants")]
    public bool PlaceholderProductsForDeletedVariants { get; set; }
    public bool PlaceholderProductsForDeletedVariants_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.AdjustStockOnOrderImport")]
    public bool AdjustStockOnOrderImport { get; set; }
    public bool AdjustStockOnOrderImport_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportDiscounts")]
    public bool ImportDiscounts { get; set; }
    public bool ImportDiscounts_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.RecordDiscountUsage")]
    public bool RecordDiscountUsage { get; set; }
    public bool RecordDiscountUsage_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.MaxCodesPerDiscount")]
    public int MaxCodesPerDiscount { get; set; }
    public bool MaxCodesPerDiscount_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportGiftCards")]
    public bool ImportGiftCards { get; set; }
    public bool ImportGiftCards_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportPages")]
    public bool ImportPages { get; set; }
    public bool ImportPages_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.TopicTemplateId")]
    public int TopicTemplateId { get; set; }
    public bool TopicTemplateId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableTopicTemplates { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportPolicies")]
    public bool ImportPolicies { get; set; }
    public bool ImportPolicies_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.MapPoliciesToNopTopics")]
    public bool MapPoliciesToNopTopics { get; set; }
    public bool MapPoliciesToNopTopics_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportBlogs")]
    public bool ImportBlogs { get; set; }
    public bool ImportBlogs_OverrideForStore { get; set; }

    /// <summary>
    /// AvailableLanguages, right below, is the only language list in the model and supplies the
    /// options for this setting. The selected option's value is parsed into this int like the other
    /// dropdown Ids.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.BlogLanguageId")]
    public int BlogLanguageId { get; set; }
    public bool BlogLanguageId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableLanguages { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportBlogComments")]
    public bool ImportBlogComments { get; set; }
    public bool ImportBlogComments_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.EmbedArticleImageInBody")]
    public bool EmbedArticleImageInBody { get; set; }
    public bool EmbedArticleImageInBody_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportMenus")]
    public bool ImportMenus { get; set; }
    public bool ImportMenus_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportTranslations")]
    public bool ImportTranslations { get; set; }
    public bool ImportTranslations_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportOptionTranslations")]
    public bool ImportOptionTranslations { get; set; }
    public bool ImportOptionTranslations_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.ImportRedirects")]
    public bool ImportRedirects { get; set; }
    public bool ImportRedirects_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.RedirectsEnabled")]
    public bool RedirectsEnabled { get; set; }
    public bool RedirectsEnabled_OverrideForStore { get; set; }

    /// <summary>
    /// Backed by AvailableRedirectStatusCodes, and the selected option's value string is parsed
    /// straight into this int. The number stored is whatever value the chosen option carries, with
    /// no range check in this model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.RedirectStatusCode")]
    public int RedirectStatusCode { get; set; }
    public bool RedirectStatusCode_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableRedirectStatusCodes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.RedirectPreserveQueryString")]
    public bool RedirectPreserveQueryString { get; set; }
    public bool RedirectPreserveQueryString_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.MaterializeProductRedirects")]
    public bool MaterializeProductRedirects { get; set; }
    public bool MaterializeProductRedirects_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.BulkThreshold")]
    public int BulkThreshold { get; set; }
    public bool BulkThreshold_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.BulkOperationTimeoutMinutes")]
    public int BulkOperationTimeoutMinutes { get; set; }
    public bool BulkOperationTimeoutMinutes_OverrideForStore { get; set; }

    /// <summary>
    /// A plain int with no Range attribute, so values below 0 or above 100 bind without a model
    /// error. For example, a posted 150 is kept as 150.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.FailOnErrorThresholdPercent")]
    public int FailOnErrorThresholdPercent { get; set; }
    public bool FailOnErrorThresholdPercent_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.LogMode")]
    public int LogModeId { get; set; }
    public bool LogModeId_OverrideForStore { get; set; }
    public IList<SelectListItem> AvailableLogModes { get; set; }

    /// <summary>
    /// From here to LogRetentionDays the settings have no _OverrideForStore partner. The form
    /// therefore holds a single value for each, with no per-store switch, whatever store scope is
    /// active.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.StaleAfterMinutes")]
    public int StaleAfterMinutes { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.AutoResumeAfterRestart")]
    public bool AutoResumeAfterRestart { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.StagingRetentionDays")]
    public int StagingRetentionDays { get; set; }

    /// <summary>
    /// Like the other ints here, it accepts 0 or a negative number without a model error. Nothing
    /// in this model stops a batch size of zero from being posted.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.PasswordRecoveryBatchSize")]
    public int PasswordRecoveryBatchSize { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Fields.LogRetentionDays")]
    public int LogRetentionDays { get; set; }

    /// <summary>
    /// Carries no display-name key and no override flag, so it is page state read by the view
    /// rather than a labelled setting.
    /// </summary>
    public bool IsConfigured { get; set; }
    /// <summary>
    /// Unlike the option lists, the constructor leaves this null. Anything that reads it must
    /// therefore handle a missing value, including on a model rebuilt from a post.
    /// </summary>
    public ConnectionInfoModel Connection { get; set; }

    /// <summary>
    /// The store's latest runs, newest first, for the job block.
    /// </summary>
    public IList<RunModel> RecentRuns { get; set; }

    /// <summary>
    /// These plain bools default to false, so every block shows unless something sets its flag. On
    /// a post, each flag is rebound only if the form sends it; otherwise it falls back to false.
    /// </summary>
    public bool HideConnectionBlock { get; set; }
    public bool HideCatalogBlock { get; set; }
    public bool HideCustomersBlock { get; set; }
    public bool HideOrdersBlock { get; set; }
    public bool HideContentBlock { get; set; }
    public bool HideJobBlock { get; set; }
    public bool HideDebugBlock { get; set; }
}
