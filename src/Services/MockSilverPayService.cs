/*
 * Simulates a crypto payment gateway entirely in memory, with no network calls except optional
 * outgoing webhooks. CreateOrderAsync converts a GBP amount to a coin amount, invents a payment
 * address, stores the order, and starts a background task that marks it confirmed five seconds
 * later. That confirmation can POST a webhook whose JSON fields match what ParseWebhookAsync reads
 * back. GetOrderStatusAsync reports the stored order as pending or confirmed, depending on whether
 * that delay has passed.
 */
using System.Text;
using System.Text.Json;
using LittleShop.Enums;

namespace LittleShop.Services;

public class MockSilverPayService : ISilverPayService
{
    private readonly ILogger<MockSilverPayService> _logger;
    /// <summary>
    /// Keyed by the generated GUID string returned as Id, not by ExternalId, so status lookups must
    /// use the id from CreateOrderAsync. Orders exist only in this instance's memory.
    /// </summary>
    private readonly Dictionary<string, MockOrder> _orders = new();
    /// <summary>
    /// Shared by GenerateRandomString and GenerateRandomHex for every address and transaction hash.
    /// </summary>
    private readonly Random _random = new();

    public MockSilverPayService(ILogger<MockSilverPayService> logger)
    {
        _logger = logger;
        // Logged each time an instance is constructed, so the number of warnings shows how many
        // instances were created.
        _logger.LogWarning("🚧 Using MOCK SilverPAY service - payments won't be real!");
    }

    /// <summary>
    /// The amount is taken as GBP. The returned Amount and CryptoAmount both hold the converted
    /// coin amount; for example, £100 in BTC gives 100 × 0.000021 = 0.0021.
    /// </summary>
    public async Task<SilverPayOrderResponse> CreateOrderAsync(string externalId, decimal amount, CryptoCurrency currency, string? description = null, string? webhookUrl = null)
    {
        await Task.Delay(100); // Simulate API call
        
        var orderId = Guid.NewGuid().ToString();
        var paymentAddress = GenerateMockAddress(currency);
        var cryptoAmount = ConvertToCrypto(amount, currency);
        
        var mockOrder = new MockOrder
        {
            Id = orderId,
            ExternalId = externalId,
            Amount = cryptoAmount,
            Currency = currency.ToString(),
            PaymentAddress = paymentAddress,
            Status = "pending",
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddHours(24),
            WebhookUrl = webhookUrl
        };
        
        // Must be stored before the background task starts, since SimulatePaymentConfirmation
        // looks the order up by this id and does nothing if it is absent.
        _orders[orderId] = mockOrder;
        
        _logger.LogInformation("✅ [MOCK] Created payment order {OrderId} for {Amount} {Currency} to address {Address}", 
            orderId, cryptoAmount, currency, paymentAddress);
        
        // Simulate automatic payment confirmation after 5 seconds
        _ = Task.Run(async () => 
        {
            await Task.Delay(5000);
            await SimulatePaymentConfirmation(orderId);
        });
        
        return new SilverPayOrderResponse
        {
            Id = orderId,
            ExternalId = externalId,
            Amount = cryptoAmount,
            Currency = currency.ToString(),
            PaymentAddress = paymentAddress,
            Status = "pending",
            CreatedAt = mockOrder.CreatedAt,
            ExpiresAt = mockOrder.ExpiresAt,
            CryptoAmount = cryptoAmount
        };
    }

    public async Task<SilverPayOrderResponse?> GetOrderStatusAsync(string orderId)
    {
        await Task.Delay(50); // Simulate API call
        
        // Returns a fresh snapshot each call. Status, PaidAt and TransactionHash change only after
        // the background confirmation has run. An unknown id gives null.
        if (_orders.TryGetValue(orderId, out var order))
        {
            return new SilverPayOrderResponse
            {
                Id = order.Id,
                ExternalId = order.ExternalId,
                Amount = order.Amount,
                Currency = order.Currency,
                PaymentAddress = order.PaymentAddress,
                Status = order.Status,
                CreatedAt = order.CreatedAt,
                ExpiresAt = order.ExpiresAt,
                PaidAt = order.PaidAt,
                TransactionHash = order.TransactionHash
            };
        }
        
        return null;
    }

    /// <summary>
    /// Neither argument is read, so an empty or random signature passes just as the mock_signature_
    /// header from SendMockWebhook does.
    /// </summary>
    public async Task<bool> ValidateWebhookAsync(string payload, string signature)
    {
        await Task.Delay(10); // Simulate validation
        return true; // Always valid for mock
    }

    public async Task<decimal?> GetExchangeRateAsync(string cryptoCurrency, string fiatCurrency = "GBP")
    {
        await Task.Delay(50); // Simulate API call
        
        // Mock exchange rates
        var rates = new Dictionary<string, decimal>
        {
            { "BTC", 47500.00m },
            { "ETH", 3100.00m },
            { "LTC", 102.50m },
            { "XMR", 220.00m },
            { "DASH", 40.00m },
            { "DOGE", 0.128m },
            { "ZEC", 55.50m },
            { "USDT", 0.80m }
        };
        
        // The lookup is case-insensitive by upper-casing the input, so "btc" yields 47500.00.
        // These rates are fiat per coin, the inverse direction of the per-pound table in
        // ConvertToCrypto, and the fiatCurrency argument is never used.
        if (rates.TryGetValue(cryptoCurrency.ToUpper(), out var rate))
        {
            _logger.LogInformation("📈 [MOCK] Exchange rate for {Currency}: £{Rate}", cryptoCurrency, rate);
            return rate;
        }
        
        _logger.LogWarning("⚠️ [MOCK] No exchange rate available for {Currency}", cryptoCurrency);
        return null;
    }

    /// <summary>
    /// The coins the mock can take orders for: those of its rate tables.
    /// </summary>
    public Task<List<string>> GetSupportedCurrenciesAsync()
    {
        // Returns the names of the CryptoCurrency enum members, not the keys of either rate
        // dictionary.
        return Task.FromResult(Enum.GetNames<CryptoCurrency>().ToList());
    }

    public async Task<SilverPayWebhookNotification?> ParseWebhookAsync(string payload)
    {
        await Task.Delay(10); // Simulate parsing
        
        try
        {
            // Parse actual SilverPAY webhook payload format
            var json = JsonDocument.Parse(payload);
            // A missing required property (order_id, external_id, status, amount, address or
            // tx_hash) or a wrong value type throws here or below. Malformed JSON throws at the
            // line above. Either way the catch logs the error and returns null instead of
            // propagating.
            var root = json.RootElement;
            
            // Handle SilverPAY webhook format based on protocol spec
            var notification = new SilverPayWebhookNotification
            {
                OrderId = root.GetProperty("order_id").GetString() ?? "",
                ExternalId = root.GetProperty("external_id").GetString() ?? "",
                Status = root.GetProperty("status").GetString() ?? "confirmed",
                Amount = root.GetProperty("amount").GetDecimal(),
                Address = root.GetProperty("address").GetString() ?? "",
                TxHash = root.GetProperty("tx_hash").GetString(),
                Confirmations = root.TryGetProperty("confirmations", out var confirmationsElement) ? confirmationsElement.GetInt32() : 1,
                Timestamp = DateTime.UtcNow
            };
            
            // Timestamp is the parse time, not the payload's timestamp. Confirmations defaults to
            // 1 when absent, and the event and currency fields are ignored.
            return notification;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse webhook payload");
            return null;
        }
    }

    private string GenerateMockAddress(CryptoCurrency currency)
    {
        // Each address is a fixed prefix plus random characters, not derived from any key. A BTC
        // address is 4 + 39 = 43 characters, and an XMR address is 1 + 94 = 95. Any enum value not
        // listed falls to the mock_ branch.
        return currency switch
        {
            CryptoCurrency.BTC => "bc1q" + GenerateRandomString(39),
            CryptoCurrency.ETH => "0x" + GenerateRandomHex(40),
            CryptoCurrency.LTC => "ltc1q" + GenerateRandomString(39),
            CryptoCurrency.XMR => "4" + GenerateRandomString(94),
            CryptoCurrency.DASH => "X" + GenerateRandomString(33),
            CryptoCurrency.DOGE => "D" + GenerateRandomString(33),
            CryptoCurrency.ZEC => "t1" + GenerateRandomString(33),
            CryptoCurrency.USDT => "0x" + GenerateRandomHex(40), // Usually on Ethereum
            _ => "mock_" + GenerateRandomString(32)
        };
    }

    private decimal ConvertToCrypto(decimal gbpAmount, CryptoCurrency currency)
    {
        // Mock conversion rates (GBP to Crypto)
        var rates = new Dictionary<CryptoCurrency, decimal>
        {
            { CryptoCurrency.BTC, 0.000021m },   // ~0.000021 BTC per £1
            { CryptoCurrency.ETH, 0.00032m },    // ~0.00032 ETH per £1
            { CryptoCurrency.LTC, 0.0098m },     // ~0.0098 LTC per £1
            { CryptoCurrency.XMR, 0.0045m },     // ~0.0045 XMR per £1
            { CryptoCurrency.DASH, 0.025m },     // ~0.025 DASH per £1
            { CryptoCurrency.DOGE, 7.8m },       // ~7.8 DOGE per £1
            { CryptoCurrency.ZEC, 0.018m },      // ~0.018 ZEC per £1
            { CryptoCurrency.USDT, 1.25m }       // ~1.25 USDT per £1
        };
        
        // Any currency missing from the table uses 0.00001 per pound. For example, £10 in DOGE
        // gives 10 × 7.8 = 78.
        return gbpAmount * rates.GetValueOrDefault(currency, 0.00001m);
    }

    private string GenerateRandomString(int length)
    {
        const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        // Draws from lowercase letters and digits only, 36 symbols.
        return new string(Enumerable.Range(0, length).Select(_ => chars[_random.Next(chars.Length)]).ToArray());
    }

    private string GenerateRandomHex(int length)
    {
        const string chars = "0123456789abcdef";
        return new string(Enumerable.Range(0, length).Select(_ => chars[_random.Next(chars.Length)]).ToArray());
    }

    /// <summary>
    /// Mutates the same MockOrder instance held in _orders, which is how later GetOrderStatusAsync
    /// calls see the confirmed status. An id no longer present is silently skipped.
    /// </summary>
    private async Task SimulatePaymentConfirmation(string orderId)
    {
        if (_orders.TryGetValue(orderId, out var order))
        {
            order.Status = "confirmed";
            order.PaidAt = DateTime.UtcNow;
            // The 0x-prefixed 64-hex hash is used for every currency, not only Ethereum-style
            // ones.
            order.TransactionHash = "0x" + GenerateRandomHex(64);
            
            _logger.LogInformation("💰 [MOCK] Payment confirmed for order {OrderId} - TX: {TxHash}", 
                orderId, order.TransactionHash);
            
            // Send mock webhook if configured
            if (!string.IsNullOrEmpty(order.WebhookUrl))
            {
                // Runs on the background task, so any exception here would go unobserved.
                // SendMockWebhook catches its own failures to avoid that.
                await SendMockWebhook(order);
            }
        }
    }

    /// <summary>
    /// Builds a confirmation payload from the stored order and POSTs it as UTF-8 JSON. It logs the
    /// HTTP status without checking it, so a non-success response is neither retried nor raised.
    /// </summary>
    private async Task SendMockWebhook(MockOrder order)
    {
        try
        {
            // A new client per call keeps the signature header from the line below off any other
            // request.
            using var httpClient = new HttpClient();
            
            // The field names here are the same ones ParseWebhookAsync reads.
            var payload = new
            {
                @event = "payment.confirmed",
                order_id = order.Id,
                external_id = order.ExternalId,
                status = "confirmed",
                amount = order.Amount,
                address = order.PaymentAddress,
                currency = order.Currency,
                tx_hash = order.TransactionHash,
                confirmations = 1,
                timestamp = DateTime.UtcNow
            };
            
            var json = JsonSerializer.Serialize(payload);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            // Add mock signature header
            httpClient.DefaultRequestHeaders.Add("X-SilverPay-Signature", "mock_signature_" + Guid.NewGuid().ToString());
            
            var response = await httpClient.PostAsync(order.WebhookUrl, content);
            
            _logger.LogInformation("📤 [MOCK] Webhook sent to {Url} - Status: {Status}", 
                order.WebhookUrl, response.StatusCode);
        }
        catch (Exception ex)
        {
            // Network errors and invalid URLs end here as warnings, and the order stays confirmed
            // either way.
            _logger.LogWarning(ex, "Failed to send mock webhook");
        }
    }

    /// <summary>
    /// Mutable so that SimulatePaymentConfirmation can update Status, PaidAt and TransactionHash in
    /// place. Currency holds the enum name as text.
    /// </summary>
    private class MockOrder
    {
        public string Id { get; set; } = "";
        public string ExternalId { get; set; } = "";
        public decimal Amount { get; set; }
        public string Currency { get; set; } = "";
        public string PaymentAddress { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime? PaidAt { get; set; }
        public string? TransactionHash { get; set; }
        public string? WebhookUrl { get; set; }
    }
}
