namespace LittleShop.Services;

/// <summary>
/// A payment order at the gateway. Amount is what the gateway reports; CryptoAmount is the amount
/// of coin to send to PaymentAddress.
/// </summary>
public class SilverPayOrderResponse
{
    public string Id { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string PaymentAddress { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public Dictionary<string, object>? PaymentDetails { get; set; }
    public decimal? CryptoAmount { get; set; }
    public string? TransactionHash { get; set; }
    public int? Confirmations { get; set; }
}

/// <summary>
/// A payment notification that the gateway posts to the webhook URL.
/// </summary>
public class SilverPayWebhookNotification
{
    public string OrderId { get; set; } = string.Empty;
    public string ExternalId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Address { get; set; } = string.Empty;
    public string? TxHash { get; set; }
    public int Confirmations { get; set; }
    public DateTime Timestamp { get; set; }
}
