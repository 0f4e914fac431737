/*
 * Exposes admin-only HTTP endpoints under api/silverpay-test that call ISilverPayService directly:
 * a connection check, test order creation, an order status lookup and an exchange rate lookup.
 * Each action calls the service and reshapes its result into an anonymous JSON object. Any
 * exception is logged and returned as a 500 response carrying the exception message. Configuration
 * is read on every request rather than cached in the controller. Only order creation checks
 * PaymentProvider:UseSilverPay; the other actions run whether or not that flag is set.
 */
using LittleShop.Services;
using LittleShop.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LittleShop.Controllers;

/// <summary>
/// Test controller for SilverPAY integration, for admins with a Bearer token
/// </summary>
[ApiController]
[Route("api/silverpay-test")]
[Authorize(AuthenticationSchemes = "Bearer", Policy = "AdminOnly")]
public class SilverPayTestController : ControllerBase
{
    private readonly ISilverPayService _silverPayService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SilverPayTestController> _logger;

    public SilverPayTestController(
        ISilverPayService silverPayService,
        IConfiguration configuration,
        ILogger<SilverPayTestController> logger)
    {
        _silverPayService = silverPayService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Test SilverPAY connection and configuration
    /// </summary>
    [HttpGet("connection")]
    public async Task<IActionResult> TestConnection()
    {
        try
        {
            var baseUrl = _configuration["SilverPay:BaseUrl"];
            // The response reports only whether an API key is present, so the key itself never
            // appears in it.
            var hasApiKey = !string.IsNullOrEmpty(_configuration["SilverPay:ApiKey"]);
            var useSilverPay = _configuration.GetValue<bool>("PaymentProvider:UseSilverPay");

            // Try to get exchange rate as a connection test
            decimal? rate = null;
            string? error = null;

            // The inner try keeps a failed rate lookup from reaching the outer catch, so an
            // unreachable service still returns 200 with Connection "Failed" and the exception
            // message in Error. A null rate without an exception also reads as "Failed", with
            // Error left null.
            try
            {
                rate = await _silverPayService.GetExchangeRateAsync("BTC", "GBP");
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return Ok(new
            {
                Service = "SilverPAY",
                Enabled = useSilverPay,
                BaseUrl = baseUrl,
                HasApiKey = hasApiKey,
                Connection = rate.HasValue ? "Success" : "Failed",
                ExchangeRate = rate,
                Error = error,
                TestTime = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error testing SilverPAY connection");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Create a test order
    /// </summary>
    [HttpPost("create-order")]
    public async Task<IActionResult> TestCreateOrder([FromBody] TestOrderRequest request)
    {
        try
        {
            var useSilverPay = _configuration.GetValue<bool>("PaymentProvider:UseSilverPay");

            // Returns 400 before any service call, so no order is created while the flag is false
            // or absent, since GetValue<bool> yields false for a missing key.
            if (!useSilverPay)
            {
                return BadRequest(new { error = "SilverPAY is not enabled. Set PaymentProvider:UseSilverPay to true in configuration." });
            }

            // When no external ID is supplied, one is generated as "TEST-" followed by the GUID in
            // N format, which is 32 hex digits without hyphens.
            var order = await _silverPayService.CreateOrderAsync(
                externalId: request.ExternalId ?? $"TEST-{Guid.NewGuid():N}",
                amount: request.Amount,
                currency: request.Currency,
                description: $"Test order - {request.Amount} GBP in {request.Currency}",
                webhookUrl: request.WebhookUrl);

            _logger.LogInformation("Created test SilverPAY order: {OrderId}", order.Id);

            // The instructions text falls back to order.Amount when CryptoAmount is null.
            return Ok(new
            {
                success = true,
                orderId = order.Id,
                externalId = order.ExternalId,
                amount = order.Amount,
                currency = order.Currency,
                paymentAddress = order.PaymentAddress,
                cryptoAmount = order.CryptoAmount,
                status = order.Status,
                expiresAt = order.ExpiresAt,
                instructions = $"Send {order.CryptoAmount ?? order.Amount} {order.Currency} to {order.PaymentAddress}"
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating test SilverPAY order");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get order status
    /// </summary>
    [HttpGet("order/{orderId}")]
    public async Task<IActionResult> GetOrderStatus(string orderId)
    {
        try
        {
            var order = await _silverPayService.GetOrderStatusAsync(orderId);

            // A null from the service is treated as an unknown order and returned as 404 rather
            // than 500.
            if (order == null)
            {
                return NotFound(new { error = $"Order {orderId} not found" });
            }

            return Ok(new
            {
                id = order.Id,
                externalId = order.ExternalId,
                amount = order.Amount,
                currency = order.Currency,
                paymentAddress = order.PaymentAddress,
                cryptoAmount = order.CryptoAmount,
                status = order.Status,
                createdAt = order.CreatedAt,
                expiresAt = order.ExpiresAt,
                paidAt = order.PaidAt,
                transactionHash = order.TransactionHash,
                confirmations = order.Confirmations,
                paymentDetails = order.PaymentDetails
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting SilverPAY order status");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get exchange rate
    /// </summary>
    [HttpGet("exchange-rate")]
    public async Task<IActionResult> GetExchangeRate(
        [FromQuery] string crypto = "BTC",
        [FromQuery] string fiat = "GBP")
    {
        try
        {
            // Both codes are upper-cased before the call and again in the response, so a query of
            // btc and gbp is looked up and echoed as BTC and GBP. A null rate becomes a 404. The
            // display string rounds to two decimals, so a rate of 50000.456 shows as "1 BTC =
            // 50000.46 GBP".
            var rate = await _silverPayService.GetExchangeRateAsync(crypto.ToUpper(), fiat.ToUpper());

            if (!rate.HasValue)
            {
                return NotFound(new { error = $"Exchange rate not available for {crypto}/{fiat}" });
            }

            return Ok(new
            {
                crypto = crypto.ToUpper(),
                fiat = fiat.ToUpper(),
                rate = rate.Value,
                display = $"1 {crypto.ToUpper()} = {rate.Value:F2} {fiat.ToUpper()}",
                timestamp = DateTime.UtcNow
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting exchange rate");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Body for create-order. Amount defaults to 10.00 when omitted, Currency takes the
    /// CryptoCurrency default value, and ExternalId and WebhookUrl may be null.
    /// </summary>
    public class TestOrderRequest
    {
        public string? ExternalId { get; set; }
        public decimal Amount { get; set; } = 10.00m;
        public CryptoCurrency Currency { get; set; }
        public string? WebhookUrl { get; set; }
    }
}
