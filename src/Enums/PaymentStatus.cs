namespace LittleShop.Enums;

/// <summary>
/// States of a crypto payment, stored on CryptoPayment.Status.
/// </summary>
public enum PaymentStatus
{
    Pending,
    Paid,
    Completed,
    Expired
}
