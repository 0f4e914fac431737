/*
 * Admin order pages: a list, edit and details views that load one order by id, and a status
 * update. Each single-order action returns 404 when the service finds no order.
 */
using LittleShop.DTOs;
using LittleShop.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LittleShop.Areas.Admin.Controllers;

/// <summary>
/// The orders list, the order details page that push notifications link to, and the Update Status
/// form that the details and edit pages post.
/// </summary>
[Area("Admin")]
[Authorize(Policy = "AdminOnly")]
public class OrdersController : Controller
{
    private readonly IOrderService _orderService;

    public OrdersController(IOrderService orderService)
    {
        _orderService = orderService;
    }

    public async Task<IActionResult> Index()
    {
        // The view receives every order the service returns; there is no paging or filtering here.
        return View(await _orderService.GetAllOrdersAsync());
    }

    public async Task<IActionResult> Edit(Guid id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
        {
            return NotFound();
        }
        // Edit and Details load the order the same way and differ only in the view they render.
        return View(order);
    }

    public async Task<IActionResult> Details(Guid id)
    {
        var order = await _orderService.GetOrderByIdAsync(id);
        if (order == null)
        {
            return NotFound();
        }
        return View(order);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdateStatus(Guid id, UpdateOrderStatusDto model)
    {
        // A false result from the service is treated as "no such order" and becomes 404.
        if (!await _orderService.UpdateOrderStatusAsync(id, model))
        {
            return NotFound();
        }
        // Redirecting after the post means a browser refresh reloads the details page instead of
        // resubmitting the status change.
        return RedirectToAction(nameof(Details), new { id });
    }
}
