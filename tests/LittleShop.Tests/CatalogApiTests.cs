/*
 * Exercises the product multi-buy and variant JSON APIs end to end with a bearer-token client.
 * Each test checks that an anonymous request is refused, then creates an item and reads it back
 * from its Location header. It then sees the item rejected as a duplicate or for an unknown
 * product, partly updates it, deletes it, and finds it gone. Both tests take their product from
 * the seeded catalogue through SignedInClientAsync.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using LittleShop.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

public class CatalogApiTests
{
    [Fact]
    public async Task MultiBuysAreListedCreatedUpdatedAndDeletedWithAToken()
    {
        using var factory = new ShopFactory();
        var (client, productId) = await SignedInClientAsync(factory);
        // An anonymous object, so the with expression below can copy it with only productId
        // changed.
        var offer = new { productId, name = "Pair", description = "Two for less", quantity = 2, price = 30m };

        // A client from CreateClient carries no token, so the list endpoint must answer 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync($"/api/ProductMultiBuys/product/{productId}")).StatusCode);

        var created = await client.PostAsJsonAsync("/api/ProductMultiBuys", offer);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var multiBuy = await client.GetFromJsonAsync<JsonElement>(created.Headers.Location);
        // Price per unit is the bundle price over its quantity: 30 / 2 = 15.
        Assert.Equal(15m, multiBuy.GetProperty("pricePerUnit").GetDecimal());
        var id = multiBuy.GetProperty("id").GetGuid();

        // Posting the same offer again must fail, because the product already has a multi-buy for
        // quantity 2.
        var duplicate = await client.PostAsJsonAsync("/api/ProductMultiBuys", offer);
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        Assert.Contains("A multi-buy with quantity 2 already exists", await duplicate.Content.ReadAsStringAsync());
        var orphan = await client.PostAsJsonAsync("/api/ProductMultiBuys", offer with { productId = Guid.NewGuid() });
        Assert.Contains("Product not found", await orphan.Content.ReadAsStringAsync());

        // The update sends only a price; the list then shows 28 / 2 = 14 per unit, so the quantity
        // was kept.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/ProductMultiBuys/{id}", new { price = 28m })).StatusCode);
        var list = await client.GetFromJsonAsync<JsonElement>($"/api/ProductMultiBuys/product/{productId}");
        Assert.Equal(14m, list.EnumerateArray().Single().GetProperty("pricePerUnit").GetDecimal());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/ProductMultiBuys/{id}")).StatusCode);
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>($"/api/ProductMultiBuys/product/{productId}")).EnumerateArray());
        // An unknown id gives 404, not an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/ProductMultiBuys/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task VariantsAreListedCreatedUpdatedAndDeletedWithAToken()
    {
        using var factory = new ShopFactory();
        var (client, productId) = await SignedInClientAsync(factory);
        var variant = new { productId, name = "Red", variantType = "Colour", stockLevel = 5 };

        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync($"/api/ProductVariants/product/{productId}")).StatusCode);

        var created = await client.PostAsJsonAsync("/api/ProductVariants", variant);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await client.GetFromJsonAsync<JsonElement>(created.Headers.Location)).GetProperty("id").GetGuid();

        // Variant names must be unique per product, so the repeat of Red is rejected with 400.
        var duplicate = await client.PostAsJsonAsync("/api/ProductVariants", variant);
        Assert.Equal(HttpStatusCode.BadRequest, duplicate.StatusCode);
        Assert.Contains("A variant named 'Red' already exists", await duplicate.Content.ReadAsStringAsync());
        var orphan = await client.PostAsJsonAsync("/api/ProductVariants", variant with { productId = Guid.NewGuid() });
        Assert.Contains("Product not found", await orphan.Content.ReadAsStringAsync());

        // Only stockLevel is sent; the single listed variant must show 3 afterwards.
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync($"/api/ProductVariants/{id}", new { stockLevel = 3 })).StatusCode);
        var list = await client.GetFromJsonAsync<JsonElement>($"/api/ProductVariants/product/{productId}");
        Assert.Equal(3, list.EnumerateArray().Single().GetProperty("stockLevel").GetInt32());

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/api/ProductVariants/{id}")).StatusCode);
        Assert.Empty((await client.GetFromJsonAsync<JsonElement>($"/api/ProductVariants/product/{productId}")).EnumerateArray());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/ProductVariants/{Guid.NewGuid()}")).StatusCode);
    }

    /// <summary>
    /// Builds a client that sends the factory's token as a Bearer header and picks the first seeded
    /// product, where FirstAsync throws if the catalogue is empty. The scope is disposed on return,
    /// but the Guid it yields needs no context.
    /// </summary>
    private static async Task<(HttpClient, Guid)> SignedInClientAsync(ShopFactory factory)
    {
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await factory.TokenAsync());
        using var scope = factory.Services.CreateScope();
        return (client, (await factory.Service<LittleShopContext>(scope).Products.FirstAsync()).Id);
    }
}
