/*
 * Hosts the real shop in memory for tests and adds helpers to resolve services and to sign in. It
 * also supplies a fixture that runs the stub server, which the payment and Telegram settings can
 * point at. Each ShopFactory owns a SQLite file named with a new GUID and deletes it on disposal.
 * The host is built on first use of Services or CreateClient, so settings must be given to the
 * constructor.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

/// <summary>
/// The shop as Program builds it, in Development, on its own temporary SQLite file. Settings given
/// to the constructor override the appsettings files.
/// </summary>
public class ShopFactory : WebApplicationFactory<Program>
{
    public const string AdminUser = "admin";
    public const string AdminPassword = "LittleShop-dev-2026";

    /// <summary>
    /// The GUID keeps parallel test classes from sharing a file.
    /// </summary>
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"littleshop-test-{Guid.NewGuid():N}.db");
    private readonly Dictionary<string, string?> _settings;
    private readonly string _environment;

    public ShopFactory(Dictionary<string, string?>? settings = null, string environment = "Development")
    {
        _settings = settings ?? new();
        _environment = environment;
    }

    /// <summary>
    /// A shop whose SilverPay, TeleBot and Telegram settings point at the running stand-ins.
    /// </summary>
    public static ShopFactory WithStubs(StubsFixture stubs, Dictionary<string, string?>? settings = null)
    {
        // Stub URLs go in first and caller settings after, so a caller's key of the same name
        // replaces the stub value.
        var all = new Dictionary<string, string?>
        {
            ["SilverPay:BaseUrl"] = stubs.Url,
            ["TeleBot:ApiUrl"] = stubs.Url,
            ["Telegram:ApiUrl"] = stubs.Url
        };
        foreach (var setting in settings ?? new())
            all[setting.Key] = setting.Value;
        return new ShopFactory(all);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment(_environment);
        // Pooling=False stops SQLite from keeping the file open after the host stops, so Dispose
        // can delete it.
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={_databasePath};Pooling=False");
        builder.UseSetting("Serilog:MinimumLevel:Default", "Warning");
        // Caller settings are applied last, so they can also replace the connection string or the
        // log level.
        foreach (var setting in _settings)
            builder.UseSetting(setting.Key, setting.Value);
    }

    /// <summary>
    /// Takes the caller's scope so scoped services, such as the database context, live and die with
    /// it.
    /// </summary>
    public T Service<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// A client signed in to the admin screens with the cookie.
    /// </summary>
    public async Task<HttpClient> AdminClientAsync()
    {
        // Redirects are off so the 302 of a successful login can be asserted. The client keeps the
        // antiforgery and auth cookies across calls, and the login page is fetched first for the
        // form token.
        var client = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var form = await client.GetStringAsync("/Admin/Account/Login");
        var response = await client.PostAsync("/Admin/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = AdminUser,
            ["password"] = AdminPassword,
            ["__RequestVerificationToken"] = AntiforgeryToken(form)
        }));
        Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    public async Task<string> TokenAsync()
    {
        var response = await CreateClient().PostAsJsonAsync("/api/auth/login", new { username = AdminUser, password = AdminPassword });
        response.EnsureSuccessStatusCode();
        // The token is read from the "token" property of the JSON reply; if the key is missing,
        // the indexer throws.
        return (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["token"];
    }

    public static string AntiforgeryToken(string html) =>
        Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    protected override void Dispose(bool disposing)
    {
        // Base disposal stops the host first, so the database file is free when it is deleted.
        base.Dispose(disposing);
        File.Delete(_databasePath);
    }
}

/// <summary>
/// The stand-ins of stubs/ on a free loopback port, for the test classes that need them.
/// </summary>
public class StubsFixture : IAsyncLifetime
{
    /// <summary>
    /// Passed to the stub server as TeleBot:ApiKey, so tests can call it with the same key.
    /// </summary>
    public const string TeleBotApiKey = "dev-telebot-key";

    private WebApplication? _app;

    public string Url { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port. The real address is read from the
        // server features after start, so Url is empty until InitializeAsync has run.
        _app = Stubs.StubServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--TeleBot:ApiKey", TeleBotApiKey });
        await _app.StartAsync();
        Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
    }
}
