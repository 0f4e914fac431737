/*
 * Covers both admin sign-in routes. One is the cookie form under /Admin, with its return-URL
 * handling. The other is the JSON login that issues a bearer token. Redirects are off so each 302
 * and its Location can be checked.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace LittleShop.Tests;

public class SignInTests
{
    [Fact]
    public async Task AdminSignsInWithTheFormAndIsSentToTheReturnUrl()
    {
        using var factory = new ShopFactory();
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        var visit = await client.GetAsync("/Admin/VariantCollections");
        Assert.Equal(HttpStatusCode.Redirect, visit.StatusCode);
        // An anonymous visit to an admin page redirects to the login page with the path
        // URL-encoded in ReturnUrl, and the form echoes the path in a hidden field.
        Assert.Equal("/Admin/Account/Login?ReturnUrl=%2FAdmin%2FVariantCollections", visit.Headers.Location!.PathAndQuery);

        var form = await client.GetStringAsync(visit.Headers.Location);
        Assert.Contains("value=\"/Admin/VariantCollections\"", form);

        // A wrong password re-renders the form with 200 and an error message. The token for the
        // next attempt is taken from that page.
        var wrong = await SignInAsync(client, form, "wrong-password", "/Admin/VariantCollections");
        Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        var again = await wrong.Content.ReadAsStringAsync();
        Assert.Contains("Invalid username or password", again);
        Assert.Contains("name=\"password\"", again);

        var right = await SignInAsync(client, again, ShopFactory.AdminPassword, "/Admin/VariantCollections");
        Assert.Equal(HttpStatusCode.Redirect, right.StatusCode);
        Assert.Equal("/Admin/VariantCollections", right.Headers.Location!.OriginalString);
        // Once signed in, an unknown order gives 404 rather than another login redirect, showing
        // that the cookie is sent.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Admin/Orders/Details/{Guid.NewGuid()}")).StatusCode);

        var offsite = await SignInAsync(client, await client.GetStringAsync("/Admin/Account/Login"), ShopFactory.AdminPassword, "https://example.com/");
        // A return URL on another site is ignored and the sign-in lands on /Admin/Activity, so
        // only local return URLs are followed.
        Assert.Equal("/Admin/Activity", offsite.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task ApiLoginGivesATokenOnlyForTheRightPassword()
    {
        using var factory = new ShopFactory();
        var client = factory.CreateClient();

        var right = await client.PostAsJsonAsync("/api/auth/login", new { username = ShopFactory.AdminUser, password = ShopFactory.AdminPassword });
        var token = (await right.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["token"];
        // A JWT has three dot-separated parts, and that shape is all this checks.
        Assert.Equal(3, token.Split('.').Length);

        var wrong = await client.PostAsJsonAsync("/api/auth/login", new { username = ShopFactory.AdminUser, password = "wrong-password" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
    }

    /// <summary>
    /// Posts the login form with the antiforgery token read from the given page's HTML.
    /// </summary>
    private static Task<HttpResponseMessage> SignInAsync(HttpClient client, string form, string password, string returnUrl) =>
        client.PostAsync("/Admin/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = ShopFactory.AdminUser,
            ["password"] = password,
            ["returnUrl"] = returnUrl,
            ["__RequestVerificationToken"] = ShopFactory.AntiforgeryToken(form)
        }));
}
