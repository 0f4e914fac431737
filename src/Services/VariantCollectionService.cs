/*
 * Offers create, read, update and soft-delete of variant collections through the EF Core context,
 * copying the same six fields from each entity into a VariantCollectionDto. Each write stamps
 * UpdatedAt with UTC time and saves at once. Delete keeps the row and only clears IsActive, so
 * inactive collections still show up in the list and in lookups by id.
 */
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace LittleShop.Services
{
    public class VariantCollectionService : IVariantCollectionService
    {
        private readonly LittleShopContext _context;

        public VariantCollectionService(LittleShopContext context)
        {
            _context = context;
        }

        public async Task<IEnumerable<VariantCollectionDto>> GetAllVariantCollectionsAsync()
        {
            // The projection runs inside the query, so only the six DTO columns are read. Results
            // come newest first by CreatedAt, and inactive collections are included.
            var collections = await _context.VariantCollections
                .OrderByDescending(vc => vc.CreatedAt)
                .Select(vc => new VariantCollectionDto
                {
                    Id = vc.Id,
                    Name = vc.Name,
                    PropertiesJson = vc.PropertiesJson,
                    IsActive = vc.IsActive,
                    CreatedAt = vc.CreatedAt,
                    UpdatedAt = vc.UpdatedAt
                })
                .ToListAsync();

            return collections;
        }

        public async Task<VariantCollectionDto?> GetVariantCollectionByIdAsync(Guid id)
        {
            var collection = await _context.VariantCollections
                .FirstOrDefaultAsync(vc => vc.Id == id);

            // An unknown id gives null; an inactive collection is still returned.
            if (collection == null)
                return null;

            return new VariantCollectionDto
            {
                Id = collection.Id,
                Name = collection.Name,
                PropertiesJson = collection.PropertiesJson,
                IsActive = collection.IsActive,
                CreatedAt = collection.CreatedAt,
                UpdatedAt = collection.UpdatedAt
            };
        }

        public async Task<VariantCollectionDto> CreateVariantCollectionAsync(CreateVariantCollectionDto createDto)
        {
            // Blank or whitespace-only PropertiesJson is stored as "[]", so "  " becomes "[]". Any
            // other text is stored without being parsed as JSON. A new collection starts active,
            // with both timestamps set to the current UTC time.
            var collection = new VariantCollection
            {
                Id = Guid.NewGuid(),
                Name = createDto.Name,
                PropertiesJson = string.IsNullOrWhiteSpace(createDto.PropertiesJson) ? "[]" : createDto.PropertiesJson,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            _context.VariantCollections.Add(collection);
            await _context.SaveChangesAsync();

            return new VariantCollectionDto
            {
                Id = collection.Id,
                Name = collection.Name,
                PropertiesJson = collection.PropertiesJson,
                IsActive = collection.IsActive,
                CreatedAt = collection.CreatedAt,
                UpdatedAt = collection.UpdatedAt
            };
        }

        public async Task<bool> UpdateVariantCollectionAsync(Guid id, UpdateVariantCollectionDto updateDto)
        {
            var collection = await _context.VariantCollections.FindAsync(id);
            if (collection == null)
                return false;

            // Partial update: a null or empty Name keeps the current name, and a null
            // PropertiesJson leaves the properties alone. Whitespace PropertiesJson resets them to
            // "[]". IsActive changes only when it is given, so it can bring back a soft-deleted
            // collection.
            if (!string.IsNullOrEmpty(updateDto.Name))
                collection.Name = updateDto.Name;

            if (updateDto.PropertiesJson != null)
                collection.PropertiesJson = string.IsNullOrWhiteSpace(updateDto.PropertiesJson) ? "[]" : updateDto.PropertiesJson;

            if (updateDto.IsActive.HasValue)
                collection.IsActive = updateDto.IsActive.Value;

            // UpdatedAt moves forward even when the DTO changed nothing.
            collection.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> DeleteVariantCollectionAsync(Guid id)
        {
            // False only for an unknown id; deleting a collection that is already inactive still
            // succeeds and refreshes UpdatedAt.
            var collection = await _context.VariantCollections.FindAsync(id);
            if (collection == null)
                return false;

            // Soft delete - just mark as inactive
            collection.IsActive = false;
            collection.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            return true;
        }
    }
}
