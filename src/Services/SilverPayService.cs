/*
 * Talks to the SilverPAY payment gateway over HTTP: it creates payment orders, reads order status,
 * exchange rates and supported currencies, and checks webhook signatures. Connection settings come
 * from the settings service first and from application configuration second, and
 * ConfigureHttpClientAsync copies them onto the injected HttpClient at the start of each outbound
 * call, so a changed base URL or API key applies to the next request. The client's base address
 * and default headers are therefore shared, mutable state. CreateOrderAsync reports failures by
 * throwing, while the other calls turn failures into null, false or a fallback list.
 */
using LittleShop.Enums;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LittleShop.Services;

public class SilverPayService : ISilverPayService
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SilverPayService> _logger;
    /// <summary>
    /// Used to open a short-lived scope whenever the settings service is needed, so that service is
    /// resolved fresh on each use instead of being held by this instance.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public SilverPayService(
        HttpClient httpClient, 
        IConfiguration configuration,
        IServiceProvider serviceProvider,
        ILogger<SilverPayService> logger)
    {
        _httpClient = httpClient;
        _configuration = configuration;
        _serviceProvider = serviceProvider;
        _logger = logger;

        // Added once per instance and never removed, unlike X-API-Key, so it goes out with every
        // request.
        _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
    }

    /// <summary>
    /// Each value comes from the settings service and, when that gives null or an empty string,
    /// from the matching SilverPay configuration key. Only the base URL is required and throws
    /// InvalidOperationException when both sources lack it; a missing API key or webhook secret
    /// comes back as an empty string, never null.
    /// </summary>
    private async Task<(string baseUrl, string apiKey, string webhookSecret)> GetSettingsAsync()
    {
        using var scope = _serviceProvider.CreateScope();
        var settingsService = scope.ServiceProvider.GetRequiredService<ISystemSettingsService>();
        
        var baseUrl = await settingsService.GetSettingAsync("SilverPay.BaseUrl");
        var apiKey = await settingsService.GetSettingAsync("SilverPay.ApiKey");
        var webhookSecret = await settingsService.GetSettingAsync("SilverPay.WebhookSecret");
        
        // Fall back to configuration if database settings not found
        if (string.IsNullOrEmpty(baseUrl))
            baseUrl = _configuration["SilverPay:BaseUrl"];
        if (string.IsNullOrEmpty(apiKey))
            apiKey = _configuration["SilverPay:ApiKey"];
        if (string.IsNullOrEmpty(webhookSecret))
            webhookSecret = _configuration["SilverPay:WebhookSecret"];
            
        if (string.IsNullOrEmpty(baseUrl))
            throw new InvalidOperationException("SilverPay base URL not configured. Please configure it in the System Settings.");
        
        return (baseUrl, apiKey ?? "", webhookSecret ?? "");
    }

    private async Task ConfigureHttpClientAsync()
    {
        // The webhook secret is not needed for outbound requests; this call also throws when no
        // base URL is configured, which aborts the request before anything is sent.
        var (baseUrl, apiKey, _) = await GetSettingsAsync();
        
        // Update base URL if it changed. Compared as a Uri, since BaseAddress reads back with a
        // trailing slash and a client that has sent a request refuses a new BaseAddress.
        if (_httpClient.BaseAddress != new Uri(baseUrl))
        {
            _httpClient.BaseAddress = new Uri(baseUrl);
            _logger.LogInformation("Updated SilverPay base URL to {BaseUrl}", baseUrl);
        }
        
        // Update API key header
        _httpClient.DefaultRequestHeaders.Remove("X-API-Key");
        // After the Remove above, an empty key leaves requests with no X-API-Key header, and a
        // changed key replaces the old one rather than adding a second value.
        if (!string.IsNullOrEmpty(apiKey))
        {
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", apiKey);
        }
    }

    /// <summary>
    /// The amount is always sent as GBP with the chosen coin as the target currency and a fixed
    /// 24-hour expiry. Non-success responses, a body that cannot be read as an order, and network
    /// errors all throw, so callers must catch.
    /// </summary>
    public async Task<SilverPayOrderResponse> CreateOrderAsync(
        string externalId, 
        decimal amount, 
        CryptoCurrency currency, 
        string? description = null, 
        string? webhookUrl = null)
    {
        try
        {
            await ConfigureHttpClientAsync();
            
            var currencyCode = GetSilverPayCurrency(currency);
            
            // Get default webhook URL from settings if not provided
            using var scope = _serviceProvider.CreateScope();
            var settingsService = scope.ServiceProvider.GetRequiredService<ISystemSettingsService>();
            var defaultWebhookUrl = await settingsService.GetSettingAsync("SilverPay.DefaultWebhookUrl");
            // The argument wins, then the stored setting, then configuration; ?? only skips null,
            // so an empty stored setting is passed on as it is.
            var finalWebhookUrl = webhookUrl ?? defaultWebhookUrl ?? _configuration["SilverPay:DefaultWebhookUrl"];
            
            var orderRequest = new
            {
                shop_order_id = externalId,
                amount = amount,
                currency = "GBP", // Base fiat currency
                crypto_currency = currencyCode, // Target crypto
                webhook_url = finalWebhookUrl,
                expiry_hours = 24
            };

            // The anonymous type's names are already snake_case, so SnakeCaseLower leaves them
            // unchanged; the ignore condition drops any null value, such as a webhook URL that
            // none of the three sources supplied.
            var json = JsonSerializer.Serialize(orderRequest, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            _logger.LogInformation("Creating SilverPAY order - External ID: {ExternalId}, Amount: {Amount} GBP, Currency: {Currency}", 
                externalId, amount, currencyCode);
            _logger.LogInformation("SilverPAY request body: {RequestBody}", json);

            // On timeout PostAsync throws an OperationCanceledException rather than
            // HttpRequestException, so it reaches the general catch below and is logged and
            // rethrown unchanged.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)); // 10 second timeout
            var response = await _httpClient.PostAsync("/api/v1/orders", content, cts.Token);
            
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError("Failed to create SilverPAY order. Status: {Status}, Error: {Error}", 
                    response.StatusCode, errorContent);
                
                // Handle specific HTTP status codes
                if ((int)response.StatusCode >= 500)
                {
                    // This HttpRequestException is caught by the handler below and rewrapped, so a
                    // 5xx reaches callers as InvalidOperationException with this exception as
                    // InnerException, while a 4xx is thrown from the next line and passes through
                    // the general handler unchanged.
                    throw new HttpRequestException($"SilverPAY server error: {response.StatusCode}", null, response.StatusCode);
                }
                
                throw new InvalidOperationException($"Failed to create SilverPAY order: {response.StatusCode}");
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            // The JsonPropertyName attributes on SilverPayApiResponse take precedence over the
            // naming policy; a body that is the JSON literal null deserializes to null and is
            // rejected by the next check.
            var silverPayResponse = JsonSerializer.Deserialize<SilverPayApiResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            });

            if (silverPayResponse == null)
                throw new InvalidOperationException("Invalid response from SilverPAY");

            _logger.LogInformation("✅ Created SilverPAY order {OrderId} for External ID {ExternalId} - Amount: {Amount} GBP, Currency: {Currency}, Address: {Address}", 
                silverPayResponse.Id, externalId, amount, currencyCode, silverPayResponse.PaymentAddress);

            return MapToOrderResponse(silverPayResponse);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Network error creating SilverPAY order");
            throw new InvalidOperationException("Network error contacting SilverPAY", ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Failed to create SilverPAY order - External ID: {ExternalId}, Amount: {Amount} GBP", 
                externalId, amount);
            throw;
        }
    }

    /// <summary>
    /// Every failure becomes null: a 404, any other non-success status, a null body or any thrown
    /// exception, so callers cannot tell an unknown order from an outage except through the logs.
    /// </summary>
    public async Task<SilverPayOrderResponse?> GetOrderStatusAsync(string orderId)
    {
        try
        {
            await ConfigureHttpClientAsync();
            
            var response = await _httpClient.GetAsync($"/api/v1/orders/{orderId}");
            
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return null;
            }
            
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to get SilverPAY order status. Status: {Status}", response.StatusCode);
                return null;
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var silverPayResponse = JsonSerializer.Deserialize<SilverPayApiResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
            });

            return silverPayResponse != null ? MapToOrderResponse(silverPayResponse) : null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting SilverPAY order status for {OrderId}", orderId);
            return null;
        }
    }

    /// <summary>
    /// The expected signature is the lowercase hex HMAC-SHA256 of the UTF-8 payload keyed with the
    /// UTF-8 secret. Any exception, including GetSettingsAsync throwing because no base URL is
    /// configured or a null signature, is caught and treated as an invalid signature.
    /// </summary>
    public async Task<bool> ValidateWebhookAsync(string payload, string signature)
    {
        try
        {
            var (_, _, webhookSecret) = await GetSettingsAsync();
            
            if (string.IsNullOrEmpty(webhookSecret))
            {
                _logger.LogWarning("Webhook secret not configured, rejecting webhook");
                return false; // Webhooks cannot be verified without a secret
            }

            // Validate HMAC-SHA256 signature
            var secretBytes = Encoding.UTF8.GetBytes(webhookSecret);
            var payloadBytes = Encoding.UTF8.GetBytes(payload);
            
            using var hmac = new System.Security.Cryptography.HMACSHA256(secretBytes);
            var computedHash = hmac.ComputeHash(payloadBytes);
            var computedSignature = Convert.ToHexString(computedHash).ToLowerInvariant();
            
            // Expected signature format: "sha256=<hash>"
            var expectedSignature = signature.Replace("sha256=", "").ToLowerInvariant();
            
            // Replace strips every occurrence of the prefix, so both sha256=ab12 and a bare ab12
            // are accepted, and the comparison ignores case, so uppercase hex from the sender also
            // matches.
            return computedSignature.Equals(expectedSignature, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating webhook signature");
            return false;
        }
    }

    /// <summary>
    /// Returns null on a non-success status or any exception. A body without a rate field still
    /// deserializes and yields 0, while a rate sent as a JSON string instead of a number makes the
    /// deserializer throw, which is caught and gives null.
    /// </summary>
    public async Task<decimal?> GetExchangeRateAsync(string cryptoCurrency, string fiatCurrency = "GBP")
    {
        try
        {
            await ConfigureHttpClientAsync();
            
            var response = await _httpClient.GetAsync($"/api/v1/exchange-rates?crypto={cryptoCurrency}&fiat={fiatCurrency}");
            
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var exchangeRate = JsonSerializer.Deserialize<ExchangeRateResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return exchangeRate?.Rate;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting exchange rate for {Crypto}/{Fiat}", cryptoCurrency, fiatCurrency);
            return null;
        }
    }

    /// <summary>
    /// A non-success status gives the four-code list, while a null body or any exception, including
    /// a body that is not a JSON array of strings, gives BTC alone.
    /// </summary>
    public async Task<List<string>> GetSupportedCurrenciesAsync()
    {
        try
        {
            await ConfigureHttpClientAsync();
            
            var response = await _httpClient.GetAsync("/api/v1/currencies");
            
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to get supported currencies from SilverPAY. Status: {Status}", response.StatusCode);
                return new List<string> { "BTC", "ETH", "USDT", "LTC" }; // Default fallback
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var currencies = JsonSerializer.Deserialize<List<string>>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            return currencies ?? new List<string> { "BTC" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting supported currencies from SilverPAY");
            return new List<string> { "BTC" }; // Default fallback
        }
    }

    /// <summary>
    /// Each mapped member is sent under its own name; any unmapped value is sent as BTC.
    /// </summary>
    private static string GetSilverPayCurrency(CryptoCurrency currency)
    {
        return currency switch
        {
            CryptoCurrency.BTC => "BTC",
            CryptoCurrency.XMR => "XMR", 
            CryptoCurrency.USDT => "USDT",
            CryptoCurrency.LTC => "LTC",
            CryptoCurrency.ETH => "ETH",
            CryptoCurrency.ZEC => "ZEC",
            CryptoCurrency.DASH => "DASH",
            CryptoCurrency.DOGE => "DOGE",
            _ => "BTC"
        };
    }

    /// <summary>
    /// Only the parsed Amount and CryptoAmount are copied, so an unparsable amount reaches callers
    /// as 0 and an unparsable crypto amount as null.
    /// </summary>
    private static SilverPayOrderResponse MapToOrderResponse(SilverPayApiResponse apiResponse)
    {
        return new SilverPayOrderResponse
        {
            Id = apiResponse.Id,
            ExternalId = apiResponse.ExternalId,
            Amount = apiResponse.Amount,
            Currency = apiResponse.Currency,
            PaymentAddress = apiResponse.PaymentAddress,
            Status = apiResponse.Status,
            CreatedAt = apiResponse.CreatedAt,
            ExpiresAt = apiResponse.ExpiresAt,
            PaidAt = apiResponse.PaidAt,
            PaymentDetails = apiResponse.PaymentDetails,
            CryptoAmount = apiResponse.CryptoAmount,
            TransactionHash = apiResponse.TransactionHash,
            Confirmations = apiResponse.Confirmations
        };
    }

    /// <summary>
    /// The gateway sends "amount" and "crypto_amount" as strings. The computed properties parse
    /// them with the invariant culture, and JsonIgnore keeps them out of serialization.
    /// </summary>
    private class SilverPayApiResponse
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;
        
        [JsonPropertyName("external_id")]
        public string ExternalId { get; set; } = string.Empty;
        
        [JsonPropertyName("amount")]
        public string AmountString { get; set; } = string.Empty;
        
        /// <summary>
        /// NumberStyles.Number accepts a sign, a decimal point and thousands separators but no
        /// exponent, so 1,234.50 parses to 1234.50 while 1e-3 or an empty string gives 0.
        /// </summary>
        [JsonIgnore]
        public decimal Amount => decimal.TryParse(AmountString, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : 0m;
        
        [JsonPropertyName("currency")]
        public string Currency { get; set; } = string.Empty;
        
        [JsonPropertyName("payment_address")]
        public string PaymentAddress { get; set; } = string.Empty;
        
        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;
        
        /// <summary>
        /// A missing created_at leaves DateTime.MinValue, while a JSON null here or in expires_at
        /// makes deserialization throw because the type is not nullable.
        /// </summary>
        [JsonPropertyName("created_at")]
        public DateTime CreatedAt { get; set; }
        
        [JsonPropertyName("expires_at")]
        public DateTime ExpiresAt { get; set; }
        
        [JsonPropertyName("paid_at")]
        public DateTime? PaidAt { get; set; }
        
        /// <summary>
        /// Values typed as object are filled by System.Text.Json with JsonElement instances, not
        /// plain strings or numbers.
        /// </summary>
        [JsonPropertyName("payment_details")]
        public Dictionary<string, object>? PaymentDetails { get; set; }
        
        [JsonPropertyName("crypto_amount")]
        public string? CryptoAmountString { get; set; }
        
        [JsonIgnore]
        public decimal? CryptoAmount => decimal.TryParse(CryptoAmountString, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : null;
        
        [JsonPropertyName("tx_hash")]
        public string? TransactionHash { get; set; }
        
        [JsonPropertyName("confirmations")]
        public int? Confirmations { get; set; }
    }

    private class ExchangeRateResponse
    {
        [JsonPropertyName("crypto")]
        public string Crypto { get; set; } = string.Empty;
        
        [JsonPropertyName("fiat")]
        public string Fiat { get; set; } = string.Empty;
        
        [JsonPropertyName("rate")]
        public decimal Rate { get; set; }
        
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; }
    }
}
