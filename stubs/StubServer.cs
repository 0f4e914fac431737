// Host for the stand-ins of the outside servers the shop calls: SilverPAY, the TeleBot relay,
// Telegram's Bot API and a Web Push service.
namespace Stubs;

public static class StubServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "stubsettings.json"), optional: true);
        builder.Configuration.AddCommandLine(args);

        var app = builder.Build();
        app.MapSilverPayGateway();
        app.MapTeleBotRelay();
        app.MapTelegramBotApi();
        app.MapWebPushEndpoint();
        return app;
    }

    public static void Main(string[] args) => Create(args).Run();
}
