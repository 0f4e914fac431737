// Stand-in for Telegram's Bot API, as far as the shop uses it: getMe, which the shop's
// TelegramBotManagerService calls to check a bot token.
using System.Text.RegularExpressions;

namespace Stubs;

public static class TelegramBotApi
{
    public static void MapTelegramBotApi(this WebApplication app)
    {
        app.MapGet("/bot{token}/getMe", (string token) =>
        {
            if (!Regex.IsMatch(token, @"^\d+:[A-Za-z0-9_-]+$") || !long.TryParse(token[..token.IndexOf(':')], out var id))
                return Results.Json(new { ok = false, error_code = 401, description = "Unauthorized" }, statusCode: 401);

            return Results.Json(new { ok = true, result = new { id, is_bot = true, first_name = $"Bot {id}", username = $"bot{id}_bot" } });
        });
    }
}
