/*
 * JSON endpoint that records a shop-to-customer message. It checks that the customer exists and,
 * when an order is named, that the order belongs to that customer. Then it asks the service to
 * create the message and returns it.
 */
using LittleShop.DTOs;
using LittleShop.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LittleShop.Controllers;

/// <summary>
/// Messages from the shop to a customer, posted by the order page's Send Order Update dialog.
/// </summary>
[ApiController]
[Route("api/messages")]
[Authorize(Policy = "AdminOnly")]
public class MessagesController : ControllerBase
{
    private readonly ICustomerMessageService _messageService;

    public MessagesController(ICustomerMessageService messageService)
    {
        _messageService = messageService;
    }

    [HttpPost]
    public async Task<IActionResult> CreateMessage(CreateCustomerMessageDto createMessageDto)
    {
        // This check runs first, so an unknown customer is reported before any order check.
        if (!await _messageService.ValidateCustomerExistsAsync(createMessageDto.CustomerId))
        {
            return BadRequest("Customer not found");
        }

        // The order check runs only when OrderId is supplied; a message without an order skips it.
        if (createMessageDto.OrderId.HasValue &&
            !await _messageService.ValidateOrderBelongsToCustomerAsync(createMessageDto.OrderId.Value, createMessageDto.CustomerId))
        {
            return BadRequest("Order not found for this customer");
        }

        var message = await _messageService.CreateMessageAsync(createMessageDto);
        if (message == null)
        {
            // A null result from the service after both checks have passed is reported as a server
            // error, not a client error.
            return StatusCode(500, "Failed to create message");
        }
        return Ok(message);
    }
}
