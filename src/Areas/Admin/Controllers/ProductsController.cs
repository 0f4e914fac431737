using LittleShop.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LittleShop.Areas.Admin.Controllers;

[Area("Admin")]
[Authorize(Policy = "AdminOnly")]
public class ProductsController : Controller
{
    private readonly IProductService _productService;

    public ProductsController(IProductService productService)
    {
        _productService = productService;
    }

    /// <summary>
    /// The products list, each opening the ProductEditor; where the editors' Cancel buttons land.
    /// </summary>
    public async Task<IActionResult> Index()
    {
        return View(await _productService.GetAllProductsAsync());
    }

    /// <summary>
    /// Hosts the ProductsBlazorSimple editor: a new product without an id, else that product.
    /// </summary>
    public IActionResult Blazor(Guid? id)
    {
        ViewData["ProductId"] = id;
        return View();
    }
}
