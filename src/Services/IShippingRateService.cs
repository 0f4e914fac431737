/*
 * Declares the shipping-rate contract: create, read, update and delete rates as DTOs, plus a
 * lookup from parcel weight and destination country.
 */
using LittleShop.DTOs;

namespace LittleShop.Services;

public interface IShippingRateService
{
    Task<IEnumerable<ShippingRateDto>> GetAllShippingRatesAsync();
    Task<ShippingRateDto?> GetShippingRateByIdAsync(Guid id);
    Task<ShippingRateDto> CreateShippingRateAsync(CreateShippingRateDto dto);
    Task<bool> UpdateShippingRateAsync(Guid id, UpdateShippingRateDto dto);
    Task<bool> DeleteShippingRateAsync(Guid id);
    /// <summary>
    /// The nullable result leaves room for no rate matching the given weight and country.
    /// </summary>
    Task<ShippingRateDto?> CalculateShippingAsync(decimal weight, string country);
}
