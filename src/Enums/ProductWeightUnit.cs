namespace LittleShop.Enums;

/// <summary>
/// Units that a product's Weight value can be expressed in.
/// </summary>
public enum ProductWeightUnit
{
    Unit,
    Grams,
    Kilogram
}
