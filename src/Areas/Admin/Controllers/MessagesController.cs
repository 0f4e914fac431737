/*
 * Admin page that shows one customer's message thread. It loads the customer first and returns 404
 * if the id is unknown, then fetches the thread and renders its messages with the customer's name
 * in ViewData.
 */
using LittleShop.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LittleShop.Areas.Admin.Controllers;

/// <summary>
/// The customer's message thread that the order page's View Conversation button opens.
/// </summary>
[Area("Admin")]
[Authorize(Policy = "AdminOnly")]
public class MessagesController : Controller
{
    private readonly ICustomerService _customerService;
    private readonly ICustomerMessageService _messageService;

    public MessagesController(ICustomerService customerService, ICustomerMessageService messageService)
    {
        _customerService = customerService;
        _messageService = messageService;
    }

    public async Task<IActionResult> Customer(Guid customerId)
    {
        var customer = await _customerService.GetCustomerByIdAsync(customerId);
        if (customer == null)
        {
            return NotFound();
        }
        // DisplayName falls back from display name to @username to first and last name.
        ViewData["CustomerName"] = customer.DisplayName;
        var thread = await _messageService.GetMessageThreadAsync(customerId);
        // A customer with no thread yet gets an empty list, so the view never receives null.
        return View(thread?.Messages ?? new());
    }
}
