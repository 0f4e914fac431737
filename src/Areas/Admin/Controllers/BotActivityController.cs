/*
 * Serves admin-only endpoints for a live bot activity page. One action returns the view, and three
 * GET actions query BotActivities through the shared context and return JSON. The recent list is
 * newest-first with a relative age string from GetTimeAgo. Active users are sessions seen in the
 * last five minutes. Statistics compare today's and yesterday's counts, list top products, and
 * count today's activity by hour.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LittleShop.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LittleShop.Areas.Admin.Controllers;

[Area("Admin")]
[Authorize(Policy = "AdminOnly")]
public class BotActivityController : Controller
{
    private readonly LittleShopContext _context;

    public BotActivityController(LittleShopContext context)
    {
        _context = context;
    }

    public IActionResult LiveView()
    {
        return View();
    }

    [HttpGet]
    public async Task<IActionResult> GetRecentActivities(int count = 50)
    {
        // Ordering before Take keeps the newest count rows. GetTimeAgo is a C# method in the final
        // projection, so it is applied to each row after the data is read.
        var activities = await _context.BotActivities
            .Include(a => a.Bot)
            .Include(a => a.Product)
            .OrderByDescending(a => a.Timestamp)
            .Take(count)
            .Select(a => new
            {
                a.Id,
                a.UserDisplayName,
                a.ActivityType,
                a.ActivityDescription,
                a.ProductName,
                a.CategoryName,
                a.Value,
                a.Quantity,
                a.Platform,
                a.Location,
                a.Timestamp,
                BotName = a.Bot!.Name,
                TimeAgo = GetTimeAgo(a.Timestamp)
            })
            .ToListAsync();

        return Json(activities);
    }

    [HttpGet]
    public async Task<IActionResult> GetActiveUsers()
    {
        // The five-minute window is measured from UtcNow, so stored timestamps are compared as
        // UTC.
        var cutoff = DateTime.UtcNow.AddMinutes(-5);

        // Grouping by both session and display name gives a session one entry per name it used.
        // LastAction is taken from the latest row in each group, and a null Value adds 0 to
        // TotalValue.
        var activeUsers = await _context.BotActivities
            .Where(a => a.Timestamp >= cutoff)
            .GroupBy(a => new { a.SessionIdentifier, a.UserDisplayName })
            .Select(g => new
            {
                SessionId = g.Key.SessionIdentifier,
                UserName = g.Key.UserDisplayName,
                ActivityCount = g.Count(),
                LastActivity = g.Max(a => a.Timestamp),
                LastAction = g.OrderByDescending(a => a.Timestamp).FirstOrDefault()!.ActivityDescription,
                TotalValue = g.Sum(a => a.Value ?? 0)
            })
            .OrderByDescending(u => u.LastActivity)
            .ToListAsync();

        return Json(activeUsers);
    }

    [HttpGet]
    public async Task<IActionResult> GetStatistics()
    {
        // Day boundaries are UTC midnights. Today runs from this midnight onward, and yesterday is
        // the 24 hours before it.
        var today = DateTime.UtcNow.Date;
        var yesterday = today.AddDays(-1);

        var todayActivities = await _context.BotActivities
            .Where(a => a.Timestamp >= today)
            .CountAsync();

        var yesterdayActivities = await _context.BotActivities
            .Where(a => a.Timestamp >= yesterday && a.Timestamp < today)
            .CountAsync();

        var uniqueSessionsToday = await _context.BotActivities
            .Where(a => a.Timestamp >= today)
            .Select(a => a.SessionIdentifier)
            .Distinct()
            .CountAsync();

        // The window starts seven days before today's midnight. Ranking adds views to add-to-cart
        // counts, for example 3 + 2 = 5, and other activity types score zero.
        var popularProducts = await _context.BotActivities
            .Where(a => a.ProductId != null && a.Timestamp >= today.AddDays(-7))
            .GroupBy(a => new { a.ProductId, a.ProductName })
            .Select(g => new
            {
                ProductName = g.Key.ProductName,
                ViewCount = g.Count(a => a.ActivityType == "ViewProduct"),
                AddToCartCount = g.Count(a => a.ActivityType == "AddToCart")
            })
            .OrderByDescending(p => p.ViewCount + p.AddToCartCount)
            .Take(5)
            .ToListAsync();

        // Hours with no activity are left out rather than returned as zero.
        var activityByHour = await _context.BotActivities
            .Where(a => a.Timestamp >= today)
            .GroupBy(a => a.Timestamp.Hour)
            .Select(g => new
            {
                Hour = g.Key,
                Count = g.Count()
            })
            .OrderBy(h => h.Hour)
            .ToListAsync();

        return Json(new
        {
            todayActivities,
            yesterdayActivities,
            uniqueSessionsToday,
            popularProducts,
            activityByHour
        });
    }

    private static string GetTimeAgo(DateTime timestamp)
    {
        // Thresholds are checked from smallest to largest, and the casts truncate. For example, 90
        // minutes fails the minute check and gives "1h ago". A future timestamp gives a negative
        // span and returns "just now".
        var span = DateTime.UtcNow - timestamp;

        if (span.TotalSeconds < 60)
        {
            return "just now";
        }
        if (span.TotalMinutes < 60)
        {
            return $"{(int)span.TotalMinutes}m ago";
        }
        if (span.TotalHours < 24)
        {
            return $"{(int)span.TotalHours}h ago";
        }
        if (span.TotalDays < 7)
        {
            return $"{(int)span.TotalDays}d ago";
        }
        return timestamp.ToString("MMM dd");
    }
}
