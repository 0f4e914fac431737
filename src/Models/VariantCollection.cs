namespace LittleShop.Models;

public class VariantCollection
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string PropertiesJson { get; set; } = "[]";
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
