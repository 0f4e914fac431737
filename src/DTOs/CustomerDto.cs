/*
 * Customer shapes. CustomerDto inherits every create field and adds the id, totals and flags.
 * UpdateCustomerDto makes each editable field nullable so that callers can change fields one at a
 * time.
 */
namespace LittleShop.DTOs;

public class CustomerDto : CreateCustomerDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// These strings carry the values of Customer's computed DisplayName and CustomerType
    /// properties.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;
    public string CustomerType { get; set; } = string.Empty;
    public int TotalOrders { get; set; }
    public decimal TotalSpent { get; set; }
    public bool IsActive { get; set; }
    public bool IsBlocked { get; set; }
    public string? BlockReason { get; set; }
}

public class CreateCustomerDto
{
    /// <summary>
    /// The Telegram user id is the customer's identity on the chat platform.
    /// </summary>
    public long TelegramUserId { get; set; }
    public string TelegramUsername { get; set; } = string.Empty;
    public string TelegramDisplayName { get; set; } = string.Empty;
    public string TelegramFirstName { get; set; } = string.Empty;
    public string TelegramLastName { get; set; } = string.Empty;
    public string? Email { get; set; }
}

/// <summary>
/// Null fields leave the stored value unchanged.
/// </summary>
public class UpdateCustomerDto
{
    public string? TelegramUsername { get; set; }
    public string? TelegramDisplayName { get; set; }
    public string? TelegramFirstName { get; set; }
    public string? TelegramLastName { get; set; }
    public string? Email { get; set; }
}
