namespace LittleShop.Controllers;

/// <summary>
/// Request model for shipping an order
/// </summary>
public class ShipOrderRequest
{
    /// <summary>
    /// Service code for the preferred shipping service (optional)
    /// </summary>
    public string? ServiceCode { get; set; }
}
