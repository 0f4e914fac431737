/*
 * Drives the admin settings and variant-collection screens through signed-in HTTP clients, then
 * reads the stored results back through services or the database context in a fresh DI scope. Each
 * form post carries the antiforgery token taken from a page the same client fetched earlier.
 * Redirects are followed by hand from the Location header, so a test can check both the redirect
 * target and the page it leads to. The SilverPay test uses a factory built on the shared
 * StubsFixture so its connection test has a gateway to reach; the others use a plain ShopFactory.
 */
using System.Net;
using LittleShop.Data;
using LittleShop.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

public class AdminScreenTests : IClassFixture<StubsFixture>
{
    private readonly StubsFixture _stubs;

    public AdminScreenTests(StubsFixture stubs) => _stubs = stubs;

    [Fact]
    public async Task TestCurrencySwitchesAreStoredOnAndOff()
    {
        using var factory = new ShopFactory();
        var admin = await factory.AdminClientAsync();
        var page = await admin.GetStringAsync("/Admin/SystemSettings");
        // The checkbox must be on the page before posting, since the posts below use that form's
        // field names.
        Assert.Contains("name=\"TestCurrencies[TBTC]\"", page);
        // The gateway URL is stored first so the later asserts can show that saving test
        // currencies leaves it untouched.
        using (var scope = factory.Services.CreateScope())
            await factory.Service<ISystemSettingsService>(scope).SetSettingAsync("SilverPay.BaseUrl", "https://pay.example.com/");

        // Posts the given fields as repeated form pairs, follows the redirect, and returns the
        // stored TBTC and TLTC flags read through a new scope, so the answer reflects what was
        // saved and not state held by an earlier scope.
        async Task<(bool, bool)> PostAsync(params (string Key, string Value)[] fields)
        {
            // A repeated key mirrors a checkbox paired with a hidden false field; the asserts
            // expect the first value to win.
            var form = fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))
                .Append(new("__RequestVerificationToken", ShopFactory.AntiforgeryToken(page)));
            var response = await admin.PostAsync("/Admin/SystemSettings/UpdateTestCurrencies", new FormUrlEncodedContent(form));
            // The page after the save still shows the stored gateway settings.
            var saved = await admin.GetStringAsync(response.Headers.Location!.OriginalString);
            Assert.Contains("Test currency settings updated successfully", saved);
            Assert.Contains("value=\"https://pay.example.com/\"", saved);
            using var scope = factory.Services.CreateScope();
            var settings = factory.Service<ISystemSettingsService>(scope);
            return (await settings.IsTestCurrencyEnabledAsync("TBTC"), await settings.IsTestCurrencyEnabledAsync("TLTC"));
        }

        // First post: TBTC sends true then false and ends enabled, while TLTC sends only false and
        // ends disabled, giving (true, false).
        Assert.Equal((true, false), await PostAsync(("TestCurrencies[TBTC]", "true"), ("TestCurrencies[TBTC]", "false"), ("TestCurrencies[TLTC]", "false")));
        Assert.Contains("name=\"TestCurrencies[TBTC]\" value=\"true\" checked", await admin.GetStringAsync("/Admin/SystemSettings"));
        // Second post reverses them: TBTC sends false alone and TLTC sends true then false, giving
        // (false, true), so a flag can also be switched off.
        Assert.Equal((false, true), await PostAsync(("TestCurrencies[TBTC]", "false"), ("TestCurrencies[TLTC]", "true"), ("TestCurrencies[TLTC]", "false")));
    }

    [Fact]
    public async Task SilverPaySettingsAreStoredAndTheConnectionTestShowsTheGatewaysCurrencies()
    {
        // WithStubs points the app at the fixture's URL, which the saved BaseUrl below also uses.
        using var factory = ShopFactory.WithStubs(_stubs);
        var admin = await factory.AdminClientAsync();
        // One token serves every post, since all posts come from the same client with the same
        // cookies.
        var token = ShopFactory.AntiforgeryToken(await admin.GetStringAsync("/Admin/SystemSettings"));

        // Every action must redirect back to the settings page, which is then fetched so its
        // messages and status panel can be checked.
        async Task<string> PostAsync(string action, Dictionary<string, string> form)
        {
            form["__RequestVerificationToken"] = token;
            var response = await admin.PostAsync($"/Admin/SystemSettings/{action}", new FormUrlEncodedContent(form));
            Assert.Equal("/Admin/SystemSettings", response.Headers.Location!.OriginalString);
            return await admin.GetStringAsync("/Admin/SystemSettings");
        }

        // Testing before any base URL is saved must fail with a message and leave the status panel
        // at its never-run text.
        var untested = await PostAsync("TestSilverPayConnection", new());
        Assert.Contains("SilverPay base URL not configured", untested);
        Assert.Contains("No connection test has been run.", untested);

        var saved = await PostAsync("UpdateSilverPaySettings", new()
        {
            ["BaseUrl"] = _stubs.Url, ["ApiKey"] = "key-1", ["WebhookSecret"] = "secret-1", ["DefaultWebhookUrl"] = "https://shop.example/webhook"
        });
        Assert.Contains("SilverPay settings updated successfully", saved);
        // Read back through the settings service in its own scope to show that each field landed
        // under its SilverPay.* key.
        using (var scope = factory.Services.CreateScope())
        {
            var settings = factory.Service<ISystemSettingsService>(scope);
            Assert.Equal((_stubs.Url, "key-1", "secret-1", "https://shop.example/webhook"), (await settings.GetSettingAsync("SilverPay.BaseUrl"),
                await settings.GetSettingAsync("SilverPay.ApiKey"), await settings.GetSettingAsync("SilverPay.WebhookSecret"), await settings.GetSettingAsync("SilverPay.DefaultWebhookUrl")));
        }

        // With the stored URL the connection test reaches the fixture, and the flash message,
        // status badge and panel text all list the currencies it reports.
        var tested = await PostAsync("TestSilverPayConnection", new());
        Assert.Contains("SilverPay connection successful! Supported currencies: BTC, ETH, LTC, XMR", tested);
        Assert.Contains("<span class=\"badge bg-success\">Success</span>", tested);
        Assert.Contains("Successfully connected. Supported currencies: BTC, ETH, LTC, XMR", tested);
    }

    [Fact]
    public async Task VariantCollectionsAreListedCreatedEditedAndSoftDeleted()
    {
        using var factory = new ShopFactory();
        var admin = await factory.AdminClientAsync();
        // The token from the Create page is reused for every post, including the edit and delete
        // forms.
        var token = ShopFactory.AntiforgeryToken(await admin.GetStringAsync("/Admin/VariantCollections/Create"));
        Task<HttpResponseMessage> PostAsync(string url, Dictionary<string, string> form)
        {
            form["__RequestVerificationToken"] = token;
            return admin.PostAsync(url, new FormUrlEncodedContent(form));
        }
        // Each query runs in a new scope and context, so it sees what the app committed rather
        // than entities an earlier query tracked.
        async Task<T> DbAsync<T>(Func<LittleShopContext, Task<T>> query)
        {
            using var scope = factory.Services.CreateScope();
            return await query(factory.Service<LittleShopContext>(scope));
        }

        // An empty Name fails validation: the form comes back with status 200 and nothing is
        // written.
        var invalid = await PostAsync("/Admin/VariantCollections/Create", new() { ["Name"] = "", ["PropertiesJson"] = "[\"S\"]" });
        Assert.Equal(HttpStatusCode.OK, invalid.StatusCode);
        Assert.Contains("The Name field is required.", await invalid.Content.ReadAsStringAsync());
        Assert.False(await DbAsync(c => c.VariantCollections.AnyAsync()));

        var created = await PostAsync("/Admin/VariantCollections/Create", new() { ["Name"] = "Sizes", ["PropertiesJson"] = "[\"S\",\"M\"]" });
        Assert.Equal("/Admin/VariantCollections", created.Headers.Location!.OriginalString);
        // SingleAsync both fetches the new id and proves that exactly one row was created.
        var id = await DbAsync(c => c.VariantCollections.Select(v => v.Id).SingleAsync());
        Assert.Contains("<td>Sizes</td>", await admin.GetStringAsync("/Admin/VariantCollections"));

        // Unknown ids give 404 for both the edit page and the edit post.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/Admin/VariantCollections/Edit/{Guid.NewGuid()}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await PostAsync($"/Admin/VariantCollections/Edit/{Guid.NewGuid()}", new() { ["Name"] = "X" })).StatusCode);
        Assert.Contains("value=\"Sizes\"", await admin.GetStringAsync($"/Admin/VariantCollections/Edit/{id}"));
        var edited = await PostAsync($"/Admin/VariantCollections/Edit/{id}", new() { ["Name"] = "Shirt sizes", ["PropertiesJson"] = "[\"L\"]", ["IsActive"] = "true" });
        Assert.Equal(HttpStatusCode.Redirect, edited.StatusCode);
        var saved = await DbAsync(c => c.VariantCollections.SingleAsync());
        Assert.Equal(("Shirt sizes", "[\"L\"]", true), (saved.Name, saved.PropertiesJson, saved.IsActive));

        // Delete is soft: it redirects, the row remains with IsActive false, and the list shows it
        // as inactive.
        Assert.Equal(HttpStatusCode.Redirect, (await PostAsync($"/Admin/VariantCollections/Delete/{id}", new())).StatusCode);
        Assert.False(await DbAsync(c => c.VariantCollections.Select(v => v.IsActive).SingleAsync()));
        Assert.Contains(">Inactive</span>", await admin.GetStringAsync("/Admin/VariantCollections"));
    }
}
