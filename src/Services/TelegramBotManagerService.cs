/*
 * Tracks Telegram bots for LittleShop inside a hosted background service. At startup ExecuteAsync
 * reads the active bots through IBotService, pulls each bot's token from its "telegram" settings
 * and registers it with AddBotAsync. AddBotAsync checks the token against the Telegram getMe
 * method before storing it. The thread-safe dictionary of BotInstance records is the state shared
 * by the background loop, the public add, remove and count methods, and shutdown. After loading,
 * the loop wakes once a minute for health checks until the host stops it.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using LittleShop.DTOs;

namespace LittleShop.Services
{
    /// <summary>
    /// Manages multiple Telegram bot instances within LittleShop
    /// </summary>
    public class TelegramBotManagerService : BackgroundService, ITelegramBotManagerService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<TelegramBotManagerService> _logger;
        /// <summary>
        /// Keyed by bot id; holds one BotInstance per bot that passed token validation and has not
        /// been removed.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, BotInstance> _activeBots = new();

        public TelegramBotManagerService(
            IServiceProvider serviceProvider,
            ILogger<TelegramBotManagerService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("🤖 Telegram Bot Manager Service starting...");

            try
            {
                // Load all active bots from database
                await LoadActiveBotsAsync();

                while (!stoppingToken.IsCancellationRequested)
                {
                    // Passing stoppingToken makes the delay throw OperationCanceledException on
                    // shutdown, which the first catch turns into a normal stop.
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                    
                    await PerformHealthChecksAsync();
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Telegram Bot Manager Service is stopping.");
            }
            catch (Exception ex)
            {
                // Any other exception ends ExecuteAsync, so no further health checks run for the
                // rest of the host's lifetime.
                _logger.LogError(ex, "Error in Telegram Bot Manager Service");
            }
        }

        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Telegram Bot Manager Service started");
            await base.StartAsync(cancellationToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Stopping all Telegram bots...");

            // Stop all active bots
            foreach (var bot in _activeBots.Values)
            {
                // Each bot is stopped in its own try so that one failure does not stop the
                // remaining bots from being stopped.
                try
                {
                    await bot.StopAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error stopping bot {BotId}", bot.BotId);
                }
            }

            _activeBots.Clear();
            // The base call cancels stoppingToken, which ends the delay loop in ExecuteAsync.
            await base.StopAsync(cancellationToken);
        }

        public async Task<bool> AddBotAsync(Guid botId, string botToken)
        {
            try
            {
                _logger.LogInformation("Adding bot {BotId} to Telegram manager", botId);

                // Validate token first
                using var httpClient = new HttpClient();
                // IConfiguration is resolved from the root provider on each call. When
                // Telegram:ApiUrl is unset, the public Telegram Bot API base is used, and a
                // non-success getMe response marks the token as rejected.
                var response = await httpClient.GetAsync($"{_serviceProvider.GetRequiredService<IConfiguration>()["Telegram:ApiUrl"] ?? "https://api.telegram.org"}/bot{botToken}/getMe");
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning("Invalid bot token for bot {BotId}", botId);
                    return false;
                }

                // Create bot instance tracker
                var botInstance = new BotInstance
                {
                    BotId = botId,
                    BotToken = botToken,
                    IsRunning = true,
                    StartedAt = DateTime.UtcNow
                };

                // The TryAdd result is ignored, so a duplicate id still returns true. A checked
                // bot starts running, so GetActiveBotCount counts it until it is removed.
                _activeBots.TryAdd(botId, botInstance);

                _logger.LogInformation("✅ Bot {BotId} added successfully", botId);
                return true;
            }
            catch (Exception ex)
            {
                // Network errors during validation land here, so an unreachable Telegram API makes
                // the bot count as not added.
                _logger.LogError(ex, "Failed to add bot {BotId}", botId);
                return false;
            }
        }

        public async Task<bool> RemoveBotAsync(Guid botId)
        {
            // The entry is removed before it is stopped, so GetActiveBotCount no longer counts it
            // even while StopAsync runs; an unknown id returns false.
            if (_activeBots.TryRemove(botId, out var botInstance))
            {
                await botInstance.StopAsync();
                _logger.LogInformation("Bot {BotId} removed from Telegram manager", botId);
                return true;
            }
            return false;
        }

        public Task<bool> UpdateBotSettingsAsync(Guid botId)
        {
            // Reports true only when the bot is tracked; the tracked instance is not changed.
            if (_activeBots.TryGetValue(botId, out var botInstance))
            {
                _logger.LogInformation("Updating settings for bot {BotId}", botId);
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }

        public Task<int> GetActiveBotCount()
        {
            // Enumerates the dictionary's current entries and counts those still flagged as
            // running.
            return Task.FromResult(_activeBots.Count(x => x.Value.IsRunning));
        }

        private async Task LoadActiveBotsAsync()
        {
            try
            {
                // Hosted services live for the whole app, so IBotService is resolved in a
                // short-lived scope that is disposed when this method returns.
                using var scope = _serviceProvider.CreateScope();
                var botService = scope.ServiceProvider.GetRequiredService<IBotService>();
                
                var activeBots = await botService.GetActiveBots();
                
                _logger.LogInformation("Loading {Count} active bots", activeBots.Count());

                foreach (var bot in activeBots)
                {
                    // Check if this bot has telegram configuration
                    if (bot.Settings.TryGetValue("telegram", out var telegramConfig))
                    {
                        // Only a JsonElement value is read; a telegram setting stored as any other
                        // type is skipped silently.
                        if (telegramConfig is System.Text.Json.JsonElement jsonElement)
                        {
                            if (jsonElement.TryGetProperty("botToken", out var tokenElement))
                            {
                                var botToken = tokenElement.GetString();
                                // Empty tokens and the exact literal "YOUR_BOT_TOKEN_HERE" are
                                // skipped. Each remaining token costs a sequential getMe call
                                // before the service enters its loop.
                                if (!string.IsNullOrEmpty(botToken) && botToken != "YOUR_BOT_TOKEN_HERE")
                                {
                                    await AddBotAsync(bot.Id, botToken);
                                }
                            }
                        }
                    }
                }
            }
            catch (Microsoft.Data.Sqlite.SqliteException sqlEx) when (sqlEx.Message.Contains("no such table"))
            {
                // The exception filter matches only missing-table errors, so startup before
                // migrations is logged as a warning and other database errors fall through to the
                // general catch.
                _logger.LogWarning("Bot tables don't exist yet. Skipping bot loading until database is fully initialized.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading active bots");
            }
        }

        private Task PerformHealthChecksAsync()
        {
            // For each tracked bot, this writes a debug log entry and makes no network call.
            foreach (var bot in _activeBots)
            {
                try
                {
                    _logger.LogDebug("Health check for bot {BotId}", bot.Key);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Health check failed for bot {BotId}", bot.Key);
                }
            }
            
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Represents an active bot instance
    /// </summary>
    public class BotInstance
    {
        public Guid BotId { get; set; }
        public string BotToken { get; set; } = string.Empty;
        public bool IsRunning { get; set; }
        public DateTime StartedAt { get; set; }

        /// <summary>
        /// Only flips IsRunning, so a stopped instance still left in the dictionary stops being
        /// counted by GetActiveBotCount.
        /// </summary>
        public Task StopAsync()
        {
            IsRunning = false;
            return Task.CompletedTask;
        }
    }
}
