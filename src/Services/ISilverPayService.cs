using LittleShop.Enums;

namespace LittleShop.Services;

/// <summary>
/// Contract for cryptocurrency payment orders: creating orders, polling their status, checking
/// webhook signatures and reading exchange rates. Amounts going out are in GBP.
/// </summary>
public interface ISilverPayService
{
    /// <summary>
    /// Creates a new SilverPay order for cryptocurrency payment
    /// </summary>
    /// <param name="externalId">External order ID for tracking</param>
    /// <param name="amount">Order amount in GBP</param>
    /// <param name="currency">Target cryptocurrency</param>
    /// <param name="description">Order description</param>
    /// <param name="webhookUrl">Webhook notification URL</param>
    /// <returns>SilverPay order response</returns>
    Task<SilverPayOrderResponse?> CreateOrderAsync(string externalId, decimal amount, CryptoCurrency currency, string? description = null, string? webhookUrl = null);
    
    /// <summary>
    /// Gets order status from SilverPay
    /// </summary>
    /// <param name="orderId">SilverPay order ID</param>
    /// <returns>Order status response</returns>
    Task<SilverPayOrderResponse?> GetOrderStatusAsync(string orderId);
    
    /// <summary>
    /// Validates webhook signature for security
    /// </summary>
    /// <param name="payload">Webhook payload</param>
    /// <param name="signature">Received signature</param>
    /// <returns>True if signature is valid</returns>
    Task<bool> ValidateWebhookAsync(string payload, string signature);
    
    /// <summary>
    /// Gets supported cryptocurrencies and exchange rates
    /// </summary>
    /// <param name="cryptoCurrency">Cryptocurrency code</param>
    /// <param name="fiatCurrency">Fiat currency code (GBP)</param>
    /// <returns>Exchange rate information</returns>
    Task<decimal?> GetExchangeRateAsync(string cryptoCurrency, string fiatCurrency = "GBP");
    
    /// <summary>
    /// Gets list of supported cryptocurrencies from SilverPay
    /// </summary>
    /// <returns>List of supported crypto currency codes</returns>
    Task<List<string>> GetSupportedCurrenciesAsync();
}
