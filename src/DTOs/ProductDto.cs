/*
 * Product shapes. Each read DTO inherits its create DTO and adds the id, timestamps and child
 * lists. The update DTOs make every field nullable for partial edits. Photos, multi-buy bundles
 * and variants follow the same create, read and update pattern.
 */
using LittleShop.Enums;

namespace LittleShop.DTOs;

public class ProductDto : CreateProductDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// The category's name is carried alongside CategoryId, so lists need no separate category
    /// lookup.
    /// </summary>
    public string CategoryName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<ProductPhotoDto> Photos { get; set; } = new();
    public List<ProductMultiBuyDto> MultiBuys { get; set; } = new();
    public List<ProductVariantDto> Variants { get; set; } = new();
}

public class CreateProductDto
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal Weight { get; set; }
    /// <summary>
    /// Weight is a bare number; this enum says whether it counts units, grams or kilograms.
    /// </summary>
    public ProductWeightUnit WeightUnit { get; set; }
    public int StockQuantity { get; set; }
    public Guid CategoryId { get; set; }
    public Guid? VariantCollectionId { get; set; }
    /// <summary>
    /// Optional raw JSON describing variants; paired with the optional VariantCollectionId.
    /// </summary>
    public string? VariantsJson { get; set; }
    /// <summary>
    /// Defaults to true, so a new product is active unless the caller sends false.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Null or empty fields leave the stored value unchanged.
/// </summary>
public class UpdateProductDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public decimal? Price { get; set; }
    public decimal? Weight { get; set; }
    public ProductWeightUnit? WeightUnit { get; set; }
    public int? StockQuantity { get; set; }
    public Guid? CategoryId { get; set; }
    public Guid? VariantCollectionId { get; set; }
    public string? VariantsJson { get; set; }
    public bool? IsActive { get; set; }
}

public class ProductPhotoDto
{
    public Guid Id { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string? AltText { get; set; }
    public int SortOrder { get; set; }
}

public class CreateProductPhotoDto
{
    public Guid ProductId { get; set; }
    /// <summary>
    /// The create DTO names these PhotoUrl and DisplayOrder, while the read DTO has FilePath and
    /// SortOrder.
    /// </summary>
    public string PhotoUrl { get; set; } = string.Empty;
    public string? AltText { get; set; }
    public int DisplayOrder { get; set; }
}

public class ProductMultiBuyDto : CreateProductMultiBuyDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// PricePerUnit appears on the read DTO only; creators supply just the bundle Quantity and
    /// Price.
    /// </summary>
    public decimal PricePerUnit { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class CreateProductMultiBuyDto
{
    public Guid ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int Quantity { get; set; }
    /// <summary>
    /// Price is for the whole bundle of Quantity units, not for each unit.
    /// </summary>
    public decimal Price { get; set; }
    public int SortOrder { get; set; }
}

public class UpdateProductMultiBuyDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int? Quantity { get; set; }
    public decimal? Price { get; set; }
    public int? SortOrder { get; set; }
    /// <summary>
    /// Every field is nullable, so an update may change any subset of the bundle.
    /// </summary>
    public bool? IsActive { get; set; }
}

public class ProductVariantDto : CreateProductVariantDto
{
    public Guid Id { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class CreateProductVariantDto
{
    public Guid ProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string VariantType { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    /// <summary>
    /// Stock is tracked per variant through StockLevel, separate from the product's StockQuantity.
    /// </summary>
    public int StockLevel { get; set; }
}

public class UpdateProductVariantDto
{
    public string? Name { get; set; }
    public string? VariantType { get; set; }
    public int? SortOrder { get; set; }
    public int? StockLevel { get; set; }
    /// <summary>
    /// Nullable fields let an update change only the variant's name, type, order, stock or active
    /// flag.
    /// </summary>
    public bool? IsActive { get; set; }
}
