namespace LittleShop.Models;

/// <summary>
/// A postage band: weights in grams, both ends inclusive.
/// </summary>
public class ShippingRate
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public decimal MinWeight { get; set; }
    public decimal MaxWeight { get; set; }
    public decimal Price { get; set; }
    public int MinDeliveryDays { get; set; }
    public int MaxDeliveryDays { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
