namespace LittleShop.Enums;

/// <summary>
/// The numbers are the values that the order details form posts.
/// </summary>
public enum OrderStatus
{
    PendingPayment = 0,
    PaymentReceived = 1,
    Accepted = 2,
    Packing = 3,
    Dispatched = 4,
    Delivered = 5,
    Processing = 6,
    Shipped = 7,
    OnHold = 10,
    Cancelled = 11,
    Refunded = 12
}
