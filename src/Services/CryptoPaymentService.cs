/*
 * Creates and tracks cryptocurrency payments for shop orders through SilverPAY, and applies
 * SilverPAY status reports to them. CreatePaymentAsync reuses any non-expired payment for the same
 * order and currency. Otherwise it asks SilverPAY for an address and amount under a newly
 * generated payment id and stores a Pending CryptoPayment that expires after 24 hours. Webhook
 * reports are matched by SilverPayOrderId. A Paid report, or a Completed one with at least three
 * confirmations, stamps the payment and marks the order paid once, and only that first transition
 * sends the admin and customer notifications after the save.
 */
using Microsoft.EntityFrameworkCore;
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Enums;
using LittleShop.Models;

namespace LittleShop.Services;

public class CryptoPaymentService : ICryptoPaymentService
{
    private readonly LittleShopContext _context;
    private readonly ISilverPayService _silverPayService;
    private readonly ILogger<CryptoPaymentService> _logger;
    private readonly IConfiguration _configuration;
    private readonly IPushNotificationService _pushNotificationService;
    private readonly ITeleBotMessagingService _teleBotMessagingService;

    public CryptoPaymentService(
        LittleShopContext context,
        ISilverPayService silverPayService,
        ILogger<CryptoPaymentService> logger,
        IConfiguration configuration,
        IPushNotificationService pushNotificationService,
        ITeleBotMessagingService teleBotMessagingService)
    {
        _context = context;
        _silverPayService = silverPayService;
        _logger = logger;
        _configuration = configuration;
        _pushNotificationService = pushNotificationService;
        _teleBotMessagingService = teleBotMessagingService;

        _logger.LogInformation("CryptoPaymentService initialized with SilverPAY");
    }

    public async Task<CryptoPaymentDto> CreatePaymentAsync(Guid orderId, CryptoCurrency currency)
    {
        // Items are loaded so the SilverPAY description can include the item count, while the
        // amount charged comes from order.TotalAmount.
        var order = await _context.Orders
            .Include(o => o.Items)
                .ThenInclude(oi => oi.Product)
            .FirstOrDefaultAsync(o => o.Id == orderId);

        if (order == null)
        {
            throw new ArgumentException("Order not found", nameof(orderId));
        }

        // Check if payment already exists
        var existingPayment = await _context.CryptoPayments
            .FirstOrDefaultAsync(cp => cp.OrderId == orderId && 
                                     cp.Currency == currency && 
                                     cp.Status != PaymentStatus.Expired);

        // Repeated calls for the same order and currency return the stored record without
        // contacting SilverPAY. An Expired payment doesn't match, so a fresh one is created once
        // the old one expires.
        if (existingPayment != null)
        {
            return MapToDto(existingPayment);
        }

        try
        {
            // Create SilverPAY order
            _logger.LogInformation("Creating SilverPAY order for {Currency}", currency);
            
            // The id is generated before the SilverPAY call and sent as its reference, so the
            // remote order and the local record carry the same identifier.
            var paymentId = Guid.NewGuid();
            // The webhook address is read from the configuration key SilverPay:DefaultWebhookUrl.
            var silverPayOrder = await _silverPayService.CreateOrderAsync(
                paymentId.ToString(),
                order.TotalAmount,
                currency,
                $"Order #{order.Id} - {order.Items.Count} items",
                _configuration["SilverPay:DefaultWebhookUrl"]
            );

            // Create CryptoPayment record
            var cryptoPayment = new CryptoPayment
            {
                Id = paymentId,
                OrderId = orderId,
                Currency = currency,
                WalletAddress = silverPayOrder.PaymentAddress,
                RequiredAmount = silverPayOrder.CryptoAmount ?? order.TotalAmount, // Use crypto amount or fallback
                PaidAmount = 0,
                Status = PaymentStatus.Pending,
                SilverPayOrderId = silverPayOrder.Id,
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddHours(24)
            };

            // If SilverPAY returned no CryptoAmount, RequiredAmount holds the order's fiat total
            // instead. The record is written only after the SilverPAY call has returned.
            _context.CryptoPayments.Add(cryptoPayment);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Created SilverPAY payment - Order: {OrderId}, Address: {Address}, Amount: {Amount} {Currency}",
                silverPayOrder.Id, cryptoPayment.WalletAddress, cryptoPayment.RequiredAmount, currency);

            return MapToDto(cryptoPayment);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create payment for order {OrderId}", orderId);
            // Failures from SilverPAY or the save are rethrown as InvalidOperationException with
            // the original as the inner exception. The order-not-found ArgumentException is thrown
            // before the try and is not wrapped.
            throw new InvalidOperationException($"Failed to create payment: {ex.Message}", ex);
        }
    }

    public async Task<IEnumerable<CryptoPaymentDto>> GetPaymentsByOrderAsync(Guid orderId)
    {
        // Payments come back newest first. An order with no payments yields an empty sequence, not
        // an error.
        var payments = await _context.CryptoPayments
            .Where(cp => cp.OrderId == orderId)
            .OrderByDescending(cp => cp.CreatedAt)
            .ToListAsync();

        return payments.Select(MapToDto);
    }

    public async Task<PaymentStatusDto> GetPaymentStatusAsync(Guid paymentId)
    {
        // FindAsync looks up by primary key and can return an already tracked entity without
        // querying the database.
        var payment = await _context.CryptoPayments.FindAsync(paymentId);
        if (payment == null)
        {
            throw new ArgumentException("Payment not found", nameof(paymentId));
        }

        return new PaymentStatusDto
        {
            PaymentId = payment.Id,
            Status = payment.Status,
            RequiredAmount = payment.RequiredAmount,
            PaidAmount = payment.PaidAmount,
            PaidAt = payment.PaidAt,
            ExpiresAt = payment.ExpiresAt
        };
    }

    /// <summary>
    /// Status, amount and hash from every report overwrite the stored values, including after the
    /// payment was marked paid. For example, Completed with 2 confirmations updates the status but
    /// does not mark anything paid.
    /// </summary>
    public async Task<bool> ProcessSilverPayWebhookAsync(string silverPayOrderId, PaymentStatus status, decimal amount, string transactionHash = null, int confirmations = 0)
    {
        var payment = await _context.CryptoPayments
            .FirstOrDefaultAsync(cp => cp.SilverPayOrderId == silverPayOrderId);

        if (payment == null)
        {
            _logger.LogWarning("Received SilverPAY webhook for unknown order {OrderId}", silverPayOrderId);
            return false;
        }

        // Update payment status
        payment.Status = status;
        payment.PaidAmount = amount;
        payment.TransactionHash = transactionHash;

        // Set timestamps based on status; only the first confirmation marks the order paid
        var orderPaid = false;
        if (status == PaymentStatus.Paid || (status == PaymentStatus.Completed && confirmations >= 3))
        {
            // ??= keeps the first paid time when later reports repeat Paid or Completed.
            payment.PaidAt ??= DateTime.UtcNow;
            
            // Update order status
            var order = await _context.Orders
                .Include(o => o.Customer)
                .FirstOrDefaultAsync(o => o.Id == payment.OrderId);
                
            // order.PaidAt == null makes the transition happen once. A second qualifying webhook
            // finds PaidAt already set, leaves orderPaid false, and so sends no duplicate
            // notifications.
            if (order != null && order.PaidAt == null)
            {
                // An order that is no longer pending, such as one on hold, keeps its status
                if (order.Status == OrderStatus.PendingPayment)
                    order.Status = OrderStatus.PaymentReceived;
                order.PaidAt = DateTime.UtcNow;
                orderPaid = true;
            }
        }

        // Changes are persisted before notifications are sent, so a notification problem cannot
        // undo the recorded payment.
        await _context.SaveChangesAsync();
        
        // Send notifications when this webhook marked the order paid
        if (orderPaid)
        {
            await SendPaymentConfirmedNotification(payment.OrderId, amount);
        }
        
        _logger.LogInformation("Processed SilverPAY webhook for order {OrderId}, status: {Status}, confirmations: {Confirmations}",
            silverPayOrderId, status, confirmations);
            
        return true;
    }
    
    // Legacy method for compatibility - delegates to SilverPAY. Its reports carry no confirmation
    // count and a Completed one is final, so it passes the three confirmations that need.
    public async Task<bool> ProcessPaymentWebhookAsync(string invoiceId, PaymentStatus status, decimal amount, string transactionHash = null)
    {
        return await ProcessSilverPayWebhookAsync(invoiceId, status, amount, transactionHash, 3);
    }


    /// <summary>
    /// Copies the entity's fields one for one, including BTCPayInvoiceId, which nothing else here
    /// sets.
    /// </summary>
    private static CryptoPaymentDto MapToDto(CryptoPayment payment)
    {
        return new CryptoPaymentDto
        {
            Id = payment.Id,
            OrderId = payment.OrderId,
            Currency = payment.Currency,
            WalletAddress = payment.WalletAddress,
            RequiredAmount = payment.RequiredAmount,
            PaidAmount = payment.PaidAmount,
            Status = payment.Status,
            BTCPayInvoiceId = payment.BTCPayInvoiceId,
            SilverPayOrderId = payment.SilverPayOrderId,
            TransactionHash = payment.TransactionHash,
            CreatedAt = payment.CreatedAt,
            PaidAt = payment.PaidAt,
            ExpiresAt = payment.ExpiresAt
        };
    }
    
    /// <summary>
    /// Errors from either notification are logged and swallowed, so the webhook still reports
    /// success. If the admin push throws, the customer message is not attempted.
    /// </summary>
    private async Task SendPaymentConfirmedNotification(Guid orderId, decimal amount)
    {
        try
        {
            var title = "💰 Payment Confirmed";
            // The id is shortened to the first 8 characters of its string form. The
            // webhook-reported amount is formatted to two decimals after a £ sign, so 12.5 becomes
            // £12.50.
            var message = $"Order #{orderId.ToString().Substring(0, 8)} payment of £{amount:F2} confirmed. Ready for acceptance.";
            
            // Send to admin
            await _pushNotificationService.SendOrderNotificationAsync(orderId, title, message);
            
            // Send to customer via TeleBot
            await _teleBotMessagingService.SendPaymentConfirmedAsync(orderId);
            
            _logger.LogInformation("Sent payment confirmation notifications for order {OrderId} (Admin + Customer)", orderId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send payment confirmation notification for order {OrderId}", orderId);
        }
    }
}
