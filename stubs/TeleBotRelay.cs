// Stand-in for the TeleBot relay that forwards the shop's messages to customers on Telegram,
// as called by the shop's TeleBotMessagingService.
namespace Stubs;

public static class TeleBotRelay
{
    private record Message(long ChatId, string Text, string ParseMode);

    public static void MapTeleBotRelay(this WebApplication app)
    {
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("TeleBotRelay");
        var sent = 0;

        app.MapGet("/health", () => Results.Json(new { status = "ok" }));

        app.MapPost("/api/messages/send", (HttpRequest request, Message message, IConfiguration config) =>
        {
            var key = config["TeleBot:ApiKey"];
            if (string.IsNullOrEmpty(key) || request.Headers["X-API-Key"] != key)
                return Results.Unauthorized();

            var id = Interlocked.Increment(ref sent);
            // Only logs the message and returns a running count as message_id. Nothing is
            // forwarded to Telegram, whereas the relay sends the text on to the customer's chat.
            logger.LogInformation("Message {MessageId} to chat {ChatId} ({ParseMode}): {Text}", id, message.ChatId, message.ParseMode, message.Text);
            return Results.Json(new { ok = true, message_id = id });
        });
    }
}
