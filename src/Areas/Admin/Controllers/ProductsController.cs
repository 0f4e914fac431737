using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LittleShop.Areas.Admin.Controllers;

[Area("Admin")]
[Authorize(Policy = "AdminOnly")]
public class ProductsController : Controller
{
    /// <summary>
    /// Hosts the ProductsBlazorSimple editor: a new product without an id, else that product.
    /// </summary>
    public IActionResult Blazor(Guid? id)
    {
        ViewData["ProductId"] = id;
        return View();
    }
}
