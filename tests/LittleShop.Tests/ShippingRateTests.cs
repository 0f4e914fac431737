/*
 * Checks the shipping rate service against the seeded rates. It runs a create, read, update and
 * delete cycle, then checks how CalculateShippingAsync picks a price from weight bands by country.
 * Each test uses a fresh factory, so the five seeded rates are always the starting set.
 */
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

public class ShippingRateTests
{
    [Fact]
    public async Task ARateIsCreatedReadUpdatedAndDeleted()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<IShippingRateService>(scope);

        var rate = await service.CreateShippingRateAsync(new CreateShippingRateDto { Name = "Tracked 24", Country = "France", MinWeight = 50, MaxWeight = 500, Price = 9.5m });
        // The list is ordered by MinWeight, so the new 50 g rate sits between the three seeded 0 g
        // bands and the 100 g one.
        Assert.Equal(new[] { 0m, 0m, 0m, 50m, 100m, 2000m }, (await service.GetAllShippingRatesAsync()).Select(r => r.MinWeight));
        Assert.Equal(("Tracked 24", 9.5m), ((await service.GetShippingRateByIdAsync(rate.Id))!.Name, rate.Price));

        // MinWeight is left out of the update DTO, so its default 0 overwrites the 50. Every field
        // of the rate is replaced, unlike the product update.
        Assert.True(await service.UpdateShippingRateAsync(rate.Id, new UpdateShippingRateDto { Name = "Tracked 48", Country = "France", MaxWeight = 1000, Price = 7m, IsActive = false }));
        Assert.False(await service.UpdateShippingRateAsync(Guid.NewGuid(), new UpdateShippingRateDto()));
        var updated = (await service.GetShippingRateByIdAsync(rate.Id))!;
        Assert.Equal(("Tracked 48", 0m, 1000m, 7m, false), (updated.Name, updated.MinWeight, updated.MaxWeight, updated.Price, updated.IsActive));

        Assert.True(await service.DeleteShippingRateAsync(rate.Id));
        // A second delete of the same id returns false, and the by-id lookup then gives null, so
        // the row is gone.
        Assert.False(await service.DeleteShippingRateAsync(rate.Id));
        Assert.Null(await service.GetShippingRateByIdAsync(rate.Id));
    }

    [Fact]
    public async Task CalculateTakesTheCheapestActiveBandThatHoldsTheWeight()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<IShippingRateService>(scope);
        // Weights are in grams, and the default country is the seeded one in lower case. The
        // upper-case call below shows matching ignores case.
        async Task<decimal?> PriceAsync(decimal grams, string country = "united kingdom") =>
            (await service.CalculateShippingAsync(grams, country))?.Price;

        Assert.Equal(1.99m, await PriceAsync(100));
        Assert.Equal(4.99m, await PriceAsync(2000));
        // 9999.99 and 10000 both give 8.99, so a band's upper bound is inclusive. Above 30000, or
        // for a country without bands, the result is null.
        Assert.Equal(8.99m, await PriceAsync(9999.99m));
        Assert.Equal(8.99m, await PriceAsync(10000, "UNITED KINGDOM"));
        Assert.Null(await PriceAsync(30000.01m));
        Assert.Null(await PriceAsync(50, "France"));

        var context = factory.Service<LittleShopContext>(scope);
        (await context.ShippingRates.SingleAsync(r => r.Name == "Royal Mail Second Class")).IsActive = false;
        await context.SaveChangesAsync();
        // Once the cheapest band holding 50 g is deactivated, the next cheapest active band, 2.99,
        // is chosen.
        Assert.Equal(2.99m, await PriceAsync(50));
    }
}
