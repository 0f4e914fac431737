/*
 * Tests orders through the admin order screens and the order service, mostly on a WatchedShop. A
 * WatchedShop sends its outgoing HTTP calls to the StubsFixture and logs them, so a test can check
 * that an order change reached the TeleBot relay or the admin's push subscription. Orders are
 * placed with OrderShirtsAsync or CreateOrderAsync on top of the seeded products and orders.
 * Several asserts rely on those seeds, such as the five existing orders, the CUST001 and CUST002
 * identities, and the T-shirt price of 24.99. The lifecycle test walks one order through every
 * status, checking that each step refuses to run out of turn and that a hold returns the order to
 * the step it was on.
 */
using System.Collections.Concurrent;
using System.Net;
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Enums;
using LittleShop.Models;
using LittleShop.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

public class OrderTests : IClassFixture<StubsFixture>
{
    /// <summary>
    /// The log entry for a message the relay accepted, in the method, path and status form that
    /// Recorder writes.
    /// </summary>
    private const string RelayAccepted = "POST /api/messages/send OK";

    private readonly StubsFixture _stubs;

    public OrderTests(StubsFixture stubs) => _stubs = stubs;

    [Fact]
    public async Task DetailsShowsTheOrderWithItsCustomerItemsAndPayments()
    {
        using var factory = new WatchedShop(_stubs);
        OrderDto order;
        using (var scope = factory.Services.CreateScope())
        {
            // Two shirts for Telegram user 1001, with an LTC payment created so the details page
            // has a payment row.
            order = await WatchedShop.OrderShirtsAsync(scope, 1001, 2);
            await factory.Service<ICryptoPaymentService>(scope).CreatePaymentAsync(order.Id, CryptoCurrency.LTC);
        }

        // Redirects are not followed, so the login redirect itself can be checked for an anonymous
        // visitor.
        var anonymous = await factory.CreateClient(new() { AllowAutoRedirect = false }).GetAsync($"/Admin/Orders/Details/{order.Id}");
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
        Assert.Contains("/Admin/Account/Login", anonymous.Headers.Location!.ToString());

        var admin = await factory.AdminClientAsync();
        var page = await admin.GetStringAsync($"/Admin/Orders/Details/{order.Id}");
        Assert.Contains("Buyer 1001", page);
        Assert.Contains("<td>Premium Cotton T-Shirt</td>", page);
        Assert.Contains("<strong>LTC</strong>", page);
        // An unknown order id gives 404 to a signed-in admin.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/Admin/Orders/Details/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task OrdersListOpensEachOrderAndEditPostsItsFieldsToUpdateStatus()
    {
        using var factory = new ShopFactory();
        var admin = await factory.AdminClientAsync();
        using var scope = factory.Services.CreateScope();
        var orders = await factory.Service<LittleShopContext>(scope).Orders.ToListAsync();

        var list = await admin.GetStringAsync("/Admin/Orders");
        // Every order in the database, seeded ones included, must have a details link on the list.
        Assert.All(orders, o => Assert.Contains($"/Admin/Orders/Details/{o.Id}", list));

        // First throws if the seeds hold no shipped order.
        var order = orders.First(o => o.Status == OrderStatus.Shipped);
        var edit = await admin.GetStringAsync($"/Admin/Orders/Edit/{order.Id}");
        // The edit form posts to UpdateStatus, preselects the order's status Shipped as option 7,
        // and fills in its tracking number.
        Assert.Contains($"action=\"/Admin/Orders/UpdateStatus/{order.Id}\"", edit);
        Assert.Contains("<option value=\"7\" selected=\"selected\">Shipped</option>", edit);
        Assert.Contains($"value=\"{order.TrackingNumber}\"", edit);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/Admin/Orders/Edit/{Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task UpdateStatusFormRecordsTheSaleDeductsStockAndNotifies()
    {
        using var factory = new WatchedShop(_stubs);
        OrderDto order;
        using (var scope = factory.Services.CreateScope())
            order = await WatchedShop.OrderShirtsAsync(scope, 1002, 3);
        // The subscription is added before the status change so the push it sends has an endpoint
        // to reach.
        await factory.SubscribeAdminAsync();
        var admin = await factory.AdminClientAsync();
        // Status 1 is PaymentReceived, as the stored status asserted below shows; the token comes
        // from the details page.
        var form = new Dictionary<string, string>
        {
            ["Status"] = "1", ["TrackingNumber"] = "RM1GB", ["Notes"] = "Paid by phone",
            ["__RequestVerificationToken"] = ShopFactory.AntiforgeryToken(await admin.GetStringAsync($"/Admin/Orders/Details/{order.Id}"))
        };

        var response = await admin.PostAsync($"/Admin/Orders/UpdateStatus/{order.Id}", new FormUrlEncodedContent(form));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal($"/Admin/Orders/Details/{order.Id}", response.Headers.Location!.OriginalString);
        // The same form against an unknown id gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.PostAsync($"/Admin/Orders/UpdateStatus/{Guid.NewGuid()}", new FormUrlEncodedContent(form))).StatusCode);
        // Accepted, then back to PaymentReceived: the sale is not recorded nor the stock deducted again.
        form["Status"] = "2";
        await admin.PostAsync($"/Admin/Orders/UpdateStatus/{order.Id}", new FormUrlEncodedContent(form));
        form["Status"] = "1";
        await admin.PostAsync($"/Admin/Orders/UpdateStatus/{order.Id}", new FormUrlEncodedContent(form));

        using (var scope = factory.Services.CreateScope())
        {
            var context = factory.Service<LittleShopContext>(scope);
            var saved = await context.Orders.SingleAsync(o => o.Id == order.Id);
            Assert.Equal((OrderStatus.PaymentReceived, "RM1GB", "Paid by phone"), (saved.Status, saved.TrackingNumber, saved.Notes));
            var sale = await context.SalesLedgers.SingleAsync(l => l.OrderId == order.Id);
            // One ledger row holds 3 × 24.99 = 74.97 GBP, and the shirt stock must read 97 even
            // though the order reached PaymentReceived twice.
            Assert.Equal((3, 74.97m, "GBP"), (sale.Quantity, sale.SalePriceFiat, sale.FiatCurrency));
            Assert.Equal(97, (await context.Products.SingleAsync(p => p.Name == "Premium Cotton T-Shirt")).StockQuantity);
        }
        // The status change sends a buyer message that the relay accepts and a push that reaches
        // the admin's subscription.
        Assert.Contains(RelayAccepted, factory.Sent);
        Assert.True(await factory.PushedAsync());
    }

    [Fact]
    public async Task CreateOrderMakesTheTelegramCustomerAndPricesEachLine()
    {
        using var factory = new WatchedShop(_stubs);
        await factory.SubscribeAdminAsync();
        using var scope = factory.Services.CreateScope();
        var context = factory.Service<LittleShopContext>(scope);
        var shirt = await context.Products.SingleAsync(p => p.Name == "Premium Cotton T-Shirt");
        var sweater = await context.Products.SingleAsync(p => p.Name == "Cozy Knit Sweater");
        // A shirt deal priced 60 for 3, saved before the order so the order line can refer to it.
        var deal = new ProductMultiBuy { Id = Guid.NewGuid(), ProductId = shirt.Id, Name = "3 for 60", Quantity = 3, Price = 60m, IsActive = true };
        context.ProductMultiBuys.Add(deal);
        await context.SaveChangesAsync();

        // CreateOrderAsync makes the customer from CustomerInfo and prices each line, using the
        // deal for the shirt line.
        var order = await factory.Service<IOrderService>(scope).CreateOrderAsync(new CreateOrderDto
        {
            CustomerInfo = new CreateCustomerDto { TelegramUserId = 2001, TelegramUsername = "ann" },
            ShippingCountry = "United Kingdom",
            Items = { new() { ProductId = shirt.Id, ProductMultiBuyId = deal.Id, Quantity = 2 }, new() { ProductId = sweater.Id, Quantity = 1 } }
        });

        var customer = await context.Customers.SingleAsync();
        Assert.Equal((2001L, customer.Id), (customer.TelegramUserId, order.CustomerId));
        Assert.Equal(("@ann", OrderStatus.PendingPayment), (order.Customer!.DisplayName, order.Status));
        var dealLine = order.Items.Single(i => i.ProductId == shirt.Id);
        // The deal price becomes the unit price and is multiplied by the line quantity: 60 × 2 =
        // 120.
        Assert.Equal((60m, 120m, "3 for 60"), (dealLine.UnitPrice, dealLine.TotalPrice, dealLine.ProductMultiBuyName));
        // With the sweater line the total is 209.99, so the sweater adds 89.99 at its own price.
        Assert.Equal(209.99m, order.TotalAmount);
        Assert.True(await factory.PushedAsync());
    }

    [Fact]
    public async Task CreateOrderWithABadLineKeepsNothing()
    {
        using var factory = new WatchedShop(_stubs);
        // The two multi-buy ids are set up front so the bad lines can refer to them.
        Guid shirt, journal, sweaterDeal = Guid.NewGuid(), offDeal = Guid.NewGuid();
        using (var scope = factory.Services.CreateScope())
        {
            var context = factory.Service<LittleShopContext>(scope);
            var products = await context.Products.ToDictionaryAsync(p => p.Name);
            (shirt, journal) = (products["Premium Cotton T-Shirt"].Id, products["Mindfulness and Productivity Journal"].Id);
            // The journal is made inactive, the sweater deal is active but belongs to another
            // product, and the shirt deal is left without IsActive set.
            products["Mindfulness and Productivity Journal"].IsActive = false;
            context.ProductMultiBuys.AddRange(
                new ProductMultiBuy { Id = sweaterDeal, ProductId = products["Cozy Knit Sweater"].Id, Price = 1m, IsActive = true },
                new ProductMultiBuy { Id = offDeal, ProductId = shirt, Price = 1m });
            await context.SaveChangesAsync();
        }

        // Each bad line fails for one reason: zero quantity, unknown product, inactive product, a
        // deal for another product, or a deal not marked active.
        CreateOrderItemDto[] badLines =
        {
            new() { ProductId = shirt, Quantity = 0 },
            new() { ProductId = Guid.NewGuid(), Quantity = 1 },
            new() { ProductId = journal, Quantity = 1 },
            new() { ProductId = shirt, ProductMultiBuyId = sweaterDeal, Quantity = 1 },
            new() { ProductId = shirt, ProductMultiBuyId = offDeal, Quantity = 1 }
        };
        foreach (var badLine in badLines)
        {
            // A fresh scope per attempt gives each CreateOrderAsync its own context, so nothing a
            // failed attempt left tracked can be saved by the next one.
            using var scope = factory.Services.CreateScope();
            // A valid shirt line goes first, so each check proves that a later bad line stops the
            // whole order.
            await Assert.ThrowsAsync<ArgumentException>(() => factory.Service<IOrderService>(scope).CreateOrderAsync(new CreateOrderDto
            {
                CustomerInfo = new CreateCustomerDto { TelegramUserId = 3001, TelegramDisplayName = "Ann" },
                Items = { new() { ProductId = shirt, Quantity = 1 }, badLine }
            }));
        }

        using (var scope = factory.Services.CreateScope())
        {
            var context = factory.Service<LittleShopContext>(scope);
            // Only the 5 seeded orders and 9 items remain, and no customer was created for user
            // 3001.
            Assert.Equal((5, 9, false), (await context.Orders.CountAsync(), await context.OrderItems.CountAsync(), await context.Customers.AnyAsync()));
        }
    }

    [Fact]
    public async Task OrdersAreFoundByIdIdentityCustomerAndStatusAndCancelledOnlyWhilePendingByTheirIdentity()
    {
        using var factory = new WatchedShop(_stubs);
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<IOrderService>(scope);
        var order = await WatchedShop.OrderShirtsAsync(scope, 4001, 1);

        // The new order, with shipping name Ann Buyer, comes first, ahead of the seeded orders.
        Assert.Equal(new[] { "Ann Buyer", "Sarah Johnson", "Michael Brown", "John Smith", "Emma Wilson", "David Taylor" },
            (await service.GetAllOrdersAsync()).Select(o => o.ShippingName));
        Assert.Null(await service.GetOrderByIdAsync(Guid.NewGuid()));
        Assert.Equal(order.Id, (await service.GetOrdersByCustomerIdAsync(order.CustomerId!.Value)).Single().Id);
        Assert.Equal("Emma Wilson", (await service.GetOrdersByStatusAsync(OrderStatus.Shipped)).Single().ShippingName);
        // Orders requiring action are the new pending order and two seeded ones; the shipped order
        // is not among them.
        Assert.Equal(new[] { "Ann Buyer", "Sarah Johnson", "John Smith" },
            (await service.GetOrdersRequiringActionAsync()).Select(o => o.ShippingName));

        // The seeded orders for CUST001 and CUST002; the asserts below rely on the first being
        // pending and the second already paid.
        var pending = (await service.GetOrdersByIdentityAsync("CUST001")).Single().Id;
        var paid = (await service.GetOrdersByIdentityAsync("CUST002")).Single().Id;

        // Cancelling needs the order's own identity and a pending status: a wrong identity, a paid
        // order and an unknown id all return false.
        Assert.False(await service.CancelOrderAsync(pending, "CUST002"));
        Assert.False(await service.CancelOrderAsync(paid, "CUST002"));
        Assert.False(await service.CancelOrderAsync(Guid.NewGuid(), "CUST001"));
        Assert.True(await service.CancelOrderAsync(pending, "CUST001"));
        Assert.Equal(OrderStatus.Cancelled, (await service.GetOrderByIdAsync(pending))!.Status);
    }

    [Fact]
    public async Task AnOrderIsAcceptedPackedDispatchedAndDeliveredInTurnAndAHoldReturnsItToItsStep()
    {
        using var factory = new WatchedShop(_stubs);
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<IOrderService>(scope);
        var id = (await WatchedShop.OrderShirtsAsync(scope, 5001, 1)).Id;

        // Puts the order on hold, checks that a second hold is refused and that the reason is
        // listed, then releases it and expects the status it had before.
        async Task HoldAndReleaseAsync(OrderStatus step)
        {
            Assert.True(await service.PutOnHoldAsync(id, "admin", new() { Reason = "Address check" }));
            Assert.False(await service.PutOnHoldAsync(id, "admin", new()));
            Assert.Equal("Address check", (await service.GetOrdersOnHoldAsync()).Single().OnHoldReason);
            Assert.True(await service.RemoveFromHoldAsync(id, "admin"));
            Assert.Equal(step, (await service.GetOrderByIdAsync(id))!.Status);
        }

        // Before payment the order cannot be accepted, and releasing an order that is not held
        // fails.
        Assert.False(await service.AcceptOrderAsync(id, "admin", new()));
        Assert.False(await service.RemoveFromHoldAsync(id, "admin"));
        await HoldAndReleaseAsync(OrderStatus.PendingPayment);
        await service.UpdateOrderStatusAsync(id, new() { Status = OrderStatus.PaymentReceived });
        await HoldAndReleaseAsync(OrderStatus.PaymentReceived);
        // Each step refuses to run before the one ahead of it: packing before acceptance, dispatch
        // before packing, delivery before dispatch.
        Assert.False(await service.StartPackingAsync(id, "packer", new()));
        Assert.True(await service.AcceptOrderAsync(id, "admin", new() { Notes = "Checked" }));
        await HoldAndReleaseAsync(OrderStatus.Accepted);
        Assert.Equal(id, (await service.GetOrdersForPackingAsync()).Single().Id);
        Assert.False(await service.DispatchOrderAsync(id, "packer", new()));
        Assert.True(await service.StartPackingAsync(id, "packer", new()));
        await HoldAndReleaseAsync(OrderStatus.Packing);
        Assert.False(await service.MarkDeliveredAsync(id, new()));
        // Dispatch stores the tracking number and uses the 5 days to set the expected delivery
        // date.
        Assert.True(await service.DispatchOrderAsync(id, "packer", new() { TrackingNumber = "RM2GB", EstimatedDeliveryDays = 5 }));
        Assert.True(await service.MarkDeliveredAsync(id, new()));
        // A delivered order can no longer be put on hold.
        Assert.False(await service.PutOnHoldAsync(id, "admin", new()));

        var order = (await service.GetOrderByIdAsync(id))!;
        Assert.Equal((OrderStatus.Delivered, "admin", "packer", "RM2GB", "Checked"),
            (order.Status, order.AcceptedByUser, order.DispatchedByUser, order.TrackingNumber, order.Notes));
        // The expected delivery date must not fall on a weekend.
        Assert.DoesNotContain(order.ExpectedDeliveryDate!.Value.DayOfWeek, new[] { DayOfWeek.Saturday, DayOfWeek.Sunday });
        // Paid, accepted, packing and dispatched each reach the buyer through the relay.
        Assert.Equal(4, factory.Sent.Count(s => s == RelayAccepted));
    }
}

/// <summary>
/// The shop on the stand-ins, noting each request its HttpClients send and the status it got, e.g.
/// "POST /api/messages/send OK" for a message the TeleBot relay accepted.
/// </summary>
public class WatchedShop(StubsFixture stubs)
    : ShopFactory(new() { ["SilverPay:BaseUrl"] = stubs.Url, ["TeleBot:ApiUrl"] = stubs.Url, ["Telegram:ApiUrl"] = stubs.Url })
{
    // The fixture's push path that the admin's subscription points at, so pushes sent to it reach
    // the fixture.
    private readonly string _pushEndpoint = $"{stubs.Url}/push/admin";

    // A concurrent queue, since requests may be sent from several threads at once.
    public ConcurrentQueue<string> Sent { get; } = new();

    // Adds a Recorder to the defaults of every IHttpClientFactory client, each writing to this
    // factory's Sent queue; clients made any other way are not recorded.
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(services => services.ConfigureHttpClientDefaults(client =>
            client.AddHttpMessageHandler(() => new Recorder(Sent))));
    }

    /// <summary>
    /// Subscribes the admin to Web Push at the stand-in.
    /// </summary>
    public async Task SubscribeAdminAsync()
    {
        // Stored directly, so LastUsedAt stays unset until a push reaches the stand-in.
        using var scope = Services.CreateScope();
        // SingleAsync expects exactly one user in the database, the admin the subscription is
        // stored for.
        var context = Service<LittleShopContext>(scope);
        // Key material from OutsideServerTests.Subscription for the fixture's push endpoint.
        var keys = OutsideServerTests.Subscription(_pushEndpoint);
        context.PushSubscriptions.Add(new PushSubscription
        {
            UserId = (await context.Users.SingleAsync()).Id,
            Endpoint = keys.Endpoint,
            P256DH = keys.P256DH,
            Auth = keys.Auth,
            IsActive = true
        });
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Whether a push has reached the admin's subscription (a sent push sets LastUsedAt).
    /// </summary>
    public async Task<bool> PushedAsync()
    {
        using var scope = Services.CreateScope();
        // Any value later than DateTime.MinValue counts, so an unset LastUsedAt gives false.
        return await Service<LittleShopContext>(scope).PushSubscriptions.AnyAsync(s => s.LastUsedAt > DateTime.MinValue);
    }

    /// <summary>
    /// An order for seeded T-shirts (24.99 each) by the Telegram user telegramId, "Buyer {telegramId}".
    /// </summary>
    public static async Task<OrderDto> OrderShirtsAsync(IServiceScope scope, long telegramId, int quantity)
    {
        // Looks up the seeded shirt by name; SingleAsync throws if it is missing or duplicated.
        var shirt = await scope.ServiceProvider.GetRequiredService<LittleShopContext>().Products.SingleAsync(p => p.Name == "Premium Cotton T-Shirt");
        return await scope.ServiceProvider.GetRequiredService<IOrderService>().CreateOrderAsync(new CreateOrderDto
        {
            CustomerInfo = new CreateCustomerDto { TelegramUserId = telegramId, TelegramDisplayName = $"Buyer {telegramId}" },
            ShippingName = "Ann Buyer",
            ShippingCountry = "United Kingdom",
            Items = { new() { ProductId = shirt.Id, Quantity = quantity } }
        });
    }

    // Logs one line of method, path and status for each request, after the response arrives.
    private class Recorder(ConcurrentQueue<string> sent) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The entry is written only after the inner handler returns, so a request that throws
            // is never logged.
            var response = await base.SendAsync(request, cancellationToken);
            // AbsolutePath drops the host and query, so entries match whatever port the fixture
            // listens on.
            sent.Enqueue($"{request.Method} {request.RequestUri!.AbsolutePath} {response.StatusCode}");
            return response;
        }
    }
}
