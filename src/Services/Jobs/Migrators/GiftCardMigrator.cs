/*
 * Copies Shopify gift cards into nopCommerce virtual gift cards in two phases. ExtractAsync pulls
 * gift card nodes into staging rows, one per node keyed by its gid, using either a bulk or a paged
 * query. LoadAsync then passes each staged gift card row to LoadGiftCardAsync. That method looks
 * up the stored mapping for the gid and skips unchanged cards. Otherwise it builds or updates the
 * card from its balance, status, linked customers and a status message, then saves the mapping
 * with a content hash and a small JSON snapshot. Load reads only staged rows, so Extract has to
 * run first.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Shopify;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrator for gift cards. Gift card codes are generated from the Shopify <c>lastCharacters</c> field.
/// </summary>
public class GiftCardMigrator : EntityMigratorBase
{
    #region Fields

    protected readonly ICustomerService _customerService;
    protected readonly IGiftCardService _giftCardService;

    #endregion

    #region Ctor

    /// <summary>Creates the migrator.</summary>
    public GiftCardMigrator(MigrationServices services, ICustomerService customerService, IGiftCardService giftCardService) : base(services)
    {
        _customerService = customerService;
        _giftCardService = giftCardService;
    }

    #endregion

    #region Loading

    /// <summary>
    /// Returns Skipped when the currency is blocked, or when a mapped card exists and ShouldUpdate
    /// declines; otherwise Inserted or Updated with the nopCommerce id. If the mapping points to a
    /// card that is no longer found, the result is null, so a new card is inserted and the mapping
    /// is saved again.
    /// </summary>
    protected async Task<LoadResult> LoadGiftCardAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        if (IsCurrencyBlocked(context))
            return LoadResult.Skipped("already warned once", 0);

        var legacyId = ShopifyGid.LegacyId(row.ShopifyGid);
        var lastCharacters = ShopifyJson.Str(json, "lastCharacters") ?? string.Empty;
        var updatedAt = ShopifyJson.Date(json, "updatedAt");
        // The hash of the raw staged JSON goes to ShouldUpdate together with updatedAt, and it is
        // stored with the mapping so the next run can compare against it.
        var hash = MigrationMapService.GetContentHash(row.Json);
        var map = await _services.MapService.GetAsync(context.StoreId, row.ShopifyGid);

        var giftCard = map is not null ? await _giftCardService.GetGiftCardByIdAsync(map.NopEntityId) : null;
        if (giftCard is not null && !ShouldUpdate(context, map, updatedAt, hash))
            return LoadResult.Skipped(entityId: giftCard.Id);

        // Only the balance is converted to the primary currency. The initial value stays in the
        // source currency and appears only in the message, next to its own currency code. A
        // missing balance becomes 0, which later keeps the card inactive.
        var balance = await ToPrimaryAsync(context, ShopifyJson.Dec(json, "balance.amount") ?? 0);
        var initial = ShopifyJson.Dec(json, "initialValue.amount") ?? 0;
        // Expiry is compared by calendar date in UTC, so a card whose expiresOn equals today's UTC
        // date already counts as expired.
        var expiresOn = ShopifyJson.Date(json, "expiresOn");

        //Only a gift card that is active and unexpired (in the source shop) is activated in nopCommerce.
        var enabled = ShopifyJson.Bool(json, "enabled", true)
        && (ShopifyJson.Date(json, "deactivatedAt") is null && (expiresOn is null || expiresOn.Value.Date > DateTime.UtcNow.Date));

        //The purchaser's account, if the customer is linked.
        string? recipientName = null;
        string? recipientEmail = null;
        // The purchaser is checked before the recipient. Because of ??=, the first linked customer
        // found sets the name and email, and the second only fills a value that is still null. A
        // gid with no mapping (id 0) or with a missing customer is passed over.
        foreach (var gid in new[] { ShopifyJson.Str(json, "customer.id"), ShopifyJson.Str(json, "recipientAttributes.recipient.id") }.Where(gid => !string.IsNullOrEmpty(gid)))
        {
            var nopId = await _services.MapService.GetNopIdAsync(context.StoreId, gid!);
            var customer = nopId > 0 ? await _customerService.GetCustomerByIdAsync(nopId) : null;
            if (customer is not null)
            {
                // A customer with no first or last name yields an empty string, which still counts
                // as set for ??=.
                recipientName ??= (customer.FirstName + " " + customer.LastName).Trim();
                recipientEmail ??= customer.Email;
            }
        }
        // A preferredName from the recipient attributes overrides any account name, while the
        // email only ever comes from a linked account.
        recipientName = ShopifyJson.Str(json, "recipientAttributes.preferredName") ?? recipientName;

        //Shopify has no separate gift card expiry date field in nopCommerce, so the operational state lives in the message
        var operational = string.Join(Environment.NewLine, new[]
        {
            ShopifyJson.Str(json, "note"),
            ShopifyJson.Str(json, "recipientAttributes.message"),
            $"Shopify lastCharacters: {lastCharacters}, gid: {ShopifyJson.Str(json, "id")}, initial value: {initial.ToString("0.####", CultureInfo.InvariantCulture)} {ShopifyJson.Str(json, "initialValue.currencyCode")}"
            + (string.IsNullOrEmpty(ShopifyJson.Str(json, "deactivatedAt")) ? string.Empty : $", deactivated at {ShopifyJson.Str(json, "deactivatedAt")}")
            + (expiresOn.HasValue ? $", expires on {expiresOn.Value:yyyy-MM-dd}" : string.Empty)
        }.Where(text => !string.IsNullOrWhiteSpace(text)));

        var isNew = giftCard is null;
        if (giftCard is null)
        {
            // The code is set only on insert, so updates never change it. It joins the prefix, the
            // last characters and the numeric legacy id and is cut to 100 characters, so two cards
            // sharing last characters still get different codes.
            giftCard = new GiftCard
            {
                //Unique gift card code (coupon code). Gift card codes are generated from the Shopify lastCharacters field.
                GiftCardCouponCode = CommonHelper.EnsureMaximumLength($"{ShopifyMigrationDefaults.GiftCardCodePrefix}{lastCharacters}-{legacyId}", 100),
                CreatedOnUtc = ShopifyJson.Date(json, "createdAt") ?? DateTime.UtcNow,
                PurchasedWithOrderItemId = null,
                IsRecipientNotified = false
            };
        }

        //gift card definition
        giftCard.GiftCardType = GiftCardType.Virtual;
        giftCard.Amount = balance;
        // A card with a zero balance is stored inactive even when Shopify has it enabled.
        giftCard.IsGiftCardActivated = enabled && balance > 0;
        giftCard.RecipientName = recipientName;
        giftCard.RecipientEmail = recipientEmail;
        //the merchant is the "purchaser" of the code in nopCommerce-side records
        giftCard.SenderName = context.Shop?.Name;
        giftCard.SenderEmail = context.Shop?.Email;
        giftCard.Message = operational;

        if (isNew)
            await _giftCardService.InsertGiftCardAsync(giftCard);
        else
            await _giftCardService.UpdateGiftCardAsync(giftCard);

        // The snapshot keeps the source values as raw strings, so the balance here is unconverted.
        var content = new JsonObject
        {
            ["id"] = ShopifyJson.Str(json, "id"),
            ["lastCharacters"] = lastCharacters,
            ["createdAt"] = ShopifyJson.Str(json, "createdAt"),
            ["balance"] = ShopifyJson.Str(json, "balance.amount"),
            ["expiresOn"] = ShopifyJson.Str(json, "expiresOn")
        };
        // CreatedByPlugin keeps the value from the existing mapping and defaults to true for a new
        // one.
        await _services.MapService.SaveAsync(context.StoreId, ShopifyEntityType.GiftCard, row.ShopifyGid, nameof(GiftCard), giftCard.Id, context.Run.Id,
            map?.CreatedByPlugin ?? true, giftCard.GiftCardCouponCode, updatedAt: updatedAt, contentHash: hash, extraJson: content.ToJsonString());

        return isNew ? LoadResult.Inserted(giftCard.Id) : LoadResult.Updated(giftCard.Id);
    }

    #endregion

    #region Orchestration

    public override MigrationStepType StepType => MigrationStepType.GiftCards;

    /// <inheritdoc />
    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);
        // Both strategies are handed over together with the bulk flag. The paged path turns each
        // node into exactly one staging row holding its raw JSON, and it does not allow partial
        // errors.
        var extracted = await ExtractWithFallbackAsync(context,
            useBulk: ShouldUseBulk(context, MigrationStepType.GiftCards),
            bulk: () => ExtractBulkAsync(context, ShopifyQueries.GiftCardsBulk, (_, gid, _) => (ShopifyEntityType.GiftCard, gid), "GiftCards"),
            paged: () => ExtractPagedAsync(context, ShopifyQueries.GiftCardsPaged, "giftCards", null, pageSize: ShopifyMigrationDefaults.PageSize,
                flatten: (node, position) => Task.FromResult<IList<MigrationStaging>>(new[] { NewRow(context, ShopifyEntityType.GiftCard, ShopifyJson.Str(node, "id"), null, position, node.GetRawText()) }),
                allowPartialErrors: false));
        await EndExtractAsync(context, extracted);
    }

    /// <inheritdoc />
    public override async Task LoadAsync(MigrationContext context)
    {
        //gift card codes are generated natively (no import parameter), so redeeming codes is not carried over
        await WarnOnceAsync(context, "GiftCardCodesNotCarriedOver", "Gift card redemption codes are generated by nopCommerce and cannot be set, so Shopify codes are not carried over.");

        // Only GiftCard rows are loaded, in batches of the default load size, and each row goes to
        // LoadGiftCardAsync.
        await LoadRootsAsync(context,
            new[] { ShopifyEntityType.GiftCard },
            ShopifyMigrationDefaults.LoadBatchDefault,
            null,
            (row, json) => LoadGiftCardAsync(context, row, json));
    }

    #endregion
}
