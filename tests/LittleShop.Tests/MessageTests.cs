/*
 * Checks customer messages both through the admin screens and API and directly through the message
 * service. Orders come from WatchedShop.OrderShirtsAsync, which also creates a Telegram customer
 * named Buyer plus the id, so each message can be tied to a real customer and order. The service
 * tests build up messages with different schedules, expiry and directions in one scope. They then
 * check which messages are due, how marking them sent, delivered or failed changes them, and how
 * each customer's messages group into threads.
 */
using System.Net;
using System.Net.Http.Json;
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Models;
using LittleShop.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

public class MessageTests
{
    [Fact]
    public async Task TheSendOrderUpdateDialogStoresAPendingMessage()
    {
        using var factory = new ShopFactory();
        // Both orders are created and the scope closed before the HTTP calls, so the app sees them
        // committed.
        OrderDto order, othersOrder;
        using (var scope = factory.Services.CreateScope())
        {
            order = await WatchedShop.OrderShirtsAsync(scope, 6001, 1);
            othersOrder = await WatchedShop.OrderShirtsAsync(scope, 6002, 1);
        }
        var admin = await factory.AdminClientAsync();
        // The dialog sends the empty sessionStorage token along with the admin's cookie.
        admin.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer null");
        // Posts a message as JSON for the given customer and order; type 2 is stored as
        // ShippingInfo, as the final assert shows.
        Task<HttpResponseMessage> SendAsync(Guid customerId, Guid orderId) => admin.PostAsJsonAsync("/api/messages", new
        {
            customerId, orderId, type = 2, subject = "Your parcel", content = "On its way", isUrgent = true, priority = 1
        });

        Assert.Equal(HttpStatusCode.OK, (await SendAsync(order.CustomerId!.Value, order.Id)).StatusCode);
        // A customer that does not exist and an order that belongs to another customer are both
        // rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(Guid.NewGuid(), order.Id)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(order.CustomerId.Value, othersOrder.Id)).StatusCode);

        using (var scope = factory.Services.CreateScope())
        {
            // SingleAsync also proves the two rejected posts stored nothing.
            var message = await factory.Service<LittleShopContext>(scope).CustomerMessages.SingleAsync();
            Assert.Equal((MessageStatus.Pending, MessageDirection.AdminToCustomer, MessageType.ShippingInfo, 1, order.Id, "On its way"),
                (message.Status, message.Direction, message.Type, message.Priority, message.OrderId, message.Content));
        }
    }

    [Fact]
    public async Task ViewConversationShowsTheCustomersMessages()
    {
        using var factory = new ShopFactory();
        OrderDto order, quietOrder;
        using (var scope = factory.Services.CreateScope())
        {
            order = await WatchedShop.OrderShirtsAsync(scope, 6101, 1);
            quietOrder = await WatchedShop.OrderShirtsAsync(scope, 6102, 1);
            // Only the first customer gets a message, so the second customer's page can show the
            // empty-thread text.
            await factory.Service<ICustomerMessageService>(scope).CreateMessageAsync(new CreateCustomerMessageDto
            {
                CustomerId = order.CustomerId!.Value, OrderId = order.Id, Subject = "Your parcel", Content = "On its way"
            });
        }
        var admin = await factory.AdminClientAsync();

        // The thread page names the customer by display name and shows the message content; an
        // unknown customer id gives 404.
        var thread = await admin.GetStringAsync($"/Admin/Messages/Customer?customerId={order.CustomerId}");
        Assert.Contains("Buyer 6101", thread);
        Assert.Contains("On its way", thread);
        Assert.Contains("No messages yet.", await admin.GetStringAsync($"/Admin/Messages/Customer?customerId={quietOrder.CustomerId}"));
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/Admin/Messages/Customer?customerId={Guid.NewGuid()}")).StatusCode);
    }

    [Fact]
    public async Task MessagesAreListedAndPendingOnesAreDueUnexpiredByPriorityUntilMarked()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<ICustomerMessageService>(scope);
        var context = factory.Service<LittleShopContext>(scope);
        var order = await WatchedShop.OrderShirtsAsync(scope, 7001, 1);
        var customerId = order.CustomerId!.Value;

        var normal = (await service.CreateMessageAsync(new CreateCustomerMessageDto { CustomerId = customerId, OrderId = order.Id, Subject = "Normal" }))!;
        var urgent = (await service.CreateMessageAsync(new CreateCustomerMessageDto { CustomerId = customerId, Subject = "Urgent", Priority = 1 }))!;
        // Each of these rows misses one condition of a due message: one is scheduled an hour
        // ahead, one expired an hour ago, and one runs from customer to admin.
        context.CustomerMessages.AddRange(
            new CustomerMessage { Id = Guid.NewGuid(), CustomerId = customerId, ScheduledFor = DateTime.UtcNow.AddHours(1) },
            new CustomerMessage { Id = Guid.NewGuid(), CustomerId = customerId, ExpiresAt = DateTime.UtcNow.AddHours(-1) },
            new CustomerMessage { Id = Guid.NewGuid(), CustomerId = customerId, Direction = MessageDirection.CustomerToAdmin });
        await context.SaveChangesAsync();

        // Only the two service-created messages are due, with Priority 1 Urgent ahead of Normal.
        Assert.Equal(new[] { "Urgent", "Normal" }, (await service.GetPendingMessagesAsync()).Select(m => m.Subject));
        // All five rows count as the customer's messages, whatever their state.
        Assert.Equal(5, (await service.GetCustomerMessagesAsync(customerId)).Count());
        Assert.Equal(normal.Id, (await service.GetOrderMessagesAsync(order.Id)).Single().Id);
        // The DTO carries the customer's display name, the first 8 characters of the order id, and
        // the customer id as its thread id.
        Assert.Equal(("Buyer 7001", order.Id.ToString()[..8], customerId, MessageStatus.Pending),
            (normal.CustomerName, normal.OrderReference, normal.ThreadId, normal.Status));

        // Sent stores the platform message id, delivered then sets DeliveredAt, and failed stores
        // its reason; an unknown id returns false.
        Assert.True(await service.MarkMessageAsSentAsync(urgent.Id, "tg-1"));
        Assert.True(await service.MarkMessageAsDeliveredAsync(urgent.Id));
        Assert.True(await service.MarkMessageAsFailedAsync(normal.Id, "Bot blocked"));
        Assert.False(await service.MarkMessageAsSentAsync(Guid.NewGuid()));
        // Once marked, neither message is due any more.
        Assert.Empty(await service.GetPendingMessagesAsync());
        var delivered = (await service.GetMessageByIdAsync(urgent.Id))!;
        var failed = (await service.GetMessageByIdAsync(normal.Id))!;
        Assert.Equal((MessageStatus.Delivered, "tg-1", true, MessageStatus.Failed, "Bot blocked"),
            (delivered.Status, delivered.PlatformMessageId, delivered.DeliveredAt.HasValue, failed.Status, failed.FailureReason));
    }

    [Fact]
    public async Task ThreadsGatherEachCustomersMessagesNewestThreadFirst()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<ICustomerMessageService>(scope);
        var customers = factory.Service<ICustomerService>(scope);
        var ann = (await customers.CreateCustomerAsync(new CreateCustomerDto { TelegramUserId = 1, TelegramDisplayName = "Ann" })).Id;
        // Bob has only a username, so his thread name is @bob.
        var bob = (await customers.CreateCustomerAsync(new CreateCustomerDto { TelegramUserId = 2, TelegramUsername = "bob" })).Id;

        await service.CreateMessageAsync(new CreateCustomerMessageDto { CustomerId = ann, Subject = "Hello" });
        await service.CreateMessageAsync(new CreateCustomerMessageDto { CustomerId = bob, Subject = "Hi" });
        // A customer-to-admin message that needs a reply, dated a second later so it sorts after
        // Hello and makes Ann's thread the newest.
        Assert.True(await service.CreateCustomerToAdminMessageAsync(new CustomerMessage
        {
            Id = Guid.NewGuid(), CustomerId = ann, Direction = MessageDirection.CustomerToAdmin, Subject = "Question",
            RequiresResponse = true, CreatedAt = DateTime.UtcNow.AddSeconds(1)
        }));

        var thread = (await service.GetMessageThreadAsync(ann))!;
        // Ann's thread counts both messages and is flagged unread and needing a response because
        // of her question.
        Assert.Equal(("Ann", 2, true, true), (thread.CustomerName, thread.MessageCount, thread.HasUnreadMessages, thread.RequiresResponse));
        // Messages within a thread run oldest first, and each carries the customer id as its
        // thread id.
        Assert.Equal(new[] { "Hello", "Question" }, thread.Messages.Select(m => m.Subject));
        Assert.Equal(ann, thread.Messages[1].ThreadId);
        Assert.Null(await service.GetMessageThreadAsync(Guid.NewGuid()));

        // Active threads come newest first: Ann, then Bob with one message and nothing unread.
        var threads = await service.GetActiveThreadsAsync();
        Assert.Equal(new[] { (ann, "Ann", 2, true), (bob, "@bob", 1, false) },
            threads.Select(t => (t.CustomerId, t.CustomerName, t.MessageCount, t.HasUnreadMessages)));
    }
}
