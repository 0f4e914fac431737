/*
 * Admin-area cookie login. The GET action shows the form, and the POST action looks the user up by
 * exact username and checks the password. On success it signs in a cookie principal built from the
 * user's claims and redirects. Any failure re-renders the same form with an error.
 */
using System.Security.Claims;
using LittleShop.Data;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LittleShop.Areas.Admin.Controllers;

/// <summary>
/// Cookie sign-in for the admin screens. Every user is staff and signs in with the Admin role.
/// </summary>
[Area("Admin")]
public class AccountController : Controller
{
    /// <summary>
    /// Scoped database context; it is used only to find the signing-in user.
    /// </summary>
    private readonly LittleShopContext _context;

    public AccountController(LittleShopContext context)
    {
        _context = context;
    }

    [HttpGet]
    public IActionResult Login(string? returnUrl = null)
    {
        // The view posts this back as a hidden value, so the POST action knows where to return
        // after sign-in.
        ViewData["ReturnUrl"] = returnUrl;
        return View();
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> Login(string username, string password, string? returnUrl = null)
    {
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Username == username);
        // An unknown username and a wrong password give the same message. A null password is
        // checked as an empty string.
        if (user == null || !user.CheckPassword(password ?? ""))
        {
            // Restored so that a retry after a failed attempt still returns to the originally
            // requested page.
            ViewData["ReturnUrl"] = returnUrl;
            ViewBag.Error = "Invalid username or password";
            return View();
        }

        var identity = new ClaimsIdentity(user.Claims(), CookieAuthenticationDefaults.AuthenticationScheme);
        await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, new ClaimsPrincipal(identity));

        // Url.IsLocalUrl is false for null, empty or off-site values, which fall back to the
        // activity page. LocalRedirect would throw on a non-local URL.
        return LocalRedirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "/Admin/Activity");
    }
}
