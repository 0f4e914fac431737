using LittleShop.DTOs;
using Microsoft.AspNetCore.Http;

namespace LittleShop.Services;

/// <summary>
/// Contract for the catalog: products, their photos, multi-buy offers and variants.
/// </summary>
public interface IProductService
{
    Task<IEnumerable<ProductDto>> GetAllProductsAsync();
    Task<IEnumerable<ProductDto>> GetProductsByCategoryAsync(Guid categoryId);
    Task<ProductDto?> GetProductByIdAsync(Guid id);
    Task<ProductDto> CreateProductAsync(CreateProductDto createProductDto);
    Task<bool> UpdateProductAsync(Guid id, UpdateProductDto updateProductDto);
    Task<bool> DeleteProductAsync(Guid id);
    Task<bool> AddProductPhotoAsync(Guid productId, IFormFile file, string? altText = null);
    Task<bool> RemoveProductPhotoAsync(Guid productId, Guid photoId);
    Task<ProductPhotoDto?> AddProductPhotoAsync(CreateProductPhotoDto photoDto);
    Task<IEnumerable<ProductDto>> SearchProductsAsync(string searchTerm);
    Task<ProductMultiBuyDto> CreateProductMultiBuyAsync(CreateProductMultiBuyDto createMultiBuyDto);
    Task<bool> UpdateProductMultiBuyAsync(Guid id, UpdateProductMultiBuyDto updateMultiBuyDto);
    Task<bool> DeleteProductMultiBuyAsync(Guid id);
    Task<IEnumerable<ProductMultiBuyDto>> GetProductMultiBuysAsync(Guid productId);
    Task<ProductMultiBuyDto?> GetProductMultiBuyByIdAsync(Guid id);
    Task<ProductVariantDto> CreateProductVariantAsync(CreateProductVariantDto createVariantDto);
    Task<bool> UpdateProductVariantAsync(Guid id, UpdateProductVariantDto updateVariantDto);
    Task<bool> DeleteProductVariantAsync(Guid id);
    Task<IEnumerable<ProductVariantDto>> GetProductVariantsAsync(Guid productId);
    Task<ProductVariantDto?> GetProductVariantByIdAsync(Guid id);
}
