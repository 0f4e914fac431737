using LittleShop.DTOs;
using LittleShop.Models;

namespace LittleShop.Services;

/// <summary>
/// Records chat-bot activity, answers queries about it over time windows or by session, bot or
/// product, and pushes each new activity to SignalR clients. The minute and hour windows count back
/// from now, and the limit caps how many rows come back.
/// </summary>
public interface IBotActivityService
{
    /// <summary>
    /// Log a new bot activity
    /// </summary>
    Task<BotActivity> LogActivityAsync(CreateBotActivityDto dto);
    
    /// <summary>
    /// Get recent activities (last 5 minutes by default)
    /// </summary>
    Task<List<BotActivityDto>> GetRecentActivitiesAsync(int minutesBack = 5);
    
    /// <summary>
    /// Get activities by session ID
    /// </summary>
    Task<List<BotActivityDto>> GetActivitiesBySessionAsync(string sessionIdentifier);
    
    /// <summary>
    /// Get activities for a specific bot
    /// </summary>
    Task<List<BotActivityDto>> GetActivitiesByBotAsync(Guid botId, int limit = 100);
    
    /// <summary>
    /// Get live activity summary with current counts
    /// </summary>
    Task<LiveActivitySummaryDto> GetLiveActivitySummaryAsync();
    
    /// <summary>
    /// Get activities for a specific product
    /// </summary>
    Task<List<BotActivityDto>> GetProductActivitiesAsync(Guid productId, int limit = 50);
    
    /// <summary>
    /// Get activity type statistics
    /// </summary>
    Task<Dictionary<string, int>> GetActivityTypeStatsAsync(int hoursBack = 24);
    
    /// <summary>
    /// Broadcast activity to connected clients (SignalR)
    /// </summary>
    Task BroadcastActivityAsync(BotActivity activity);
}
