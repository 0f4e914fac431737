using System.ComponentModel.DataAnnotations;

namespace LittleShop.Models;

/// <summary>
/// Represents bot user activity including browsing, viewing products, and purchases
/// </summary>
public class BotActivity
{
    [Key]
    public Guid Id { get; set; }
    
    public Guid BotId { get; set; }
    
    /// <summary>
    /// Session identifier for the bot user (for tracking unique user sessions)
    /// </summary>
    [StringLength(256)]
    public string SessionIdentifier { get; set; } = string.Empty;
    
    /// <summary>
    /// Platform-specific user display name (e.g., Telegram username)
    /// </summary>
    [StringLength(100)]
    public string UserDisplayName { get; set; } = string.Empty;
    
    /// <summary>
    /// Type of activity: "Browse", "ViewProduct", "AddToCart", "Purchase", "CategoryView"
    /// </summary>
    [Required]
    [StringLength(50)]
    public string ActivityType { get; set; } = string.Empty;
    
    /// <summary>
    /// Description of the activity for admin display
    /// </summary>
    [StringLength(500)]
    public string ActivityDescription { get; set; } = string.Empty;
    
    /// <summary>
    /// Product ID if activity is product-related
    /// </summary>
    public Guid? ProductId { get; set; }
    
    /// <summary>
    /// Product name at time of activity
    /// </summary>
    [StringLength(200)]
    public string ProductName { get; set; } = string.Empty;
    
    /// <summary>
    /// Category name at time of activity
    /// </summary>
    [StringLength(100)]
    public string CategoryName { get; set; } = string.Empty;
    
    /// <summary>
    /// Order ID if activity results in a purchase
    /// </summary>
    public Guid? OrderId { get; set; }
    
    /// <summary>
    /// Monetary value if applicable (product price, order total, etc.)
    /// </summary>
    public decimal? Value { get; set; }
    
    /// <summary>
    /// Quantity if applicable (for cart additions, purchases)
    /// </summary>
    public int? Quantity { get; set; }
    
    /// <summary>
    /// Bot platform (e.g., "Telegram")
    /// </summary>
    [StringLength(100)]
    public string Platform { get; set; } = "Telegram";
    
    /// <summary>
    /// Device type if available (from Telegram WebApp)
    /// </summary>
    [StringLength(50)]
    public string DeviceType { get; set; } = string.Empty;
    
    /// <summary>
    /// Location if available
    /// </summary>
    [StringLength(100)]
    public string Location { get; set; } = string.Empty;
    
    /// <summary>
    /// Activity timestamp
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Additional metadata as JSON
    /// </summary>
    public string Metadata { get; set; } = "{}";
    
    /// <summary>
    /// Navigation properties
    /// </summary>
    public virtual Bot Bot { get; set; } = null!;
    /// <summary>
    /// Product and Order are optional, matching the nullable ProductId and OrderId, so browse
    /// activities carry neither.
    /// </summary>
    public virtual Product? Product { get; set; }
    public virtual Order? Order { get; set; }
}
