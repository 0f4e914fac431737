/*
 * Customer messaging types. Direction, status and type enums describe a message. CustomerMessage
 * stores one message with links to its customer, order, admin sender and parent. Three methods set
 * the delivery state and its timestamp.
 */
namespace LittleShop.Models;

public enum MessageDirection
{
    AdminToCustomer,
    CustomerToAdmin
}

public enum MessageStatus
{
    Pending,
    Sent,
    Delivered,
    Read,
    Failed
}

/// <summary>
/// The numbers are the values of the order page's message dialog.
/// </summary>
public enum MessageType
{
    /// <summary>
    /// Keep these values fixed, because a renumbered member would change what the dialog's posted
    /// values mean.
    /// </summary>
    OrderUpdate = 0,
    PaymentReminder = 1,
    ShippingInfo = 2,
    CustomerService = 3
}

/// <summary>
/// A message between the shop and a customer, threaded by customer (ThreadId = CustomerId).
/// </summary>
public class CustomerMessage
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public Guid? OrderId { get; set; }
    public Guid? AdminUserId { get; set; }
    public Guid? ParentMessageId { get; set; }
    public Guid? ThreadId { get; set; }
    public MessageDirection Direction { get; set; }
    public MessageType Type { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public MessageStatus Status { get; set; }
    /// <summary>
    /// Defaults to 5, matching the create DTO, and Platform defaults to Telegram.
    /// </summary>
    public int Priority { get; set; } = 5;
    public string Platform { get; set; } = "Telegram";
    public string? PlatformMessageId { get; set; }
    public bool RequiresResponse { get; set; }
    public bool IsArchived { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ScheduledFor { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? FailedAt { get; set; }
    public string? FailureReason { get; set; }

    public virtual Customer Customer { get; set; } = null!;
    public virtual Order? Order { get; set; }
    public virtual User? AdminUser { get; set; }
    public virtual CustomerMessage? ParentMessage { get; set; }
    public virtual ICollection<CustomerMessage> Replies { get; set; } = new List<CustomerMessage>();

    /// <summary>
    /// Each Mark method overwrites Status regardless of its current value and stamps the matching
    /// time in UTC.
    /// </summary>
    public void MarkAsSent()
    {
        Status = MessageStatus.Sent;
        SentAt = DateTime.UtcNow;
    }

    public void MarkAsDelivered(string? platformMessageId)
    {
        Status = MessageStatus.Delivered;
        DeliveredAt = DateTime.UtcNow;
        // A null id keeps the previously stored platform id instead of clearing it.
        PlatformMessageId = platformMessageId ?? PlatformMessageId;
    }

    public void MarkAsFailed(string reason)
    {
        // SentAt is left as it was, so a message can show both a sent time and a failed time.
        Status = MessageStatus.Failed;
        FailedAt = DateTime.UtcNow;
        FailureReason = reason;
    }
}
