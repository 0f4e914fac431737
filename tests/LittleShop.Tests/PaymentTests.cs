/*
 * Tests taking crypto payments for orders through the SilverPay gateway and handling its webhooks.
 * Two tests use WatchedShop, which can place shirt orders, subscribe the admin for push and record
 * the requests the stub server received; the other uses the plain factory with the mock gateway
 * switched on. Each test goes through ICryptoPaymentService and then checks the order, payment and
 * message state that results. The webhook test relies on call order: a payment must exist before
 * its SilverPayOrderId can be reported, and the admin must be subscribed before a Paid report for
 * the push check to pass.
 */
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Enums;
using LittleShop.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

public class PaymentTests : IClassFixture<StubsFixture>
{
    private readonly StubsFixture _stubs;

    public PaymentTests(StubsFixture stubs) => _stubs = stubs;

    [Fact]
    public async Task APaymentIsTakenThroughTheGatewayAndReusedWhileLive()
    {
        using var factory = new WatchedShop(_stubs);
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<ICryptoPaymentService>(scope);
        var order = await WatchedShop.OrderShirtsAsync(scope, 8001, 2);
        // The gateway's amounts read the same on a host whose culture writes decimals with a comma.
        System.Globalization.CultureInfo.CurrentCulture = new("de-DE");

        // The gateway returns a bc1q wallet address and a pending payment tied to a SilverPay
        // order id.
        var payment = await service.CreatePaymentAsync(order.Id, CryptoCurrency.BTC);
        Assert.StartsWith("bc1q", payment.WalletAddress);
        // The BTC amount is the order total over the rate, rounded to 8 places: 49.98 / 52000 =
        // 0.000961153..., which rounds to 0.00096115.
        Assert.Equal((Math.Round(49.98m / 52000m, 8), PaymentStatus.Pending), (payment.RequiredAmount, payment.Status));
        Assert.NotNull(payment.SilverPayOrderId);
        // While the payment is still live, asking again returns the same payment instead of
        // opening a second one at the gateway.
        Assert.Equal(payment.Id, (await service.CreatePaymentAsync(order.Id, CryptoCurrency.BTC)).Id);

        var context = factory.Service<LittleShopContext>(scope);
        (await context.CryptoPayments.SingleAsync(p => p.Id == payment.Id)).Status = PaymentStatus.Expired;
        await context.SaveChangesAsync();
        // Once the stored payment is Expired it is no longer reused, so a new payment with a new
        // id is created.
        var renewed = await service.CreatePaymentAsync(order.Id, CryptoCurrency.BTC);
        Assert.NotEqual(payment.Id, renewed.Id);
        // Payments for an order come back newest first: the renewed one, then the expired one.
        Assert.Equal(new[] { renewed.Id, payment.Id }, (await service.GetPaymentsByOrderAsync(order.Id)).Select(p => p.Id));

        var status = await service.GetPaymentStatusAsync(renewed.Id);
        // A payment no one has paid shows the full required amount and a PaidAmount of zero.
        Assert.Equal((PaymentStatus.Pending, renewed.RequiredAmount, 0m), (status.Status, status.RequiredAmount, status.PaidAmount));
        // Unknown payment ids and unknown order ids both raise ArgumentException rather than
        // returning null.
        await Assert.ThrowsAsync<ArgumentException>(() => service.GetPaymentStatusAsync(Guid.NewGuid()));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreatePaymentAsync(Guid.NewGuid(), CryptoCurrency.BTC));
    }

    [Fact]
    public async Task TheMockGatewayTakesThePaymentWhenChosen()
    {
        // With SilverPay:UseMockService set to true, payments are made by the mock rather than the
        // gateway stub.
        using var factory = ShopFactory.WithStubs(_stubs, new() { ["SilverPay:UseMockService"] = "true" });
        using var scope = factory.Services.CreateScope();
        // The seeded customer identity has exactly one order, so Single picks it.
        var order = (await factory.Service<IOrderService>(scope).GetOrdersByIdentityAsync("CUST001")).Single();

        var payment = await factory.Service<ICryptoPaymentService>(scope).CreatePaymentAsync(order.Id, CryptoCurrency.ETH);
        // The mock prices ETH at a fixed rate against the order total: 109.98 * 0.00032 =
        // 0.0351936.
        Assert.Equal(109.98m * 0.00032m, payment.RequiredAmount);
        Assert.StartsWith("0x", payment.WalletAddress);
    }

    [Fact]
    public async Task APaidWebhookMarksTheOrderPaidAndTellsAdminAndBuyer()
    {
        using var factory = new WatchedShop(_stubs);
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<ICryptoPaymentService>(scope);
        var order = await WatchedShop.OrderShirtsAsync(scope, 8002, 1);
        var payment = await service.CreatePaymentAsync(order.Id, CryptoCurrency.LTC);
        // The admin subscribes before any payment is reported so the push check further down has a
        // subscriber to reach.
        await factory.SubscribeAdminAsync();
        var orders = factory.Service<IOrderService>(scope);
        // Counts successful relay sends recorded by the stub server, used to prove whether the
        // buyer was told.
        int Messages() => factory.Sent.Count(s => s == "POST /api/messages/send OK");

        // Completed with too few confirmations neither marks the order paid nor tells anyone.
        Assert.True(await service.ProcessSilverPayWebhookAsync(payment.SilverPayOrderId!, PaymentStatus.Completed, payment.RequiredAmount, "0xabc", 1));
        Assert.Equal((OrderStatus.PendingPayment, 0), ((await orders.GetOrderByIdAsync(order.Id))!.Status, Messages()));

        // Paid with a single confirmation is enough to mark the payment and order paid.
        Assert.True(await service.ProcessSilverPayWebhookAsync(payment.SilverPayOrderId!, PaymentStatus.Paid, payment.RequiredAmount, "0xabc", 1));
        // A SilverPay order id the shop never issued is refused, using the overload without a
        // transaction hash or confirmation count.
        Assert.False(await service.ProcessSilverPayWebhookAsync("unknown", PaymentStatus.Paid, 1m));

        var status = await service.GetPaymentStatusAsync(payment.Id);
        // The payment records the reported amount as paid and gets a PaidAt time.
        Assert.Equal((PaymentStatus.Paid, payment.RequiredAmount, true), (status.Status, status.PaidAmount, status.PaidAt.HasValue));
        var paid = (await orders.GetOrderByIdAsync(order.Id))!;
        Assert.Equal((OrderStatus.PaymentReceived, true), (paid.Status, paid.PaidAt.HasValue));
        // Exactly one relay message went out, sent on the Paid report and not on the earlier
        // Completed one.
        Assert.Equal(1, Messages());
        // The admin's push subscription was reached as well.
        Assert.True(await factory.PushedAsync());

        // A later Completed report leaves an accepted order where it is, and tells no one again.
        Assert.True(await orders.AcceptOrderAsync(order.Id, "admin", new AcceptOrderDto()));
        // The count is taken after accepting the order so any message sent by the Accepted change
        // is not blamed on the webhook.
        var sent = Messages();
        Assert.True(await service.ProcessSilverPayWebhookAsync(payment.SilverPayOrderId!, PaymentStatus.Completed, payment.RequiredAmount, "0xabc", 3));
        var accepted = (await orders.GetOrderByIdAsync(order.Id))!;
        // The order keeps its Accepted status and the PaidAt time from the first report.
        Assert.Equal((OrderStatus.Accepted, paid.PaidAt, sent), (accepted.Status, accepted.PaidAt, Messages()));

        // The legacy report's Completed is final.
        var second = await WatchedShop.OrderShirtsAsync(scope, 8003, 1);
        var legacy = await service.CreatePaymentAsync(second.Id, CryptoCurrency.LTC);
        // Unlike the SilverPay report above, a Completed status through ProcessPaymentWebhookAsync
        // marks the order paid without a confirmation count.
        Assert.True(await service.ProcessPaymentWebhookAsync(legacy.SilverPayOrderId!, PaymentStatus.Completed, legacy.RequiredAmount));
        Assert.Equal(OrderStatus.PaymentReceived, (await orders.GetOrderByIdAsync(second.Id))!.Status);
    }
}
