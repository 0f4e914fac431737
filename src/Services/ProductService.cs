/*
 * Reads and changes products and their photos, multi-buy offers and variants through one shared
 * LittleShopContext, and returns DTO copies rather than tracked entities. Reads of products and of
 * offer and variant lists show only active rows, while lookups by id return a row whatever its
 * IsActive flag, so a deleted item stays reachable by id. Deleting never removes a product, offer
 * or variant; it clears IsActive and saves. Photos arrive in two ways: an uploaded file is written
 * under the web root and stored with a site-relative path, or a URL is stored as given. Removal
 * deletes a disk file only when that path resolves inside the uploads folder. Each public method
 * ends with its own SaveChangesAsync call, so each is one unit of work.
 */
using LittleShop.Data;
using LittleShop.Models;
using LittleShop.DTOs;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LittleShop.Services
{
    /// <summary>
    /// Implements IProductService; an instance works only on the context it is given, so all
    /// entities a call tracks and all its pending changes live in that context until
    /// SaveChangesAsync runs.
    /// </summary>
    public class ProductService : IProductService
    {
        /// <summary>
        /// Every query and save goes through this context; the entities it tracks are the ones that
        /// later SaveChangesAsync calls write.
        /// </summary>
        private readonly LittleShopContext _context;
        /// <summary>
        /// Used only for WebRootPath, the folder under which uploaded photo files are written and
        /// from which they are deleted.
        /// </summary>
        private readonly IWebHostEnvironment _environment;

        public ProductService(LittleShopContext context, IWebHostEnvironment environment)
        {
            _context = context;
            _environment = environment;
        }

        /// <summary>
        /// Lists every active product with its category name, its photos sorted by SortOrder and
        /// its multi-buy offers; inactive products are left out, and the projection is translated
        /// into a database query.
        /// </summary>
        public async Task<IEnumerable<ProductDto>> GetAllProductsAsync()
        {
            var query = _context.Products
                .Include(p => p.Category)
                .Include(p => p.Photos)
                .Include(p => p.MultiBuys.Where(v => v.IsActive))
                .Where(p => p.IsActive);
            
            // The projection sets only the fields listed here, so VariantCollectionId,
            // VariantsJson and Variants keep their ProductDto defaults in list results;
            // GetProductByIdAsync is the read that fills the first two.
            return await query.Select(p => new ProductDto
            {
                Id = p.Id,
                Name = p.Name,
                Description = p.Description,
                Price = p.Price,
                Weight = p.Weight,
                WeightUnit = p.WeightUnit,
                StockQuantity = p.StockQuantity,
                CategoryId = p.CategoryId,
                CategoryName = p.Category.Name,
                CreatedAt = p.CreatedAt,
                UpdatedAt = p.UpdatedAt,
                IsActive = p.IsActive,
                Photos = p.Photos.OrderBy(ph => ph.SortOrder).Select(ph => new ProductPhotoDto
                {
                    Id = ph.Id,
                    FileName = ph.FileName,
                    FilePath = ph.FilePath,
                    AltText = ph.AltText,
                    SortOrder = ph.SortOrder
                }).ToList(),
                MultiBuys = p.MultiBuys.Select(mb => new ProductMultiBuyDto
                {
                    Id = mb.Id,
                    ProductId = mb.ProductId,
                    Name = mb.Name,
                    Description = mb.Description,
                    Quantity = mb.Quantity,
                    Price = mb.Price,
                    PricePerUnit = mb.PricePerUnit,
                    SortOrder = mb.SortOrder,
                    IsActive = mb.IsActive,
                    CreatedAt = mb.CreatedAt,
                    UpdatedAt = mb.UpdatedAt
                }).ToList()
            }).ToListAsync();
        }

        /// <summary>
        /// Same shape as GetAllProductsAsync, narrowed to active products in one category; a
        /// category id that matches no product gives an empty list, not null.
        /// </summary>
        public async Task<IEnumerable<ProductDto>> GetProductsByCategoryAsync(Guid categoryId)
        {
            return await _context.Products
                .Include(p => p.Category)
                .Include(p => p.Photos)
                .Include(p => p.MultiBuys.Where(v => v.IsActive))
                .Where(p => p.IsActive && p.CategoryId == categoryId)
                .Select(p => new ProductDto
                {
                    Id = p.Id,
                    Name = p.Name,
                    Description = p.Description,
                    Price = p.Price,
                    Weight = p.Weight,
                    WeightUnit = p.WeightUnit,
                    StockQuantity = p.StockQuantity,
                    CategoryId = p.CategoryId,
                    CategoryName = p.Category.Name,
                    CreatedAt = p.CreatedAt,
                    UpdatedAt = p.UpdatedAt,
                    IsActive = p.IsActive,
                    Photos = p.Photos.OrderBy(ph => ph.SortOrder).Select(ph => new ProductPhotoDto
                    {
                        Id = ph.Id,
                        FileName = ph.FileName,
                        FilePath = ph.FilePath,
                        AltText = ph.AltText,
                        SortOrder = ph.SortOrder
                    }).ToList(),
                    MultiBuys = p.MultiBuys.Select(mb => new ProductMultiBuyDto
                    {
                        Id = mb.Id,
                        ProductId = mb.ProductId,
                        Name = mb.Name,
                        Description = mb.Description,
                        Quantity = mb.Quantity,
                        Price = mb.Price,
                        PricePerUnit = mb.PricePerUnit,
                        SortOrder = mb.SortOrder,
                        IsActive = mb.IsActive,
                        CreatedAt = mb.CreatedAt,
                        UpdatedAt = mb.UpdatedAt
                    }).ToList()
                })
                .ToListAsync();
        }

        /// <summary>
        /// Loads the entity with its related rows, where the Include keeps only active multi-buys,
        /// then maps it in memory, sorting photos and multi-buys by SortOrder. The product's own
        /// IsActive is not checked, so a product switched off by DeleteProductAsync is still
        /// returned; null means no row has this id.
        /// </summary>
        public async Task<ProductDto?> GetProductByIdAsync(Guid id)
        {
            var product = await _context.Products
                .Include(p => p.Category)
                .Include(p => p.Photos)
                .Include(p => p.MultiBuys.Where(v => v.IsActive))
                .FirstOrDefaultAsync(p => p.Id == id);

            if (product == null) return null;

            // Unlike the list reads, this copies VariantCollectionId and VariantsJson; Variants is
            // left at its default.
            return new ProductDto
            {
                Id = product.Id,
                Name = product.Name,
                Description = product.Description,
                Price = product.Price,
                Weight = product.Weight,
                WeightUnit = product.WeightUnit,
                StockQuantity = product.StockQuantity,
                CategoryId = product.CategoryId,
                CategoryName = product.Category.Name,
                VariantCollectionId = product.VariantCollectionId,
                VariantsJson = product.VariantsJson,
                CreatedAt = product.CreatedAt,
                UpdatedAt = product.UpdatedAt,
                IsActive = product.IsActive,
                Photos = product.Photos.OrderBy(ph => ph.SortOrder).Select(ph => new ProductPhotoDto
                {
                    Id = ph.Id,
                    FileName = ph.FileName,
                    FilePath = ph.FilePath,
                    AltText = ph.AltText,
                    SortOrder = ph.SortOrder
                }).ToList(),
                MultiBuys = product.MultiBuys.OrderBy(v => v.SortOrder).Select(mb => new ProductMultiBuyDto
                {
                    Id = mb.Id,
                    ProductId = mb.ProductId,
                    Name = mb.Name,
                    Description = mb.Description,
                    Quantity = mb.Quantity,
                    Price = mb.Price,
                    PricePerUnit = mb.PricePerUnit,
                    SortOrder = mb.SortOrder,
                    IsActive = mb.IsActive,
                    CreatedAt = mb.CreatedAt,
                    UpdatedAt = mb.UpdatedAt
                }).ToList()
            };
        }

        /// <summary>
        /// Creates and saves a product from the DTO, then returns a DTO built from the saved entity
        /// with empty photo, multi-buy and variant lists, because a new product has none yet.
        /// </summary>
        public async Task<ProductDto> CreateProductAsync(CreateProductDto createProductDto)
        {
            var product = new Product
            {
                Id = Guid.NewGuid(),
                Name = createProductDto.Name,
                Description = string.IsNullOrEmpty(createProductDto.Description) ? " " : createProductDto.Description,
                Price = createProductDto.Price,
                Weight = createProductDto.Weight,
                WeightUnit = createProductDto.WeightUnit,
                StockQuantity = createProductDto.StockQuantity,
                CategoryId = createProductDto.CategoryId,
                VariantCollectionId = createProductDto.VariantCollectionId,
                VariantsJson = createProductDto.VariantsJson,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                IsActive = createProductDto.IsActive
            };

            _context.Products.Add(product);
            // On success the product is in the database; on any exception it is detached below and
            // the same exception is rethrown unchanged to the caller.
            try
            {
                await _context.SaveChangesAsync();
            }
            catch
            {
                // A product that was not stored must not stay tracked, or each later save on this
                // context would try to insert it again and fail the same way.
                _context.Entry(product).State = EntityState.Detached;
                throw;
            }

            // The category is read only after the save, and only for its name; FindAsync returns
            // an instance the context already tracks without querying, and a missing category
            // gives an empty CategoryName instead of an exception.
            var category = await _context.Categories.FindAsync(createProductDto.CategoryId);

            return new ProductDto
            {
                Id = product.Id,
                Name = product.Name,
                Description = product.Description,
                Price = product.Price,
                Weight = product.Weight,
                WeightUnit = product.WeightUnit,
                StockQuantity = product.StockQuantity,
                CategoryId = product.CategoryId,
                CategoryName = category?.Name ?? "",
                VariantCollectionId = product.VariantCollectionId,
                VariantsJson = product.VariantsJson,
                CreatedAt = product.CreatedAt,
                UpdatedAt = product.UpdatedAt,
                IsActive = product.IsActive,
                Photos = new List<ProductPhotoDto>(),
                MultiBuys = new List<ProductMultiBuyDto>(),
                Variants = new List<ProductVariantDto>()
            };
        }

        /// <summary>
        /// Applies a partial update in which each field changes only when the DTO carries a value
        /// for it; false means no product has this id. Null or empty Name and Description leave the
        /// old text, so this method cannot clear them, while VariantsJson is only checked for null,
        /// so an empty string does replace it.
        /// </summary>
        public async Task<bool> UpdateProductAsync(Guid id, UpdateProductDto updateProductDto)
        {
            var product = await _context.Products.FindAsync(id);
            if (product == null) return false;

            if (!string.IsNullOrEmpty(updateProductDto.Name))
                product.Name = updateProductDto.Name;
            
            if (!string.IsNullOrEmpty(updateProductDto.Description))
                product.Description = updateProductDto.Description;
            
            // Nullable numeric fields tell an absent value from a real one, so a Price or
            // StockQuantity of 0 is applied rather than skipped.
            if (updateProductDto.Price.HasValue)
                product.Price = updateProductDto.Price.Value;
            
            if (updateProductDto.Weight.HasValue)
                product.Weight = updateProductDto.Weight.Value;
            
            if (updateProductDto.WeightUnit.HasValue)
                product.WeightUnit = updateProductDto.WeightUnit.Value;

            if (updateProductDto.StockQuantity.HasValue)
                product.StockQuantity = updateProductDto.StockQuantity.Value;
            
            // The category id is assigned as given; this method does not check that such a
            // category exists.
            if (updateProductDto.CategoryId.HasValue)
                product.CategoryId = updateProductDto.CategoryId.Value;
            
            if (updateProductDto.VariantCollectionId.HasValue)
                product.VariantCollectionId = updateProductDto.VariantCollectionId.Value;
            
            if (updateProductDto.VariantsJson != null)
                product.VariantsJson = updateProductDto.VariantsJson;
            
            if (updateProductDto.IsActive.HasValue)
                product.IsActive = updateProductDto.IsActive.Value;

            // UpdatedAt is stamped on every call that finds the product, even when the DTO
            // supplied no field at all.
            product.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Soft delete: the row and its photos, offers and variants stay, and only IsActive turns
        /// false. This hides the product from the list and search reads but not from
        /// GetProductByIdAsync, and UpdateProductAsync with IsActive true brings it back. Calling
        /// it twice returns true both times.
        /// </summary>
        public async Task<bool> DeleteProductAsync(Guid id)
        {
            var product = await _context.Products.FindAsync(id);
            if (product == null) return false;

            product.IsActive = false;
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Stores an uploaded file on disk and records it as the product's last photo; false means
        /// no product has this id, and in that case nothing is written.
        /// </summary>
        public async Task<bool> AddProductPhotoAsync(Guid productId, IFormFile file, string? altText = null)
        {
            var product = await _context.Products.FindAsync(productId);
            if (product == null) return false;

            // Without a WebRootPath the relative folder wwwroot is used, resolved against the
            // process working directory; CreateDirectory also creates missing parent folders and
            // does nothing when the folder exists.
            var uploadsPath = Path.Combine(_environment.WebRootPath ?? "wwwroot", "uploads", "products");
            Directory.CreateDirectory(uploadsPath);

            // Path.GetFileName drops any folder part of the client's name, and the Guid prefix
            // keeps two uploads both called photo.jpg from landing on one file, giving names of
            // the form {guid}_photo.jpg.
            var fileName = $"{Guid.NewGuid()}_{Path.GetFileName(file.FileName)}";
            var filePath = Path.Combine(uploadsPath, fileName);

            // FileMode.Create replaces any file already at the path; the using block closes the
            // stream, so the file is complete on disk before the database row is added and saved.
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                await file.CopyToAsync(stream);
            }

            // Casting to int? makes MaxAsync return null for a product with no photos instead of
            // throwing, and ?? 0 turns that into 0, so the first photo gets SortOrder 1; with
            // existing orders 1, 2 and 5 the new photo gets 6.
            var maxSortOrder = await _context.ProductPhotos
                .Where(pp => pp.ProductId == productId)
                .MaxAsync(pp => (int?)pp.SortOrder) ?? 0;

            // FilePath holds the site-relative URL that RemoveProductPhotoAsync later maps back to
            // a disk path; FileName keeps the prefixed name actually used on disk.
            var photo = new ProductPhoto
            {
                Id = Guid.NewGuid(),
                ProductId = productId,
                FileName = fileName,
                FilePath = $"/uploads/products/{fileName}",
                AltText = altText,
                SortOrder = maxSortOrder + 1,
                CreatedAt = DateTime.UtcNow
            };

            _context.ProductPhotos.Add(photo);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Deletes a photo only when it belongs to the given product; a photo id of another product
        /// returns false and changes nothing.
        /// </summary>
        public async Task<bool> RemoveProductPhotoAsync(Guid productId, Guid photoId)
        {
            var photo = await _context.ProductPhotos
                .FirstOrDefaultAsync(pp => pp.Id == photoId && pp.ProductId == productId);

            if (photo == null) return false;

            // Only a file inside uploads/products is deleted: a photo added by URL may name any path.
            var webRoot = _environment.WebRootPath ?? "wwwroot";
            // Both paths go through GetFullPath so that '..' segments are resolved before
            // comparing; a stored path such as /uploads/products/../../x resolves outside the
            // folder and fails the check below.
            var uploadsPath = Path.GetFullPath(Path.Combine(webRoot, "uploads", "products"));
            // The leading slash is trimmed because Path.Combine discards the web root when its
            // second part is rooted; /uploads/products/a.jpg becomes uploads/products/a.jpg under
            // the web root.
            var filePath = Path.GetFullPath(Path.Combine(webRoot, photo.FilePath.TrimStart('/')));
            // Appending the separator makes the check match only entries inside the folder and not
            // a sibling such as uploads/products2; a file that is already gone is skipped rather
            // than treated as an error.
            if (filePath.StartsWith(uploadsPath + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // The row is removed whether or not a file was found or deleted.
            _context.ProductPhotos.Remove(photo);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Overload that records a photo by URL without touching the disk; null means no product
        /// has this id. FilePath keeps the URL exactly as given and FileName is its last path
        /// segment.
        /// </summary>
        public async Task<ProductPhotoDto?> AddProductPhotoAsync(CreateProductPhotoDto photoDto)
        {
            var product = await _context.Products.FindAsync(photoDto.ProductId);
            if (product == null) return null;

            var existingPhotos = await _context.ProductPhotos
                .Where(pp => pp.ProductId == photoDto.ProductId)
                .ToListAsync();

            // All photos of the product are loaded and the highest SortOrder is taken in memory, 0
            // when there are none. A positive DisplayOrder is used as given, even if another photo
            // already has it; zero or below falls back to the next number, so an existing highest
            // order of 4 gives 5.
            var maxSortOrder = existingPhotos.Any() ? existingPhotos.Max(pp => pp.SortOrder) : 0;

            var photo = new ProductPhoto
            {
                Id = Guid.NewGuid(),
                ProductId = photoDto.ProductId,
                FileName = Path.GetFileName(photoDto.PhotoUrl),
                FilePath = photoDto.PhotoUrl,
                AltText = photoDto.AltText,
                SortOrder = photoDto.DisplayOrder > 0 ? photoDto.DisplayOrder : maxSortOrder + 1,
                CreatedAt = DateTime.UtcNow
            };

            _context.ProductPhotos.Add(photo);
            await _context.SaveChangesAsync();

            return new ProductPhotoDto
            {
                Id = photo.Id,
                FileName = photo.FileName,
                FilePath = photo.FilePath,
                AltText = photo.AltText,
                SortOrder = photo.SortOrder
            };
        }

        /// <summary>
        /// Searches active products by Name or Description; a null, empty or whitespace term skips
        /// the filter and returns every active product. Both sides are lowercased, so TEA finds
        /// Green tea, and Contains matches the term anywhere in the text.
        /// </summary>
        public async Task<IEnumerable<ProductDto>> SearchProductsAsync(string searchTerm)
        {
            var query = _context.Products
                .Include(p => p.Category)
                .Include(p => p.Photos)
                .Include(p => p.MultiBuys.Where(v => v.IsActive))
                .Where(p => p.IsActive);

            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                // The term is lowercased once here, so the query compares a lowercased column with
                // a lowercased term.
                searchTerm = searchTerm.ToLower();
                query = query.Where(p => 
                    p.Name.ToLower().Contains(searchTerm) ||
                    p.Description.ToLower().Contains(searchTerm));
            }

            return await query.Select(p => new ProductDto
            {
                Id = p.Id,
                Name = p.Name,
                Description = p.Description,
                Price = p.Price,
                Weight = p.Weight,
                WeightUnit = p.WeightUnit,
                StockQuantity = p.StockQuantity,
                CategoryId = p.CategoryId,
                CategoryName = p.Category.Name,
                CreatedAt = p.CreatedAt,
                UpdatedAt = p.UpdatedAt,
                IsActive = p.IsActive,
                Photos = p.Photos.OrderBy(ph => ph.SortOrder).Select(ph => new ProductPhotoDto
                {
                    Id = ph.Id,
                    FileName = ph.FileName,
                    FilePath = ph.FilePath,
                    AltText = ph.AltText,
                    SortOrder = ph.SortOrder
                }).ToList()
            }).ToListAsync();
        }

        /// <summary>
        /// Adds an offer of a fixed quantity at a fixed price; ArgumentException reports both a
        /// missing product and a clash with an active offer of the same quantity, so callers can
        /// treat both as bad input.
        /// </summary>
        public async Task<ProductMultiBuyDto> CreateProductMultiBuyAsync(CreateProductMultiBuyDto createMultiBuyDto)
        {
            var product = await _context.Products.FindAsync(createMultiBuyDto.ProductId);
            if (product == null)
                throw new ArgumentException("Product not found");

            // Check for duplicate quantity within this product
            var existingMultiBuy = await _context.ProductMultiBuys
                .FirstOrDefaultAsync(v => v.ProductId == createMultiBuyDto.ProductId 
                    && v.Quantity == createMultiBuyDto.Quantity 
                    && v.IsActive);
                    
            // Only active offers count, so an offer switched off by DeleteProductMultiBuyAsync
            // does not block a new one with its quantity at this check.
            if (existingMultiBuy != null)
                throw new ArgumentException($"A multi-buy with quantity {createMultiBuyDto.Quantity} already exists for this product");

            // PricePerUnit is stored rather than computed on read, from the DTO's Price and
            // Quantity: a Price of 12 for a Quantity of 3 gives 4.
            var pricePerUnit = createMultiBuyDto.Price / createMultiBuyDto.Quantity;

            var multiBuy = new ProductMultiBuy
            {
                Id = Guid.NewGuid(),
                ProductId = createMultiBuyDto.ProductId,
                Name = createMultiBuyDto.Name,
                Description = createMultiBuyDto.Description,
                Quantity = createMultiBuyDto.Quantity,
                Price = createMultiBuyDto.Price,
                PricePerUnit = pricePerUnit,
                SortOrder = createMultiBuyDto.SortOrder,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            _context.ProductMultiBuys.Add(multiBuy);
            
            // A DbUpdateException whose inner message contains UNIQUE constraint failed becomes
            // the same ArgumentException as the earlier check, covering a clash that check did not
            // see, such as a row saved between that query and this save; any other failure
            // propagates unchanged.
            try
            {
                await _context.SaveChangesAsync();
            }
            catch (Microsoft.EntityFrameworkCore.DbUpdateException ex) when (ex.InnerException?.Message.Contains("UNIQUE constraint failed") == true)
            {
                throw new ArgumentException($"A multi-buy with quantity {createMultiBuyDto.Quantity} already exists for this product");
            }

            return new ProductMultiBuyDto
            {
                Id = multiBuy.Id,
                ProductId = multiBuy.ProductId,
                Name = multiBuy.Name,
                Description = multiBuy.Description,
                Quantity = multiBuy.Quantity,
                Price = multiBuy.Price,
                PricePerUnit = multiBuy.PricePerUnit,
                SortOrder = multiBuy.SortOrder,
                IsActive = multiBuy.IsActive,
                CreatedAt = multiBuy.CreatedAt,
                UpdatedAt = multiBuy.UpdatedAt
            };
        }

        /// <summary>
        /// Partial update of an offer; false means no offer has this id. A new Quantity is not
        /// checked against the product's other offers here.
        /// </summary>
        public async Task<bool> UpdateProductMultiBuyAsync(Guid id, UpdateProductMultiBuyDto updateMultiBuyDto)
        {
            var multiBuy = await _context.ProductMultiBuys.FindAsync(id);
            if (multiBuy == null) return false;

            if (!string.IsNullOrEmpty(updateMultiBuyDto.Name))
                multiBuy.Name = updateMultiBuyDto.Name;
                
            if (!string.IsNullOrEmpty(updateMultiBuyDto.Description))
                multiBuy.Description = updateMultiBuyDto.Description;

            if (updateMultiBuyDto.Quantity.HasValue)
                multiBuy.Quantity = updateMultiBuyDto.Quantity.Value;

            if (updateMultiBuyDto.Price.HasValue)
                multiBuy.Price = updateMultiBuyDto.Price.Value;

            // PricePerUnit is recomputed after both new values are assigned, from the merged Price
            // and Quantity: changing only Quantity from 3 to 4 on a Price of 12 gives 3. If
            // neither is supplied, the stored value is left as is.
            if (updateMultiBuyDto.Quantity.HasValue || updateMultiBuyDto.Price.HasValue)
                multiBuy.PricePerUnit = multiBuy.Price / multiBuy.Quantity;

            if (updateMultiBuyDto.SortOrder.HasValue)
                multiBuy.SortOrder = updateMultiBuyDto.SortOrder.Value;

            if (updateMultiBuyDto.IsActive.HasValue)
                multiBuy.IsActive = updateMultiBuyDto.IsActive.Value;

            multiBuy.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Soft delete that hides the offer from GetProductMultiBuysAsync and frees its quantity
        /// for the duplicate check in CreateProductMultiBuyAsync; GetProductMultiBuyByIdAsync still
        /// returns it.
        /// </summary>
        public async Task<bool> DeleteProductMultiBuyAsync(Guid id)
        {
            var multiBuy = await _context.ProductMultiBuys.FindAsync(id);
            if (multiBuy == null) return false;

            multiBuy.IsActive = false;
            multiBuy.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Active offers of one product, ordered by SortOrder and projected in the database query;
        /// an unknown product id gives an empty list.
        /// </summary>
        public async Task<IEnumerable<ProductMultiBuyDto>> GetProductMultiBuysAsync(Guid productId)
        {
            return await _context.ProductMultiBuys
                .Where(v => v.ProductId == productId && v.IsActive)
                .OrderBy(v => v.SortOrder)
                .Select(v => new ProductMultiBuyDto
                {
                    Id = v.Id,
                    ProductId = v.ProductId,
                    Name = v.Name,
                    Description = v.Description,
                    Quantity = v.Quantity,
                    Price = v.Price,
                    PricePerUnit = v.PricePerUnit,
                    SortOrder = v.SortOrder,
                    IsActive = v.IsActive,
                    CreatedAt = v.CreatedAt,
                    UpdatedAt = v.UpdatedAt
                }).ToListAsync();
        }

        /// <summary>
        /// Looks the offer up by key with no IsActive filter, so deactivated offers are returned
        /// too; null means no row has this id.
        /// </summary>
        public async Task<ProductMultiBuyDto?> GetProductMultiBuyByIdAsync(Guid id)
        {
            var multiBuy = await _context.ProductMultiBuys.FindAsync(id);
            if (multiBuy == null) return null;

            return new ProductMultiBuyDto
            {
                Id = multiBuy.Id,
                ProductId = multiBuy.ProductId,
                Name = multiBuy.Name,
                Description = multiBuy.Description,
                Quantity = multiBuy.Quantity,
                Price = multiBuy.Price,
                PricePerUnit = multiBuy.PricePerUnit,
                SortOrder = multiBuy.SortOrder,
                IsActive = multiBuy.IsActive,
                CreatedAt = multiBuy.CreatedAt,
                UpdatedAt = multiBuy.UpdatedAt
            };
        }

        /// <summary>
        /// Adds a variant row for a product; a missing product or an active variant with the same
        /// Name raises ArgumentException. The name comparison runs in the database, so its
        /// collation decides whether a difference in case counts.
        /// </summary>
        public async Task<ProductVariantDto> CreateProductVariantAsync(CreateProductVariantDto createVariantDto)
        {
            var product = await _context.Products.FindAsync(createVariantDto.ProductId);
            if (product == null)
                throw new ArgumentException("Product not found");

            // Check for duplicate variant name within this product
            var existingVariant = await _context.ProductVariants
                .FirstOrDefaultAsync(v => v.ProductId == createVariantDto.ProductId 
                    && v.Name == createVariantDto.Name 
                    && v.IsActive);
                    
            if (existingVariant != null)
                throw new ArgumentException($"A variant named '{createVariantDto.Name}' already exists for this product");

            var variant = new ProductVariant
            {
                Id = Guid.NewGuid(),
                ProductId = createVariantDto.ProductId,
                Name = createVariantDto.Name,
                VariantType = createVariantDto.VariantType,
                SortOrder = createVariantDto.SortOrder,
                StockLevel = createVariantDto.StockLevel,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            _context.ProductVariants.Add(variant);
            await _context.SaveChangesAsync();

            return new ProductVariantDto
            {
                Id = variant.Id,
                ProductId = variant.ProductId,
                Name = variant.Name,
                VariantType = variant.VariantType,
                SortOrder = variant.SortOrder,
                StockLevel = variant.StockLevel,
                IsActive = variant.IsActive,
                CreatedAt = variant.CreatedAt,
                UpdatedAt = variant.UpdatedAt
            };
        }

        /// <summary>
        /// Partial update of a variant; null or empty Name and VariantType leave the old text, so
        /// neither can be cleared here. A new Name is not checked against the product's other
        /// variants.
        /// </summary>
        public async Task<bool> UpdateProductVariantAsync(Guid id, UpdateProductVariantDto updateVariantDto)
        {
            var variant = await _context.ProductVariants.FindAsync(id);
            if (variant == null) return false;

            if (!string.IsNullOrEmpty(updateVariantDto.Name))
                variant.Name = updateVariantDto.Name;

            if (!string.IsNullOrEmpty(updateVariantDto.VariantType))
                variant.VariantType = updateVariantDto.VariantType;

            if (updateVariantDto.SortOrder.HasValue)
                variant.SortOrder = updateVariantDto.SortOrder.Value;

            if (updateVariantDto.StockLevel.HasValue)
                variant.StockLevel = updateVariantDto.StockLevel.Value;

            if (updateVariantDto.IsActive.HasValue)
                variant.IsActive = updateVariantDto.IsActive.Value;

            variant.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Soft delete: the variant drops out of GetProductVariantsAsync and no longer blocks its
        /// name in CreateProductVariantAsync, but GetProductVariantByIdAsync still finds it.
        /// </summary>
        public async Task<bool> DeleteProductVariantAsync(Guid id)
        {
            var variant = await _context.ProductVariants.FindAsync(id);
            if (variant == null) return false;

            variant.IsActive = false;
            variant.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Active variants of one product, ordered by SortOrder and projected in the database
        /// query; an unknown product id gives an empty list.
        /// </summary>
        public async Task<IEnumerable<ProductVariantDto>> GetProductVariantsAsync(Guid productId)
        {
            return await _context.ProductVariants
                .Where(v => v.ProductId == productId && v.IsActive)
                .OrderBy(v => v.SortOrder)
                .Select(v => new ProductVariantDto
                {
                    Id = v.Id,
                    ProductId = v.ProductId,
                    Name = v.Name,
                    VariantType = v.VariantType,
                    SortOrder = v.SortOrder,
                    StockLevel = v.StockLevel,
                    IsActive = v.IsActive,
                    CreatedAt = v.CreatedAt,
                    UpdatedAt = v.UpdatedAt
                }).ToListAsync();
        }

        /// <summary>
        /// Looks the variant up by key with no IsActive filter, so a deleted variant is still
        /// returned; null means no row has this id.
        /// </summary>
        public async Task<ProductVariantDto?> GetProductVariantByIdAsync(Guid id)
        {
            var variant = await _context.ProductVariants.FindAsync(id);
            if (variant == null) return null;

            return new ProductVariantDto
            {
                Id = variant.Id,
                ProductId = variant.ProductId,
                Name = variant.Name,
                VariantType = variant.VariantType,
                SortOrder = variant.SortOrder,
                StockLevel = variant.StockLevel,
                IsActive = variant.IsActive,
                CreatedAt = variant.CreatedAt,
                UpdatedAt = variant.UpdatedAt
            };
        }
    }
}
