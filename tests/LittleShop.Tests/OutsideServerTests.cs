/*
 * Tests the shop's calls to outside servers: web push delivery, the TeleBot order-status relay,
 * the Telegram bot manager and SilverPay webhook signature checks. Each test builds its own shop
 * with ShopFactory.WithStubs, which points the services at the shared StubsFixture's URL, and some
 * tests pass configuration overrides to switch a feature off. Services are resolved from one scope
 * per shop, so the test and the service share the same LittleShopContext. The helpers at the end
 * make valid push subscription keys and add customers and orders through that scope before the
 * services are called.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Enums;
using LittleShop.Models;
using LittleShop.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LittleShop.Tests;

public class OutsideServerTests : IClassFixture<StubsFixture>
{
    /// <summary>
    /// Shared by all tests in the class through IClassFixture, so every factory here targets the
    /// same stub server and its Url.
    /// </summary>
    private readonly StubsFixture _stubs;

    public OutsideServerTests(StubsFixture stubs)
    {
        _stubs = stubs;
    }

    [Fact]
    public async Task PushNotificationsReachTheSubscribersDevices()
    {
        using var factory = ShopFactory.WithStubs(_stubs);
        using var scope = factory.Services.CreateScope();
        var push = factory.Service<IPushNotificationService>(scope);
        var context = factory.Service<LittleShopContext>(scope);
        // SingleAsync holds only while the seeded database has exactly one user, the admin.
        var adminId = (await context.Users.SingleAsync()).Id;
        var customerId = await AddCustomerAsync(factory, scope);
        var notification = new PushNotificationDto { Title = "Hello", Body = "A message" };

        // The public key handed to browsers must be exactly the configured WebPush:VapidPublicKey
        // value.
        Assert.Equal(factory.Services.GetRequiredService<IConfiguration>()["WebPush:VapidPublicKey"], push.GetVapidPublicKey());
        Assert.True(await push.SubscribeUserAsync(adminId, Subscription($"{_stubs.Url}/push/admin")));
        Assert.True(await push.SubscribeCustomerAsync(customerId, Subscription($"{_stubs.Url}/push/customer")));
        // The test and the push service share this scope's context, so this is the instance the
        // service later updates.
        var admin = await context.PushSubscriptions.SingleAsync(s => s.UserId == adminId);
        // Back-dating LastUsedAt lets the check after the send prove the service stamped a fresh
        // time: a day ago would fail a one-minute window.
        admin.LastUsedAt = DateTime.UtcNow.AddDays(-1);
        await context.SaveChangesAsync();

        Assert.True(await push.SendNotificationToUserAsync(adminId, notification));
        // The tracked entity is read again without a reload, so this passes only if the service's
        // send wrote LastUsedAt through this same context.
        Assert.True(admin.LastUsedAt > DateTime.UtcNow.AddMinutes(-1));
        Assert.True(await push.SendNotificationToCustomerAsync(customerId, notification));
        Assert.True(await push.SendNotificationToAllUsersAsync(notification));
        Assert.True(await push.SendNotificationToAllCustomersAsync(notification));
        // The seeded shop already holds at least one order, so FirstAsync gives an order id that
        // the push service can find.
        Assert.True(await push.SendOrderNotificationAsync((await context.Orders.FirstAsync()).Id, "Order", "Paid"));
        Assert.True(await push.SendTestNotificationAsync());
        // Two subscriptions remain active: the admin's and the customer's, as none of the sends
        // above were refused.
        Assert.Equal(2, (await push.GetActiveSubscriptionsAsync()).Count);
    }

    [Fact]
    public async Task PushSubscriptionsAreRefusedDeactivatedAndCleanedUp()
    {
        using var factory = ShopFactory.WithStubs(_stubs);
        using var scope = factory.Services.CreateScope();
        var push = factory.Service<IPushNotificationService>(scope);
        var adminId = (await factory.Service<LittleShopContext>(scope).Users.SingleAsync()).Id;
        var notification = new PushNotificationDto { Title = "Hello", Body = "A message" };

        // A random Guid matches no user, so the subscription is refused before anything is stored.
        Assert.False(await push.SubscribeUserAsync(Guid.NewGuid(), Subscription($"{_stubs.Url}/push/nobody")));
        // The admin has no subscription yet, so there is nowhere to send and the call reports
        // false.
        Assert.False(await push.SendNotificationToUserAsync(adminId, notification));

        // Storing this subscription succeeds, but sending to its endpoint fails, and afterwards no
        // active subscription is left.
        Assert.True(await push.SubscribeUserAsync(adminId, Subscription($"{_stubs.Url}/push/gone/old")));
        Assert.False(await push.SendNotificationToUserAsync(adminId, notification));
        Assert.Empty(await push.GetActiveSubscriptionsAsync());

        Assert.True(await push.SubscribeUserAsync(adminId, Subscription($"{_stubs.Url}/push/laptop")));
        Assert.True(await push.UnsubscribeAsync($"{_stubs.Url}/push/laptop"));
        // An endpoint that was never subscribed cannot be unsubscribed.
        Assert.False(await push.UnsubscribeAsync($"{_stubs.Url}/push/unknown"));
        // An unknown order id yields false rather than an exception.
        Assert.False(await push.SendOrderNotificationAsync(Guid.NewGuid(), "Order", "Paid"));
        // Cleanup counts two: the deactivated subscription from the failed send and the
        // unsubscribed laptop one.
        Assert.Equal(2, await push.CleanupExpiredSubscriptionsAsync());
    }

    [Fact]
    public async Task OrderStatusMessagesReachTheTeleBotRelay()
    {
        using var factory = ShopFactory.WithStubs(_stubs);
        using var scope = factory.Services.CreateScope();
        var messaging = factory.Service<ITeleBotMessagingService>(scope);
        // A fresh customer and a PendingPayment order are added so the relay has a customer to
        // address.
        var orderId = await AddOrderAsync(factory, scope, await AddCustomerAsync(factory, scope));

        // Each status in this list is expected to produce a message; the status name is passed as
        // the failure text so a failing case is identified.
        foreach (var status in new[] { OrderStatus.PaymentReceived, OrderStatus.Accepted, OrderStatus.Packing, OrderStatus.Dispatched, OrderStatus.Delivered, OrderStatus.OnHold })
            Assert.True(await messaging.SendOrderStatusUpdateAsync(orderId, status), status.ToString());
    }

    [Fact]
    public async Task OrderStatusMessagesAreNotSentWithoutARelayOrACustomer()
    {
        using (var factory = ShopFactory.WithStubs(_stubs))
        using (var scope = factory.Services.CreateScope())
        {
            var messaging = factory.Service<ITeleBotMessagingService>(scope);
            // The first seeded order is expected to be refused, while a newly added order with a
            // customer is refused only for Cancelled.
            var seeded = await factory.Service<LittleShopContext>(scope).Orders.FirstAsync();
            Assert.False(await messaging.SendOrderStatusUpdateAsync(seeded.Id, OrderStatus.Accepted));
            var orderId = await AddOrderAsync(factory, scope, await AddCustomerAsync(factory, scope));
            Assert.False(await messaging.SendOrderStatusUpdateAsync(orderId, OrderStatus.Cancelled));
        }

        // An empty TeleBot:ApiUrl leaves no relay to call, so even a valid order and status send
        // nothing.
        using (var factory = ShopFactory.WithStubs(_stubs, new() { ["TeleBot:ApiUrl"] = "" }))
        using (var scope = factory.Services.CreateScope())
        {
            var orderId = await AddOrderAsync(factory, scope, await AddCustomerAsync(factory, scope));
            Assert.False(await factory.Service<ITeleBotMessagingService>(scope).SendOrderStatusUpdateAsync(orderId, OrderStatus.Accepted));
        }
    }

    [Fact]
    public async Task TelegramBotManagerChecksTokensAndTracksBots()
    {
        using var factory = ShopFactory.WithStubs(_stubs);
        // The manager is taken from the root provider, so its tracked bots outlive any scope in
        // this test.
        var manager = factory.Services.GetRequiredService<ITelegramBotManagerService>();
        var good = Guid.NewGuid();
        var bad = Guid.NewGuid();

        Assert.True(await manager.AddBotAsync(good, "123456:abc-DEF"));
        // The second string does not pass the manager's token check, so that bot is not tracked.
        Assert.False(await manager.AddBotAsync(bad, "not-a-token"));
        Assert.True(await manager.UpdateBotSettingsAsync(good));
        // Settings can only be updated for a tracked bot; the refused one was never added.
        Assert.False(await manager.UpdateBotSettingsAsync(bad));
        Assert.Equal(1, await manager.GetActiveBotCount());
        Assert.True(await manager.RemoveBotAsync(good));
        Assert.Equal(0, await manager.GetActiveBotCount());
        // Removing twice fails the second time because the bot is no longer tracked.
        Assert.False(await manager.RemoveBotAsync(good));
        Assert.False(await manager.UpdateBotSettingsAsync(good));
    }

    [Fact]
    public async Task TelegramBotManagerLoadsTheActiveBotsAtStart()
    {
        using var factory = ShopFactory.WithStubs(_stubs);
        var botId = Guid.NewGuid();
        using (var scope = factory.Services.CreateScope())
        {
            var context = factory.Service<LittleShopContext>(scope);
            // The bot is stored as active with its token inside the Settings JSON under
            // telegram.botToken, which the manager is expected to read at start.
            context.Bots.Add(new Bot
            {
                Id = botId, BotKey = "shop-bot", Name = "Shop Bot", Type = BotType.Telegram, Status = BotStatus.Active,
                IsActive = true, Settings = "{\"telegram\":{\"botToken\":\"4242:shop-token\"}}", CreatedAt = DateTime.UtcNow
            });
            await context.SaveChangesAsync();
        }

        // A separate manager is built and started by hand so its start-up load runs against the
        // database that now holds the bot.
        var manager = new TelegramBotManagerService(factory.Services, factory.Services.GetRequiredService<ILogger<TelegramBotManagerService>>());
        await manager.StartAsync(CancellationToken.None);
        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Loading happens in the background after StartAsync returns, so the test polls every 50
        // ms for up to 10 seconds until the bot is tracked.
        while (!await manager.UpdateBotSettingsAsync(botId) && DateTime.UtcNow < deadline)
            await Task.Delay(50);
        // The assertion is repeated after the loop because the loop also ends at the deadline
        // without the bot loading.
        Assert.True(await manager.UpdateBotSettingsAsync(botId));
        // Stopping the manager ends its background work before the factory is disposed.
        await manager.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task WebhookSignaturesAreCheckedWithTheSecret()
    {
        const string payload = "{\"order_id\":\"abc\",\"status\":\"paid\"}";
        // The expected signature is the lowercase hex HMAC-SHA256 of the UTF-8 payload, keyed with
        // the UTF-8 secret this test expects the shop to be configured with.
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes("dev-webhook-secret"), Encoding.UTF8.GetBytes(payload)));

        using (var factory = ShopFactory.WithStubs(_stubs))
        using (var scope = factory.Services.CreateScope())
        {
            var silverPay = factory.Service<ISilverPayService>(scope);
            Assert.True(await silverPay.ValidateWebhookAsync(payload, signature));
            // The same digest behind a "sha256=" prefix is also accepted.
            Assert.True(await silverPay.ValidateWebhookAsync(payload, "sha256=" + signature));
            // A string of 64 zeros has a digest's length but not its value, so it must be refused.
            Assert.False(await silverPay.ValidateWebhookAsync(payload, new string('0', 64)));
        }

        // With the secret set to empty, even a correctly signed payload is refused.
        using (var factory = ShopFactory.WithStubs(_stubs, new() { ["SilverPay:WebhookSecret"] = "" }))
        using (var scope = factory.Services.CreateScope())
            Assert.False(await factory.Service<ISilverPayService>(scope).ValidateWebhookAsync(payload, signature));
    }

    /// <summary>
    /// Builds a subscription whose keys have the shape push encryption needs, so sending to the
    /// stub can get as far as the HTTP call.
    /// </summary>
    internal static PushSubscriptionDto Subscription(string endpoint)
    {
        // A fresh P-256 key pair per call gives each subscription its own public key.
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var point = key.ExportParameters(false).Q;
        // P256DH is the uncompressed point, 0x04 then X then Y, 65 bytes for P-256, and Auth is 16
        // random bytes, both base64url without padding.
        return new PushSubscriptionDto
        {
            Endpoint = endpoint,
            P256DH = Base64Url.EncodeToString([0x04, .. point.X!, .. point.Y!]),
            Auth = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16))
        };
    }

    private static async Task<Guid> AddCustomerAsync(ShopFactory factory, IServiceScope scope)
    {
        // The customer is created through ICustomerService rather than the context so the
        // service's own rules for a new customer apply.
        var customer = await factory.Service<ICustomerService>(scope).CreateCustomerAsync(new CreateCustomerDto
        {
            TelegramUserId = Random.Shared.NextInt64(1, long.MaxValue),
            TelegramUsername = "ann"
        });
        return customer.Id;
    }

    private static async Task<Guid> AddOrderAsync(ShopFactory factory, IServiceScope scope, Guid customerId)
    {
        var context = factory.Service<LittleShopContext>(scope);
        // The order is written straight to the context with no items, in PendingPayment, so its
        // status can be driven by the test alone.
        var order = new Order
        {
            Id = Guid.NewGuid(), CustomerId = customerId, Status = OrderStatus.PendingPayment, TotalAmount = 12.5m,
            CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow
        };
        context.Orders.Add(order);
        await context.SaveChangesAsync();
        return order.Id;
    }
}
