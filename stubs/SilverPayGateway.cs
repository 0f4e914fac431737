// Stand-in for the SilverPAY crypto payment gateway (orders, exchange rates, currencies),
// as called by the shop's SilverPayService.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Stubs;

public static class SilverPayGateway
{
    private const string Hex = "0123456789abcdef";
    private const string Bech32 = "qpzry9x8gf2tvdw0s3jn54khce6mua7l";
    private const string Base58 = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

    private record Coin(decimal Rate, string Prefix, string Alphabet, int Length);

    // GBP per coin, and the shape of the coin's payment addresses.
    private static readonly Dictionary<string, Coin> Coins = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BTC"] = new(52000m, "bc1q", Bech32, 38),
        ["ETH"] = new(2400m, "0x", Hex, 40),
        ["LTC"] = new(65m, "ltc1q", Bech32, 38),
        ["XMR"] = new(130m, "4", Base58, 94),
        ["DASH"] = new(22m, "X", Base58, 33),
        ["DOGE"] = new(0.12m, "D", Base58, 33),
        ["ZEC"] = new(30m, "t1", Base58, 33),
        ["USDT"] = new(0.79m, "0x", Hex, 40),
        ["TBTC"] = new(52000m, "tb1q", Bech32, 38),
        ["TLTC"] = new(65m, "tltc1q", Bech32, 38),
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    private record CreateOrder(string? ShopOrderId, decimal Amount, string? Currency, string? CryptoCurrency, string? WebhookUrl, int ExpiryHours);

    private record Order(string Id, string ExternalId, string Amount, string Currency, string PaymentAddress, string Status,
        DateTime CreatedAt, DateTime ExpiresAt, DateTime? PaidAt, string CryptoAmount, string? TxHash, int Confirmations);

    public static void MapSilverPayGateway(this WebApplication app)
    {
        var orders = new ConcurrentDictionary<string, Order>();

        app.MapPost("/api/v1/orders", async (HttpRequest request) =>
        {
            var body = await request.ReadFromJsonAsync<CreateOrder>(Json);
            if (body is null || !Coins.TryGetValue(body.CryptoCurrency ?? "", out var coin))
                return Results.Json(new { error = $"Unsupported crypto_currency '{body?.CryptoCurrency}'" }, statusCode: 400);

            var now = DateTime.UtcNow;
            var order = new Order(
                Guid.NewGuid().ToString(),
                body.ShopOrderId ?? "",
                body.Amount.ToString(CultureInfo.InvariantCulture),
                body.CryptoCurrency!.ToUpperInvariant(),
                coin.Prefix + RandomNumberGenerator.GetString(coin.Alphabet, coin.Length),
                "pending",
                now,
                now.AddHours(body.ExpiryHours),
                null,
                Math.Round(body.Amount / coin.Rate, 8).ToString(CultureInfo.InvariantCulture),
                null,
                0);
            orders[order.Id] = order;
            return Results.Json(order, Json, statusCode: 201);
        });

        app.MapGet("/api/v1/orders/{id}", (string id) =>
            orders.TryGetValue(id, out var order) ? Results.Json(order, Json) : Results.NotFound());

        app.MapGet("/api/v1/exchange-rates", (string? crypto, string? fiat) =>
        {
            if (!Coins.TryGetValue(crypto ?? "", out var coin) || !string.Equals(fiat ?? "GBP", "GBP", StringComparison.OrdinalIgnoreCase))
                return Results.Json(new { error = $"No rate for {crypto}/{fiat}" }, statusCode: 404);
            return Results.Json(new { crypto = crypto!.ToUpperInvariant(), fiat = "GBP", rate = coin.Rate, timestamp = DateTime.UtcNow });
        });

        app.MapGet("/api/v1/currencies", () => Results.Json(Coins.Keys));
    }
}
