/*
 * Receives bot activity events over HTTP, stores each one against a Telegram bot record, and
 * reports counts of the stored activity. TrackActivity maps the posted BotActivityDto onto a
 * BotActivity entity and saves it. On first use it also creates a default Telegram bot row. It
 * then hands the saved entity to the activity service for broadcasting. GetActivityStats reads the
 * same BotActivities table back as totals over sliding time windows, and both actions turn any
 * exception into a logged error and a 500 response with a short JSON body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using LittleShop.Data;
using LittleShop.Models;
using LittleShop.Enums;
using LittleShop.Services;

namespace LittleShop.Controllers;

[ApiController]
[Route("api/bot")]
public class BotController : ControllerBase
{
    private readonly LittleShopContext _context;
    private readonly ILogger<BotController> _logger;
    private readonly IBotActivityService _botActivityService;

    public BotController(LittleShopContext context, ILogger<BotController> logger, IBotActivityService botActivityService)
    {
        _context = context;
        _logger = logger;
        _botActivityService = botActivityService;
    }

    [HttpPost("activity")]
    public async Task<IActionResult> TrackActivity([FromBody] BotActivityDto activity)
    {
        // The bot lookup, both saves and the broadcast all sit inside this try, so a failure at
        // any step ends in the 500 response below.
        try
        {
            // Find or create the TeleBot instance
            var bot = await _context.Bots
                .FirstOrDefaultAsync(b => b.Type == BotType.Telegram);

            // Every activity is attached to whichever Telegram bot this query returns first,
            // whatever bot actually sent it. The fallback row is saved right away so its Id exists
            // as a stored bot before the activity references it.
            if (bot == null)
            {
                bot = new Bot
                {
                    Id = Guid.NewGuid(),
                    BotKey = "telebot-default",
                    Name = "TeleBot",
                    Type = BotType.Telegram,
                    Status = BotStatus.Active,
                    IsActive = true,
                    LastSeenAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow,
                    PlatformUsername = "telebot",
                    PlatformDisplayName = "TeleBot",
                    Version = "1.0.0"
                };
                _context.Bots.Add(bot);
                await _context.SaveChangesAsync();
            }

            // Null product and category names become empty strings, and a missing Timestamp is
            // replaced with the server's current UTC time.
            var botActivity = new BotActivity
            {
                Id = Guid.NewGuid(),
                BotId = bot.Id,
                SessionIdentifier = activity.SessionIdentifier,
                UserDisplayName = activity.UserDisplayName,
                ActivityType = activity.ActivityType,
                ActivityDescription = activity.ActivityDescription,
                ProductId = activity.ProductId,
                ProductName = activity.ProductName ?? string.Empty,
                CategoryName = activity.CategoryName ?? string.Empty,
                Value = activity.Value,
                Quantity = activity.Quantity,
                Platform = activity.Platform,
                Location = activity.Location,
                Timestamp = activity.Timestamp ?? DateTime.UtcNow
            };

            _context.BotActivities.Add(botActivity);
            await _context.SaveChangesAsync();
            // Broadcasting happens only after the save succeeds, so listeners receive an activity
            // that is already stored. If the broadcast throws, the activity stays saved but the
            // caller still gets a 500.
            await _botActivityService.BroadcastActivityAsync(botActivity);

            _logger.LogInformation("Tracked bot activity: {Type} by {User} on {Platform}", 
                activity.ActivityType, activity.UserDisplayName, activity.Platform);

            return Ok(new { success = true, activityId = botActivity.Id });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error tracking bot activity");
            return StatusCode(500, new { success = false, error = "Failed to track activity" });
        }
    }

    [HttpGet("activity/stats")]
    public async Task<IActionResult> GetActivityStats()
    {
        try
        {
            // The time is read once so all windows share one reference point; with now at 12:00
            // the hour window starts at 11:00 and the five-minute window at 11:55.
            var now = DateTime.UtcNow;
            var oneDayAgo = now.AddDays(-1);
            var oneHourAgo = now.AddHours(-1);
            var fiveMinutesAgo = now.AddMinutes(-5);

            // Each query is awaited before the next starts, one at a time on the shared context.
            // topActivityTypes groups the last day's activities by their type string and keeps the
            // five largest groups, highest count first.
            var stats = new
            {
                totalActivities = await _context.BotActivities.CountAsync(),
                last24Hours = await _context.BotActivities
                    .Where(a => a.Timestamp >= oneDayAgo)
                    .CountAsync(),
                lastHour = await _context.BotActivities
                    .Where(a => a.Timestamp >= oneHourAgo)
                    .CountAsync(),
                last5Minutes = await _context.BotActivities
                    .Where(a => a.Timestamp >= fiveMinutesAgo)
                    .CountAsync(),
                uniqueSessionsLast24h = await _context.BotActivities
                    .Where(a => a.Timestamp >= oneDayAgo)
                    .Select(a => a.SessionIdentifier)
                    .Distinct()
                    .CountAsync(),
                topActivityTypes = await _context.BotActivities
                    .Where(a => a.Timestamp >= oneDayAgo)
                    .GroupBy(a => a.ActivityType)
                    .Select(g => new { Type = g.Key, Count = g.Count() })
                    .OrderByDescending(x => x.Count)
                    .Take(5)
                    .ToListAsync()
            };

            return Ok(stats);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting activity stats");
            return StatusCode(500, new { success = false, error = "Failed to get stats" });
        }
    }
}

/// <summary>
/// Strings default to empty, and Platform and Location default to Unknown, so fields left out of
/// the posted JSON never reach the entity as null. The nullable fields stay null when omitted.
/// </summary>
public class BotActivityDto
{
    public string SessionIdentifier { get; set; } = string.Empty;
    public string UserDisplayName { get; set; } = string.Empty;
    public string ActivityType { get; set; } = string.Empty;
    public string ActivityDescription { get; set; } = string.Empty;
    public Guid? ProductId { get; set; }
    public string? ProductName { get; set; }
    public string? CategoryName { get; set; }
    public decimal? Value { get; set; }
    public int? Quantity { get; set; }
    public string Platform { get; set; } = "Unknown";
    public string Location { get; set; } = "Unknown";
    public DateTime? Timestamp { get; set; }
}
