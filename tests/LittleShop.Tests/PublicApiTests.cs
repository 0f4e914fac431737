/*
 * Drives the shop's public HTTP endpoints through the in-memory test client. It covers bot
 * activity and its stats, the bot directory page and its QR images, the currency lists, and the
 * SilverPay test endpoints. Tests that reach the payment gateway or Telegram use
 * ShopFactory.WithStubs with the shared StubsFixture; the rest use a plain factory. Bots are
 * written straight into the database by AddBotAsync, and bearer-token clients come from
 * TokenClientAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LittleShop.Data;
using LittleShop.Enums;
using LittleShop.Models;
using LittleShop.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

/// <summary>
/// IClassFixture makes xUnit create one StubsFixture for the whole class and pass it to each test's
/// constructor, so the stub server and its port are shared. Each test still builds its own factory
/// and database.
/// </summary>
public class PublicApiTests : IClassFixture<StubsFixture>
{
    /// <summary>
    /// Compared with the first eight bytes of each QR response to show the body really is an image
    /// of that format, not just labelled as one.
    /// </summary>
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    private readonly StubsFixture _stubs;

    public PublicApiTests(StubsFixture stubs)
    {
        _stubs = stubs;
    }

    [Fact]
    public async Task BotActivityIsRecordedUnderTheTeleBotAndCounted()
    {
        using var factory = new ShopFactory();
        var client = factory.CreateClient();
        // Three posts over two session identifiers: totals count every post and unique sessions
        // count distinct identifiers, giving 3 and 2 below.
        foreach (var session in new[] { "s1", "s1", "s2" })
        {
            var response = await client.PostAsJsonAsync("/api/bot/activity", new { sessionIdentifier = session, userDisplayName = "Ann", activityType = "ViewProduct", platform = "Telegram" });
            response.EnsureSuccessStatusCode();
        }

        // After the posts, the database holds exactly one bot, and it is named TeleBot.
        using (var scope = factory.Services.CreateScope())
            Assert.Equal("TeleBot", (await factory.Service<LittleShopContext>(scope).Bots.SingleAsync()).Name);

        var stats = await client.GetFromJsonAsync<JsonElement>("/api/bot/activity/stats");
        Assert.Equal(3, stats.GetProperty("totalActivities").GetInt32());
        // All three posts were just made, so all fall in the last five minutes. They share one
        // activity type, so the top type's count is 3.
        Assert.Equal(3, stats.GetProperty("last5Minutes").GetInt32());
        Assert.Equal(2, stats.GetProperty("uniqueSessionsLast24h").GetInt32());
        Assert.Equal(3, stats.GetProperty("topActivityTypes")[0].GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task BotDirectoryListsTheActiveBotsWithTheirQrCodes()
    {
        using var factory = new ShopFactory();
        // With PlatformUsername empty, the username comes from telegram_username in Settings. The
        // inactive bot must not appear on the page.
        var listed = await AddBotAsync(factory, "Alpha Bot", "{\"telegram_username\":\"alpha_bot\"}", "");
        await AddBotAsync(factory, "Hidden Bot", "{}", "hidden_bot", isActive: false);

        var html = await factory.CreateClient().GetStringAsync("/bots");

        Assert.Contains("Alpha Bot", html);
        // The page links each listed bot's QR image by the bot's id.
        Assert.Contains($"/bots/qr/{listed}", html);
        Assert.DoesNotContain("Hidden Bot", html);
    }

    [Fact]
    public async Task QrCodeIsAPngForABotWithAUsernameAndMissingOtherwise()
    {
        using var factory = new ShopFactory();
        // The three bots have a username from settings, from PlatformUsername, and from neither.
        // Only the first two get a QR image; the nameless bot answers 404 like an unknown id.
        var fromSettings = await AddBotAsync(factory, "Settings Bot", "{\"telegram_username\":\"settings_bot\"}", "");
        var fromPlatform = await AddBotAsync(factory, "Platform Bot", "{}", "platform_bot");
        var nameless = await AddBotAsync(factory, "Nameless Bot", "{}", "");
        var client = factory.CreateClient();

        foreach (var id in new[] { fromSettings, fromPlatform })
        {
            var response = await client.GetAsync($"/bots/qr/{id}");
            Assert.Equal("image/png", response.Content.Headers.ContentType?.MediaType);
            Assert.Equal(PngSignature, (await response.Content.ReadAsByteArrayAsync())[..8]);
        }
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/bots/qr/{nameless}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/bots/qr/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task AvailableCurrenciesAreTheGatewaysCoinsWithEnabledTestCoins()
    {
        using var factory = ShopFactory.WithStubs(_stubs);
        var client = factory.CreateClient();
        // These are the coins the stub gateway reports, in its order. The test coins TBTC and TLTC
        // always appear in the supported list, but in the available list only once enabled in
        // system settings.
        string[] real = { "BTC", "ETH", "LTC", "XMR", "DASH", "DOGE", "ZEC", "USDT" };

        Assert.Equal(real, await client.GetFromJsonAsync<string[]>("/api/currency/available"));
        Assert.Equal(real.Append("TBTC").Append("TLTC"), await client.GetFromJsonAsync<string[]>("/api/currency/silverpay/supported"));

        using var scope = factory.Services.CreateScope();
        var settings = factory.Service<ISystemSettingsService>(scope);
        // Enabling TBTC through the settings service takes effect on the very next request.
        await settings.SetTestCurrencyEnabledAsync("TBTC", true);
        Assert.Equal(real.Append("TBTC"), await client.GetFromJsonAsync<string[]>("/api/currency/available"));
    }

    [Fact]
    public async Task AvailableCurrenciesFallBackWhenTheGatewayOrTheSettingsFail()
    {
        using var factory = ShopFactory.WithStubs(_stubs);
        var client = factory.CreateClient();
        using var scope = factory.Services.CreateScope();
        var settings = factory.Service<ISystemSettingsService>(scope);

        // A gateway that cannot be reached gives SilverPayService's own fallback.
        await settings.SetSettingAsync("SilverPay.BaseUrl", "http://127.0.0.1:1");
        // The database setting SilverPay.BaseUrl wins over the stub URL from configuration, which
        // is why deleting it below brings the gateway back.
        Assert.Equal(new[] { "BTC" }, await client.GetFromJsonAsync<string[]>("/api/currency/available"));

        // A test coin setting that cannot be read gives the controller's fallback.
        await settings.DeleteSettingAsync("SilverPay.BaseUrl");
        // "maybe" is not a boolean, and the whole list falls back, not just TBTC.
        await settings.SetSettingAsync("TestCurrency.TBTC.Enabled", "maybe");
        Assert.Equal(new[] { "BTC", "ETH" }, await client.GetFromJsonAsync<string[]>("/api/currency/available"));
    }

    [Fact]
    public async Task SilverPayTestEndpointsReachTheGateway()
    {
        using var factory = ShopFactory.WithStubs(_stubs);
        // Without a bearer token the test endpoints answer 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await factory.CreateClient().GetAsync("/api/silverpay-test/connection")).StatusCode);
        var client = await TokenClientAsync(factory);

        var connection = await client.GetFromJsonAsync<JsonElement>("/api/silverpay-test/connection");
        Assert.Equal("Success", connection.GetProperty("connection").GetString());
        // The rate is the one the stub server reports.
        Assert.Equal(52000m, connection.GetProperty("exchangeRate").GetDecimal());

        var created = await CreateTestOrderAsync(client);
        // The currency is sent as the enum's integer value and comes back as its name, with a
        // payment address and a crypto amount for the fiat amount of 25.
        Assert.Equal("ETH", created.GetProperty("currency").GetString());
        Assert.StartsWith("0x", created.GetProperty("paymentAddress").GetString());
        Assert.Equal(0.01041667m, created.GetProperty("cryptoAmount").GetDecimal());

        var order = await client.GetFromJsonAsync<JsonElement>($"/api/silverpay-test/order/{created.GetProperty("orderId").GetString()}");
        Assert.Equal("pending", order.GetProperty("status").GetString());
        // An unknown order id gives 404, as does an unknown coin on the rate endpoint. The
        // lower-case "ltc" and "gbp" are accepted, so codes match without regard to case.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/silverpay-test/order/unknown")).StatusCode);

        var rate = await client.GetFromJsonAsync<JsonElement>("/api/silverpay-test/exchange-rate?crypto=ltc&fiat=gbp");
        Assert.Equal(65m, rate.GetProperty("rate").GetDecimal());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/silverpay-test/exchange-rate?crypto=XYZ&fiat=GBP")).StatusCode);
    }

    [Fact]
    public async Task SilverPayTestEndpointsUseTheMockWhenSetAndRefuseOrdersWhenSilverPayIsOff()
    {
        // With SilverPay:UseMockService set, the registered ISilverPayService is a
        // MockSilverPayService, which the cast below relies on. Its ETH rate and its refusal of
        // TBTC are the mock's own.
        using (var factory = ShopFactory.WithStubs(_stubs, new() { ["SilverPay:UseMockService"] = "true" }))
        {
            var client = await TokenClientAsync(factory);
            var created = await CreateTestOrderAsync(client);
            var order = await client.GetFromJsonAsync<JsonElement>($"/api/silverpay-test/order/{created.GetProperty("orderId").GetString()}");
            Assert.Equal("ETH", order.GetProperty("currency").GetString());
            Assert.Equal(3100m, (await client.GetFromJsonAsync<JsonElement>("/api/silverpay-test/exchange-rate?crypto=ETH")).GetProperty("rate").GetDecimal());
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/silverpay-test/exchange-rate?crypto=TBTC")).StatusCode);

            // The mock confirms the order a few seconds later with a webhook that it can parse itself.
            var webhook = new TaskCompletionSource<string>();
            // A small web app on a free loopback port captures the first webhook body.
            // TrySetResult ignores later calls, so a repeated post cannot throw.
            await using var receiver = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            receiver.MapPost("/webhook", async (HttpRequest request) => webhook.TrySetResult(await new StreamReader(request.Body).ReadToEndAsync()));
            await receiver.StartAsync();
            var response = await client.PostAsJsonAsync("/api/silverpay-test/create-order", new { amount = 25m, currency = (int)CryptoCurrency.DOGE, webhookUrl = receiver.Urls.First() + "/webhook" });
            var doge = await response.Content.ReadFromJsonAsync<JsonElement>();
            // The wait is capped at twenty seconds so a missing webhook fails the test instead of
            // hanging it. The mock parses its own body, which must name the same order and address
            // as the creation response.
            var notification = await ((MockSilverPayService)factory.Services.GetRequiredService<ISilverPayService>()).ParseWebhookAsync(await webhook.Task.WaitAsync(TimeSpan.FromSeconds(20)));
            Assert.Equal((doge.GetProperty("orderId").GetString(), doge.GetProperty("paymentAddress").GetString()), (notification?.OrderId, notification?.Address));
        }

        // With PaymentProvider:UseSilverPay false, creating a test order is refused with 400.
        using (var factory = ShopFactory.WithStubs(_stubs, new() { ["PaymentProvider:UseSilverPay"] = "false" }))
        {
            var response = await (await TokenClientAsync(factory)).PostAsJsonAsync("/api/silverpay-test/create-order", new { amount = 25m, currency = (int)CryptoCurrency.ETH });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }

    /// <summary>
    /// Each call signs in through /api/auth/login and gets a fresh token.
    /// </summary>
    private static async Task<HttpClient> TokenClientAsync(ShopFactory factory)
    {
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", await factory.TokenAsync());
        return client;
    }

    private static async Task<JsonElement> CreateTestOrderAsync(HttpClient client)
    {
        var response = await client.PostAsJsonAsync("/api/silverpay-test/create-order", new { amount = 25m, currency = (int)CryptoCurrency.ETH });
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Inserts a Telegram bot directly through a short-lived scope and returns its id for building
    /// QR URLs. BotKey simply reuses the name.
    /// </summary>
    private static async Task<Guid> AddBotAsync(ShopFactory factory, string name, string settings, string platformUsername, bool isActive = true)
    {
        using var scope = factory.Services.CreateScope();
        var context = factory.Service<LittleShopContext>(scope);
        var bot = new Bot
        {
            Id = Guid.NewGuid(),
            BotKey = name,
            Name = name,
            Type = BotType.Telegram,
            Status = BotStatus.Active,
            IsActive = isActive,
            Settings = settings,
            PlatformUsername = platformUsername,
            CreatedAt = DateTime.UtcNow
        };
        context.Bots.Add(bot);
        await context.SaveChangesAsync();
        return bot.Id;
    }
}
