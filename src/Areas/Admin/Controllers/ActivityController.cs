using LittleShop.DTOs;
using LittleShop.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace LittleShop.Areas.Admin.Controllers;

/// <summary>
/// The AdminOnly policy on the class covers every action, including the JSON endpoints that the
/// dashboard pages call.
/// </summary>
[Area("Admin")]
[Authorize(Policy = "AdminOnly")]
public class ActivityController : Controller
{
    private readonly IBotActivityService _activityService;
    private readonly ILogger<ActivityController> _logger;

    public ActivityController(IBotActivityService activityService, ILogger<ActivityController> logger)
    {
        _activityService = activityService;
        _logger = logger;
    }

    /// <summary>
    /// Main activity dashboard page
    /// </summary>
    public IActionResult Index()
    {
        return View();
    }

    /// <summary>
    /// Live activity view with real-time updates
    /// </summary>
    public IActionResult Live()
    {
        return View();
    }

    /// <summary>
    /// Get dashboard summary data for AJAX
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetSummary()
    {
        var summary = await _activityService.GetLiveActivitySummaryAsync();
        // Json returns the summary with the framework's default serializer settings.
        return Json(summary);
    }

    /// <summary>
    /// Get activity statistics for charts
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetStats(int hoursBack = 24)
    {
        // hoursBack is passed straight through with no range check; when the query string omits
        // it, model binding uses 24.
        var stats = await _activityService.GetActivityTypeStatsAsync(hoursBack);
        return Json(stats);
    }

    /// <summary>
    /// Get recent activities for live feed
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetRecent(int minutesBack = 5)
    {
        // minutesBack is passed through unchecked and defaults to 5 when the query string omits
        // it.
        var activities = await _activityService.GetRecentActivitiesAsync(minutesBack);
        return Json(activities);
    }
}
