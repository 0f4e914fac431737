using LittleShop.Models;

namespace LittleShop.DTOs;

/// <summary>
/// A message as shown to admins. Replies nests child messages of the same type, so a thread can be
/// rendered as a tree.
/// </summary>
public class CustomerMessageDto
{
    public Guid Id { get; set; }
    public Guid CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public Guid? OrderId { get; set; }
    public string? OrderReference { get; set; }
    /// <summary>
    /// A username rather than the model's AdminUserId, so views can show who sent the message.
    /// </summary>
    public string? AdminUsername { get; set; }
    public Guid? ParentMessageId { get; set; }
    public Guid? ThreadId { get; set; }
    public MessageDirection Direction { get; set; }
    public MessageType Type { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public MessageStatus Status { get; set; }
    public int Priority { get; set; }
    public string Platform { get; set; } = string.Empty;
    public string? PlatformMessageId { get; set; }
    public bool RequiresResponse { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? FailedAt { get; set; }
    public string? FailureReason { get; set; }
    public List<CustomerMessageDto> Replies { get; set; } = new();
}

/// <summary>
/// What the order page's message dialog posts to /api/messages.
/// </summary>
public class CreateCustomerMessageDto
{
    /// <summary>
    /// Only these fields come from the dialog; direction, status, platform and timestamps are not
    /// part of the request.
    /// </summary>
    public Guid CustomerId { get; set; }
    public Guid? OrderId { get; set; }
    public MessageType Type { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 5, the same as the CustomerMessage model, when the dialog omits it.
    /// </summary>
    public int Priority { get; set; } = 5;
}

/// <summary>
/// A customer thread's summary together with its messages, in the list the admin conversation page
/// renders.
/// </summary>
public class MessageThreadDto
{
    public Guid ThreadId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public Guid CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public Guid? OrderId { get; set; }
    public string? OrderReference { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime LastMessageAt { get; set; }
    public int MessageCount { get; set; }
    /// <summary>
    /// HasUnreadMessages and RequiresResponse are thread-level flags, separate from each message's
    /// own flags.
    /// </summary>
    public bool HasUnreadMessages { get; set; }
    public bool RequiresResponse { get; set; }
    public List<CustomerMessageDto> Messages { get; set; } = new();
}
