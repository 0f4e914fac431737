/*
 * Shipping-rate shapes. A rate is a weight band for one country, with a price and a delivery
 * window. The read DTO adds an id and timestamps to the create fields.
 */
namespace LittleShop.DTOs;

public class ShippingRateDto : CreateShippingRateDto
{
    public Guid Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// Weights are in grams; the band includes both MinWeight and MaxWeight.
/// </summary>
public class CreateShippingRateDto
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    /// <summary>
    /// Example: with MinWeight 0 and MaxWeight 500, a 500-gram parcel falls inside this band.
    /// </summary>
    public decimal MinWeight { get; set; }
    public decimal MaxWeight { get; set; }
    public decimal Price { get; set; }
    public int MinDeliveryDays { get; set; }
    public int MaxDeliveryDays { get; set; }
    /// <summary>
    /// Defaults to true, so new rates apply unless they are sent inactive.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Inherits every create field with none made optional, so an update sends the whole rate.
/// </summary>
public class UpdateShippingRateDto : CreateShippingRateDto
{
}
