namespace LittleShop.Models;

/// <summary>
/// A browser's Web Push subscription, owned by a staff user or by a customer.
/// </summary>
public class PushSubscription
{
    public int Id { get; set; }
    public Guid? UserId { get; set; }
    public Guid? CustomerId { get; set; }
    public string Endpoint { get; set; } = string.Empty;
    public string P256DH { get; set; } = string.Empty;
    public string Auth { get; set; } = string.Empty;
    public DateTime SubscribedAt { get; set; }
    public DateTime LastUsedAt { get; set; }
    public bool IsActive { get; set; }
    public string? UserAgent { get; set; }
    public string? IpAddress { get; set; }

    public virtual User? User { get; set; }
    public virtual Customer? Customer { get; set; }
}
