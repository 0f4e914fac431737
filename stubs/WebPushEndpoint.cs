// Stand-in for a browser vendor's Web Push service, which receives the encrypted notifications
// the shop's PushNotificationService posts to a subscription's endpoint URL.
namespace Stubs;

public static class WebPushEndpoint
{
    public static void MapWebPushEndpoint(this WebApplication app)
    {
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("WebPushEndpoint");

        app.MapPost("/push/{id}", async (string id, HttpRequest request) =>
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body);
            logger.LogInformation("Push to subscription {Id}: {Length} bytes", id, body.Length);
            return Results.StatusCode(201);
        });

        // An expired subscription.
        app.MapPost("/push/gone/{id}", (string id) =>
        {
            logger.LogInformation("Push to expired subscription {Id}", id);
            return Results.StatusCode(410);
        });
    }
}
