/*
 * Sends customer-facing order notifications to the customer's Telegram user through a separate
 * TeleBot HTTP API, whose base URL and key come from configuration. Each public send method loads
 * the order with its customer, builds a Markdown message and hands it to SendTeleBotMessageAsync.
 * That method first calls IsAvailableAsync, which probes the API's health endpoint, and then posts
 * the message. Every path reports failure as false rather than throwing, including a missing
 * order, a missing customer, missing configuration, an HTTP error and an exception.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using LittleShop.Data;
using LittleShop.Enums;
using LittleShop.Models;

namespace LittleShop.Services
{
    public class TeleBotMessagingService : ITeleBotMessagingService
    {
        private readonly LittleShopContext _context;
        private readonly IConfiguration _configuration;
        private readonly ILogger<TeleBotMessagingService> _logger;
        private readonly HttpClient _httpClient;
        private readonly string? _teleBotApiUrl;
        private readonly string? _teleBotApiKey;

        public TeleBotMessagingService(
            LittleShopContext context,
            IConfiguration configuration,
            ILogger<TeleBotMessagingService> logger,
            HttpClient httpClient)
        {
            _context = context;
            _configuration = configuration;
            _logger = logger;
            _httpClient = httpClient;
            
            // Either value may be null when the key is absent. IsAvailableAsync then returns
            // false, so every send is skipped without any network call.
            _teleBotApiUrl = _configuration["TeleBot:ApiUrl"];
            _teleBotApiKey = _configuration["TeleBot:ApiKey"];
        }

        public async Task<bool> SendOrderStatusUpdateAsync(Guid orderId, OrderStatus newStatus)
        {
            // Only these six statuses produce a message; any other status returns false without
            // touching the database. Dispatched and OnHold are sent with no tracking number or
            // reason.
            return newStatus switch
            {
                OrderStatus.PaymentReceived => await SendPaymentConfirmedAsync(orderId),
                OrderStatus.Accepted => await SendOrderAcceptedAsync(orderId),
                OrderStatus.Packing => await SendOrderPackingAsync(orderId),
                OrderStatus.Dispatched => await SendOrderDispatchedAsync(orderId),
                OrderStatus.Delivered => await SendOrderDeliveredAsync(orderId),
                OrderStatus.OnHold => await SendOrderOnHoldAsync(orderId),
                _ => false
            };
        }

        public async Task<bool> SendPaymentConfirmedAsync(Guid orderId)
        {
            var order = await GetOrderWithCustomerAsync(orderId);
            // A missing order and an order without a loaded customer both end here with false, so
            // callers cannot tell the two cases apart.
            if (order?.Customer == null) return false;

            // The short id is the first 8 characters of the default Guid text, which is the block
            // before the first hyphen: 3f2a9c1e-0b4d-… becomes #3f2a9c1e. F2 renders a total of
            // 12.5 as £12.50.
            var message = $"💰 *Payment Confirmed!*\n\n" +
                         $"Your order #{orderId.ToString().Substring(0, 8)} has been paid successfully. " +
                         $"We'll start processing it shortly.\n\n" +
                         $"📦 Total: £{order.TotalAmount:F2}\n" +
                         $"⏱️ Expected processing: Within 24 hours";

            return await SendTeleBotMessageAsync(order.Customer.TelegramUserId, message);
        }

        public async Task<bool> SendOrderAcceptedAsync(Guid orderId)
        {
            var order = await GetOrderWithCustomerAsync(orderId);
            if (order?.Customer == null) return false;

            var message = $"✅ *Order Accepted!*\n\n" +
                         $"Great news! Your order #{orderId.ToString().Substring(0, 8)} has been accepted " +
                         $"and is being prepared for packing.\n\n" +
                         $"⏱️ Expected packing: Within 24 hours\n" +
                         $"🚚 We'll notify you when it's dispatched";

            return await SendTeleBotMessageAsync(order.Customer.TelegramUserId, message);
        }

        public async Task<bool> SendOrderPackingAsync(Guid orderId)
        {
            var order = await GetOrderWithCustomerAsync(orderId);
            if (order?.Customer == null) return false;

            var message = $"📦 *Being Packed!*\n\n" +
                         $"Your order #{orderId.ToString().Substring(0, 8)} is currently being packed with care.\n\n" +
                         $"🚚 We'll send tracking details once dispatched.\n" +
                         $"⏱️ Expected dispatch: Later today";

            return await SendTeleBotMessageAsync(order.Customer.TelegramUserId, message);
        }

        public async Task<bool> SendOrderDispatchedAsync(Guid orderId, string? trackingNumber = null)
        {
            var order = await GetOrderWithCustomerAsync(orderId);
            if (order?.Customer == null) return false;

            // Null and empty tracking numbers both drop the whole tracking line. A real number is
            // wrapped in backticks so Markdown shows it as code.
            var trackingInfo = !string.IsNullOrEmpty(trackingNumber) 
                ? $"📍 Tracking: `{trackingNumber}`\n" 
                : "";

            var message = $"🚚 *Order Dispatched!*\n\n" +
                         $"Your order #{orderId.ToString().Substring(0, 8)} is on its way!\n\n{trackingInfo}" +
                         $"⏱️ Estimated delivery: 1-3 working days\n" +
                         $"📍 Track your package for real-time updates";

            return await SendTeleBotMessageAsync(order.Customer.TelegramUserId, message);
        }

        public async Task<bool> SendOrderDeliveredAsync(Guid orderId)
        {
            var order = await GetOrderWithCustomerAsync(orderId);
            if (order?.Customer == null) return false;

            var message = $"🎉 *Order Delivered!*\n\n" +
                         $"Your order #{orderId.ToString().Substring(0, 8)} has been delivered successfully!\n\n" +
                         $"⭐ Please consider leaving a review using the /review command.\n" +
                         $"🛒 Thank you for choosing us for your order!";

            return await SendTeleBotMessageAsync(order.Customer.TelegramUserId, message);
        }

        public async Task<bool> SendOrderOnHoldAsync(Guid orderId, string? reason = null)
        {
            var order = await GetOrderWithCustomerAsync(orderId);
            if (order?.Customer == null) return false;

            // The reason is inserted as-is into a Markdown message, so any asterisks or
            // underscores in it are read as formatting.
            var reasonText = !string.IsNullOrEmpty(reason) ? $"\n\n📝 Reason: {reason}" : "";

            var message = $"⏸️ *Order On Hold*\n\n" +
                         $"Your order #{orderId.ToString().Substring(0, 8)} has been temporarily put on hold.{reasonText}\n\n" +
                         $"💬 Please contact support if you have any questions.\n" +
                         $"⏱️ We'll resolve this as quickly as possible";

            return await SendTeleBotMessageAsync(order.Customer.TelegramUserId, message);
        }

        public async Task<bool> SendTestMessageAsync(Guid customerId, string message)
        {
            // Looks the customer up by primary key instead of going through an order, so any
            // customer can be sent a free-form test text.
            var customer = await _context.Customers.FindAsync(customerId);
            if (customer == null) return false;

            var testMessage = $"🧪 *Test Message*\n\n{message}";
            return await SendTeleBotMessageAsync(customer.TelegramUserId, testMessage);
        }

        public async Task<bool> IsAvailableAsync()
        {
            // Both the URL and the key must be non-empty, even though the health probe itself
            // sends no key.
            if (string.IsNullOrEmpty(_teleBotApiUrl) || string.IsNullOrEmpty(_teleBotApiKey))
                return false;

            try
            {
                var response = await _httpClient.GetAsync($"{_teleBotApiUrl}/health");
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // A network failure or timeout counts as unavailable instead of propagating.
                return false;
            }
        }

        private async Task<Order?> GetOrderWithCustomerAsync(Guid orderId)
        {
            // Include loads the customer in the same query; without it order.Customer would be
            // null and every notification would return false.
            return await _context.Orders
                .Include(o => o.Customer)
                .FirstOrDefaultAsync(o => o.Id == orderId);
        }

        private async Task<bool> SendTeleBotMessageAsync(long telegramUserId, string message)
        {
            // Every send performs this health request first, so one notification costs two HTTP
            // round trips.
            if (!await IsAvailableAsync())
            {
                _logger.LogWarning("TeleBot API not available, skipping message to user {UserId}", telegramUserId);
                return false;
            }

            try
            {
                // With default options, System.Text.Json keeps these property names as written, so
                // the body is sent with PascalCase ChatId, Text and ParseMode.
                var messageData = new
                {
                    ChatId = telegramUserId,
                    Text = message,
                    ParseMode = "Markdown"
                };

                var json = JsonSerializer.Serialize(messageData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // The headers are cleared and reset on the injected HttpClient itself, so they
                // apply to every request later sent through that instance, not just this post.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("X-API-Key", _teleBotApiKey);

                var response = await _httpClient.PostAsync($"{_teleBotApiUrl}/api/messages/send", content);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("Successfully sent TeleBot message to user {UserId}", telegramUserId);
                    return true;
                }
                else
                {
                    // The response body is read only on failure so that the API's error text ends
                    // up in the log.
                    var errorResponse = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning("Failed to send TeleBot message to user {UserId}: {StatusCode} - {Response}", 
                        telegramUserId, response.StatusCode, errorResponse);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending TeleBot message to user {UserId}", telegramUserId);
                return false;
            }
        }
    }
}
