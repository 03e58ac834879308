/*
 * Enumerations shared by the migration domain: steps, Shopify record kinds, statuses of runs,
 * steps and staging rows, redirect and log kinds, and the modes that settings choose between.
 */
namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

/// <summary>
/// Migration steps, in the order the engine runs them (0 means no step)
/// </summary>
public enum MigrationStepType
{
    /// <summary>
    /// Starts at 1 and the rest follow implicitly, so Clear is 20; inserting a member shifts the
    /// number of every member after it. Undo and Clear are the only steps of undo and clear runs.
    /// </summary>
    Shop = 1,
    Locations,
    Collections,
    Vendors,
    ProductTypes,
    Products,
    Inventory,
    Customers,
    Discounts,
    GiftCards,
    Orders,
    Pages,
    Blogs,
    Policies,
    Menus,
    Redirects,
    Translations,
    Metafields,
    Undo,
    Clear
}

/// <summary>
/// Kinds of Shopify records kept in staging and in the map
/// </summary>
public enum ShopifyEntityType
{
    /// <summary>
    /// Values are implicit from 0, so Location is 1 and position fixes each number;
    /// MapModel.EntityTypeId carries these values as ints.
    /// </summary>
    Unknown = 0,
    Location,
    Collection,
    CollectionProduct,
    Vendor,
    ProductType,
    Product,
    ProductVariant,
    ProductOption,
    ProductOptionValue,
    ProductMedia,
    ProductMetafield,
    Picture,
    InventoryItem,
    InventoryLevel,
    Customer,
    CustomerAddress,
    Discount,
    DiscountCode,
    GiftCard,
    Order,
    OrderLineItem,
    OrderShippingLine,
    OrderDiscountApplication,
    OrderFulfillment,
    OrderRefund,
    OrderTransaction,
    OrderMetafield,
    Page,
    Blog,
    Article,
    ArticleTranslation,
    Comment,
    CommentAuthor,
    Policy,
    Menu,
    UrlRedirect,
    TranslatableResource
}

/// <summary>
/// Spaced by ten. The settings controller resumes Paused, Interrupted and Failed runs, and cancels
/// Paused and Interrupted runs directly.
/// </summary>
public enum MigrationRunStatus
{
    Pending = 0,
    Running = 10,
    Paused = 20,
    Interrupted = 30,
    Completed = 40,
    CompletedWithErrors = 50,
    Cancelled = 60,
    Failed = 70
}

/// <summary>
/// CancelRun leaves Completed, CompletedWithErrors, Skipped and Cancelled steps unchanged and sets
/// every other status to Cancelled.
/// </summary>
public enum MigrationStepStatus
{
    Pending = 0,
    Extracting = 10,
    Extracted = 20,
    Loading = 30,
    Completed = 40,
    CompletedWithErrors = 50,
    Skipped = 60,
    Cancelled = 70,
    Failed = 80
}

public enum MigrationRunMode
{
    Normal = 0,
    DryRun = 10,
    Undo = 20,
    Clear = 30
}

public enum StagingStatus
{
    Pending = 0,
    Loaded = 10,
    Skipped = 20,
    Failed = 30
}

public enum RedirectKind
{
    Manual = 0,
    ShopifyRedirect = 10,
    Product = 20,
    Collection = 30,
    Page = 40,
    Blog = 50,
    Article = 60,
    Policy = 70
}

/// <summary>
/// Debug is 5, below Info at 10.
/// </summary>
public enum MigrationLogLevel
{
    Debug = 5,
    Info = 10,
    Warning = 20,
    Error = 30
}

/// <summary>
/// Log verbosity
/// </summary>
public enum MigrationLogMode
{
    All = 0,
    WarningsAndErrors = 10,
    ErrorsOnly = 20
}

/// <summary>
/// This and each enum after it has an explicit 0 member, which is the value an unset field of the
/// enum type holds by default.
/// </summary>
public enum ProductPublishMode
{
    AsInShopify = 0,
    AllPublished = 10,
    AllUnpublished = 20
}

public enum MatchExistingProductsBy
{
    None = 0,
    Sku = 10,
    Slug = 20
}

public enum VendorMode
{
    Manufacturer = 0,
    Vendor = 10,
    None = 20
}

public enum ProductTypeMode
{
    Category = 0,
    SpecificationAttribute = 10,
    Disabled = 20
}

public enum PasswordMode
{
    RandomPasswordNoEmail = 0,
    RandomPasswordAndQueuePasswordRecovery = 10,
    FixedPasswordFromSetting = 20
}

public enum OrderNumberMode
{
    ShopifyNumber = 0,
    ShopifyNameAsIs = 10,
    NopGenerated = 20
}

public enum PricesIncludeTaxMode
{
    Auto = 0,
    IncludeTax = 10,
    ExcludeTax = 20
}

public enum UnknownCurrencyMode
{
    UsePrimaryRate1 = 0,
    FailStep = 10,
    CreateCurrency = 20
}
