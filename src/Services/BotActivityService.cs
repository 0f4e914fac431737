/*
 * Saves activity reported by bots to the database, pushes each new record to SignalR clients, and
 * answers filtered, time-windowed queries over the stored rows. LogActivityAsync saves a row
 * stamped with the server's UTC time, then calls BroadcastActivityAsync. That method sends the
 * mapped record and a freshly computed live summary to every connected client. The read methods
 * filter, sort newest first, cap the row count and project through MapToDto. One injected context
 * serves both the save and the summary query that follows it in a single logging call.
 */
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Hubs;
using LittleShop.Models;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace LittleShop.Services;

public class BotActivityService : IBotActivityService
{
    /// <summary>
    /// Used for the save in LogActivityAsync and again for the summary query inside the broadcast,
    /// so both steps in one call share this context one after another.
    /// </summary>
    private readonly LittleShopContext _context;
    private readonly IHubContext<ActivityHub> _hubContext;
    private readonly ILogger<BotActivityService> _logger;

    public BotActivityService(
        LittleShopContext context,
        IHubContext<ActivityHub> hubContext,
        ILogger<BotActivityService> logger)
    {
        _context = context;
        _hubContext = hubContext;
        _logger = logger;
    }

    public async Task<BotActivity> LogActivityAsync(CreateBotActivityDto dto)
    {
        // Id and Timestamp are set here rather than taken from the DTO, so every time-window query
        // compares against the server's clock.
        var activity = new BotActivity
        {
            Id = Guid.NewGuid(),
            BotId = dto.BotId,
            SessionIdentifier = dto.SessionIdentifier,
            UserDisplayName = dto.UserDisplayName,
            ActivityType = dto.ActivityType,
            ActivityDescription = dto.ActivityDescription,
            ProductId = dto.ProductId,
            ProductName = dto.ProductName,
            OrderId = dto.OrderId,
            CategoryName = dto.CategoryName,
            Value = dto.Value,
            Quantity = dto.Quantity,
            Platform = dto.Platform,
            DeviceType = dto.DeviceType,
            Location = dto.Location,
            Timestamp = DateTime.UtcNow,
            Metadata = dto.Metadata
        };

        _context.BotActivities.Add(activity);
        // The save comes before the broadcast, so the summary query that follows already counts
        // this row. If the save throws, nothing is sent.
        await _context.SaveChangesAsync();

        // Broadcast to SignalR clients
        await BroadcastActivityAsync(activity);

        // This line is reached even when the broadcast fails, because BroadcastActivityAsync
        // catches and logs its own exceptions.
        _logger.LogInformation(
            "Activity logged: {User} - {Type} - {Description}",
            activity.UserDisplayName,
            activity.ActivityType,
            activity.ActivityDescription);

        return activity;
    }

    public async Task<List<BotActivityDto>> GetRecentActivitiesAsync(int minutesBack = 5)
    {
        // With the default of 5, the cutoff is five minutes before now. A negative value puts the
        // cutoff in the future and returns nothing.
        var cutoffTime = DateTime.UtcNow.AddMinutes(-minutesBack);

        return await _context.BotActivities
            .Include(a => a.Bot)
            .Where(a => a.Timestamp >= cutoffTime)
            .OrderByDescending(a => a.Timestamp)
            .Take(100)
            .Select(a => MapToDto(a))
            .ToListAsync();
    }

    public async Task<List<BotActivityDto>> GetActivitiesBySessionAsync(string sessionIdentifier)
    {
        return await _context.BotActivities
            .Include(a => a.Bot)
            .Where(a => a.SessionIdentifier == sessionIdentifier)
            .OrderByDescending(a => a.Timestamp)
            .Take(200) // Limit to last 200 activities per session
            .Select(a => MapToDto(a))
            .ToListAsync();
    }

    /// <summary>
    /// The limit goes straight to Take, so a limit of 0 yields an empty list.
    /// </summary>
    public async Task<List<BotActivityDto>> GetActivitiesByBotAsync(Guid botId, int limit = 100)
    {
        return await _context.BotActivities
            .Include(a => a.Bot)
            .Where(a => a.BotId == botId)
            .OrderByDescending(a => a.Timestamp)
            .Take(limit)
            .Select(a => MapToDto(a))
            .ToListAsync();
    }

    public async Task<LiveActivitySummaryDto> GetLiveActivitySummaryAsync()
    {
        // The two windows come from separate clock reads taken a few ticks apart. The one-minute
        // window always lies inside the five-minute one.
        var fiveMinutesAgo = DateTime.UtcNow.AddMinutes(-5);
        var oneMinuteAgo = DateTime.UtcNow.AddMinutes(-1);

        // The whole five-minute window is loaded into memory, and every figure below is computed
        // from this one list rather than by further queries.
        var recentActivities = await _context.BotActivities
            .Include(a => a.Bot)
            .Where(a => a.Timestamp >= fiveMinutesAgo)
            .ToListAsync();

        // Calculate active users (unique sessions with activity in last minute)
        var activeUsers = recentActivities
            .Where(a => a.Timestamp >= oneMinuteAgo)
            .Select(a => a.SessionIdentifier)
            .Distinct()
            .Count();

        // Get recent user names
        var activeUserNames = recentActivities
            .Where(a => a.Timestamp >= oneMinuteAgo)
            .Select(a => a.UserDisplayName)
            .Distinct()
            .Take(10)
            .ToList();

        // Count product views
        var productViews = recentActivities
            .Count(a => a.ActivityType == "ViewProduct");

        // Get active carts (sessions that added to or updated a cart)
        var activeCarts = recentActivities
            .Where(a => a.ActivityType == "AddToCart" || a.ActivityType == "UpdateCart")
            .Select(a => a.SessionIdentifier)
            .Distinct()
            .Count();

        // Calculate total value in carts
        var totalValue = recentActivities
            .Where(a => a.ActivityType == "AddToCart" && a.Value.HasValue)
            .Sum(a => a.Value ?? 0);

        // Get recent activities for display
        var recentActivitiesList = recentActivities
            .OrderByDescending(a => a.Timestamp)
            .Take(20)
            .Select(a => MapToDto(a))
            .ToList();

        // Example: session A adds to cart with Value 12.50 three minutes ago, A updates its cart
        // two minutes ago, and B views a product thirty seconds ago. That gives ActiveUsers 1,
        // TotalActivities 3, ProductViews 1, CartsActiveNow 1 and TotalValue 12.50, since
        // UpdateCart values are not summed.
        return new LiveActivitySummaryDto
        {
            ActiveUsers = activeUsers,
            TotalActivitiesLast5Min = recentActivities.Count,
            ProductViewsLast5Min = productViews,
            CartsActiveNow = activeCarts,
            TotalValueInCartsNow = totalValue,
            ActiveUserNames = activeUserNames,
            RecentActivities = recentActivitiesList
        };
    }

    public async Task<List<BotActivityDto>> GetProductActivitiesAsync(Guid productId, int limit = 50)
    {
        return await _context.BotActivities
            .Include(a => a.Bot)
            .Where(a => a.ProductId == productId)
            .OrderByDescending(a => a.Timestamp)
            .Take(limit)
            .Select(a => MapToDto(a))
            .ToListAsync();
    }

    public async Task<Dictionary<string, int>> GetActivityTypeStatsAsync(int hoursBack = 24)
    {
        // Types with no activity inside the window are absent from the dictionary rather than
        // mapped to zero. Grouping guarantees each key appears once.
        var cutoffTime = DateTime.UtcNow.AddHours(-hoursBack);

        return await _context.BotActivities
            .Where(a => a.Timestamp >= cutoffTime)
            .GroupBy(a => a.ActivityType)
            .Select(g => new { Type = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Type, x => x.Count);
    }

    /// <summary>
    /// Any exception is logged and not rethrown, so callers cannot tell whether clients received
    /// anything. If the first send fails, the summary is not sent.
    /// </summary>
    public async Task BroadcastActivityAsync(BotActivity activity)
    {
        try
        {
            var dto = MapToDto(activity);

            // Broadcast to all connected clients
            await _hubContext.Clients.All.SendAsync("NewActivity", dto);

            // Also send updated summary
            var summary = await GetLiveActivitySummaryAsync();
            // The summary goes out after the NewActivity message, so clients receive the single
            // record first.
            await _hubContext.Clients.All.SendAsync("SummaryUpdate", summary);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error broadcasting activity");
        }
    }

    /// <summary>
    /// When the Bot navigation is null, BotName becomes "Unknown Bot". In the LogActivityAsync path
    /// this code never sets Bot itself.
    /// </summary>
    private static BotActivityDto MapToDto(BotActivity activity)
    {
        return new BotActivityDto
        {
            Id = activity.Id,
            BotId = activity.BotId,
            BotName = activity.Bot?.Name ?? "Unknown Bot",
            SessionIdentifier = activity.SessionIdentifier,
            UserDisplayName = activity.UserDisplayName,
            ActivityType = activity.ActivityType,
            ActivityDescription = activity.ActivityDescription,
            ProductId = activity.ProductId,
            ProductName = activity.ProductName,
            OrderId = activity.OrderId,
            CategoryName = activity.CategoryName,
            Value = activity.Value,
            Quantity = activity.Quantity,
            Platform = activity.Platform,
            DeviceType = activity.DeviceType,
            Location = activity.Location,
            Timestamp = activity.Timestamp,
            Metadata = activity.Metadata
        };
    }
}
