using System.Globalization;
using LittleShop.Data;
using LittleShop.Models;
using Microsoft.EntityFrameworkCore;

namespace LittleShop.Services;

/// <summary>
/// Settings stored as strings in the SystemSettings table; the generic overloads convert with the
/// invariant culture.
/// </summary>
public class SystemSettingsService : ISystemSettingsService
{
    private readonly LittleShopContext _context;

    public SystemSettingsService(LittleShopContext context)
    {
        _context = context;
    }

    public async Task<string?> GetSettingAsync(string key)
    {
        return (await _context.SystemSettings.FindAsync(key))?.Value;
    }

    public async Task<T?> GetSettingAsync<T>(string key, T? defaultValue = default)
    {
        var value = await GetSettingAsync(key);
        if (string.IsNullOrEmpty(value))
            return defaultValue;

        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    public async Task SetSettingAsync(string key, string value, string? description = null)
    {
        var setting = await _context.SystemSettings.FindAsync(key);
        if (setting == null)
        {
            setting = new SystemSetting { Key = key };
            _context.SystemSettings.Add(setting);
        }

        setting.Value = value;
        setting.Description = description ?? setting.Description;
        await _context.SaveChangesAsync();
    }

    public Task SetSettingAsync<T>(string key, T value, string? description = null)
    {
        return SetSettingAsync(key, Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", description);
    }

    public async Task<bool> DeleteSettingAsync(string key)
    {
        var setting = await _context.SystemSettings.FindAsync(key);
        if (setting == null)
            return false;

        _context.SystemSettings.Remove(setting);
        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<Dictionary<string, string>> GetAllSettingsAsync()
    {
        return await _context.SystemSettings.ToDictionaryAsync(s => s.Key, s => s.Value);
    }

    public Task<bool> IsTestCurrencyEnabledAsync(string currency)
    {
        return GetSettingAsync($"TestCurrency.{currency}.Enabled", false);
    }

    public Task SetTestCurrencyEnabledAsync(string currency, bool enabled)
    {
        return SetSettingAsync($"TestCurrency.{currency}.Enabled", enabled, $"Offer the {currency} test currency");
    }
}
