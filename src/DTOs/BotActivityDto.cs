/*
 * Shapes for reporting bot activity and bot details. BotActivityDto flattens one event together
 * with the bot, session, product, order and device context. BotDto exposes a bot's settings as a
 * dictionary.
 */
namespace LittleShop.DTOs;

public class BotActivityDto
{
    public Guid Id { get; set; }
    public Guid BotId { get; set; }
    public string BotName { get; set; } = string.Empty;
    public string SessionIdentifier { get; set; } = string.Empty;
    public string UserDisplayName { get; set; } = string.Empty;
    public string ActivityType { get; set; } = string.Empty;
    public string ActivityDescription { get; set; } = string.Empty;
    /// <summary>
    /// ProductId, OrderId, Value and Quantity are nullable, so events that involve no product,
    /// order or amount can leave them unset.
    /// </summary>
    public Guid? ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public Guid? OrderId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public decimal? Value { get; set; }
    public int? Quantity { get; set; }
    public string Platform { get; set; } = string.Empty;
    public string DeviceType { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// Defaults to an empty JSON object, so it is always valid JSON text even when unset.
    /// </summary>
    public string Metadata { get; set; } = "{}";
}

public class BotDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The bot's Settings JSON object; each value is a JsonElement.
    /// </summary>
    public Dictionary<string, object> Settings { get; set; } = new();
}
