/*
 * Integration tests for the shop's bot activity tracking, run against the in-memory server from
 * ShopFactory. Each test seeds BotActivity rows through AddAsync, and Row dates each row a given
 * number of seconds before now. That way the time windows under test (last minute, five minutes,
 * hours, today and yesterday) decide which rows count. Results are read back three ways: through
 * the admin pages and their JSON, through IBotActivityService directly, or through the activityHub
 * SignalR connection. On the hub, Expect handlers must be registered before StartAsync so that
 * messages sent on connect are caught.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Models;
using LittleShop.Services;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

public class ActivityTests
{
    [Fact]
    public async Task ActivityDashboardAndItsJsonShowTheRecentActivity()
    {
        using var factory = new ShopFactory();
        // Row s1 is 10 seconds old and s2 is 90 minutes old, so only s1 falls inside the
        // five-minute and one-hour windows checked below.
        await AddAsync(factory, Row("s1", "ViewProduct", 10), Row("s2", "Browse", 90 * 60));
        var admin = await factory.AdminClientAsync();

        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/Admin/Activity")).StatusCode);
        var live = await admin.GetStringAsync("/Admin/Activity/Live");
        Assert.Contains("/activityHub", live);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/lib/signalr/signalr.min.js")).StatusCode);

        var summary = await admin.GetFromJsonAsync<LiveActivitySummaryDto>("/Admin/Activity/GetSummary");
        Assert.Equal((1, 1, 1), (summary!.ActiveUsers, summary.TotalActivitiesLast5Min, summary.ProductViewsLast5Min));
        // The Browse row is 90 minutes old and outside hoursBack=1, which leaves ViewProduct as
        // the only key.
        Assert.Equal(new Dictionary<string, int> { ["ViewProduct"] = 1 }, await admin.GetFromJsonAsync<Dictionary<string, int>>("/Admin/Activity/GetStats?hoursBack=1"));
        var recent = await admin.GetFromJsonAsync<List<BotActivityDto>>("/Admin/Activity/GetRecent?minutesBack=5");
        Assert.Equal(("s1", "Shop Bot"), (recent!.Single().SessionIdentifier, recent[0].BotName));

        // A client without an admin login is redirected instead of getting the JSON. Auto-redirect
        // is off so the 302 itself is seen.
        var anonymous = await factory.CreateClient(new() { AllowAutoRedirect = false }).GetAsync("/Admin/Activity/GetSummary");
        Assert.Equal(HttpStatusCode.Redirect, anonymous.StatusCode);
    }

    [Fact]
    public async Task HubSendsTheSummaryAnswersItsMethodsAndPushesNewActivity()
    {
        using var factory = new ShopFactory();
        var botId = await AddAsync(factory, Row("s1", "ViewProduct", 10));
        var token = await factory.TokenAsync();

        // Without a bearer token the connection is refused, so StartAsync throws
        // HttpRequestException.
        var refused = Connect(factory, null);
        await Assert.ThrowsAsync<HttpRequestException>(() => refused.StartAsync());

        await using var hub = Connect(factory, token);
        // Every handler goes on before StartAsync, because InitialSummary arrives as soon as the
        // connection opens and is awaited without any invocation.
        var initial = Expect<LiveActivitySummaryDto>(hub, "InitialSummary");
        var pushed = Expect<BotActivityDto>(hub, "NewActivity");
        var update = Expect<LiveActivitySummaryDto>(hub, "SummaryUpdate");
        var recent = Expect<List<BotActivityDto>>(hub, "RecentActivities");
        var stats = Expect<Dictionary<string, int>>(hub, "ActivityStats");
        var session = Expect<List<BotActivityDto>>(hub, "SessionActivities");
        await hub.StartAsync();
        Assert.Equal(1, (await initial).TotalActivitiesLast5Min);

        // Logging through the service is what makes the hub push NewActivity and SummaryUpdate.
        // The summary then holds 2 activities, and this AddToCart's 25 as cart value.
        using (var scope = factory.Services.CreateScope())
            await factory.Service<IBotActivityService>(scope).LogActivityAsync(new CreateBotActivityDto
            {
                BotId = botId, SessionIdentifier = "s2", UserDisplayName = "bob", ActivityType = "AddToCart", ActivityDescription = "Added a shirt", Value = 25m
            });
        Assert.Equal(("bob", "Added a shirt"), ((await pushed).UserDisplayName, (await pushed).ActivityDescription));
        Assert.Equal((2, 25m), ((await update).TotalActivitiesLast5Min, (await update).TotalValueInCartsNow));

        // Each invocation is answered by a separate client message (RecentActivities,
        // ActivityStats, SessionActivities) caught by the handlers set up earlier. s2 is newest,
        // so it comes first.
        await hub.InvokeAsync("GetRecentActivities", 5);
        await hub.InvokeAsync("GetActivityStats", 24);
        await hub.InvokeAsync("GetSessionActivities", "s2");
        Assert.Equal(new[] { "s2", "s1" }, (await recent).Select(a => a.SessionIdentifier));
        Assert.Equal(new Dictionary<string, int> { ["ViewProduct"] = 1, ["AddToCart"] = 1 }, await stats);
        Assert.Equal("bob", (await session).Single().UserDisplayName);
        Assert.Equal(2, await Db(factory, c => c.BotActivities.CountAsync()));
    }

    [Fact]
    public async Task ActivityPostedByABotIsPushedToTheHub()
    {
        using var factory = new ShopFactory();
        await using var hub = Connect(factory, await factory.TokenAsync());
        var pushed = Expect<BotActivityDto>(hub, "NewActivity");
        var update = Expect<LiveActivitySummaryDto>(hub, "SummaryUpdate");
        await hub.StartAsync();

        // Posted with no login. The pushed activity carries the bot name TeleBot, not the seeded
        // Shop Bot.
        var response = await factory.CreateClient().PostAsJsonAsync("/api/bot/activity",
            new { sessionIdentifier = "s9", userDisplayName = "Cy", activityType = "ViewProduct", activityDescription = "Viewed a mug" });
        response.EnsureSuccessStatusCode();

        Assert.Equal(("Cy", "Viewed a mug", "TeleBot"), ((await pushed).UserDisplayName, (await pushed).ActivityDescription, (await pushed).BotName));
        Assert.Equal((1, 1), ((await update).TotalActivitiesLast5Min, (await update).ProductViewsLast5Min));
    }

    [Fact]
    public async Task BotActivityLiveViewAndItsJsonAnswerOnSqlite()
    {
        using var factory = new ShopFactory();
        var shirt = await Db(factory, c => c.Products.Where(p => p.Name == "Premium Cotton T-Shirt").Select(p => p.Id).SingleAsync());
        // Seconds since yesterday 12:00 UTC. At 08:00 UTC this is 20 hours, 72000 seconds, so row
        // s3 always lands on the previous day.
        var yesterdayNoon = (int)(DateTime.UtcNow - DateTime.UtcNow.Date.AddHours(-12)).TotalSeconds;
        var rows = new[] { Row("s1", "ViewProduct", 5, 10m, shirt), Row("s1", "AddToCart", 120, 5m, shirt), Row("s2", "Browse", 180), Row("s3", "Browse", yesterdayNoon) };
        await AddAsync(factory, rows);
        var admin = await factory.AdminClientAsync();

        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/Admin/BotActivity/LiveView")).StatusCode);

        var recent = await Json(admin, "/Admin/BotActivity/GetRecentActivities?count=2");
        // Rows 5 and 120 seconds old are shown as just now and 2m ago, and count=2 keeps only
        // those two newest.
        Assert.Equal(new[] { "just now", "2m ago" }, recent.EnumerateArray().Select(a => a.GetProperty("timeAgo").GetString()));
        Assert.Equal("Shop Bot", recent[0].GetProperty("botName").GetString());

        // s3 from yesterday is not active. s1 has two rows whose values 10 and 5 sum to 15, and
        // its newest description, ViewProduct s1, is its last action.
        var users = (await Json(admin, "/Admin/BotActivity/GetActiveUsers")).EnumerateArray().ToList();
        Assert.Equal(new[] { "s1", "s2" }, users.Select(u => u.GetProperty("sessionId").GetString()));
        Assert.Equal((2, "ViewProduct s1", 15m), (users[0].GetProperty("activityCount").GetInt32(),
            users[0].GetProperty("lastAction").GetString(), users[0].GetProperty("totalValue").GetDecimal()));

        // Worked out from the rows, since the day boundary may fall inside the last three minutes.
        var today = rows.Where(r => r.Timestamp >= DateTime.UtcNow.Date).ToList();
        var stats = await Json(admin, "/Admin/BotActivity/GetStatistics");
        Assert.Equal((today.Count, rows.Length - today.Count, today.Select(r => r.SessionIdentifier).Distinct().Count()),
            (stats.GetProperty("todayActivities").GetInt32(), stats.GetProperty("yesterdayActivities").GetInt32(), stats.GetProperty("uniqueSessionsToday").GetInt32()));
        Assert.Equal(today.Count, stats.GetProperty("activityByHour").EnumerateArray().Sum(h => h.GetProperty("count").GetInt32()));
        // Both shirt rows are the one product, giving one view and one add to cart.
        var product = stats.GetProperty("popularProducts").EnumerateArray().Single();
        Assert.Equal((1, 1), (product.GetProperty("viewCount").GetInt32(), product.GetProperty("addToCartCount").GetInt32()));
    }

    [Fact]
    public async Task ServiceQueriesKeepTheirWindowsLimitsAndNewestFirst()
    {
        using var factory = new ShopFactory();
        var shirt = await Db(factory, c => c.Products.Where(p => p.Name == "Premium Cotton T-Shirt").Select(p => p.Id).SingleAsync());
        // 205 rows of one session, 5 s ago and then every 10 s, then one view 3 hours and one purchase 30 hours ago.
        var rows = Enumerable.Range(0, 205).Select(i => Row("long", "Browse", i * 10 + 5, product: i < 3 ? shirt : null)).ToList();
        // The 3-hour view counts in the 24-hour type stats but not in the 60-minute list. The
        // 30-hour purchase is outside both.
        rows.AddRange(new[] { Row("other", "ViewProduct", 3 * 3600), Row("other", "Purchase", 30 * 3600) });
        var botId = await AddAsync(factory, rows.ToArray());
        using var scope = factory.Services.CreateScope();
        var service = factory.Service<IBotActivityService>(scope);

        var fiveMinutes = await service.GetRecentActivitiesAsync(5);
        // Ages 5, 15 … 295 seconds are under five minutes, so the first 30 rows come back, in the
        // same newest-first order as the list.
        Assert.Equal(rows.Take(30).Select(r => r.Id), fiveMinutes.Select(a => a.Id));
        Assert.Equal("Shop Bot", fiveMinutes[0].BotName);
        // All 205 long rows are within 60 minutes (the oldest is 2045 seconds), yet only 100 are
        // returned.
        Assert.Equal(100, (await service.GetRecentActivitiesAsync(60)).Count);
        // A session query likewise returns 200 of the 205 rows.
        Assert.Equal(200, (await service.GetActivitiesBySessionAsync("long")).Count);
        Assert.Equal(rows.Take(7).Select(r => r.Id), (await service.GetActivitiesByBotAsync(botId, 7)).Select(a => a.Id));
        // Only the three newest long rows carry the shirt, and asking for 2 returns the two newest
        // of them.
        Assert.Equal(rows.Take(2).Select(r => r.Id), (await service.GetProductActivitiesAsync(shirt, 2)).Select(a => a.Id));
        Assert.Equal(new Dictionary<string, int> { ["Browse"] = 205, ["ViewProduct"] = 1 }, await service.GetActivityTypeStatsAsync(24));
    }

    [Fact]
    public async Task LiveSummaryCountsUsersOfTheLastMinuteAndViewsCartsAndValueOfFiveMinutes()
    {
        using var factory = new ShopFactory();
        // Within the last minute are s1 and s2, and within five minutes everything but s5 at 400
        // seconds. Views are s1 and s4, and cart rows are s1, s2 and s3. The value 20 is 12.5 plus
        // 7.5 from the AddToCart rows, so UpdateCart's 99 is not added.
        await AddAsync(factory,
            Row("s1", "ViewProduct", 10), Row("s1", "AddToCart", 20, 12.5m), Row("s2", "UpdateCart", 30, 99m),
            Row("s3", "AddToCart", 120, 7.5m), Row("s4", "ViewProduct", 200), Row("s5", "AddToCart", 400, 50m));
        using var scope = factory.Services.CreateScope();

        var summary = await factory.Service<IBotActivityService>(scope).GetLiveActivitySummaryAsync();
        Assert.Equal((2, 5, 2, 3, 20m), (summary.ActiveUsers, summary.TotalActivitiesLast5Min, summary.ProductViewsLast5Min,
            summary.CartsActiveNow, summary.TotalValueInCartsNow));
        Assert.Equal(new[] { "user s1", "user s2" }, summary.ActiveUserNames.Order());
        Assert.Equal("s1", summary.RecentActivities[0].SessionIdentifier);
    }

    /// <summary>
    /// Timestamps count back from UtcNow at the moment the row is built. The description is type
    /// plus session, which the tests match as lastAction. ProductName is empty when there is no
    /// product.
    /// </summary>
    private static BotActivity Row(string session, string type, int secondsAgo, decimal? value = null, Guid? product = null) => new()
    {
        Id = Guid.NewGuid(), SessionIdentifier = session, UserDisplayName = $"user {session}", ActivityType = type,
        ActivityDescription = $"{type} {session}", Value = value, ProductId = product, ProductName = product == null ? "" : "Shirt",
        Timestamp = DateTime.UtcNow.AddSeconds(-secondsAgo)
    };

    /// <summary>
    /// Saves the rows as activities of a new bot named "Shop Bot" and returns the bot's id.
    /// </summary>
    private static async Task<Guid> AddAsync(ShopFactory factory, params BotActivity[] rows)
    {
        // Each call adds its own new bot, and this is where the name Shop Bot seen in results
        // comes from.
        var bot = new Bot { Id = Guid.NewGuid(), Name = "Shop Bot", BotKey = "shop", IsActive = true, CreatedAt = DateTime.UtcNow };
        // The rows get the bot's id before saving, so the bot and its activities go in with one
        // SaveChangesAsync.
        foreach (var row in rows)
            row.BotId = bot.Id;
        await Db(factory, c =>
        {
            c.Bots.Add(bot);
            c.BotActivities.AddRange(rows);
            return c.SaveChangesAsync();
        });
        return bot.Id;
    }

    private static async Task<T> Db<T>(ShopFactory factory, Func<LittleShopContext, Task<T>> work)
    {
        // Each call gets a new scope and so a fresh context, disposed with the scope once the work
        // finishes.
        using var scope = factory.Services.CreateScope();
        return await work(factory.Service<LittleShopContext>(scope));
    }

    private static async Task<JsonElement> Json(HttpClient client, string url) =>
        JsonDocument.Parse(await client.GetStringAsync(url)).RootElement;

    private static HubConnection Connect(ShopFactory factory, string? token) => new HubConnectionBuilder()
        .WithUrl(new Uri(factory.Server.BaseAddress, "activityHub"), o =>
        {
            // Requests go to the in-memory test server through its handler. Long polling keeps all
            // hub traffic on that handler.
            o.HttpMessageHandlerFactory = _ => factory.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
            if (token != null)
                o.Headers["Authorization"] = "Bearer " + token;
        })
        .Build();

    private static Task<T> Expect<T>(HubConnection hub, string method)
    {
        // Continuations run asynchronously so the awaiting test does not run on the connection's
        // receive path. TrySetResult keeps the first message and ignores later ones for the same
        // method.
        var received = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.On<T>(method, value => received.TrySetResult(value));
        // A message that never arrives fails the test with a TimeoutException after 15 seconds
        // instead of hanging it.
        return received.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }
}
