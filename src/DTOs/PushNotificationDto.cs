namespace LittleShop.DTOs;

/// <summary>
/// A browser's PushSubscription: its endpoint URL and its p256dh and auth keys (base64url).
/// </summary>
public class PushSubscriptionDto
{
    public string Endpoint { get; set; } = string.Empty;
    public string P256DH { get; set; } = string.Empty;
    public string Auth { get; set; } = string.Empty;
}

public class PushNotificationDto
{
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public string? Badge { get; set; }
    public string? Url { get; set; }
    public object? Data { get; set; }
}
