/*
 * Runs customer, discount, gift card and order migrations against the test shop, then checks the
 * nopCommerce rows they produce, how settings shape them, and their removal. Settings go in
 * through ConfigureAsync before a run. A run is either awaited through RunAsync, or created with
 * MigrationRunService, started on MigrationJobRunner and awaited with WaitAsync. Password recovery
 * emails are queued when the watchdog schedule task is executed. The watchdog holds them back
 * while a run is paused and sends them afterwards, deleting the pending attributes.
 */
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services;
using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Services.Jobs;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Directory;
using Nop.Services.Configuration;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class CustomerOrderTests
{
    [Fact]
    public async Task CustomersGetAddressesRolesNewsletterAndRecoveryMessagesAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        // Tags become roles, and an extra Imported role is added. Recovery emails are queued for
        // imported customers whether or not they have orders.
        await host.ConfigureAsync(s =>
        {
            s.ImportCustomerTagsAsRoles = true;
            s.ExtraCustomerRoleSystemName = "Imported";
            s.PasswordMode = PasswordMode.RandomPasswordAndQueuePasswordRecovery;
            s.SendPasswordRecoveryOnlyToCustomersWithOrders = false;
        });

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Customers);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // Three customers follow the one with Id 1. The third address is under the reserved
        // .invalid domain.
        Assert.Equal(["alice.martin@example.com", "bernd.schmidt@example.de", "customer-9003@oauth.invalid"],
            await host.QueryAsync("SELECT \"Email\" FROM \"Customer\" WHERE \"Id\" > 1 ORDER BY \"Id\""));
        // COLLATE "C" sorts by byte value, so TagRole:VIP (uppercase V) comes before
        // TagRole:newsletter. Each tag becomes a role prefixed TagRole:.
        Assert.Equal(["Imported", "Registered", "TagRole:VIP", "TagRole:newsletter"], await host.QueryAsync(
            "SELECT r.\"SystemName\" FROM \"CustomerRole\" r JOIN \"CustomerCustomerRoleMapping\" m ON m.\"CustomerRoleId\" = r.\"Id\" JOIN \"Customer\" c ON c.\"Id\" = m.\"CustomerId\" WHERE c.\"FirstName\" = 'Alice' ORDER BY r.\"SystemName\" COLLATE \"C\""));
        Assert.Equal(["Brooklyn", "New York"], await host.QueryAsync(
            "SELECT a.\"City\" FROM \"Address\" a JOIN \"CustomerAddressMapping\" m ON m.\"AddressId\" = a.\"Id\" JOIN \"Customer\" c ON c.\"Id\" = m.\"CustomerId\" WHERE c.\"FirstName\" = 'Alice' ORDER BY 1"));
        // Only Alice ends up subscribed to the newsletter.
        Assert.Equal(["alice.martin@example.com"], await host.QueryAsync("SELECT \"Email\" FROM \"NewsLetterSubscription\""));

        using var scope = host.Services.CreateScope();
        var runService = host.Resolve<MigrationRunService>(scope);
        // A run for the Orders step is created and set to Paused without being started.
        var paused = await runService.CreateRunAsync(1, MigrationRunMode.Normal, shop.Domain, [MigrationStepType.Orders], null);
        paused.Status = MigrationRunStatus.Paused;
        await runService.UpdateRunAsync(paused);
        var watchdog = await host.Resolve<IScheduleTaskService>(scope).GetTaskByTypeAsync(ShopifyMigrationDefaults.WatchdogTask.Type);
        // While that run is paused, the watchdog queues no email.
        await host.Resolve<IScheduleTaskRunner>(scope).ExecuteAsync(watchdog, true, true);
        Assert.Empty(await host.QueryAsync("SELECT \"To\" FROM \"QueuedEmail\""));
        // Once the run is cancelled, the next watchdog pass sends the held-back emails.
        paused.Status = MigrationRunStatus.Cancelled;
        await runService.UpdateRunAsync(paused);
        await host.Resolve<IScheduleTaskRunner>(scope).ExecuteAsync(watchdog, true, true);

        // Both customers with a real address get an email, and the .invalid one does not.
        Assert.Equal(["alice.martin@example.com", "bernd.schmidt@example.de"], await host.QueryAsync("SELECT \"To\" FROM \"QueuedEmail\" ORDER BY 1"));
        // The pending-recovery attributes are all removed once the emails are queued.
        Assert.Empty(await host.QueryAsync($"SELECT \"Id\" FROM \"GenericAttribute\" WHERE \"Key\" = '{ShopifyMigrationDefaults.PasswordRecoveryPendingAttribute}'"));
    }

    [Fact]
    public async Task HardUndoOfARunThatMatchedExistingCustomersKeepsTheirAddressesAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        // The first run creates the customers and their addresses.
        await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Customers);
        const string addresses = "SELECT concat(\"CustomerId\", ':', \"AddressId\") FROM \"CustomerAddressMapping\" ORDER BY 1";
        var before = await host.QueryAsync(addresses);
        // Deleting every map row makes the next run meet these customers as existing ones it
        // matches. RETURNING gives QueryAsync rows to read.
        await host.QueryAsync("DELETE FROM \"ZENDATRA_ShopifyMigration_Map\" RETURNING \"Id\"");

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Customers);
        using var scope = host.Services.CreateScope();
        // Hard undo of the second, matching run.
        var options = $"{{\"{MigrationUndoOptions.UndoRunIdKey}\":{run.Id},\"{MigrationUndoOptions.HardDeleteKey}\":true}}";
        var undo = await host.Resolve<MigrationRunService>(scope).CreateRunAsync(1, MigrationRunMode.Undo, shop.Domain, [], options);
        Assert.True(await host.Services.GetRequiredService<MigrationJobRunner>().TryStartAsync(undo.Id));

        Assert.Equal(MigrationRunStatus.Completed, (await host.WaitAsync(undo.Id)).Status);
        // The address mappings are exactly as they were before that run.
        Assert.Equal(before, await host.QueryAsync(addresses));
    }

    [Fact]
    public async Task DiscountsAndGiftCardsThenUndoRemovesThemAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(s =>
        {
            // At most two codes per discount. The summer discount's codes SUMMER15 and
            // SUMMER15-VIP each become a discount named with its code in brackets.
            s.MaxCodesPerDiscount = 2;
            s.ImportGiftCards = true;
        });

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Discounts, MigrationStepType.GiftCards);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // Percentage discounts store the rate with amount 0, and the fixed one stores the reverse.
        // The rows are ordered by name.
        Assert.Equal(["$10 off Northwind|f|0.0000|10.0000|5", "Summer 15% off (SUMMER15)|t|15.0000|0.0000|20", "Summer 15% off (SUMMER15-VIP)|t|15.0000|0.0000|20"],
            await host.QueryAsync("SELECT concat_ws('|', \"Name\", \"UsePercentage\", \"DiscountPercentage\", \"DiscountAmount\", \"DiscountTypeId\") FROM \"Discount\" ORDER BY 1"));
        // Both gift cards keep their codes and balances and are activated.
        Assert.Equal(["MIGRATED-GIFTCARD-4F2A-1301|32.5000|t", "MIGRATED-GIFTCARD-9B7C-1302|25.0000|t"],
            await host.QueryAsync("SELECT concat_ws('|', \"GiftCardCouponCode\", \"Amount\", \"IsGiftCardActivated\") FROM \"GiftCard\" ORDER BY 1"));

        using var scope = host.Services.CreateScope();
        // These options are written by hand with only UndoRunId, leaving out the hard-delete key.
        var undo = await host.Resolve<MigrationRunService>(scope).CreateRunAsync(1, MigrationRunMode.Undo, shop.Domain, [], $"{{\"UndoRunId\": {run.Id}}}");
        Assert.True(await host.Services.GetRequiredService<MigrationJobRunner>().TryStartAsync(undo.Id));
        Assert.Equal(MigrationRunStatus.Completed, (await host.WaitAsync(undo.Id)).Status);
        // Undo removes discounts, gift cards and every map row.
        Assert.Empty(await host.QueryAsync("SELECT \"Id\" FROM \"Discount\" UNION ALL SELECT \"Id\" FROM \"GiftCard\" UNION ALL SELECT \"Id\" FROM \"ZENDATRA_ShopifyMigration_Map\""));
    }

    [Fact]
    public async Task CustomersInBulkKeepInvalidEmailsSkipEmailLessOnesAndGetTheFixedPasswordAsync()
    {
        // A per-test copy of shop.json with Bernd's email made invalid, passed to the shop through
        // the DataFile option.
        var data = Path.Combine(AppContext.BaseDirectory, $"shop-{Guid.NewGuid():N}.json");
        File.WriteAllText(data, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "shop.json")).Replace("bernd.schmidt@example.de", "bernd.schmidt(at)example.de"));
        await using var shop = await TestShop.StartAsync($"--Shopify:DataFile={data}");
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(s =>
        {
            // BulkThreshold 0 sends the customers down the bulk path. Invalid emails are kept,
            // customers without email are skipped, and everyone gets the fixed password.
            s.BulkThreshold = 0;
            s.AllowInvalidEmails = true;
            s.ImportCustomersWithoutEmailAsGuests = false;
            s.PasswordMode = PasswordMode.FixedPasswordFromSetting;
            s.FixedPassword = "Secret-1";
        });

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Customers);
        // The temporary data file is only needed while the run reads the shop.
        File.Delete(data);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // The invalid address is stored as it is, and the email-less customer is absent.
        Assert.Equal(["alice.martin@example.com", "bernd.schmidt(at)example.de"], await host.QueryAsync("SELECT \"Email\" FROM \"Customer\" WHERE \"Id\" > 1 ORDER BY \"Id\""));
        // Customer 2 is Alice, the first imported, with her two addresses.
        Assert.Equal(["Brooklyn", "New York"], await host.QueryAsync("SELECT a.\"City\" FROM \"Address\" a JOIN \"CustomerAddressMapping\" m ON m.\"AddressId\" = a.\"Id\" WHERE m.\"CustomerId\" = 2 ORDER BY 1"));
        // Both imported customers are flagged MustChangePassword.
        Assert.Equal(["True", "True"], await host.QueryAsync("SELECT \"MustChangePassword\" FROM \"Customer\" WHERE \"Id\" > 1"));
        var password = await host.QueryAsync("SELECT concat(\"Password\", ' ', \"PasswordSalt\") FROM \"CustomerPassword\" WHERE \"CustomerId\" = 2");
        using var scope = host.Services.CreateScope();
        // The query joins hash and salt with a space, which Split takes apart. Rehashing Secret-1
        // with that salt and SHA512 must reproduce the stored hash.
        Assert.Equal(password[0].Split(' ')[0], host.Resolve<IEncryptionService>(scope).CreatePasswordHash("Secret-1", password[0].Split(' ')[1], "SHA512"));
    }

    [Fact]
    public async Task OrdersPointAtMigratedProductsCustomersAndDiscountsThenClearRemovesAllAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(s =>
        {
            s.OrderNumberPrefix = "SH-";
            s.ImportCancelledOrders = false;
            s.PasswordMode = PasswordMode.RandomPasswordAndQueuePasswordRecovery;
        });

        // Products, customers and discounts run before orders in the same run, so the order can
        // point at them.
        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Products, MigrationStepType.Customers, MigrationStepType.Discounts, MigrationStepType.Orders);
        // The watchdog pass queues the recovery emails after the run.
        using (var scope = host.Services.CreateScope())
            await host.Resolve<IScheduleTaskRunner>(scope).ExecuteAsync(await host.Resolve<IScheduleTaskService>(scope).GetTaskByTypeAsync(ShopifyMigrationDefaults.WatchdogTask.Type), true, true);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // One order, numbered SH- plus the shop number 1001. TaxRates lists rate:amount pairs,
        // each ending in a semicolon, and the refunded 16.66 is recorded.
        Assert.Equal(["SH-1001|alice.martin@example.com|68.3700|5.5700|8.8750:5.5700;|35|40|30|16.6600"], await host.QueryAsync(
            "SELECT concat_ws('|', \"CustomOrderNumber\", c.\"Email\", \"OrderTotal\", \"OrderTax\", \"TaxRates\", \"PaymentStatusId\", \"ShippingStatusId\", \"OrderStatusId\", \"RefundedAmount\") FROM \"Order\" o JOIN \"Customer\" c ON c.\"Id\" = o.\"CustomerId\" ORDER BY 1"));
        // Variant options become attribute descriptions, with several joined by <br />.
        Assert.Equal(["Color: Grey", "Color: Red<br />Size: M"], await host.QueryAsync(
            "SELECT \"AttributeDescription\" FROM \"OrderItem\" ORDER BY 1"));
        // The order's use of SUMMER15 is recorded as discount usage history.
        Assert.Equal(["SUMMER15"], await host.QueryAsync("SELECT d.\"CouponCode\" FROM \"DiscountUsageHistory\" h JOIN \"Discount\" d ON d.\"Id\" = h.\"DiscountId\""));
        Assert.Contains(await host.QueryAsync("SELECT \"Note\" FROM \"OrderNote\""), note => note.StartsWith("Refund") && note.Contains("16.66"));
        // Only Alice's recovery email is queued.
        Assert.Equal(["alice.martin@example.com"], await host.QueryAsync("SELECT \"To\" FROM \"QueuedEmail\""));
        // One shipment with its tracking number and three items in total, shipped one day after
        // the order was created (PostgreSQL prints the timestamp difference as an interval).
        Assert.Equal(["1Z999AA10123456784|3|1 day"], await host.QueryAsync(
            "SELECT s.\"TrackingNumber\" || '|' || sum(i.\"Quantity\") || '|' || (s.\"ShippedDateUtc\" - o.\"CreatedOnUtc\") FROM \"Shipment\" s JOIN \"Order\" o ON o.\"Id\" = s.\"OrderId\" JOIN \"ShipmentItem\" i ON i.\"ShipmentId\" = s.\"Id\" GROUP BY s.\"Id\", o.\"Id\""));

        // Clear through RunAsync removes orders, items, imported customers, addresses, discounts,
        // products and map rows.
        Assert.Equal(MigrationRunStatus.Completed, (await host.RunAsync(MigrationRunMode.Clear)).Status);
        Assert.Empty(await host.QueryAsync("SELECT \"Id\" FROM \"Order\" UNION ALL SELECT \"Id\" FROM \"OrderItem\" UNION ALL SELECT \"Id\" FROM \"Customer\" WHERE \"Id\" > 1 " +
            "UNION ALL SELECT \"Id\" FROM \"Address\" UNION ALL SELECT \"Id\" FROM \"Discount\" UNION ALL SELECT \"Id\" FROM \"Product\" UNION ALL SELECT \"Id\" FROM \"ZENDATRA_ShopifyMigration_Map\""));
    }

    [Fact]
    public async Task OrdersInBulkFollowFiltersNumberingTaxAndCurrencySettingsAsync()
    {
        //the sample shop with one of the two tees of test order #1003 removed after purchase
        await using var shop = await TestShop.StartAsync(data => data["orders"]![2]!["lineItems"]![0]!["currentQuantity"] = 1);
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(s =>
        {
            // Bulk path, orders from the last 60 days, cancelled ones left out, test orders
            // included, numbers generated by nopCommerce, and shop prices treated as including
            // tax.
            s.BulkThreshold = 0;
            s.OrdersFromDateUtc = DateTime.UtcNow.AddDays(-60);
            s.ImportCancelledOrders = false;
            s.ImportTestOrders = true;
            s.OrderNumberMode = OrderNumberMode.NopGenerated;
            s.PricesIncludeTaxMode = PricesIncludeTaxMode.IncludeTax;
        });
        // Renaming USD and making currency 2 the primary store currency leaves the shop's currency
        // unmatched. RETURNING gives QueryAsync a result to read.
        await host.QueryAsync("UPDATE \"Currency\" SET \"CurrencyCode\" = 'XXX' WHERE \"CurrencyCode\" = 'USD' RETURNING 1");
        using (var scope = host.Services.CreateScope())
            await host.Resolve<ISettingService>(scope).SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = 2 });

        // Under the current unknown-currency mode the run completes.
        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Orders);
        await host.ConfigureAsync(s => s.UnknownCurrencyMode = UnknownCurrencyMode.FailStep);
        // With FailStep set, the same Orders step is run again.
        var blocked = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Orders);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        // One order line: number 1 from nopCommerce's numbering, quantity 2, 25 with tax and 23.23
        // without, on a temporary-sku product since no products were migrated.
        Assert.Equal(["1|20|2|25.0000|23.2300|temporary-sku-TEE-BLUE-M"], await host.QueryAsync(
            "SELECT concat_ws('|', o.\"CustomOrderNumber\", o.\"ShippingStatusId\", i.\"Quantity\", i.\"UnitPriceInclTax\", i.\"UnitPriceExclTax\", p.\"Sku\") FROM \"Order\" o JOIN \"OrderItem\" i ON i.\"OrderId\" = o.\"Id\" JOIN \"Product\" p ON p.\"Id\" = i.\"ProductId\""));
        // An order note records that amounts were taken at rate 1 without conversion.
        Assert.Contains(await host.QueryAsync("SELECT \"Note\" FROM \"OrderNote\""), note => note.Contains("rate 1, no conversion"));
        using var check = host.Services.CreateScope();
        var steps = await host.Resolve<MigrationRunService>(check).GetStepsAsync(blocked.Id);
        // Under FailStep the second run's Orders step ends Skipped.
        Assert.Equal(MigrationStepStatus.Skipped, steps.Single(step => step.StepType == MigrationStepType.Orders).Status);
    }
}
