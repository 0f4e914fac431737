/*
 * Order request and response shapes. OrderDto mirrors the stored order with a customer summary,
 * items and payments. CreateOrderDto and CreateOrderItemDto carry a new order. The remaining
 * classes are the inputs for status changes and fulfilment steps. The step inputs each carry
 * optional notes and only the extra data that step needs.
 */
using LittleShop.Enums;

namespace LittleShop.DTOs;

public class OrderDto
{
    public Guid Id { get; set; }
    public Guid? CustomerId { get; set; }
    public string? IdentityReference { get; set; }
    public OrderStatus Status { get; set; }
    /// <summary>
    /// Null for orders placed under an anonymous IdentityReference, which have no customer record.
    /// </summary>
    public CustomerSummaryDto? Customer { get; set; }
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// Defaults to GBP, the same as the Order model.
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
    /// <summary>
    /// Each fulfilment step has a timestamp and, for accept, pack and dispatch, the name of the
    /// user who performed it. A null timestamp means the step has not happened.
    /// </summary>
    public DateTime? AcceptedAt { get; set; }
    public string? AcceptedByUser { get; set; }
    public DateTime? PackingStartedAt { get; set; }
    public string? PackedByUser { get; set; }
    public DateTime? DispatchedAt { get; set; }
    public string? DispatchedByUser { get; set; }
    public DateTime? ExpectedDeliveryDate { get; set; }
    public DateTime? ActualDeliveryDate { get; set; }
    public DateTime? OnHoldAt { get; set; }
    public string? OnHoldReason { get; set; }
    public List<OrderItemDto> Items { get; set; } = new();
    public List<CryptoPaymentDto> Payments { get; set; } = new();
}

public class OrderItemDto
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ProductMultiBuyId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string? ProductMultiBuyName { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// TotalPrice is stored per line rather than computed here from Quantity and UnitPrice.
    /// </summary>
    public decimal TotalPrice { get; set; }
}

public class CustomerSummaryDto
{
    public Guid Id { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string TelegramUsername { get; set; } = string.Empty;
    public int TotalOrders { get; set; }
    public decimal TotalSpent { get; set; }
    public string CustomerType { get; set; } = string.Empty;
    /// <summary>
    /// Included so that order pages can show the buyer's risk and block state without loading the
    /// full customer.
    /// </summary>
    public int RiskScore { get; set; }
    public DateTime LastActiveAt { get; set; }
    public bool IsBlocked { get; set; }
}

/// <summary>
/// The buyer is CustomerInfo (a chat-bot customer, found or created), else CustomerId, else the
/// anonymous IdentityReference.
/// </summary>
public class CreateOrderDto
{
    public CreateCustomerDto? CustomerInfo { get; set; }
    public Guid? CustomerId { get; set; }
    public string? IdentityReference { get; set; }
    public string ShippingName { get; set; } = string.Empty;
    public string ShippingAddress { get; set; } = string.Empty;
    public string ShippingCity { get; set; } = string.Empty;
    public string ShippingPostCode { get; set; } = string.Empty;
    public string ShippingCountry { get; set; } = string.Empty;
    public string? Notes { get; set; }
    /// <summary>
    /// At least the product ids and quantities are needed; prices are not sent by the caller.
    /// </summary>
    public List<CreateOrderItemDto> Items { get; set; } = new();
}

public class CreateOrderItemDto
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// Optional; set it when the line is bought as a multi-buy bundle instead of single units.
    /// </summary>
    public Guid? ProductMultiBuyId { get; set; }
    public int Quantity { get; set; }
}

/// <summary>
/// Posted by the admin Update Status form; TrackingNumber and Notes may be left null.
/// </summary>
public class UpdateOrderStatusDto
{
    public OrderStatus Status { get; set; }
    public string? TrackingNumber { get; set; }
    public string? Notes { get; set; }
}

public class AcceptOrderDto
{
    public string? Notes { get; set; }
}

public class StartPackingDto
{
    public string? Notes { get; set; }
}

public class DispatchOrderDto
{
    public string? TrackingNumber { get; set; }
    /// <summary>
    /// A plain int, so it is 0 when the caller omits it.
    /// </summary>
    public int EstimatedDeliveryDays { get; set; }
    public string? Notes { get; set; }
}

public class PutOnHoldDto
{
    public string? Reason { get; set; }
    public string? Notes { get; set; }
}

public class MarkDeliveredDto
{
    /// <summary>
    /// Nullable, so the caller may leave the delivery date unset.
    /// </summary>
    public DateTime? ActualDeliveryDate { get; set; }
    public string? Notes { get; set; }
}
