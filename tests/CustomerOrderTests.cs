using MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace MelveVo.Plugin.Misc.ShopifyMigrationToolkit.Tests;

public class CustomerOrderTests
{
    [Fact]
    public async Task CustomersGetAddressesRolesNewsletterAndRecoveryMessagesAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(s =>
        {
            s.ImportCustomerTagsAsRoles = true;
            s.ExtraCustomerRoleSystemName = "Imported";
            s.PasswordMode = PasswordMode.RandomPasswordAndQueuePasswordRecovery;
            s.SendPasswordRecoveryOnlyToCustomersWithOrders = false;
        });

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Customers);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        Assert.Equal(["alice.martin@example.com", "bernd.schmidt@example.de", "customer-9003@oauth.invalid"],
            await host.QueryAsync("SELECT \"Email\" FROM \"Customer\" WHERE \"Id\" > 1 ORDER BY \"Id\""));
        Assert.Equal(["Imported", "Registered", "TagRole:VIP", "TagRole:newsletter"], await host.QueryAsync(
            "SELECT r.\"SystemName\" FROM \"CustomerRole\" r JOIN \"CustomerCustomerRoleMapping\" m ON m.\"CustomerRoleId\" = r.\"Id\" JOIN \"Customer\" c ON c.\"Id\" = m.\"CustomerId\" WHERE c.\"FirstName\" = 'Alice' ORDER BY r.\"SystemName\" COLLATE \"C\""));
        Assert.Equal(["Brooklyn", "New York"], await host.QueryAsync(
            "SELECT a.\"City\" FROM \"Address\" a JOIN \"CustomerAddressMapping\" m ON m.\"AddressId\" = a.\"Id\" JOIN \"Customer\" c ON c.\"Id\" = m.\"CustomerId\" WHERE c.\"FirstName\" = 'Alice' ORDER BY 1"));
        Assert.Equal(["alice.martin@example.com"], await host.QueryAsync("SELECT \"Email\" FROM \"NewsLetterSubscription\""));

        using var scope = host.Services.CreateScope();
        var task = await host.Resolve<IScheduleTaskService>(scope).GetTaskByTypeAsync(ShopifyMigrationDefaults.WatchdogTask.Type);
        await host.Resolve<IScheduleTaskRunner>(scope).ExecuteAsync(task, true, true);

        Assert.Equal(["alice.martin@example.com", "bernd.schmidt@example.de"], await host.QueryAsync("SELECT \"To\" FROM \"QueuedEmail\" ORDER BY 1"));
        Assert.Empty(await host.QueryAsync($"SELECT \"Id\" FROM \"GenericAttribute\" WHERE \"Key\" = '{ShopifyMigrationDefaults.PasswordRecoveryPendingAttribute}'"));
    }

    [Fact]
    public async Task DiscountsAndGiftCardsAsync()
    {
        await using var shop = await TestShop.StartAsync();
        await using var host = await NopHost.StartAsync(shop);
        await host.ConfigureAsync(s =>
        {
            s.MaxCodesPerDiscount = 2;
            s.ImportGiftCards = true;
        });

        var run = await host.RunAsync(MigrationRunMode.Normal, MigrationStepType.Discounts, MigrationStepType.GiftCards);

        Assert.Equal(MigrationRunStatus.Completed, run.Status);
        Assert.Equal(["$10 off Northwind|f|0.0000|10.0000|5", "Summer 15% off (SUMMER15)|t|15.0000|0.0000|20", "Summer 15% off (SUMMER15-VIP)|t|15.0000|0.0000|20"],
            await host.QueryAsync("SELECT concat_ws('|', \"Name\", \"UsePercentage\", \"DiscountPercentage\", \"DiscountAmount\", \"DiscountTypeId\") FROM \"Discount\" ORDER BY 1"));
        Assert.Equal(["MIGRATED-GIFTCARD-4F2A-1301|32.5000|t", "MIGRATED-GIFTCARD-9B7C-1302|25.0000|t"],
            await host.QueryAsync("SELECT concat_ws('|', \"GiftCardCouponCode\", \"Amount\", \"IsGiftCardActivated\") FROM \"GiftCard\" ORDER BY 1"));
    }
}
