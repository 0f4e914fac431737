namespace LittleShop.Controllers;

/// <summary>
/// Request model for calculating shipping costs
/// </summary>
public class CalculateShippingRequest
{
    /// <summary>
    /// The weight of the package in grams
    /// </summary>
    public decimal WeightInGrams { get; set; }

    /// <summary>
    /// The delivery country (defaults to United Kingdom)
    /// </summary>
    public string Country { get; set; } = "United Kingdom";
}
