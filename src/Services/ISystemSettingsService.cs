namespace LittleShop.Services;

/// <summary>
/// Contract for stored system settings. Values are held as strings; the generic overloads convert
/// them to and from other types.
/// </summary>
public interface ISystemSettingsService
{
    /// <summary>
    /// Get a setting value by key
    /// </summary>
    Task<string?> GetSettingAsync(string key);
    
    /// <summary>
    /// Get a setting value by key with type conversion
    /// </summary>
    Task<T?> GetSettingAsync<T>(string key, T? defaultValue = default);
    
    /// <summary>
    /// Set a setting value
    /// </summary>
    Task SetSettingAsync(string key, string value, string? description = null);
    
    /// <summary>
    /// Set a setting value with type conversion
    /// </summary>
    Task SetSettingAsync<T>(string key, T value, string? description = null);
    
    /// <summary>
    /// Delete a setting
    /// </summary>
    Task<bool> DeleteSettingAsync(string key);
    
    /// <summary>
    /// Get all system settings
    /// </summary>
    Task<Dictionary<string, string>> GetAllSettingsAsync();
    
    /// <summary>
    /// Check if test currency is enabled
    /// </summary>
    Task<bool> IsTestCurrencyEnabledAsync(string currency);
    
    /// <summary>
    /// Enable/disable test currency
    /// </summary>
    Task SetTestCurrencyEnabledAsync(string currency, bool enabled);
}
