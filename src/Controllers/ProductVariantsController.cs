/*
 * Serves REST endpoints under api/ProductVariants that list, fetch, create, update and delete
 * product variants, passing every call to the shared product service. Reads need only bearer
 * authentication, and writes also need the Admin role. Each write action catches ArgumentException
 * and turns it into a 400 response holding the exception message.
 */
using LittleShop.DTOs;
using LittleShop.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace LittleShop.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer")]
public class ProductVariantsController : ControllerBase
{
    private readonly IProductService _productService;

    public ProductVariantsController(IProductService productService)
    {
        _productService = productService;
    }

    [HttpGet("product/{productId}")]
    public async Task<ActionResult<IEnumerable<ProductVariantDto>>> GetProductVariants(Guid productId)
    {
        // The service result goes straight into a 200 response, because this action does no
        // existence check on the product id.
        var variants = await _productService.GetProductVariantsAsync(productId);
        return Ok(variants);
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<ProductVariantDto>> GetProductVariant(Guid id)
    {
        var variant = await _productService.GetProductVariantByIdAsync(id);
        // A null result means the variant id was not found and is reported as 404.
        if (variant == null)
        {
            return NotFound();
        }
        return Ok(variant);
    }

    [HttpPost]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult<ProductVariantDto>> CreateProductVariant(CreateProductVariantDto createVariantDto)
    {
        try
        {
            var variant = await _productService.CreateProductVariantAsync(createVariantDto);
            // The 201 response points its Location header at GetProductVariant using the Id the
            // service assigned.
            return CreatedAtAction(nameof(GetProductVariant), new { id = variant.Id }, variant);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> UpdateProductVariant(Guid id, UpdateProductVariantDto updateVariantDto)
    {
        try
        {
            // Success returns 204 with no body, because the update gives back no variant.
            await _productService.UpdateProductVariantAsync(id, updateVariantDto);
            return NoContent();
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    [HttpDelete("{id}")]
    [Authorize(Roles = "Admin")]
    public async Task<IActionResult> DeleteProductVariant(Guid id)
    {
        try
        {
            // Exceptions other than ArgumentException are not caught here and surface as server
            // errors.
            await _productService.DeleteProductVariantAsync(id);
            return NoContent();
        }
        catch (ArgumentException ex)
        {
            return BadRequest(ex.Message);
        }
    }
}
