/*
 * A chat-bot customer record. It holds Telegram identity fields, preferences, order totals, risk
 * and block flags, and activity dates. Two computed, unmapped properties derive a display name and
 * a loyalty tier. UpdateMetrics recomputes the stored totals from the Orders collection.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace LittleShop.Models;

/// <summary>
/// A chat-bot buyer, identified by their Telegram user id.
/// </summary>
public class Customer
{
    public Guid Id { get; set; }
    public long TelegramUserId { get; set; }
    public string TelegramUsername { get; set; } = string.Empty;
    public string TelegramDisplayName { get; set; } = string.Empty;
    public string TelegramFirstName { get; set; } = string.Empty;
    public string TelegramLastName { get; set; } = string.Empty;
    public string? Email { get; set; }
    /// <summary>
    /// New customers receive order updates by default; AllowMarketing defaults to false.
    /// </summary>
    public bool AllowOrderUpdates { get; set; } = true;
    public bool AllowMarketing { get; set; }
    public string Language { get; set; } = "en";
    public string Timezone { get; set; } = "UTC";
    public int TotalOrders { get; set; }
    public decimal TotalSpent { get; set; }
    public int RiskScore { get; set; }
    public bool IsBlocked { get; set; }
    public string? BlockReason { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime LastActiveAt { get; set; }
    public DateTime DataRetentionDate { get; set; }

    public virtual ICollection<Order> Orders { get; set; } = new List<Order>();

    /// <summary>
    /// The Telegram display name, else @username, else first and last name.
    /// </summary>
    [NotMapped]
    public string DisplayName => !string.IsNullOrEmpty(TelegramDisplayName)
        ? TelegramDisplayName
        : !string.IsNullOrEmpty(TelegramUsername)
            ? $"@{TelegramUsername}"
            : $"{TelegramFirstName} {TelegramLastName}".Trim();

    /// <summary>
    /// Example: 0 orders gives New, 1 gives First-time, 2–4 give Regular, 5–19 give Loyal, and 20
    /// or more give VIP. It reads the stored TotalOrders, so it reflects the value as of the last
    /// UpdateMetrics call or save.
    /// </summary>
    [NotMapped]
    public string CustomerType => TotalOrders == 0 ? "New"
        : TotalOrders == 1 ? "First-time"
        : TotalOrders < 5 ? "Regular"
        : TotalOrders < 20 ? "Loyal"
        : "VIP";

    /// <summary>
    /// Recomputes the order count and total spent from the loaded Orders.
    /// </summary>
    public void UpdateMetrics()
    {
        // Counts whatever Orders holds. If the collection was not loaded, both totals become 0, so
        // load Orders before calling this.
        TotalOrders = Orders.Count;
        TotalSpent = Orders.Sum(o => o.TotalAmount);
    }
}
