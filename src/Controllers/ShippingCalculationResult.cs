/*
 * Carries the outcome of a shipping cost lookup: a success flag, an optional error message and a
 * list of priced service options, each with its code, name, description, cost, estimated delivery
 * days and tracking support.
 */
namespace LittleShop.Controllers;

/// <summary>
/// Result model for shipping calculation
/// </summary>
public class ShippingCalculationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public List<ShippingOption> Services { get; set; } = new();
}

/// <summary>
/// Individual shipping service option
/// </summary>
public class ShippingOption
{
    public string ServiceCode { get; set; } = string.Empty;
    public string ServiceName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Cost { get; set; }
    public int EstimatedDeliveryDays { get; set; }
    public bool SupportsTracking { get; set; }
}
