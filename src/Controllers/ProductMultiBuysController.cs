/*
 * Serves REST endpoints under api/ProductMultiBuys that list, fetch, create, update and delete
 * multi-buy entries for products, passing every operation straight to the injected product
 * service. Any caller authenticated with a bearer token may read, while create, update and delete
 * also require the Admin role. An ArgumentException from the service becomes a 400 carrying its
 * message, and any other exception propagates unhandled.
 */
using LittleShop.DTOs;
using LittleShop.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LittleShop.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer")]
public class ProductMultiBuysController : ControllerBase
{
    private readonly IProductService _productService;

    public ProductMultiBuysController(IProductService productService)
    {
        _productService = productService;
    }

    [HttpGet("product/{productId}")]
    public async Task<ActionResult<IEnumerable<ProductMultiBuyDto>>> GetProductMultiBuys(Guid productId)
    {
        // Whatever the service returns is sent back with 200, since this action has no null or
        // not-found check.
        var multiBuys = await _productService.GetProductMultiBuysAsync(productId);
        return Ok(multiBuys);
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<ProductMultiBuyDto>> GetProductMultiBuy(Guid id)
    {
        var multiBuy = await _productService.GetProductMultiBuyByIdAsync(id);
        // A null from the service means no entry has this id, so the client gets 404.
        if (multiBuy == null)
        {
            return NotFound();
        }
        return Ok(multiBuy);
    }

    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ProductMultiBuyDto>> CreateProductMultiBuy(CreateProductMultiBuyDto createMultiBuyDto)
    {
        try
        {
            var multiBuy = await _productService.CreateProductMultiBuyAsync(createMultiBuyDto);
            // Gives 201 with a Location header built from GetProductMultiBuy and the new Id, so
            // the created entry can be fetched at once.
            return CreatedAtAction(nameof(GetProductMultiBuy), new { id = multiBuy.Id }, multiBuy);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UpdateProductMultiBuy(Guid id, UpdateProductMultiBuyDto updateMultiBuyDto)
    {
        try
        {
            // The service returns nothing here, so success is signalled only by a 204 with an
            // empty body.
            await _productService.UpdateProductMultiBuyAsync(id, updateMultiBuyDto);
            return NoContent();
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteProductMultiBuy(Guid id)
    {
        try
        {
            // Only ArgumentException is mapped to 400; other failures from the delete reach the
            // framework's error handling.
            await _productService.DeleteProductMultiBuyAsync(id);
            return NoContent();
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
    }
}
