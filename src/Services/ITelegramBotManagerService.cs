/*
 * Contract for a bot manager that starts and stops as a whole, and adds, removes or refreshes
 * single bots by Guid.
 */
namespace LittleShop.Services;

public interface ITelegramBotManagerService
{
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    Task<bool> AddBotAsync(Guid botId, string botToken);
    Task<bool> RemoveBotAsync(Guid botId);
    Task<bool> UpdateBotSettingsAsync(Guid botId);
    Task<int> GetActiveBotCount();
}
