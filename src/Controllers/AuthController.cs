/*
 * JSON login endpoint for API clients. It checks the username and password against the Users
 * table, then returns a signed JWT. The token carries the user's claims and the configured issuer
 * and audience, and it expires eight hours after issue.
 */
using System.Security.Claims;
using System.Text;
using LittleShop.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace LittleShop.Controllers;

/// <summary>
/// Issues the Bearer tokens the APIs take: a JWT with the Admin role, signed with Jwt:Key.
/// </summary>
[ApiController]
[Route("api/auth")]
public class AuthController : ControllerBase
{
    private readonly LittleShopContext _context;
    private readonly IConfiguration _configuration;

    public AuthController(LittleShopContext context, IConfiguration configuration)
    {
        _context = context;
        _configuration = configuration;
    }

    [HttpPost("login")]
    public async Task<IActionResult> Login(LoginRequest request)
    {
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Username == request.Username);
        // A missing user and a bad password both return the same 401 body.
        if (user == null || !user.CheckPassword(request.Password))
        {
            return Unauthorized(new { error = "Invalid username or password" });
        }

        // The key is the UTF-8 bytes of Jwt:Key, and HMAC-SHA256 signs the token, so validators
        // need the same key. Jwt:Key must be configured, because GetBytes throws on null.
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(user.Claims()),
            Issuer = _configuration["Jwt:Issuer"],
            Audience = _configuration["Jwt:Audience"],
            Expires = DateTime.UtcNow.AddHours(8),
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["Jwt:Key"]!)), SecurityAlgorithms.HmacSha256)
        });

        // The response body is {"token": "..."}.
        return Ok(new { token });
    }

    /// <summary>
    /// Request body for login; both fields default to empty strings when omitted.
    /// </summary>
    public class LoginRequest
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
