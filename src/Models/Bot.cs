/*
 * A registered chat bot. It holds the bot's platform identity, type and status, an active flag,
 * and a free-form Settings JSON string. BotDto exposes that string as a dictionary.
 */
using LittleShop.Enums;

namespace LittleShop.Models;

public class Bot
{
    public Guid Id { get; set; }
    public string BotKey { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public BotType Type { get; set; }
    public BotStatus Status { get; set; }
    public bool IsActive { get; set; }
    public string PersonalityName { get; set; } = string.Empty;
    public string PlatformUsername { get; set; } = string.Empty;
    public string PlatformDisplayName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// JSON object, e.g. {"telegram":{"botToken":"..."},"telegram_username":"..."}.
    /// </summary>
    public string Settings { get; set; } = "{}";
    /// <summary>
    /// Nullable, so a bot can exist without any recorded last-seen time.
    /// </summary>
    public DateTime? LastSeenAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
