/*
 * Pulls the Shopify shop record and related facts into the shared MigrationContext, then writes
 * warnings and info logs for gaps that later steps will hit. The flow runs in order: shop info and
 * scopes, optional locales, record counts, an API version check, currency resolution, and a scan
 * of selected steps the token cannot serve. Locale and count failures are caught as
 * ShopifyApiException and turned into warnings, so only the shop info call can stop the step.
 * Currency resolution can insert a nopCommerce currency, but never during a dry run.
 */
using System.Text.Json;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core.Domain.Directory;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Captures store configuration that later migrators compare against during transformation.
/// </summary>
public class ShopMigrator : EntityMigratorBase
{
    #region Fields

    /// <summary>
    /// Looks up the shop's currency by code and, in CreateCurrency mode, inserts a new one.
    /// </summary>
    protected readonly ICurrencyService _currencyService;

    #endregion

    #region Ctor

    public ShopMigrator(MigrationServices services, ICurrencyService currencyService)
        : base(services)
    {
        _currencyService = currencyService;
    }

    #endregion

    #region Properties

    public override MigrationStepType StepType => MigrationStepType.Shop;

    #endregion

    #region Methods

    public override Task<int?> CountAsync(MigrationContext context)
    {
        // The step handles exactly one shop record, which matches the single success recorded at
        // the end.
        return Task.FromResult<int?>(1);
    }

    public override async Task ExtractAsync(MigrationContext context)
    {
        // Paired with EndExtractAsync at the bottom, so any exception in between skips the closing
        // call.
        await BeginExtractAsync(context);

        var settings = context.Settings;
        var shop = await _services.SettingsService.GetShopInfoAsync(settings, context.CancellationToken);
        // Stored before the later checks, since they and later migrators read context.Shop.
        context.Shop = shop;
        // An empty domain leaves any domain already on the run unchanged.
        if (!string.IsNullOrEmpty(shop.MyshopifyDomain))
            context.Run.ShopDomain = shop.MyshopifyDomain;

        // Missing required scopes only produce warnings; the step keeps going.
        foreach (var scope in ShopifyMigrationDefaults.RequiredScopes.Where(scope => !shop.HasScope(scope)))
            await WarnAsync(context, $"Shopify scope {scope} was not returned for the current access token.");

        // Locales are queried only when the token has the locales scope; otherwise shop.Locales is
        // left as returned by GetShopInfoAsync.
        if (shop.HasScope(ShopifyMigrationDefaults.LocalesScope))
        {
            try
            {
                var locales = await _services.Client.QueryDataAsync(settings, "query { shopLocales { locale primary } }", cancellationToken: context.CancellationToken);
                shop.Locales = locales.Arr("shopLocales")
                    .Select(locale => (Locale: locale.Str("locale"), Primary: locale.Bool("primary", false)))
                    .ToList();
            }
            catch (ShopifyApiException ex)
            {
                await WarnAsync(context, $"Shopify shopLocales query failed; review translations use the default locale. {ex.Message}");
            }
        }

        try
        {
            // If this fails, context.Counts keeps its previous value and the warning notes that
            // scanned totals are used instead.
            context.Counts = await _services.SettingsService.GetCountsAsync(settings, context.CancellationToken);
        }
        catch (ShopifyApiException ex)
        {
            await WarnAsync(context, $"Shopify record count query failed; run preview will use scanned totals. {ex.Message}");
        }

        // A blank setting falls back to the default version, and surrounding whitespace is trimmed
        // before the comparison.
        var configuredApiVersion = string.IsNullOrWhiteSpace(settings.ApiVersion)
            ? ShopifyMigrationDefaults.DefaultApiVersion
            : settings.ApiVersion.Trim();
        // An empty version list skips the check; a handle that is present but not marked supported
        // still warns.
        if (shop.ApiVersions.Any() && !shop.ApiVersions.Any(version => version.Handle == configuredApiVersion && version.Supported))
            await WarnAsync(context, $"Shopify API version {configuredApiVersion} is not reported as supported by shopInfo versions. Diagnostics may still work, but migration queries can fail if the API version was removed.");
        // The result is null both when the shop has no currency code and when no matching currency
        // exists.
        context.ShopCurrency = string.IsNullOrEmpty(shop.CurrencyCode) ? null : await _currencyService.GetCurrencyByCodeAsync(shop.CurrencyCode);

        // Only these steps convert money, so a missing currency is ignored for other runs.
        var needsCurrency = MigrationRunService.HasStep(context.Run, MigrationStepType.Orders)
            || MigrationRunService.HasStep(context.Run, MigrationStepType.GiftCards)
            || MigrationRunService.HasStep(context.Run, MigrationStepType.Discounts);
        if (context.ShopCurrency is null && needsCurrency && !string.IsNullOrEmpty(shop.CurrencyCode))
        {
            // A shop code matching the primary currency code, compared case-insensitively ("usd"
            // and "USD"), needs no warning.
            if (!string.Equals(shop.CurrencyCode, context.PrimaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
            {
                switch (settings.UnknownCurrencyMode)
                {
                    // In a dry run the guard fails, so CreateCurrency drops to the default branch
                    // and only warns.
                    case UnknownCurrencyMode.CreateCurrency when !context.IsDryRun:
                        // Rate 1 and Published false keep the new currency from converting or
                        // displaying prices until it is reconciled.
                        var created = new Currency
                        {
                            Name = shop.CurrencyCode,
                            CurrencyCode = shop.CurrencyCode,
                            Rate = 1,
                            DisplayLocale = string.Empty,
                            CustomFormatting = string.Empty,
                            Published = false,
                            DisplayOrder = 99,
                            CreatedOnUtc = DateTime.UtcNow,
                            UpdatedOnUtc = DateTime.UtcNow,
                            RoundingType = RoundingType.Rounding001
                        };
                        await _currencyService.InsertCurrencyAsync(created);
                        context.ShopCurrency = created;
                        await WarnAsync(context, $"Shopify currency {shop.CurrencyCode} was missing; created an unpublished exchange-rate-1 nopCommerce currency.");
                        break;

                    // Here this mode only records a warning and leaves ShopCurrency null.
                    case UnknownCurrencyMode.FailStep:
                        await WarnAsync(context, $"Shopify currency {shop.CurrencyCode} was not found; order migration needs reconciliation before continuing.");
                        break;

                    default:
                        await WarnAsync(context, $"Shopify currency {shop.CurrencyCode} was not found; money conversion will use configured primary currency {context.PrimaryCurrency?.CurrencyCode}.");
                        break;
                }
            }
        }
        else if (context.ShopCurrency is not null && context.PrimaryCurrency is not null && context.ShopCurrency.Id != context.PrimaryCurrency.Id)
        {
            await WarnAsync(context, $"Shopify currency {shop.CurrencyCode} is mapped to primary store currency {context.PrimaryCurrency.CurrencyCode}. Do not add a currency exchange rate manually; nopCommerce can double-convert when the mapped Shopify currency also has a non-primary exchange rate. Shopify currency {shop.CurrencyCode} exchange rate is {context.ShopCurrency.Rate}, and {shop.CurrencyCode} is used only as the source currency unless that source currency is missing or fails reconciliation.");
        }

        // Logged at Info rather than as a warning, because orders can still migrate without this
        // scope.
        if (MigrationRunService.HasStep(context.Run, MigrationStepType.Orders) && !shop.HasScope(ShopifyMigrationDefaults.AllOrdersScope))
            await LogAsync(context, MigrationLogLevel.Info, "read_all_orders is not reported; Shopify may hide orders outside the app's normal historical visibility window.");

        var selectableSteps = MigrationSteps.GetSelectableSteps();
        // Keeps steps chosen in settings but absent from the run, pairs each one with its missing
        // scopes, and drops any that lack none, giving entries like "Step (missing: a, b)".
        var unavailableSteps = selectableSteps
            .Where(stepType => MigrationSteps.IsSelectedBySettings(settings, stepType) && !MigrationRunService.HasStep(context.Run, stepType))
            .Select(stepType => (Step: stepType, MissingScopes: MigrationSteps.GetRequiredScopes(stepType).Where(scope => !shop.HasScope(scope)).ToList()))
            .Where(item => item.MissingScopes.Any())
            .Select(item => $"{item.Step} (missing: {string.Join(", ", item.MissingScopes)})")
            .ToList();
        if (unavailableSteps.Any())
            await LogAsync(context, MigrationLogLevel.Info, $"Selected optional steps will be skipped because the token is missing required scopes: {string.Join("; ", unavailableSteps)}");

        // A one-line summary of the shop shown on the step.
        context.Step.Message = $"{shop.Name}; {shop.CurrencyCode}; {shop.WeightUnit}, taxes included {shop.TaxesIncluded}";
        context.Step.Succeeded = 1;
        await EndExtractAsync(context, 1);
    }

    #endregion
}
