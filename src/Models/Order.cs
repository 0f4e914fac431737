/*
 * A stored customer order. It holds the buyer, status, total and currency, shipping address, and
 * timestamps for each fulfilment step with who performed it. The Items and Payments collections
 * are initialised empty, so code can add to them without null checks.
 */
using LittleShop.Enums;

namespace LittleShop.Models;

/// <summary>
/// A customer order: either CustomerId (chat-bot customer) or IdentityReference (anonymous) names
/// the buyer.
/// </summary>
public class Order
{
    public Guid Id { get; set; }
    public Guid? CustomerId { get; set; }
    public string? IdentityReference { get; set; }
    public OrderStatus Status { get; set; }
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// Defaults to GBP; TotalAmount is read by Customer.UpdateMetrics to total the customer's
    /// spending.
    /// </summary>
    public string Currency { get; set; } = "GBP";
    public string ShippingName { get; set; } = string.Empty;
    public string ShippingAddress { get; set; } = string.Empty;
    public string ShippingCity { get; set; } = string.Empty;
    public string ShippingPostCode { get; set; } = string.Empty;
    public string ShippingCountry { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public string? TrackingNumber { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? PaidAt { get; set; }
    public DateTime? ShippedAt { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public string? AcceptedByUser { get; set; }
    public DateTime? PackingStartedAt { get; set; }
    public string? PackedByUser { get; set; }
    public DateTime? DispatchedAt { get; set; }
    public string? DispatchedByUser { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public DateTime? ActualDeliveryDate { get; set; }
    public DateTime? OnHoldAt { get; set; }
    /// <summary>
    /// OnHoldReason pairs with OnHoldAt; both are null while the order has never been put on hold.
    /// </summary>
    public string? OnHoldReason { get; set; }

    public virtual Customer? Customer { get; set; }
    public virtual ICollection<OrderItem> Items { get; set; } = new List<OrderItem>();
    public virtual ICollection<CryptoPayment> Payments { get; set; } = new List<CryptoPayment>();
}
