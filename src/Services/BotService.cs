using System.Text.Json;
using LittleShop.Data;
using LittleShop.DTOs;
using Microsoft.EntityFrameworkCore;

namespace LittleShop.Services;

public interface IBotService
{
    Task<IEnumerable<BotDto>> GetActiveBots();
}

public class BotService : IBotService
{
    private readonly LittleShopContext _context;

    public BotService(LittleShopContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The active bots, each with its Settings JSON parsed into a dictionary of JsonElement values.
    /// </summary>
    public async Task<IEnumerable<BotDto>> GetActiveBots()
    {
        var bots = await _context.Bots.Where(b => b.IsActive).ToListAsync();
        return bots.Select(b => new BotDto
        {
            Id = b.Id,
            Name = b.Name,
            Settings = JsonSerializer.Deserialize<Dictionary<string, object>>(b.Settings) ?? new()
        }).ToList();
    }
}
