using LittleShop.Enums;

namespace LittleShop.Services;

/// <summary>
/// Contract for order status messages sent to customers through the chat bots. Each send method
/// reports success as a bool rather than throwing, so a false result leaves the order unchanged and
/// callers decide whether to retry.
/// </summary>
public interface ITeleBotMessagingService
{
    /// <summary>
    /// Send order status update to the Telegram bot for the corresponding shop
    /// </summary>
    /// <param name="orderId">The order ID</param>
    /// <param name="newStatus">The new order status</param>
    /// <returns>True if message was sent successfully</returns>
    Task<bool> SendOrderStatusUpdateAsync(Guid orderId, OrderStatus newStatus);
    
    /// <summary>
    /// Send payment confirmation message
    /// </summary>
    /// <param name="orderId">The order ID</param>
    /// <returns>True if message was sent successfully</returns>
    Task<bool> SendPaymentConfirmedAsync(Guid orderId);
    
    /// <summary>
    /// Send order accepted message
    /// </summary>
    /// <param name="orderId">The order ID</param>
    /// <returns>True if message was sent successfully</returns>
    Task<bool> SendOrderAcceptedAsync(Guid orderId);
    
    /// <summary>
    /// Send order packing message
    /// </summary>
    /// <param name="orderId">The order ID</param>
    /// <returns>True if message was sent successfully</returns>
    Task<bool> SendOrderPackingAsync(Guid orderId);
    
    /// <summary>
    /// Send order dispatched message
    /// </summary>
    /// <param name="orderId">The order ID</param>
    /// <param name="trackingNumber">Optional tracking number</param>
    /// <returns>True if message was sent successfully</returns>
    Task<bool> SendOrderDispatchedAsync(Guid orderId, string? trackingNumber = null);
    
    /// <summary>
    /// Send order delivered message
    /// </summary>
    /// <param name="orderId">The order ID</param>
    /// <returns>True if message was sent successfully</returns>
    Task<bool> SendOrderDeliveredAsync(Guid orderId);
    
    /// <summary>
    /// Send order on hold message
    /// </summary>
    /// <param name="orderId">The order ID</param>
    /// <param name="reason">Optional reason for hold</param>
    /// <returns>True if message was sent successfully</returns>
    Task<bool> SendOrderOnHoldAsync(Guid orderId, string? reason = null);
    
    /// <summary>
    /// Send test message to a specific customer
    /// </summary>
    /// <param name="customerId">The customer ID</param>
    /// <param name="message">The message to send</param>
    /// <returns>True if message was sent successfully</returns>
    Task<bool> SendTestMessageAsync(Guid customerId, string message);
    
    /// <summary>
    /// Check if messaging service is available
    /// </summary>
    /// <returns>True if service is available</returns>
    Task<bool> IsAvailableAsync();
}
