using LittleShop.DTOs;
using LittleShop.Enums;

namespace LittleShop.Services;

/// <summary>
/// Contract for crypto payments of orders through the payment gateway.
/// </summary>
public interface ICryptoPaymentService
{
    Task<CryptoPaymentDto> CreatePaymentAsync(Guid orderId, CryptoCurrency currency);
    Task<IEnumerable<CryptoPaymentDto>> GetPaymentsByOrderAsync(Guid orderId);
    Task<PaymentStatusDto> GetPaymentStatusAsync(Guid paymentId);
    Task<bool> ProcessSilverPayWebhookAsync(string silverPayOrderId, PaymentStatus status, decimal amount, string? transactionHash = null, int confirmations = 0);
    Task<bool> ProcessPaymentWebhookAsync(string invoiceId, PaymentStatus status, decimal amount, string? transactionHash = null);
}
