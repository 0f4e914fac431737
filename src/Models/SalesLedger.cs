namespace LittleShop.Models;

/// <summary>
/// One sold order line, written when the order's payment is received.
/// </summary>
public class SalesLedger
{
    public Guid Id { get; set; }
    public Guid OrderId { get; set; }
    public Guid ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal SalePriceFiat { get; set; }
    public string FiatCurrency { get; set; } = "GBP";
    public decimal? SalePriceBTC { get; set; }
    public string? Cryptocurrency { get; set; }
    public DateTime SoldAt { get; set; }
}
