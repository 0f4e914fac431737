/*
 * Drives the admin product editors in bUnit with the shop's real services and database, and
 * fetches the pages that host them through a signed-in HTTP client. Context builds a bUnit host
 * authorized as the admin and falling back to the test's service scope, so a component and the
 * test see the same LittleShopContext and saved rows can be queried directly. Editor renders
 * either simple editor by type with an optional ProductId, while Set and Choose push values into
 * Radzen inputs as if the user changed them. Tests that break the database run that step last,
 * since the change stays in the factory's database.
 */
using Bunit;
using LittleShop.Areas.Admin.Components.Products;
using LittleShop.Data;
using LittleShop.Models;
using LittleShop.Pages.Admin.Products;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Radzen.Blazor;

namespace LittleShop.Tests;

/// <summary>
/// The three product editors rendered with the shop's own services, and the pages that host them.
/// </summary>
public class ProductEditorTests
{
    /// <summary>
    /// The same test runs for both simple editors; each route is the base address the editor
    /// navigates to after saving.
    /// </summary>
    [Theory]
    [InlineData(typeof(ProductsBlazorSimple), "/admin/products/blazor")]
    [InlineData(typeof(ProductsBlazor), "/blazor/admin/products")]
    public async Task SimpleEditorsCreateEditAndStartANewProduct(Type editor, string route)
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        using var ctx = Context(scope);
        var context = factory.Service<LittleShopContext>(scope);
        var books = await context.Categories.SingleAsync(c => c.Name == "Books");
        var navigation = ctx.Services.GetRequiredService<NavigationManager>();

        // A null ProductId opens the editor for a new product.
        var form = ctx.Render(Editor(editor, null));
        // The first form-control input is the name and the second the price, as used throughout
        // this test.
        form.FindAll("input.form-control")[0].Change("Desk Lamp");
        // Unticking the check box saves the product inactive, as the IsActive check below
        // confirms.
        form.Find("input.form-check-input").Change(false);
        // With no category the save fails; the user is told and keeps the input.
        form.Find("button.btn-success").Click();
        Assert.Contains("Error saving product", form.Find(".alert-danger").TextContent);
        Assert.Equal("Desk Lamp", form.FindAll("input.form-control")[0].GetAttribute("value"));
        // Save + Add New goes through the form's validation: an empty price box saves nothing.
        form.Find("select.form-select").Change(books.Id.ToString());
        form.FindAll("input.form-control")[1].Change("");
        form.Find("button.btn-success").Click();
        Assert.Contains("Price", form.Find(".validation-message").TextContent);
        // The refused save must not have reached the database either.
        Assert.False(await context.Products.AnyAsync(p => p.Name == "Desk Lamp"));
        form.FindAll("input.form-control")[1].Change("19.99");
        // Submitting the form with a valid price saves the product and moves the address to the
        // route followed by the new id.
        form.Find("form").Submit();

        // AsNoTracking reads the stored row rather than an instance the shared context may already
        // hold.
        var lamp = await context.Products.AsNoTracking().SingleAsync(p => p.Name == "Desk Lamp");
        Assert.False(lamp.IsActive);
        Assert.Equal((19.99m, books.Id), (lamp.Price, lamp.CategoryId));
        Assert.EndsWith($"{route}/{lamp.Id}", navigation.Uri);

        // Rendering with the saved id loads the stored product into the form.
        var edit = ctx.Render(Editor(editor, lamp.Id));
        Assert.Equal("Desk Lamp", edit.FindAll("input.form-control")[0].GetAttribute("value"));
        edit.FindAll("input.form-control")[1].Change("24.50");
        edit.Find("form").Submit();
        Assert.Equal(24.50m, (await context.Products.AsNoTracking().SingleAsync(p => p.Id == lamp.Id)).Price);

        // The same success button on an existing product starts a new one, moving the address back
        // to the bare route.
        edit.Find("button.btn-success").Click();
        Assert.EndsWith(route, navigation.Uri);

        // Hosted without a router, Cancel must load the products list as a page.
        edit.FindAll("button").Single(b => b.TextContent.Contains("Cancel")).Click();
        Assert.EndsWith("/Admin/Products", navigation.Uri);
        // ForceLoad on the Cancel navigation makes the browser fetch the list as a full page
        // instead of routing inside the app.
        Assert.True(((Bunit.TestDoubles.BunitNavigationManager)navigation).History.First().Options.ForceLoad);

        // The page that hosts the editor shows the product to a signed-in admin.
        var admin = await factory.AdminClientAsync();
        var page = await admin.GetStringAsync($"{route}/{lamp.Id}");
        Assert.Contains("value=\"Desk Lamp\"", page);
        // The hosting page carries the Blazor server script so the editor becomes interactive in
        // the browser.
        Assert.Contains("_framework/blazor.server.js", page);

        // A product that fails to load is not offered for saving over the stored one.
        await context.Database.ExecuteSqlRawAsync("ALTER TABLE ProductPhotos RENAME TO PhotosAway");
        var broken = ctx.Render(Editor(editor, lamp.Id));
        Assert.Contains("Error loading product", broken.Find(".alert-danger").TextContent);
        // No form is rendered, so nothing can be saved over the stored product.
        Assert.Empty(broken.FindAll("form"));
    }

    [Fact]
    public async Task ProductsListOpensEachProductInTheEditorWithItsIcons()
    {
        using var factory = new ShopFactory();
        var admin = await factory.AdminClientAsync();
        using var scope = factory.Services.CreateScope();
        var products = await factory.Service<LittleShopContext>(scope).Products.ToListAsync();

        var list = await admin.GetStringAsync("/Admin/Products");
        // Every product in the database must have an editor link with its id on the list page.
        Assert.All(products, p => Assert.Contains($"/Admin/Products/Editor/{p.Id}", list));
        // The link with no id opens the editor for a new product.
        Assert.Contains("href=\"/Admin/Products/Editor\"", list);
        Assert.Contains("/lib/fontawesome/css/all.min.css", list);
        // The icon font is served, not just the stylesheet that refers to it.
        Assert.Equal(System.Net.HttpStatusCode.OK, (await admin.GetAsync("/lib/fontawesome/webfonts/fa-solid-900.woff2")).StatusCode);
    }

    [Fact]
    public async Task ProductEditorCreatesEditsClonesAndStartsANewProduct()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        using var ctx = Context(scope);
        var context = factory.Service<LittleShopContext>(scope);
        var books = await context.Categories.SingleAsync(c => c.Name == "Books");
        var navigation = ctx.Services.GetRequiredService<NavigationManager>();
        // An active variant collection is added so the editor's second drop-down has a choice to
        // pick.
        var collection = new VariantCollection { Id = Guid.NewGuid(), Name = "Sizes", IsActive = true, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
        context.VariantCollections.Add(collection);
        await context.SaveChangesAsync();

        // The whole App is rendered so NavigateTo goes through the router, which matters for the
        // redirects tested below.
        var app = ctx.Render<App>();
        navigation.NavigateTo("/Admin/Products/Editor");
        var form = app.FindComponent<ProductEditor>();
        await Set(form.FindComponent<RadzenTextBox>(), "Reading Light");
        await Set(form.FindComponent<RadzenTextArea>(), "A clip-on light");
        await Choose(form.FindComponent<RadzenDropDown<Guid>>(), books.Id);
        // The collection drop-down is typed Guid? because a product may have no collection.
        await Choose(form.FindComponent<RadzenDropDown<Guid?>>(), (Guid?)collection.Id);

        // A price of 0 is refused before anything is saved, by Save and by Save + New.
        form.Find("form").Submit();
        // Both buttons were tried, and the query below proves neither saved.
        form.FindAll("button").Single(b => b.TextContent.Contains("Save + New")).Click();
        Assert.False(await context.Products.AnyAsync(p => p.Name == "Reading Light"));
        Assert.Contains("Price", form.Find(".validation-message").TextContent);

        // The first decimal numeric is the price and the first bool check box is the product's
        // active flag.
        await Set(form.FindComponent<RadzenNumeric<decimal>>(), 12.5m);
        await Set(form.FindComponent<RadzenCheckBox<bool>>(), false);
        // A multi-buy offer added here is stored active, as the check below shows.
        form.FindAll("button").Single(b => b.TextContent.Contains("Add Multi-Buy")).Click();
        form.Find("form").Submit();
        var light = await context.Products.AsNoTracking().SingleAsync(p => p.Name == "Reading Light");
        Assert.Equal((12.5m, collection.Id, false), (light.Price, light.VariantCollectionId, light.IsActive));
        Assert.True((await context.ProductMultiBuys.SingleAsync(m => m.ProductId == light.Id)).IsActive);
        // After the first save the address moves to the product's own editor route.
        Assert.EndsWith($"/Admin/Products/Editor/{light.Id}", navigation.Uri);

        var edit = app.FindComponent<ProductEditor>();
        Assert.Contains("Edit: Reading Light", edit.Find("h2").TextContent);
        await Set(edit.FindComponent<RadzenTextBox>(), "Reading Light XL");
        // The stored offer is removed, and a new one added with its Active box unticked.
        edit.Find("button.rz-danger").Click();
        edit.FindAll("button").Single(b => b.TextContent.Contains("Add Multi-Buy")).Click();
        // Index 1 is the new offer's Active box; index 0 is the product's own active flag.
        await Set(edit.FindComponents<RadzenCheckBox<bool>>()[1], false);
        edit.Find("form").Submit();
        // The heading only changes after the async save re-renders, so the test waits for it
        // instead of checking at once.
        edit.WaitForAssertion(() => Assert.Contains("Edit: Reading Light XL", edit.Find("h2").TextContent));
        // Two rows remain for the product, both inactive, so removing a stored offer keeps its row
        // and clears IsActive.
        Assert.Equal(new[] { false, false }, await context.ProductMultiBuys.AsNoTracking().Where(m => m.ProductId == light.Id).Select(m => m.IsActive).ToArrayAsync());

        edit.FindAll("button").Single(b => b.TextContent.Contains("Clone")).Click();
        // A clone gets the source name with " (Copy)" appended and is saved inactive.
        var copy = await context.Products.AsNoTracking().SingleAsync(p => p.Name == "Reading Light XL (Copy)");
        Assert.False(copy.IsActive);
        Assert.EndsWith($"/Admin/Products/Editor/{copy.Id}", navigation.Uri);
        Assert.Contains("Edit: Reading Light XL (Copy)", app.FindComponent<ProductEditor>().Find("h2").TextContent);

        app.FindAll("button").Single(b => b.TextContent.Contains("Save + New")).Click();
        Assert.EndsWith("/Admin/Products/Editor", navigation.Uri);
        // The new-product form starts with an empty name; a missing value attribute is read as
        // empty too.
        Assert.Equal("", app.Find("input.rz-textbox").GetAttribute("value") ?? "");

        navigation.NavigateTo($"/Admin/Products/Editor/{Guid.NewGuid()}");
        // An id that matches no product sends the editor back to the products list.
        Assert.EndsWith("/Admin/Products", navigation.Uri);
    }

    [Fact]
    public async Task ProductEditorUploadsAndDeletesPhotosThroughTheProductService()
    {
        using var factory = new ShopFactory();
        using var scope = factory.Services.CreateScope();
        using var ctx = Context(scope);
        // The delete button asks for confirmation through JS confirm; this setup answers yes.
        ctx.JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        var context = factory.Service<LittleShopContext>(scope);
        var product = await context.Products.AsNoTracking().FirstAsync();

        var edit = ctx.Render<ProductEditor>(p => p.Add(e => e.ProductId, product.Id));
        var upload = edit.FindComponent<RadzenFileInput<string>>();
        // A Radzen file input delivers its file as a data URL string, so the upload is a PNG data
        // URL of four bytes passed to the Change callback.
        await edit.InvokeAsync(() => upload.Instance.Change.InvokeAsync("data:image/png;base64," + Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47 })));

        var photo = await context.ProductPhotos.AsNoTracking().SingleAsync(p => p.ProductId == product.Id);
        // The stored photo's file name ends in "_photo.png".
        Assert.EndsWith("_photo.png", photo.FileName);
        // The editor shows the photo from the stored FilePath.
        Assert.Equal(photo.FilePath, edit.Find("img").GetAttribute("src"));

        edit.Find("button.btn-danger").Click();
        // Deleting removes the photo row and the image from the rendered editor.
        Assert.False(await context.ProductPhotos.AnyAsync(p => p.ProductId == product.Id));
        Assert.Empty(edit.FindAll("img"));
    }

    private static BunitContext Context(IServiceScope scope)
    {
        var ctx = new BunitContext();
        // Loose mode lets Radzen's JS calls go through unanswered instead of failing the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var admin = ctx.AddAuthorization();
        admin.SetAuthorized(ShopFactory.AdminUser);
        // The AdminOnly policy is granted so pages and components that demand it render for this
        // user.
        admin.SetPolicies("AdminOnly");
        // Services not registered in bUnit come from the test's scope, so the editor uses the same
        // LittleShopContext the test queries.
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        return ctx;
    }

    /// <summary>
    /// Builds the editor by type so one test body covers both simple editors.
    /// </summary>
    private static RenderFragment Editor(Type editor, Guid? productId) => builder =>
    {
        builder.OpenComponent(0, editor);
        // ProductId is passed even when null, which the editors take as a new product.
        builder.AddAttribute(1, "ProductId", productId);
        builder.CloseComponent();
    };

    /// <summary>
    /// Calls ValueChanged through the renderer's dispatcher, as a real input change would, so
    /// two-way bindings and re-renders run.
    /// </summary>
    private static Task Set<TComponent, TValue>(IRenderedComponent<TComponent> input, TValue value) where TComponent : Radzen.FormComponent<TValue> =>
        input.InvokeAsync(() => input.Instance.ValueChanged.InvokeAsync(value));

    /// <summary>
    /// Same as Set, for drop-downs, whose value type is given by the caller.
    /// </summary>
    private static Task Choose<TValue>(IRenderedComponent<RadzenDropDown<TValue>> input, TValue value) =>
        input.InvokeAsync(() => input.Instance.ValueChanged.InvokeAsync(value));
}
