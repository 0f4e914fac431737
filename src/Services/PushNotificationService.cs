/*
 * Stores browser Web Push subscriptions for users and customers in the database and sends JSON
 * notifications to them, signed with VAPID keys read from configuration. The subscribe methods add
 * or update a row keyed on endpoint plus owner. Each send method picks a set of active rows and
 * hands them to one private sender, and cleanup deletes stale or inactive rows. All methods share
 * one context, so flags and timestamps set while sending are written by the sender's single save
 * at the end. The push client is created once per instance and released in Dispose.
 */
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Models;
using Microsoft.EntityFrameworkCore;
using WebPush;
using PushSubscription = LittleShop.Models.PushSubscription;
using System.Text.Json;

namespace LittleShop.Services;

public class PushNotificationService : IPushNotificationService, IDisposable
{
    /// <summary>
    /// Shared by every method; entity changes made during a call stay tracked here until that
    /// method's SaveChangesAsync writes them.
    /// </summary>
    private readonly LittleShopContext _context;
    private readonly IConfiguration _configuration;
    private readonly WebPushClient _webPushClient;
    /// <summary>
    /// Built once in the constructor and passed with each send so the push service can verify the
    /// sender; its public key is also handed out by GetVapidPublicKey.
    /// </summary>
    private readonly VapidDetails _vapidDetails;

    /// <summary>
    /// A missing public or private key throws InvalidOperationException here, so the service cannot
    /// be constructed without them; only the subject has a fallback value.
    /// </summary>
    public PushNotificationService(LittleShopContext context, IConfiguration configuration)
    {
        _context = context;
        _configuration = configuration;

        // Initialize VAPID keys from configuration
        _vapidDetails = new VapidDetails(
            _configuration["WebPush:Subject"] ?? "mailto:admin@littleshop.local",
            _configuration["WebPush:VapidPublicKey"] ?? throw new InvalidOperationException("WebPush:VapidPublicKey not configured"),
            _configuration["WebPush:VapidPrivateKey"] ?? throw new InvalidOperationException("WebPush:VapidPrivateKey not configured")
        );

        _webPushClient = new WebPushClient();
    }

    // The scope that resolved the service disposes it, and with it the push client's HTTP handler.
    public void Dispose() => _webPushClient.Dispose();

    /// <summary>
    /// Clients need this key to create a browser subscription whose messages this service can later
    /// sign.
    /// </summary>
    public string GetVapidPublicKey()
    {
        return _vapidDetails.PublicKey;
    }

    /// <summary>
    /// Returns false both for an unknown user and for any exception, so callers cannot tell the two
    /// apart except from the log.
    /// </summary>
    public async Task<bool> SubscribeUserAsync(Guid userId, PushSubscriptionDto subscriptionDto, string? userAgent = null, string? ipAddress = null)
    {
        try
        {
            // Verify user exists before adding subscription
            if (!await _context.Users.AnyAsync(u => u.Id == userId))
            {
                Serilog.Log.Warning("Attempted to subscribe non-existent user {UserId} to push notifications", userId);
                return false;
            }

            // Check if subscription already exists
            var existingSubscription = await _context.PushSubscriptions
                .FirstOrDefaultAsync(ps => ps.Endpoint == subscriptionDto.Endpoint && ps.UserId == userId);

            // A row matches only on the same endpoint and the same user, so the same endpoint
            // under another user gets its own row. On a match the keys are replaced and IsActive
            // is reset to true, which revives a row that a 410 response had deactivated, while
            // SubscribedAt keeps its first value.
            if (existingSubscription != null)
            {
                // Update existing subscription
                existingSubscription.P256DH = subscriptionDto.P256DH;
                existingSubscription.Auth = subscriptionDto.Auth;
                existingSubscription.LastUsedAt = DateTime.UtcNow;
                existingSubscription.IsActive = true;
                existingSubscription.UserAgent = userAgent;
                existingSubscription.IpAddress = ipAddress;
                
                Serilog.Log.Information("Updated existing push subscription for user {UserId}", userId);
            }
            else
            {
                // Create new subscription
                var newSubscription = new PushSubscription
                {
                    UserId = userId,
                    Endpoint = subscriptionDto.Endpoint,
                    P256DH = subscriptionDto.P256DH,
                    Auth = subscriptionDto.Auth,
                    SubscribedAt = DateTime.UtcNow,
                    LastUsedAt = DateTime.UtcNow,
                    IsActive = true,
                    UserAgent = userAgent,
                    IpAddress = ipAddress
                };

                _context.PushSubscriptions.Add(newSubscription);
                Serilog.Log.Information("Created new push subscription for user {UserId}", userId);
            }

            // The update or the insert is written here in one save; a save failure falls to the
            // catch and returns false.
            await _context.SaveChangesAsync();
            Serilog.Log.Information("Push subscription saved successfully for user {UserId}", userId);
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to subscribe user {UserId} to push notifications", userId);
            return false;
        }
    }

    /// <summary>
    /// Same add-or-update as SubscribeUserAsync, but keyed on CustomerId and without a check that
    /// the customer exists, so an unknown id reaches the save and any failure there is caught and
    /// returned as false.
    /// </summary>
    public async Task<bool> SubscribeCustomerAsync(Guid customerId, PushSubscriptionDto subscriptionDto, string? userAgent = null, string? ipAddress = null)
    {
        try
        {
            // Check if subscription already exists
            var existingSubscription = await _context.PushSubscriptions
                .FirstOrDefaultAsync(ps => ps.Endpoint == subscriptionDto.Endpoint && ps.CustomerId == customerId);

            if (existingSubscription != null)
            {
                // Update existing subscription
                existingSubscription.P256DH = subscriptionDto.P256DH;
                existingSubscription.Auth = subscriptionDto.Auth;
                existingSubscription.LastUsedAt = DateTime.UtcNow;
                existingSubscription.IsActive = true;
                existingSubscription.UserAgent = userAgent;
                existingSubscription.IpAddress = ipAddress;
            }
            else
            {
                // Create new subscription
                var newSubscription = new PushSubscription
                {
                    CustomerId = customerId,
                    Endpoint = subscriptionDto.Endpoint,
                    P256DH = subscriptionDto.P256DH,
                    Auth = subscriptionDto.Auth,
                    SubscribedAt = DateTime.UtcNow,
                    LastUsedAt = DateTime.UtcNow,
                    IsActive = true,
                    UserAgent = userAgent,
                    IpAddress = ipAddress
                };

                _context.PushSubscriptions.Add(newSubscription);
            }

            await _context.SaveChangesAsync();
            Serilog.Log.Information("Push subscription created/updated for customer {CustomerId}", customerId);
            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to subscribe customer {CustomerId} to push notifications", customerId);
            return false;
        }
    }

    /// <summary>
    /// Deactivates rather than deletes, leaving the row for CleanupExpiredSubscriptionsAsync to
    /// remove. The lookup ignores the owner and changes only the first row with that endpoint, and
    /// it returns false when nothing matches.
    /// </summary>
    public async Task<bool> UnsubscribeAsync(string endpoint)
    {
        try
        {
            var subscription = await _context.PushSubscriptions
                .FirstOrDefaultAsync(ps => ps.Endpoint == endpoint);

            if (subscription != null)
            {
                subscription.IsActive = false;
                await _context.SaveChangesAsync();
                Serilog.Log.Information("Push subscription unsubscribed for endpoint {Endpoint}", endpoint);
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to unsubscribe endpoint {Endpoint}", endpoint);
            return false;
        }
    }

    /// <summary>
    /// This and the next three methods only choose rows and pass them to the shared sender; none
    /// catches exceptions, so a failing query or save reaches the caller.
    /// </summary>
    public async Task<bool> SendNotificationToUserAsync(Guid userId, PushNotificationDto notification)
    {
        var subscriptions = await _context.PushSubscriptions
            .Where(ps => ps.UserId == userId && ps.IsActive)
            .ToListAsync();

        return await SendNotificationToSubscriptions(subscriptions, notification);
    }

    public async Task<bool> SendNotificationToCustomerAsync(Guid customerId, PushNotificationDto notification)
    {
        var subscriptions = await _context.PushSubscriptions
            .Where(ps => ps.CustomerId == customerId && ps.IsActive)
            .ToListAsync();

        return await SendNotificationToSubscriptions(subscriptions, notification);
    }

    /// <summary>
    /// Selects every active row that has a user id, whatever the user, so one call reaches all user
    /// devices.
    /// </summary>
    public async Task<bool> SendNotificationToAllUsersAsync(PushNotificationDto notification)
    {
        var subscriptions = await _context.PushSubscriptions
            .Where(ps => ps.UserId != null && ps.IsActive)
            .ToListAsync();

        return await SendNotificationToSubscriptions(subscriptions, notification);
    }

    public async Task<bool> SendNotificationToAllCustomersAsync(PushNotificationDto notification)
    {
        var subscriptions = await _context.PushSubscriptions
            .Where(ps => ps.CustomerId != null && ps.IsActive)
            .ToListAsync();

        return await SendNotificationToSubscriptions(subscriptions, notification);
    }

    /// <summary>
    /// Returns true once the order exists, whatever the sends report, and false for an unknown
    /// order or a thrown exception.
    /// </summary>
    public async Task<bool> SendOrderNotificationAsync(Guid orderId, string title, string body)
    {
        try
        {
            var order = await _context.Orders
                .Include(o => o.Customer)
                .FirstOrDefaultAsync(o => o.Id == orderId);

            if (order == null)
            {
                return false;
            }

            // The admin copy carries the admin order details URL, such as /Admin/Orders/Details/
            // followed by the order id; Data is an anonymous object serialized into the payload
            // with orderId and type.
            var notification = new PushNotificationDto
            {
                Title = title,
                Body = body,
                Icon = "/icons/icon-192x192.png",
                Badge = "/icons/icon-72x72.png",
                Url = $"/Admin/Orders/Details/{orderId}",
                Data = new { orderId, type = "order" }
            };

            // Send to admin users
            await SendNotificationToAllUsersAsync(notification);

            // If order is for a customer, also notify the customer
            if (order.CustomerId.HasValue)
            {
                // The customer copy has no Url, so its payload carries a null url while its data
                // fields match the admin copy.
                var customerNotification = new PushNotificationDto
                {
                    Title = title,
                    Body = body,
                    Icon = "/icons/icon-192x192.png",
                    Badge = "/icons/icon-72x72.png",
                    Data = new { orderId, type = "order" }
                };

                await SendNotificationToCustomerAsync(order.CustomerId.Value, customerNotification);
            }

            return true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to send order notification for order {OrderId}", orderId);
            return false;
        }
    }

    /// <summary>
    /// userId arrives as text; if it is null, empty or not a valid Guid, for example "abc",
    /// TryParse fails and the test goes to every subscribed user instead of failing.
    /// </summary>
    public async Task<bool> SendTestNotificationAsync(string? userId = null, string title = "Test Notification", string body = "This is a test notification from LittleShop")
    {
        var notification = new PushNotificationDto
        {
            Title = title,
            Body = body,
            Icon = "/icons/icon-192x192.png",
            Badge = "/icons/icon-72x72.png",
            Data = new { type = "test", timestamp = DateTime.UtcNow }
        };

        if (!string.IsNullOrEmpty(userId) && Guid.TryParse(userId, out var userGuid))
        {
            return await SendNotificationToUserAsync(userGuid, notification);
        }
        else
        {
            return await SendNotificationToAllUsersAsync(notification);
        }
    }

    /// <summary>
    /// An empty list returns false before any save, so the caller sees the same result as when
    /// every send fails.
    /// </summary>
    private async Task<bool> SendNotificationToSubscriptions(List<PushSubscription> subscriptions, PushNotificationDto notification)
    {
        if (!subscriptions.Any())
        {
            return false;
        }

        var successCount = 0;
        var failedSubscriptions = new List<PushSubscription>();

        // Serialized once and reused for every device; a missing icon or badge falls back to the
        // default icon path.
        var payload = JsonSerializer.Serialize(new
        {
            title = notification.Title,
            body = notification.Body,
            icon = notification.Icon ?? "/icons/icon-192x192.png",
            badge = notification.Badge ?? "/icons/icon-72x72.png",
            url = notification.Url,
            data = notification.Data
        });

        foreach (var subscription in subscriptions)
        {
            try
            {
                var pushSubscription = new WebPush.PushSubscription(subscription.Endpoint, subscription.P256DH, subscription.Auth);
                await _webPushClient.SendNotificationAsync(pushSubscription, payload, _vapidDetails);

                // Refreshing LastUsedAt on success keeps the row out of the 30-day window that
                // cleanup deletes.
                subscription.LastUsedAt = DateTime.UtcNow;
                successCount++;

                Serilog.Log.Information("Push notification sent successfully to endpoint {Endpoint}", subscription.Endpoint);
            }
            catch (WebPushException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Gone)
            {
                // Subscription has expired, mark as inactive
                subscription.IsActive = false;
                // A 410 Gone response means the push service has dropped this subscription, so it
                // is deactivated here and deleted later by cleanup.
                failedSubscriptions.Add(subscription);
                Serilog.Log.Warning("Push subscription expired for endpoint {Endpoint}", subscription.Endpoint);
            }
            catch (Exception ex)
            {
                // Any other failure, such as a network error or another status code, is only
                // counted and logged, and the row stays active for the next send.
                failedSubscriptions.Add(subscription);
                Serilog.Log.Error(ex, "Failed to send push notification to endpoint {Endpoint}", subscription.Endpoint);
            }
        }

        // Save any changes to subscription status
        await _context.SaveChangesAsync();

        Serilog.Log.Information("Push notifications sent: {SuccessCount} successful, {FailedCount} failed", successCount, failedSubscriptions.Count);
        // True if at least one device took the message; for example, 1 of 3 sent gives true even
        // with 2 failures.
        return successCount > 0;
    }

    /// <summary>
    /// Returns the number of deleted rows, or 0 on error, so a result of 0 alone does not show
    /// whether anything failed.
    /// </summary>
    public async Task<int> CleanupExpiredSubscriptionsAsync()
    {
        try
        {
            // Remove subscriptions that haven't been used in 30 days or are marked as inactive
            var thirtyDaysAgo = DateTime.UtcNow.AddDays(-30);
            
            // A row is removed if either rule holds: an active row last used 31 days ago goes, and
            // so does an inactive row used an hour ago.
            var expiredSubscriptions = await _context.PushSubscriptions
                .Where(ps => ps.LastUsedAt < thirtyDaysAgo || !ps.IsActive)
                .ToListAsync();

            _context.PushSubscriptions.RemoveRange(expiredSubscriptions);
            await _context.SaveChangesAsync();

            Serilog.Log.Information("Cleaned up {Count} expired push subscriptions", expiredSubscriptions.Count);
            return expiredSubscriptions.Count;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to cleanup expired push subscriptions");
            return 0;
        }
    }

    /// <summary>
    /// Loads the user and customer of each row for display, newest subscription first; inactive
    /// rows are left out.
    /// </summary>
    public async Task<List<PushSubscription>> GetActiveSubscriptionsAsync()
    {
        return await _context.PushSubscriptions
            .Where(ps => ps.IsActive)
            .Include(ps => ps.User)
            .Include(ps => ps.Customer)
            .OrderByDescending(ps => ps.SubscribedAt)
            .ToListAsync();
    }
}
