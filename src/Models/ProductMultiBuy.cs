namespace LittleShop.Models;

/// <summary>
/// A quantity offer: Quantity units for Price, so PricePerUnit is Price / Quantity.
/// </summary>
public class ProductMultiBuy
{
    public Guid Id { get; set; }
    public Guid ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal PricePerUnit { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
