/*
 * Provides create, read, update and delete operations for shipping rate rows through the EF Core
 * context, plus a lookup that picks one rate for a parcel weight and destination. Every read
 * copies entities into ShippingRateDto through MapToDto, so callers get DTOs rather than tracked
 * entities. Each write saves at once with SaveChangesAsync and only then logs, so a failed save
 * throws before anything is logged.
 */
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Models;
using Microsoft.EntityFrameworkCore;

namespace LittleShop.Services;

public class ShippingRateService : IShippingRateService
{
    private readonly LittleShopContext _context;
    private readonly ILogger<ShippingRateService> _logger;

    public ShippingRateService(LittleShopContext context, ILogger<ShippingRateService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Rates are sorted by country in the database and then re-sorted by MinWeight in memory;
    /// LINQ's OrderBy is stable, so the result is ordered by MinWeight with ties left in country
    /// order, e.g. two rates starting at 0 for FR and UK come out FR first.
    /// </summary>
    public async Task<IEnumerable<ShippingRateDto>> GetAllShippingRatesAsync()
    {
        var rates = await _context.ShippingRates
            .OrderBy(sr => sr.Country)
            .ToListAsync();

        return rates.OrderBy(sr => sr.MinWeight).Select(MapToDto);
    }

    public async Task<ShippingRateDto?> GetShippingRateByIdAsync(Guid id)
    {
        // FindAsync checks entities this context already tracks before querying, and an unknown id
        // yields null rather than an exception.
        var rate = await _context.ShippingRates.FindAsync(id);
        return rate != null ? MapToDto(rate) : null;
    }

    public async Task<ShippingRateDto> CreateShippingRateAsync(CreateShippingRateDto dto)
    {
        var rate = new ShippingRate
        {
            Id = Guid.NewGuid(),
            Name = dto.Name,
            Description = dto.Description,
            Country = dto.Country,
            MinWeight = dto.MinWeight,
            MaxWeight = dto.MaxWeight,
            Price = dto.Price,
            MinDeliveryDays = dto.MinDeliveryDays,
            MaxDeliveryDays = dto.MaxDeliveryDays,
            IsActive = dto.IsActive,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _context.ShippingRates.Add(rate);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Created shipping rate {RateId} for {Country}: {Name}", 
            rate.Id, rate.Country, rate.Name);

        return MapToDto(rate);
    }

    /// <summary>
    /// Every editable field is overwritten from the DTO, so a field left at its default in the DTO
    /// replaces the stored value; CreatedAt is kept and UpdatedAt is refreshed. An unknown id
    /// returns false without saving.
    /// </summary>
    public async Task<bool> UpdateShippingRateAsync(Guid id, UpdateShippingRateDto dto)
    {
        var rate = await _context.ShippingRates.FindAsync(id);
        if (rate == null)
            return false;

        rate.Name = dto.Name;
        rate.Description = dto.Description;
        rate.Country = dto.Country;
        rate.MinWeight = dto.MinWeight;
        rate.MaxWeight = dto.MaxWeight;
        rate.Price = dto.Price;
        rate.MinDeliveryDays = dto.MinDeliveryDays;
        rate.MaxDeliveryDays = dto.MaxDeliveryDays;
        rate.IsActive = dto.IsActive;
        rate.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        _logger.LogInformation("Updated shipping rate {RateId}", id);
        return true;
    }

    /// <summary>
    /// The row is removed from the table, not marked inactive; an unknown id returns false with no
    /// save.
    /// </summary>
    public async Task<bool> DeleteShippingRateAsync(Guid id)
    {
        var rate = await _context.ShippingRates.FindAsync(id);
        if (rate == null)
            return false;

        _context.ShippingRates.Remove(rate);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Deleted shipping rate {RateId}", id);
        return true;
    }

    /// <summary>
    /// Both weight bounds are inclusive, only active rates qualify, and the cheapest matching rate
    /// wins. For a weight of 2 with rates 0–2 at 5.00 and 2–5 at 4.00, both match at the shared
    /// boundary and the 4.00 rate is returned; null means no active rate covers the weight.
    /// </summary>
    public async Task<ShippingRateDto?> CalculateShippingAsync(decimal weight, string country)
    {
        // The weight is compared as given, so it must use the same unit as MinWeight and
        // MaxWeight.
        // Comparing lowercased values on both sides makes the country match case-insensitive, so
        // "uk" finds a rate stored as "UK".
        var rate = await _context.ShippingRates
            .Where(sr => sr.IsActive && 
                        sr.Country.ToLower() == country.ToLower() &&
                        sr.MinWeight <= weight &&
                        sr.MaxWeight >= weight)
            .OrderBy(sr => sr.Price)
            .FirstOrDefaultAsync();

        return rate != null ? MapToDto(rate) : null;
    }

    private static ShippingRateDto MapToDto(ShippingRate rate)
    {
        return new ShippingRateDto
        {
            Id = rate.Id,
            Name = rate.Name,
            Description = rate.Description,
            Country = rate.Country,
            MinWeight = rate.MinWeight,
            MaxWeight = rate.MaxWeight,
            Price = rate.Price,
            MinDeliveryDays = rate.MinDeliveryDays,
            MaxDeliveryDays = rate.MaxDeliveryDays,
            IsActive = rate.IsActive,
            CreatedAt = rate.CreatedAt,
            UpdatedAt = rate.UpdatedAt
        };
    }
}
