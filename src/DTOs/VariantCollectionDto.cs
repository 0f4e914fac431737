/*
 * Variant-collection shapes. A collection has a name and a JSON list of properties. The create and
 * update DTOs carry data-annotation limits that model validation enforces.
 */
using System.ComponentModel.DataAnnotations;

namespace LittleShop.DTOs;

public class VariantCollectionDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "[]", an empty JSON array, so it is always parseable.
    /// </summary>
    public string PropertiesJson { get; set; } = "[]";
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class CreateVariantCollectionDto
{
    /// <summary>
    /// Required and at most 100 characters; longer or missing names fail model validation.
    /// </summary>
    [Required]
    [StringLength(100)]
    public string Name { get; set; } = string.Empty;

    public string? PropertiesJson { get; set; }
}

/// <summary>
/// Null fields leave the stored value unchanged.
/// </summary>
public class UpdateVariantCollectionDto
{
    /// <summary>
    /// StringLength treats null as valid, so omitting Name passes and only a supplied name is
    /// limited to 100 characters.
    /// </summary>
    [StringLength(100)]
    public string? Name { get; set; }

    public string? PropertiesJson { get; set; }

    public bool? IsActive { get; set; }
}
