using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;

/// <summary>
/// Loads migration settings and runs read-only connection checks against the source Shopify store.
/// </summary>
public class MigrationSettingsService
{
  protected readonly CurrencySettings _currencySettings;
  protected readonly ICurrencyService _currencyService;
  protected readonly ILocalizationService _localizationService;
  protected readonly ISettingService _settingService;
  protected readonly IStaticCacheManager _staticCacheManager;
  protected readonly IStoreService _storeService;
  protected readonly Shopify.ShopifyGraphQlClient _client;

  public MigrationSettingsService(CurrencySettings currencySettings,
      ICurrencyService currencyService,
      ILocalizationService localizationService,
      ISettingService settingService,
      IStaticCacheManager staticCacheManager,
      IStoreService storeService,
      Shopify.ShopifyGraphQlClient client)
  {
    _currencySettings = currencySettings;
    _currencyService = currencyService;
    _localizationService = localizationService;
    _settingService = settingService;
    _staticCacheManager = staticCacheManager;
    _storeService = storeService;
    _client = client;
  }

  protected static ConnectionCountModel ReadCount(Shopify.GraphQlResponse response, string field, MigrationStepType? stepType, string name, string scopeMissingFormat)
  {
    var data = response.Data;
    var model = new ConnectionCountModel
    {
      StepTypeId = (int?)stepType ?? 0,
      Name = name,
      Count = Shopify.ShopifyJson.Int(data, field + ".count"),
      AtLeast = string.Equals(Shopify.ShopifyJson.Str(data, field + ".precision"), "AT_LEAST", StringComparison.OrdinalIgnoreCase)
    };

    if (!model.Count.HasValue && response.Errors.Any())
    {
      var error = response.Errors.FirstOrDefault(item => string.Equals(item.Path, field, StringComparison.OrdinalIgnoreCase)
              || item.Path?.StartsWith(field + ".", StringComparison.OrdinalIgnoreCase) == true)
          ?? response.Errors.FirstOrDefault(item => string.IsNullOrEmpty(item.Path));

      if (error != null)
      {
        var requiredScope = Shopify.ShopifyGraphQlClient.ParseRequiredScope(error.Message);
        model.Error = !string.IsNullOrEmpty(requiredScope) && !string.IsNullOrEmpty(scopeMissingFormat)
            ? string.Format(scopeMissingFormat, requiredScope)
            : string.IsNullOrEmpty(error.Code) ? error.Message : error.Message + " (" + error.Code + ")";
      }
    }

    return model;
  }

  /// <summary>
  /// Returns the localized display name of a migration step.
  /// </summary>
  protected async Task<string> GetStepNameAsync(MigrationStepType stepType)
  {
    return await _localizationService.GetLocalizedEnumAsync(stepType);
  }

  /// <summary>
  /// Reads a count the shop might not provide (no scope granted, the module has no GraphQL field, etc.)
  /// and reports a friendly message instead of failing the whole connection check.
  /// </summary>
  protected async Task<ConnectionCountModel> ReadOptionalCountAsync(ShopifyMigrationSettings settings, string query, string field, MigrationStepType stepType, CancellationToken cancellationToken)
  {
    var name = await GetStepNameAsync(stepType);
    try
    {
      var response = await _client.QueryAsync(settings, query, cancellationToken: cancellationToken);
      if (!response.IsSuccess)
        throw new Shopify.ShopifyApiException(response.ErrorMessage, response);
      if (response.Data.ValueKind != JsonValueKind.Object)
        throw new Shopify.ShopifyApiException(response.Errors.Any() ? response.ErrorMessage : "Shopify returned an unexpected response.", response);

      return ReadCount(response, field, stepType, name, await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.Fields.Connection.MissingScopeForMigration"));
    }
    catch (Shopify.ShopifyApiException exception)
    {
      var message = exception.IsAccessDenied && !string.IsNullOrEmpty(exception.RequiredScope)
          ? string.Format(await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.Fields.Connection.MissingScopeForMigration"), exception.RequiredScope)
          : exception.Message;
      return new ConnectionCountModel { StepTypeId = (int)stepType, Name = name, Error = message };
    }
  }

  /// <summary>
  /// Loads plugin settings. <paramref name="storeId"/> is the store whose overrides apply; 0 is the shared configuration.
  /// </summary>
  public virtual async Task<ShopifyMigrationSettings> LoadAsync(int storeId = 0)
  {
    return await _settingService.LoadSettingAsync<ShopifyMigrationSettings>(storeId);
  }

  /// <summary>
  /// Resolves the store that migration settings are saved against. The module shares one configuration,
  /// so when nopCommerce is scoped to a store the settings are stored under that store; otherwise the first
  /// store in the store list (nopCommerce's own base store choice) is used, or 0 when no stores exist.
  /// </summary>
  public virtual async Task<int> GetTargetStoreIdAsync(int storeScope)
  {
    if (storeScope > 0)
      return storeScope;

    return (await _storeService.GetAllStoresAsync())
      .OrderBy(store => store.DisplayOrder).ThenBy(store => store.Id)
      .FirstOrDefault()?.Id ?? 0;
  }

  /// <summary>
  /// Tells whether the settings hold a shop domain plus either an access token or client credentials.
  /// </summary>
  public static bool HasCredentials(ShopifyMigrationSettings settings)
  {
    if (settings == null || string.IsNullOrEmpty(NormalizeShopDomain(settings.ShopDomain)))
      return false;

    return !string.IsNullOrWhiteSpace(settings.AccessToken)
        || (!string.IsNullOrWhiteSpace(settings.ClientId) && !string.IsNullOrWhiteSpace(settings.ClientSecret));
  }

  /// <summary>
  /// Builds a user-facing description of which connection settings are still missing.
  /// </summary>
  public virtual async Task<string> GetNotConfiguredMessageAsync(ShopifyMigrationSettings settings)
  {
    var missing = string.IsNullOrEmpty(NormalizeShopDomain(settings?.ShopDomain))
        ? await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.Field.ShopDomain")
        : await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.Field.AccessToken");

    return (await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.ConnectionNotConfigured") + " " + missing).Trim();
  }

  /// <summary>
  /// Normalizes a shop domain entered by a merchant: strips the scheme and trailing slashes
  /// and appends <c>.myshopify.com</c> when only the handle was provided.
  /// </summary>
  public static string NormalizeShopDomain(string domain)
  {
    if (string.IsNullOrWhiteSpace(domain))
      return string.Empty;

    var value = domain.Trim().ToLowerInvariant();
    if (value.StartsWith("https://"))
      value = value.Substring(8);
    else if (value.StartsWith("http://"))
      value = value.Substring(7);

    var slash = value.IndexOf('/');
    if (slash >= 0)
      value = value.Substring(0, slash);

    value = value.Trim('.');
    if (string.IsNullOrEmpty(value))
      return string.Empty;

    return value.Contains('.') ? value : value + ".myshopify.com";
  }

  /// <summary>
  /// Translates the product selection toggles into a Shopify product search filter expression.
  /// </summary>
  public static string BuildProductsFilter(ShopifyMigrationSettings settings)
  {
    if (settings.ImportArchivedProducts && settings.ImportDraftProducts)
      return string.Empty;

    var terms = new List<string> { "status:active", "status:unlisted" };
    if (settings.ImportArchivedProducts)
      terms.Add("status:archived");

    if (settings.ImportDraftProducts)
      terms.Add("status:draft");

    return string.Join(" OR ", terms);
  }

  /// <summary>
  /// Builds the Shopify order search filter from the configured date range and test-order setting.
  /// </summary>
  public static string BuildOrdersFilter(ShopifyMigrationSettings settings)
  {
    var terms = new List<string>();
    if (settings.OrdersFromDateUtc.HasValue)
      terms.Add("created_at:>=" + settings.OrdersFromDateUtc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));

    if (settings.OrdersToDateUtc.HasValue)
      terms.Add("created_at:<=" + settings.OrdersToDateUtc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));

    if (!settings.ImportTestOrders)
      terms.Add("test:false");

    return string.Join(" AND ", terms);
  }

  /// <summary>
  /// Serializes settings for the admin UI, with secret fields masked so they are never echoed
  /// back into the editor.
  /// </summary>
  public static string ToOptionsJson(ShopifyMigrationSettings settings)
  {
    var masked = JsonConvert.DeserializeObject<ShopifyMigrationSettings>(JsonConvert.SerializeObject(settings));
    masked.ClientSecret = string.Empty;
    masked.AccessToken = string.Empty;
    masked.FixedPassword = string.IsNullOrEmpty(settings.FixedPassword) ? string.Empty : "********";
    return JsonConvert.SerializeObject(masked, Formatting.Indented);
  }

  /// <summary>
  /// Applies the editor JSON on top of the current settings, keeping secret fields unchanged
  /// (they are masked in the editor), so re-saving via the editor never erases stored credentials.
  /// Falls back to the current settings when the JSON is invalid.
  /// </summary>
  public static ShopifyMigrationSettings FromOptionsJson(string optionsJson, ShopifyMigrationSettings currentSettings)
  {
    ShopifyMigrationSettings updated = null;
    if (!string.IsNullOrWhiteSpace(optionsJson))
    {
      try
      {
        updated = JsonConvert.DeserializeObject<ShopifyMigrationSettings>(optionsJson);
      }
      catch (Newtonsoft.Json.JsonException)
      {
      }
    }

    if (updated == null)
      return currentSettings;

    updated.ShopDomain = currentSettings.ShopDomain;
    updated.ClientId = currentSettings.ClientId;
    updated.ClientSecret = currentSettings.ClientSecret;
    updated.AccessToken = currentSettings.AccessToken;
    updated.ApiVersion = currentSettings.ApiVersion;
    updated.FixedPassword = currentSettings.FixedPassword;
    updated.showDebugInfo = currentSettings.showDebugInfo;
    return updated;
  }

  /// <summary>
  /// Reads the identity of the connected shop (name, domain, currency, weight unit, granted scopes).
  /// </summary>
  public virtual async Task<Shopify.ShopInfo> GetShopInfoAsync(ShopifyMigrationSettings settings, CancellationToken cancellationToken)
  {
    var data = await _client.QueryDataAsync(settings,
        Shopify.ShopifyQueries.Shop,
        null, true, cancellationToken);
    return Shopify.ShopInfo.Parse(data);
  }

  /// <summary>
  /// Returns record counts for every migratable entity type. Requires the read scopes listed in
  /// <see cref="ShopifyMigrationDefaults.RequiredScopes"/>.
  /// </summary>
  public virtual async Task<IList<ConnectionCountModel>> GetCountsAsync(ShopifyMigrationSettings settings, CancellationToken cancellationToken)
  {
    var counts = new List<ConnectionCountModel>();
    var orderFilter = BuildOrdersFilter(settings);
    var response = await _client.QueryAsync(settings,
        Shopify.ShopifyQueries.Counts,
        new Dictionary<string, object>
        {
          ["ordersQuery"] = string.IsNullOrEmpty(orderFilter) ? null : orderFilter
        }, cancellationToken);

    if (!response.IsSuccess)
      throw new Shopify.ShopifyApiException(response.ErrorMessage, response);

    if (response.Data.ValueKind != JsonValueKind.Object)
      throw new Shopify.ShopifyApiException(response.Errors.Any() ? response.ErrorMessage : "Shopify returned an unexpected response.", response);

    var scopeMissing = await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.Fields.Connection.MissingScopeForMigration");
    counts.Add(ReadCount(response, "locationsCount", MigrationStepType.Locations, await GetStepNameAsync(MigrationStepType.Locations), scopeMissing));
    counts.Add(ReadCount(response, "collectionsCount", MigrationStepType.Collections, await GetStepNameAsync(MigrationStepType.Collections), scopeMissing));
    counts.Add(ReadCount(response, "productsCount", MigrationStepType.Products, await GetStepNameAsync(MigrationStepType.Products), scopeMissing));
    counts.Add(ReadCount(response, "productVariantsCount", null, await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.Fields.Connection.VariantsDescription"), scopeMissing));
    counts.Add(ReadCount(response, "customersCount", MigrationStepType.Customers, await GetStepNameAsync(MigrationStepType.Customers), scopeMissing));
    counts.Add(ReadCount(response, "discountNodesCount", MigrationStepType.Discounts, await GetStepNameAsync(MigrationStepType.Discounts), scopeMissing));
    counts.Add(ReadCount(response, "ordersCount", MigrationStepType.Orders, await GetStepNameAsync(MigrationStepType.Orders), scopeMissing));
    counts.Add(ReadCount(response, "pagesCount", MigrationStepType.Pages, await GetStepNameAsync(MigrationStepType.Pages), scopeMissing));
    counts.Add(ReadCount(response, "blogsCount", MigrationStepType.Blogs, await GetStepNameAsync(MigrationStepType.Blogs), scopeMissing));

    counts.Add(await ReadOptionalCountAsync(settings, Shopify.ShopifyQueries.GiftCardsCount, "giftCardsCount", MigrationStepType.GiftCards, cancellationToken));
    counts.Add(await ReadOptionalCountAsync(settings, Shopify.ShopifyQueries.UrlRedirectsCount, "urlRedirectsCount", MigrationStepType.Redirects, cancellationToken));

    return counts;
  }

  /// <summary>
  /// Runs a read-only connection check: validates credentials, reads the shop, counts the records
  /// that are about to be migrated and verifies the required API scopes.
  /// </summary>
  public virtual async Task<ConnectionInfoModel> CheckConnectionAsync(ShopifyMigrationSettings settings, int storeId, CancellationToken cancellationToken)
  {
    var result = new ConnectionInfoModel
    {
      CheckedOnUtc = DateTime.UtcNow,
      ShopDomain = NormalizeShopDomain(settings.ShopDomain),
      ApiVersion = string.IsNullOrWhiteSpace(settings.ApiVersion) ? ShopifyMigrationDefaults.DefaultApiVersion : settings.ApiVersion.Trim()
    };

    if (!HasCredentials(settings))
    {
      result.Error = await GetNotConfiguredMessageAsync(settings);
      return result;
    }

    var (token, tokenError) = await _client.GetTokenAsync(settings, false, cancellationToken);
    if (!string.IsNullOrEmpty(tokenError))
    {
      result.Error = tokenError;
      return result;
    }

    result.TokenSource = token.Source == Shopify.ShopifyTokenSource.AccessToken
        ? await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.Text.TokenSourceToken")
        : string.Format(await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.Text.TokenSourceClientCredentials"),
              token.ExpiresOnUtc?.ToString("g", System.Globalization.CultureInfo.InvariantCulture));

    Shopify.ShopInfo shop;
    try
    {
      shop = await GetShopInfoAsync(settings, cancellationToken);
    }
    catch (Shopify.ShopifyApiException exception)
    {
      result.Error = exception.Message;
      return result;
    }

    result.Success = true;
    result.ShopName = shop.Name;
    result.ShopDomain = shop.MyshopifyDomain ?? result.ShopDomain;
    result.PrimaryDomain = shop.PrimaryDomainHost;
    result.Email = shop.Email;
    result.PlanName = shop.PlanName;
    result.CurrencyCode = shop.CurrencyCode;
    result.WeightUnit = shop.WeightUnit;
    result.TaxesIncluded = shop.TaxesIncluded;
    result.CustomerAccountsVersion = shop.CustomerAccountsVersion;
    result.GrantedScopes = shop.GrantedScopes.OrderBy(scope => scope).ToList();
    result.MissingRequiredScopes = ShopifyMigrationDefaults.RequiredScopes.Where(scope => !shop.HasScope(scope)).ToList();
    result.MissingRecommendedScopes = ShopifyMigrationDefaults.RecommendedScopes.Where(scope => !shop.HasScope(scope)).ToList();
    result.SupportedVersions = shop.ApiVersions.Where(version => version.Supported && !string.IsNullOrEmpty(version.Handle) && version.Handle != "unstable")
        .Select(version => version.Handle).ToList();

    if (shop.ApiVersions.Any())
      result.ApiVersionSupported = shop.ApiVersions.Any(version => version.Handle == result.ApiVersion && version.Supported);

    if (result.ApiVersionSupported == false)
      result.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.Warning.VersionNotSupported"), result.ApiVersion, string.Join(", ", result.SupportedVersions)));

    var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
    result.NopPrimaryCurrencyCode = primaryCurrency?.CurrencyCode;
    result.CurrencyExistsInNop = !string.IsNullOrEmpty(shop.CurrencyCode) && await _currencyService.GetCurrencyByCodeAsync(shop.CurrencyCode) != null;
    if (!string.Equals(shop.CurrencyCode, result.NopPrimaryCurrencyCode, StringComparison.OrdinalIgnoreCase))
      result.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("MelveVo.ShopifyMigrationToolkit.Warning.CurrencyDifferent"), shop.CurrencyCode, result.NopPrimaryCurrencyCode));

    try
    {
      result.Counts = await GetCountsAsync(settings, cancellationToken);
    }
    catch (Shopify.ShopifyApiException exception)
    {
      result.Warnings.Add(exception.Message);
    }

    // Without the read_all_orders scope Shopify limits order reads to the last 60 days.
    var orderCount = result.Counts.FirstOrDefault(count => count.StepType == MigrationStepType.Orders)?.Count ?? 0;
    if (shop.CreatedAtUtc.HasValue && shop.CreatedAtUtc.Value < DateTime.UtcNow.AddDays(-61) && orderCount > 0)
    {
      try
      {
        var probe = await _client.QueryDataAsync(settings,
            "query($query: String) { orders(first: 1, query: $query) { edges { node { id } } } }",
            new Dictionary<string, object>
            {
              ["query"] = "created_at:<" + DateTime.UtcNow.AddDays(-61).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            }, true, cancellationToken);
        if (Shopify.ShopifyJson.Nodes(probe, "orders.edges").Any())
          result.AllOrdersReadable = true;
        else if (!shop.HasScope(ShopifyMigrationDefaults.AllOrdersScope))
          result.AllOrdersReadable = false;
      }
      catch (Shopify.ShopifyApiException)
      {
      }
    }
    else if (shop.HasScope(ShopifyMigrationDefaults.AllOrdersScope))
    {
      result.AllOrdersReadable = true;
    }

    // Shopify redacts customer PII (email, name) in responses unless the app has access to
    // protected customer data, so probe a customer read and flag redaction.
    try
    {
      const string customerPiiQuery = "query($query: String) { customers(first: 1, query: $query) { edges { node { id email } } } }";
      var customerProbe = await _client.QueryAsync(settings, customerPiiQuery, cancellationToken: cancellationToken);
      var node = customerProbe.Data.ValueKind != JsonValueKind.Object
          ? default
          : Shopify.ShopifyJson.Nodes(customerProbe.Data, "customers").FirstOrDefault();
      if (node.ValueKind == JsonValueKind.Object && !string.IsNullOrEmpty(Shopify.ShopifyJson.Str(node, "id")) && string.IsNullOrEmpty(Shopify.ShopifyJson.Str(node, "email")))
        result.PiiRedacted = true;

      if (customerProbe.Errors.Any(error => error.Message?.Contains("PII", StringComparison.OrdinalIgnoreCase) == true))
        result.PiiRedacted = true;
    }
    catch (Shopify.ShopifyApiException)
    {
    }

    return result;
  }

  /// <summary>
  /// Returns a cached connection check for the active store, refreshing it when the TTL expires.
  /// </summary>
  public virtual async Task<ConnectionInfoModel> GetCachedConnectionAsync(ShopifyMigrationSettings settings, int storeId, CancellationToken cancellationToken)
  {
    var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ShopifyMigrationDefaults.ConnectionCacheKey, storeId);
    cacheKey.CacheTime = 1;
    return await _staticCacheManager.GetAsync(cacheKey,
        async () => await CheckConnectionAsync(settings, storeId, cancellationToken));
  }

  /// <summary>
  /// Drops cached connection results for every store.
  /// </summary>
  public virtual async Task ClearConnectionCacheAsync()
  {
    await _staticCacheManager.RemoveByPrefixAsync(ShopifyMigrationDefaults.ConnectionCachePrefix);
  }
}
