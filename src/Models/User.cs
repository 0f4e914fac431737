using System.Security.Claims;
using Microsoft.AspNetCore.Identity;

namespace LittleShop.Models;

/// <summary>
/// A staff member who signs in to the admin screens and the Bearer APIs.
/// </summary>
public class User
{
    public Guid Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;

    public bool CheckPassword(string password) =>
        new PasswordHasher<User>().VerifyHashedPassword(this, PasswordHash, password) != PasswordVerificationResult.Failed;

    /// <summary>
    /// What a signed-in user carries, by cookie or by token: every user is staff with the Admin role.
    /// </summary>
    public Claim[] Claims() => new[]
    {
        new Claim(ClaimTypes.NameIdentifier, Id.ToString()),
        new Claim(ClaimTypes.Name, Username),
        new Claim(ClaimTypes.Role, "Admin")
    };
}
