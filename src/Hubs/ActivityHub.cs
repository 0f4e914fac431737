/*
 * A SignalR hub, open only to callers passing the "AdminOnly" policy, relays activity-service
 * queries to the connection that asked. On connect it logs and then pushes a summary as
 * "InitialSummary" before the base connection logic runs. Each callable method awaits one service
 * query and sends the result back only to the caller, under its own event name.
 */
using LittleShop.Services;
using LittleShop.DTOs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Authorization;

namespace LittleShop.Hubs;

[Authorize(Policy = "AdminOnly")]
public class ActivityHub : Hub
{
    private readonly IBotActivityService _activityService;
    private readonly ILogger<ActivityHub> _logger;

    public ActivityHub(IBotActivityService activityService, ILogger<ActivityHub> logger)
    {
        _activityService = activityService;
        _logger = logger;
    }

    public override async Task OnConnectedAsync()
    {
        _logger.LogInformation("Admin connected to activity hub: {ConnectionId}", Context.ConnectionId);
        
        // Send initial activity summary
        var activitySummary = await _activityService.GetLiveActivitySummaryAsync();
        // The summary is awaited before base.OnConnectedAsync, so a failing service call
        // propagates out of this method before the base call runs.
        await Clients.Caller.SendAsync("InitialSummary", activitySummary);
        
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        _logger.LogInformation("Admin disconnected from activity hub: {ConnectionId}", Context.ConnectionId);
        await base.OnDisconnectedAsync(exception);
    }
    
    // Methods that clients can call
    public async Task GetRecentActivities(int minutesBack = 5)
    {
        // minutesBack is passed to the service unchanged; any range rules are left to the service.
        var activities = await _activityService.GetRecentActivitiesAsync(minutesBack);
        await Clients.Caller.SendAsync("RecentActivities", activities);
    }

    public async Task GetActivityStats(int hoursBack = 24)
    {
        var stats = await _activityService.GetActivityTypeStatsAsync(hoursBack);
        // Results go only to Clients.Caller, so other connected admins do not receive them.
        await Clients.Caller.SendAsync("ActivityStats", stats);
    }

    public async Task GetSessionActivities(string sessionIdentifier)
    {
        // The session identifier goes to the service as received, with no check here for empty or
        // null values.
        var activities = await _activityService.GetActivitiesBySessionAsync(sessionIdentifier);
        await Clients.Caller.SendAsync("SessionActivities", activities);
    }
}
