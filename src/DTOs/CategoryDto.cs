/*
 * Minimal category view holding only its id and name.
 */
namespace LittleShop.DTOs;

public class CategoryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
