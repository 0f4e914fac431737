/*
 * Exercises the product service against the seeded catalogue of a fresh shop. It covers listing,
 * filtering by category, text search, soft deletion, partial updates, and photos added from
 * uploaded files or from URLs. Each test builds its own ShopFactory and so starts from the same
 * seeded data in its own database file. Every service a test uses comes from one DI scope.
 */
using System.Text;
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LittleShop.Tests;

public class ProductServiceTests
{
    [Fact]
    public async Task CatalogIsListedByCategoryAndSearchedWithoutDeletedProducts()
    {
        // A new factory per test gives a new temporary database, so the counts below (ten
        // products, three in Books) always describe the untouched seed.
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var products = factory.Service<IProductService>(scope);
        var books = await factory.Service<LittleShopContext>(scope).Categories.SingleAsync(c => c.Name == "Books");

        Assert.Equal(10, (await products.GetAllProductsAsync()).Count());
        Assert.Equal(3, (await products.GetProductsByCategoryAsync(books.Id)).Count());
        // Case-insensitive, on the name or the description.
        Assert.Equal("Classic Denim Jeans", Assert.Single(await products.SearchProductsAsync("DENIM")).Name);
        Assert.Equal("Cozy Knit Sweater", Assert.Single(await products.SearchProductsAsync("merino")).Name);

        var journal = (await products.SearchProductsAsync("journal")).Single();
        // Deleting a known id returns true and an unknown id returns false. The deleted product
        // then drops out of the full list, the category list and search. GetProductByIdAsync still
        // returns it, with IsActive false, so deletion only deactivates the row.
        Assert.True(await products.DeleteProductAsync(journal.Id));
        Assert.False(await products.DeleteProductAsync(Guid.NewGuid()));
        Assert.Equal(9, (await products.GetAllProductsAsync()).Count());
        Assert.Equal(2, (await products.GetProductsByCategoryAsync(books.Id)).Count());
        Assert.Empty(await products.SearchProductsAsync("journal"));
        Assert.False((await products.GetProductByIdAsync(journal.Id))!.IsActive);
    }

    [Fact]
    public async Task NewProductsAreActiveAndEmptyUpdateFieldsKeepTheirValues()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var products = factory.Service<IProductService>(scope);
        var category = (await factory.Service<ICategoryService>(scope).GetAllCategoriesAsync()).First();

        // An empty description is accepted on creation, and the returned DTO already carries the
        // category's name.
        var created = await products.CreateProductAsync(new CreateProductDto { Name = "Mug", Description = "", Price = 8m, CategoryId = category.Id });
        Assert.True(created.IsActive);
        Assert.Equal(category.Name, created.CategoryName);

        // An empty Name and a null Description leave the stored values alone. The name stays
        // "Mug", while the description given as empty reads back as a single space, which the
        // assertion pins.
        Assert.True(await products.UpdateProductAsync(created.Id, new UpdateProductDto { Name = "", Description = null, Price = 9.5m }));
        var updated = (await products.GetProductByIdAsync(created.Id))!;
        Assert.Equal(("Mug", " ", 9.5m), (updated.Name, updated.Description, updated.Price));
        // Updating an unknown id returns false rather than throwing.
        Assert.False(await products.UpdateProductAsync(Guid.NewGuid(), new UpdateProductDto()));
    }

    [Fact]
    public async Task PhotosAreAddedFromAFileOrAUrlInSortOrderAndRemoved()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        var products = factory.Service<IProductService>(scope);
        var product = (await products.GetAllProductsAsync()).First();

        // The form file wraps these five UTF-8 bytes, which are later read back from disk to prove
        // the service wrote the upload under the web root.
        var bytes = Encoding.UTF8.GetBytes("image");
        Assert.True(await products.AddProductPhotoAsync(product.Id, new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "front.jpg"), "Front"));
        Assert.False(await products.AddProductPhotoAsync(Guid.NewGuid(), new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "x.jpg")));
        // A URL photo with no DisplayOrder gets the next sort order, 2 after the file's 1, and
        // takes its FileName from the URL's last segment. DisplayOrder 7 sets the order directly,
        // giving 1, 2, 7 below.
        var fromUrl = await products.AddProductPhotoAsync(new CreateProductPhotoDto { ProductId = product.Id, PhotoUrl = "https://cdn.example/side.jpg" });
        var pinned = await products.AddProductPhotoAsync(new CreateProductPhotoDto { ProductId = product.Id, PhotoUrl = "/img/top.jpg", DisplayOrder = 7 });
        // For an unknown product the URL overload returns null, where the file overload returns
        // false.
        Assert.Null(await products.AddProductPhotoAsync(new CreateProductPhotoDto { ProductId = Guid.NewGuid(), PhotoUrl = "/img/none.jpg" }));

        var photos = (await products.GetProductByIdAsync(product.Id))!.Photos;
        Assert.Equal(new[] { 1, 2, 7 }, photos.Select(p => p.SortOrder));
        Assert.Equal(("side.jpg", 2), (fromUrl!.FileName, fromUrl.SortOrder));
        // FilePath is site-relative with a leading slash, so it is trimmed first. Otherwise
        // Path.Combine would treat it as rooted and drop WebRootPath.
        var stored = Path.Combine(factory.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>().WebRootPath, photos[0].FilePath.TrimStart('/'));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(stored));

        // Removing a photo also deletes its file. Removal under the wrong product id fails even
        // for a real photo id, and the count of 2 confirms nothing went.
        Assert.True(await products.RemoveProductPhotoAsync(product.Id, photos[0].Id));
        Assert.False(File.Exists(stored));
        Assert.False(await products.RemoveProductPhotoAsync(Guid.NewGuid(), pinned!.Id));
        Assert.Equal(2, (await products.GetProductByIdAsync(product.Id))!.Photos.Count);

        // A URL photo naming a site file outside uploads/products leaves that file in place.
        var logo = await products.AddProductPhotoAsync(new CreateProductPhotoDto { ProductId = product.Id, PhotoUrl = "/uploads/logo.png" });
        // Two directories up from the stored upload is the uploads folder, so logo.png lands where
        // the URL "/uploads/logo.png" points. The test deletes it itself because factory disposal
        // removes only the database file.
        var logoFile = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(stored))!, "logo.png");
        await File.WriteAllBytesAsync(logoFile, bytes);
        Assert.True(await products.RemoveProductPhotoAsync(product.Id, logo!.Id));
        Assert.True(File.Exists(logoFile));
        File.Delete(logoFile);
    }
}
