/*
 * Validates the plugin's admin configuration form before it is saved, using FluentValidation rules
 * that the constructor builds once, each with a localized error message. Most rules are gated the
 * same way: they run when the default store scope is being edited (ActiveStoreScopeConfiguration
 * is 0) or when that field's per-store override flag is ticked, so inherited values in a store
 * scope are not checked. Cross-field rules tie the shop domain to any credential being present,
 * tie the client secret to a client id given without an access token, and compare the order
 * window's end to its start only when both dates are set.
 */
using System;
using System.Text.RegularExpressions;
using FluentValidation;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Areas.Admin.Validators;

/// <summary>
/// FluentValidation rules for <see cref="ConfigurationModel"/>.
/// Keeps the form honest before we touch any network: a half-empty
/// credentials block, an out-of-range retention count, or an
/// API-version label that can't possibly match the Admin API's
/// <c>YYYY-MM</c> convention all flag at submit time.
/// </summary>
public class ConfigurationValidator : BaseNopValidator<ConfigurationModel>
{
    /// <summary>
    /// Each rule looks up its message through the localization service by the resource key shown. A
    /// field can be covered by more than one rule, and the guards decide which one reports. For
    /// example, a whitespace-only ShopDomain with a ClientId set fails the required check, because
    /// NotEmpty treats blank strings as empty. The format rule below skips that same value, since
    /// its guard rejects blanks.
    /// </summary>
    public ConfigurationValidator(ILocalizationService localizationService)
    {
        // ----- Credentials: required when override is opted-in -----
        RuleFor(model => model.ShopDomain)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.ShopDomain.Required"))
            .When(model => (model.ActiveStoreScopeConfiguration == 0 || model.ShopDomain_OverrideForStore)
                           && (!string.IsNullOrWhiteSpace(model.ClientId)
                               || !string.IsNullOrWhiteSpace(model.AccessToken)));

        // The guard keeps Trim from ever running on a null or blank domain and leaves those to the
        // required rule. Surrounding spaces are stripped and the match ignores case, so a domain
        // typed in capitals with a trailing space is tested the same as its trimmed lowercase
        // form.
        RuleFor(model => model.ShopDomain)
            .Must(domain => Regex.IsMatch(domain.Trim(), ShopifyMigrationDefaults.ShopDomainPattern, RegexOptions.IgnoreCase))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.ShopDomain.Invalid"))
            .When(model => !string.IsNullOrWhiteSpace(model.ShopDomain)
                           && (model.ActiveStoreScopeConfiguration == 0 || model.ShopDomain_OverrideForStore));

        // We require either both halves of the OAuth client credentials
        // OR an offline admin token. Mixing (one without the other)
        // always means a typo, so refuse it here.
        RuleFor(model => model.ClientSecret)
            .NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.ClientSecret.Required"))
            .When(model => (model.ActiveStoreScopeConfiguration == 0 || model.ClientSecret_OverrideForStore)
                           && !string.IsNullOrWhiteSpace(model.ClientId)
                           && string.IsNullOrWhiteSpace(model.AccessToken));

        // A blank API version passes, because no rule requires it. A non-blank one is trimmed and
        // matched against the pattern without IgnoreCase, unlike the domain check, so letter case
        // matters here.
        RuleFor(model => model.ApiVersion)
            .Must(version => Regex.IsMatch(version.Trim(), ShopifyMigrationDefaults.ApiVersionPattern))
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.ApiVersion.Invalid"))
            .When(model => !string.IsNullOrWhiteSpace(model.ApiVersion)
                           && (model.ActiveStoreScopeConfiguration == 0 || model.ApiVersion_OverrideForStore));

        // ----- Download / sanity overrides -----
        RuleFor(model => model.ImageDownloadParallelism)
            .InclusiveBetween(1, 16)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.ImageDownloadParallelism.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.ImageDownloadParallelism_OverrideForStore);

        // Zero passes here; only negative sizes are refused.
        RuleFor(model => model.SkipImagesLargerThanMb)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.SkipImagesLargerThanMb.NonNegative"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.SkipImagesLargerThanMb_OverrideForStore);

        // ----- Collection categories target -----
        RuleFor(model => model.CollectionsParentCategoryId)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.CollectionsParentCategoryId.NonNegative"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.CollectionsParentCategoryId_OverrideForStore);

        // ----- Fixed password -----
        // Trigger only when the admin actually selected the fixed-password
        // mode (password mode id 20); otherwise the field is not used.
        RuleFor(model => model.FixedPassword)
            .NotEmpty()
            .MinimumLength(6)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.FixedPassword.MinLength"))
            .When(model => model.PasswordModeId == (int)PasswordMode.FixedPasswordFromSetting
                           && (model.ActiveStoreScopeConfiguration == 0 || model.FixedPassword_OverrideForStore));

        // ----- Order import window -----
        RuleFor(model => model.OrdersToDate)
            .GreaterThanOrEqualTo(model => model.OrdersFromDate)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.OrdersToDate.BeforeFrom"))
            .When(model => model.OrdersFromDate.HasValue
                           && model.OrdersToDate.HasValue
                           && (model.ActiveStoreScopeConfiguration == 0 || model.OrdersToDate_OverrideForStore));

        // ----- Discount chunking -----
        RuleFor(model => model.MaxCodesPerDiscount)
            .InclusiveBetween(1, 10_000)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.MaxCodesPerDiscount.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.MaxCodesPerDiscount_OverrideForStore);

        // This is the same non-negative check as the image size limit, so 0 is accepted and -1 is
        // not.
        RuleFor(model => model.BulkThreshold)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.BulkThreshold.NonNegative"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.BulkThreshold_OverrideForStore);

        // ----- Bulk operation tuning -----
        RuleFor(model => model.BulkOperationTimeoutMinutes)
            .InclusiveBetween(5, 1440)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.BulkOperationTimeoutMinutes.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.BulkOperationTimeoutMinutes_OverrideForStore);

        // Both ends are inclusive, so 0 and 100 are valid percentages while 101 or -1 fails.
        RuleFor(model => model.FailOnErrorThresholdPercent)
            .InclusiveBetween(0, 100)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.FailOnErrorThresholdPercent.Range"))
            .When(model => model.ActiveStoreScopeConfiguration == 0 || model.FailOnErrorThresholdPercent_OverrideForStore);

        // From here to the end no rule has a When clause. StaleAfterMinutes, StagingRetentionDays,
        // PasswordRecoveryBatchSize and LogRetentionDays are therefore checked in every store
        // scope, whether or not any override flag is set. Both 1 and 60 are accepted, while 0 or
        // 61 fails.
        RuleFor(model => model.StaleAfterMinutes)
            .InclusiveBetween(1, 60)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.StaleAfterMinutes.Range"));

        // Zero days is accepted; negative day counts are refused.
        RuleFor(model => model.StagingRetentionDays)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.StagingRetentionDays.NonNegative"));

        // ----- Maintenance / retention -----
        RuleFor(model => model.PasswordRecoveryBatchSize)
            .InclusiveBetween(1, 10_000)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.PasswordRecoveryBatchSize.Range"));

        // As with staging retention, 0 passes and any negative value fails, in every scope.
        RuleFor(model => model.LogRetentionDays)
            .GreaterThanOrEqualTo(0)
            .WithMessageAwait(localizationService.GetResourceAsync("Admin.Plugins.Misc.ShopifyMigrationToolkit.Configuration.Fields.LogRetentionDays.NonNegative"));
    }
}
