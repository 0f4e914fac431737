/*
 * Tests that starting the shop through ShopFactory seeds the database with fixed row counts, and
 * that seeding again adds no rows but resets product stock. Startup also throws when the SilverPay
 * base URL is empty, or when the JWT key is short under the Production environment.
 */
using LittleShop.Data;
using LittleShop.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

public class StartTests
{
    [Fact]
    public async Task StartCreatesAndSeedsTheDatabaseOnce()
    {
        using var factory = new ShopFactory();
        using (var scope = factory.Services.CreateScope())
        {
            var context = factory.Service<LittleShopContext>(scope);
            Assert.Equal(3, await context.Categories.CountAsync());
            Assert.Equal(10, await context.Products.CountAsync());
            Assert.Equal(5, await context.ShippingRates.CountAsync());
            Assert.Equal(5, await context.Orders.CountAsync());
            Assert.Equal(9, await context.OrderItems.CountAsync());
            Assert.Equal(3, await context.CryptoPayments.CountAsync());
            Assert.Equal(1, await context.Users.CountAsync());

            var headphones = await context.Products.SingleAsync(p => p.Name == "Wireless Noise-Cancelling Headphones");
            // Lowering stock to 1 before reseeding lets the later check for 25 show that the
            // reseed rewrote the stock.
            headphones.StockQuantity = 1;
            await context.SaveChangesAsync();

            // A second start only resets stock and adds nothing.
            await factory.Service<IDataSeederService>(scope).SeedSampleDataAsync();
        }

        // The second scope resolves the context again, so the counts and stock below are read
        // after the reseed.
        using (var scope = factory.Services.CreateScope())
        {
            var context = factory.Service<LittleShopContext>(scope);
            Assert.Equal(10, await context.Products.CountAsync());
            Assert.Equal(5, await context.Orders.CountAsync());
            Assert.Equal(25, (await context.Products.SingleAsync(p => p.Name == "Wireless Noise-Cancelling Headphones")).StockQuantity);
        }
    }

    [Fact]
    public void StartWithoutSilverPayBaseUrlStopsWithTheValidatorsMessage()
    {
        using var factory = new ShopFactory(new() { ["SilverPay:BaseUrl"] = "" });
        // Services is read inside the lambda because building the host runs startup validation, so
        // the throw happens on that access.
        var error = Assert.Throws<InvalidOperationException>(() => factory.Services);
        Assert.Contains("SilverPay BaseUrl not configured", error.Message);
    }

    [Fact]
    public void ProductionStartWithAShortJwtKeyStops()
    {
        // The "Production" environment name is passed because the short-key check is expected to
        // stop startup there.
        using var factory = new ShopFactory(new() { ["Jwt:Key"] = "too-short" }, "Production");
        var error = Assert.Throws<InvalidOperationException>(() => factory.Services);
        Assert.Contains("JWT key too short", error.Message);
    }
}
