/*
 * Serves a public directory of bots and a QR code for each bot's Telegram link. Index lists bots
 * that are both in Active status and flagged IsActive, projected into BotDirectoryDto. The DTO's
 * helper methods turn the bot type and last-seen time into badge text and colour names for the
 * view. GetQRCode applies the same filter, resolves a Telegram username and returns a PNG encoding
 * its link. Both read the username from a JSON Settings string through ExtractTelegramUsername.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using LittleShop.Data;
using QRCoder;

namespace LittleShop.Controllers;

public class BotDirectoryController : Controller
{
    private readonly LittleShopContext _context;
    private readonly ILogger<BotDirectoryController> _logger;

    public BotDirectoryController(LittleShopContext context, ILogger<BotDirectoryController> logger)
    {
        _context = context;
        _logger = logger;
    }

    [HttpGet("/bots")]
    public async Task<IActionResult> Index()
    {
        // The Settings text check only decides whether to try parsing, and ExtractTelegramUsername
        // runs in memory on the projected rows. When the key text is present but parsing fails or
        // the value is null, TelegramUsername is null rather than PlatformUsername.
        var bots = await _context.Bots
            .Where(b => b.Status == Enums.BotStatus.Active && b.IsActive)
            .OrderBy(b => b.Name)
            .Select(b => new BotDirectoryDto
            {
                Id = b.Id,
                Name = b.Name,
                Description = b.Description,
                Type = b.Type.ToString(),
                PersonalityName = b.PersonalityName,
                TelegramUsername = b.Settings.Contains("\"telegram_username\":") 
                    ? ExtractTelegramUsername(b.Settings) 
                    : b.PlatformUsername,
                LastSeenAt = b.LastSeenAt,
                CreatedAt = b.CreatedAt
            })
            .ToListAsync();

        return View(bots);
    }

    [HttpGet("/bots/qr/{id}")]
    public async Task<IActionResult> GetQRCode(Guid id)
    {
        var bot = await _context.Bots.FirstOrDefaultAsync(b => b.Id == id && b.Status == Enums.BotStatus.Active && b.IsActive);
        if (bot == null)
            return NotFound();

        // Extract telegram username from settings or fallback to platform username
        var telegramUsername = ExtractTelegramUsername(bot.Settings) ?? bot.PlatformUsername;
        
        // A null or empty username from both sources gives a 404 with a message instead of an
        // image.
        if (string.IsNullOrEmpty(telegramUsername))
            return NotFound("Bot does not have a Telegram username configured");

        var telegramUrl = $"https://t.me/{telegramUsername}";

        // The QR code uses error correction level Q and 20 pixels per module, and the generator,
        // data and renderer are disposed when the action ends.
        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(telegramUrl, QRCodeGenerator.ECCLevel.Q);
        using var qrCode = new PngByteQRCode(qrCodeData);
        var qrCodeBytes = qrCode.GetGraphic(20);

        return File(qrCodeBytes, "image/png");
    }

    /// <summary>
    /// Any parse failure returns null: invalid or null settings, a root that is not a JSON object,
    /// or a telegram_username value that is not a string all throw and are caught here.
    /// </summary>
    private static string? ExtractTelegramUsername(string settings)
    {
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(settings);
            if (json.RootElement.TryGetProperty("telegram_username", out var element))
            {
                return element.GetString();
            }
        }
        catch
        {
            // Ignore JSON parsing errors
        }
        return null;
    }
}

public class BotDirectoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string PersonalityName { get; set; } = string.Empty;
    public string? TelegramUsername { get; set; }
    public DateTime? LastSeenAt { get; set; }
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Type holds the enum name as text. It is lowercased before matching, and any name not listed
    /// maps to secondary.
    /// </summary>
    public string GetBadgeColor()
    {
        return Type.ToLower() switch
        {
            "sales" => "primary",
            "support" => "success",
            "marketing" => "warning",
            "technical" => "info",
            _ => "secondary"
        };
    }

    /// <summary>
    /// Thresholds are checked from smallest. Seen 3 hours ago gives TotalMinutes 180 and TotalHours
    /// 3 but TotalDays 0.125, so Active Today; seen 50 hours ago gives Days 2, so Last seen 2 days
    /// ago. The subtraction treats LastSeenAt as UTC.
    /// </summary>
    public string GetStatusBadge()
    {
        if (!LastSeenAt.HasValue)
            return "Never Connected";

        var timeAgo = DateTime.UtcNow - LastSeenAt.Value;
        if (timeAgo.TotalMinutes < 5)
            return "Online";
        if (timeAgo.TotalHours < 1)
            return "Recently Active";
        if (timeAgo.TotalDays < 1)
            return "Active Today";
        
        return $"Last seen {timeAgo.Days} days ago";
    }

    /// <summary>
    /// Only the first two bands get their own colour, so Active Today and older times show
    /// secondary, the same as bots that never connected.
    /// </summary>
    public string GetStatusColor()
    {
        if (!LastSeenAt.HasValue)
            return "secondary";

        var timeAgo = DateTime.UtcNow - LastSeenAt.Value;
        if (timeAgo.TotalMinutes < 5)
            return "success";
        if (timeAgo.TotalHours < 1)
            return "info";
        
        return "secondary";
    }
}
