/*
 * Bundles seventeen services into one object: the migration map, staging, run, log and settings
 * services, the Shopify GraphQL client, paged reader, bulk-operation service and file downloader,
 * three helpers, and five nopCommerce services. Code that receives an instance reaches every one
 * of them through it, so a single constructor parameter stands in for seventeen. The constructor
 * stores each argument unchanged in a get-only property. After construction the set cannot change,
 * and all holders of the same instance share the same service objects.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;

/// <summary>The services every migrator uses, handed on as one.</summary>
public class MigrationServices
{
    /// <summary>
    /// Arguments are assigned as given, with no null checks. A null argument becomes a null
    /// property, and the failure shows only when some caller uses that service.
    /// </summary>
    public MigrationServices(MigrationMapService mapService,
        MigrationStagingService stagingService,
        MigrationRunService runService,
        MigrationLogService logService,
        MigrationSettingsService settingsService,
        ShopifyGraphQlClient client,
        ShopifyPagedReader pagedReader,
        ShopifyBulkOperationService bulkOperationService,
        ShopifyFileDownloader fileDownloader,
        SlugHelper slugHelper,
        AddressHelper addressHelper,
        WeightHelper weightHelper,
        IPictureService pictureService,
        IUrlRecordService urlRecordService,
        IGenericAttributeService genericAttributeService,
        IStoreMappingService storeMappingService,
        ICurrencyService currencyService)
    {
        MapService = mapService;
        StagingService = stagingService;
        RunService = runService;
        LogService = logService;
        SettingsService = settingsService;
        Client = client;
        PagedReader = pagedReader;
        BulkOperationService = bulkOperationService;
        FileDownloader = fileDownloader;
        SlugHelper = slugHelper;
        AddressHelper = addressHelper;
        WeightHelper = weightHelper;
        PictureService = pictureService;
        UrlRecordService = urlRecordService;
        GenericAttributeService = genericAttributeService;
        StoreMappingService = storeMappingService;
        CurrencyService = currencyService;
    }

    /// <summary>
    /// The properties are get-only, so each reference is fixed once the constructor returns. The
    /// order migrator reaches the map service, the address helper and the weight helper through
    /// these.
    /// </summary>
    public MigrationMapService MapService { get; }
    public MigrationStagingService StagingService { get; }
    public MigrationRunService RunService { get; }
    public MigrationLogService LogService { get; }
    public MigrationSettingsService SettingsService { get; }
    public ShopifyGraphQlClient Client { get; }
    public ShopifyPagedReader PagedReader { get; }
    public ShopifyBulkOperationService BulkOperationService { get; }
    public ShopifyFileDownloader FileDownloader { get; }
    public SlugHelper SlugHelper { get; }
    public AddressHelper AddressHelper { get; }
    public WeightHelper WeightHelper { get; }
    public IPictureService PictureService { get; }
    public IUrlRecordService UrlRecordService { get; }
    public IGenericAttributeService GenericAttributeService { get; }
    public IStoreMappingService StoreMappingService { get; }
    public ICurrencyService CurrencyService { get; }
}
