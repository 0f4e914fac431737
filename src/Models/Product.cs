using LittleShop.Enums;

namespace LittleShop.Models;

public class Product
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal Weight { get; set; }
    public ProductWeightUnit WeightUnit { get; set; }
    public int StockQuantity { get; set; }
    public Guid CategoryId { get; set; }
    public Guid? VariantCollectionId { get; set; }
    public string? VariantsJson { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    public virtual Category Category { get; set; } = null!;
    public virtual ICollection<ProductPhoto> Photos { get; set; } = new List<ProductPhoto>();
    public virtual ICollection<ProductMultiBuy> MultiBuys { get; set; } = new List<ProductMultiBuy>();
}
