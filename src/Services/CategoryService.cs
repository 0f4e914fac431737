using LittleShop.Data;
using LittleShop.DTOs;
using Microsoft.EntityFrameworkCore;

namespace LittleShop.Services;

public interface ICategoryService
{
    Task<IEnumerable<CategoryDto>> GetAllCategoriesAsync();
}

public class CategoryService : ICategoryService
{
    private readonly LittleShopContext _context;

    public CategoryService(LittleShopContext context)
    {
        _context = context;
    }

    public async Task<IEnumerable<CategoryDto>> GetAllCategoriesAsync()
    {
        return await _context.Categories
            .OrderBy(c => c.Name)
            .Select(c => new CategoryDto { Id = c.Id, Name = c.Name })
            .ToListAsync();
    }
}
