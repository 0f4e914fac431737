/*
 * Contract for listing, fetching, creating, updating and deleting variant collections by Guid,
 * exchanged as DTOs.
 */
using LittleShop.DTOs;

namespace LittleShop.Services;

public interface IVariantCollectionService
{
    Task<IEnumerable<VariantCollectionDto>> GetAllVariantCollectionsAsync();
    Task<VariantCollectionDto?> GetVariantCollectionByIdAsync(Guid id);
    Task<VariantCollectionDto> CreateVariantCollectionAsync(CreateVariantCollectionDto createDto);
    /// <summary>
    /// Update and delete answer with a bool rather than a DTO, unlike create.
    /// </summary>
    Task<bool> UpdateVariantCollectionAsync(Guid id, UpdateVariantCollectionDto updateDto);
    Task<bool> DeleteVariantCollectionAsync(Guid id);
}
