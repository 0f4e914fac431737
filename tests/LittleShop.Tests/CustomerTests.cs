/*
 * Tests the customer service directly, resolving it from a DI scope of a new ShopFactory so each
 * test starts from the seeded database with no customers. It covers creating, finding, updating
 * and soft-deleting customers, the case-insensitive search, the get-or-create path used for
 * Telegram users, and the order metrics and block flags. Where a test also needs the database
 * context, it takes it from the same scope as the service, so rows changed through the context are
 * seen by the service.
 */
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

public class CustomerTests
{
    [Fact]
    public async Task ACustomerIsCreatedFoundUpdatedAndSoftDeleted()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<ICustomerService>(scope);

        var created = await service.CreateCustomerAsync(new CreateCustomerDto
        {
            TelegramUserId = 42, TelegramUsername = "ann", TelegramFirstName = "Ann", TelegramLastName = "Lee", Email = "ann@shop.test"
        });
        // With a username, the display name is @ plus the username; a new customer starts as type
        // New and active.
        Assert.Equal(("@ann", "New", true), (created.DisplayName, created.CustomerType, created.IsActive));
        // A second create for Telegram user 42 is refused even when no other fields are given.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateCustomerAsync(new CreateCustomerDto { TelegramUserId = 42 }));
        Assert.Equal(created.Id, (await service.GetCustomerByTelegramUserIdAsync(42))!.Id);

        // Only TelegramDisplayName is sent; it becomes the display name while username, last name
        // and email keep their values.
        var updated = await service.UpdateCustomerAsync(created.Id, new UpdateCustomerDto { TelegramDisplayName = "Ann L" });
        Assert.Equal(("Ann L", "ann", "Lee", "ann@shop.test"), (updated!.DisplayName, updated.TelegramUsername, updated.TelegramLastName, updated.Email));
        Assert.Null(await service.UpdateCustomerAsync(Guid.NewGuid(), new UpdateCustomerDto()));

        // Delete is soft: it returns true for a known id and false for an unknown one, and the row
        // stays readable by id, but inactive and left out of GetAllCustomersAsync.
        Assert.True(await service.DeleteCustomerAsync(created.Id));
        Assert.False(await service.DeleteCustomerAsync(Guid.NewGuid()));
        Assert.False((await service.GetCustomerByIdAsync(created.Id))!.IsActive);
        Assert.Empty(await service.GetAllCustomersAsync());
    }

    [Fact]
    public async Task SearchIgnoresCaseAcrossNamesAndEmailAndLeavesOutDeletedCustomers()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<ICustomerService>(scope);
        await service.CreateCustomerAsync(new CreateCustomerDto { TelegramUserId = 1, TelegramUsername = "MoonCat", TelegramFirstName = "Ann", Email = "ann@Shop.test" });
        await service.CreateCustomerAsync(new CreateCustomerDto { TelegramUserId = 2, TelegramDisplayName = "Bobby", TelegramLastName = "Ray" });
        // Customer 3 would match MOON but is deleted, so the first search must still return only
        // customer 1.
        await service.DeleteCustomerAsync((await service.CreateCustomerAsync(new CreateCustomerDto { TelegramUserId = 3, TelegramUsername = "moonlight" })).Id);

        // Results are sorted by Telegram id so the asserts do not depend on the order the service
        // returns them in.
        async Task<long[]> FindAsync(string term) =>
            (await service.SearchCustomersAsync(term)).Select(c => c.TelegramUserId).Order().ToArray();
        Assert.Equal(new long[] { 1 }, await FindAsync("MOON"));
        Assert.Equal(new long[] { 1 }, await FindAsync("SHOP.TEST"));
        Assert.Equal(new long[] { 2 }, await FindAsync("rAY"));
        // A blank term matches every active customer.
        Assert.Equal(new long[] { 1, 2 }, await FindAsync(" "));
        Assert.Equal(new long[] { 1, 2 }, (await service.GetAllCustomersAsync()).Select(c => c.TelegramUserId).Order());
    }

    [Fact]
    public async Task GetOrCreateUpdatesAKnownCustomerAndCreatesAnUnknownOne()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<ICustomerService>(scope);
        // Unknown Telegram user 7 is created, with the display-name argument Ann as its display
        // name.
        var first = (await service.GetOrCreateCustomerAsync(7, "Ann", "ann", "Ann", "Lee"))!;
        Assert.Equal(("Ann", true), (first.DisplayName, first.IsActive));

        // For the known user, the empty username and first name leave the stored values, while the
        // non-empty display and last names replace them, all on the same row.
        var again = (await service.GetOrCreateCustomerAsync(7, "Annie", "", "", "Smith"))!;
        Assert.Equal((first.Id, "Annie", "ann", "Ann", "Smith"),
            (again.Id, again.TelegramDisplayName, again.TelegramUsername, again.TelegramFirstName, again.TelegramLastName));
        Assert.Single(await service.GetAllCustomersAsync());
    }

    [Fact]
    public async Task MetricsCountTheCustomersOrdersAndABlockCanBeLifted()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<ICustomerService>(scope);
        var context = factory.Service<LittleShopContext>(scope);
        var customer = await service.CreateCustomerAsync(new CreateCustomerDto { TelegramUserId = 9, TelegramDisplayName = "Ann" });
        // Attaches the two seeded orders with identity references CUST001 and CUST002 to the new
        // customer before the metrics are recomputed.
        foreach (var order in await context.Orders.Where(o => o.IdentityReference == "CUST001" || o.IdentityReference == "CUST002").ToListAsync())
            order.CustomerId = customer.Id;
        await context.SaveChangesAsync();

        // Recomputing gives 2 orders worth 154.96 in total, which the asserts below expect to
        // class the customer as Regular.
        await service.UpdateCustomerMetricsAsync(customer.Id);
        Assert.True(await service.BlockCustomerAsync(customer.Id, "Chargeback"));
        var blocked = (await service.GetCustomerByIdAsync(customer.Id))!;
        Assert.Equal((2, 154.96m, "Regular", true, "Chargeback"),
            (blocked.TotalOrders, blocked.TotalSpent, blocked.CustomerType, blocked.IsBlocked, blocked.BlockReason));
        // Unblocking clears both the flag and the reason; blocking an unknown id returns false.
        Assert.True(await service.UnblockCustomerAsync(customer.Id));
        var unblocked = (await service.GetCustomerByIdAsync(customer.Id))!;
        Assert.Equal((false, null), (unblocked.IsBlocked, unblocked.BlockReason));
        Assert.False(await service.BlockCustomerAsync(Guid.NewGuid(), "Unknown"));
    }
}
