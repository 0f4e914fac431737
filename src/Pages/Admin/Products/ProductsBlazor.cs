/*
 * Renders an admin page for creating or editing one product, building its markup by hand in
 * BuildRenderTree. The optional guid route value chooses the mode. Without it, the form starts
 * from fixed defaults and saves through CreateProductAsync. With it, the product is fetched into a
 * ProductFormModel and saved through UpdateProductAsync. Every input binds to the single product
 * field, which is also the EditForm model, and the EditContext that EditForm creates is captured
 * during rendering so the Save + Add New button can validate outside a normal submit. The tabs
 * share selectedTab, and loadError and saveError feed one alert at the bottom of the page.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LittleShop.Services;
using LittleShop.DTOs;
using LittleShop.Enums;

namespace LittleShop.Pages.Admin.Products;

/// <summary>
/// Both routes map to this component; the second fills ProductId only for a segment matching the
/// guid constraint. Access needs the AdminOnly authorization policy.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/blazor/admin/products")]
[Route("/blazor/admin/products/{ProductId:guid}")]
[Layout(typeof(LittleShop.Pages.Shared.AdminLayout))]
public class ProductsBlazor : ComponentBase
{
    /// <summary>
    /// Null on the bare route; when set, the page edits that product.
    /// </summary>
    [Parameter] public Guid? ProductId { get; set; }
    
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private ICategoryService CategoryService { get; set; } = default!;
    [Inject] private IProductService ProductService { get; set; } = default!;

    private ProductFormModel product = new();
    private List<CategoryDto> categories = new();
    private string selectedTab = "details";
    private string? loadError;
    private string? saveError;
    /// <summary>
    /// Assigned from inside the EditForm's ChildContent each time the details tab renders; it stays
    /// null until that tab has rendered once.
    /// </summary>
    private EditContext? editContext;

    /// <summary>
    /// Create mode when the route gives no id or gives Guid.Empty; the flag also disables the extra
    /// tabs and picks the service call in OnSubmit.
    /// </summary>
    private bool isNewProduct => ProductId == null || ProductId == Guid.Empty;

    protected override async Task OnInitializedAsync()
    {
        // Categories are fetched first in both modes so the category select has its options when
        // the form first renders.
        await LoadCategories();
        
        if (!isNewProduct)
        {
            await LoadProduct();
        }
        else
        {
            InitializeNewProduct();
        }
    }

    /// <summary>
    /// Assigns a new object instead of clearing the old one, so EditForm sees a new Model; used on
    /// first load in create mode and after Save + Add New.
    /// </summary>
    private void InitializeNewProduct()
    {
        product = new ProductFormModel
        {
            Name = string.Empty,
            Description = string.Empty,
            Price = 0.01m,
            StockQuantity = 0,
            CategoryId = Guid.Empty,
            Weight = 0.01m,
            WeightUnit = ProductWeightUnit.Unit,
            IsActive = true
        };
    }

    private async Task LoadCategories()
    {
        // Materialised into a list so BuildCategoryOptions can enumerate it on every render.
        categories = (await CategoryService.GetAllCategoriesAsync()).ToList();
    }

    private async Task LoadProduct()
    {
        try
        {
            // ProductId has a value here because OnInitializedAsync calls this only when
            // isNewProduct is false.
            var productData = await ProductService.GetProductByIdAsync(ProductId!.Value);
            if (productData != null)
            {
                // Copies the DTO into a fresh form model, so edits change only the form until
                // OnSubmit sends them.
                product = new ProductFormModel
                {
                    Name = productData.Name,
                    Description = productData.Description,
                    Price = productData.Price,
                    StockQuantity = productData.StockQuantity,
                    CategoryId = productData.CategoryId,
                    Weight = productData.Weight,
                    WeightUnit = productData.WeightUnit,
                    IsActive = productData.IsActive
                };
            }
        }
        catch (Exception ex)
        {
            // The failure is shown in place of the form, so no save can write the defaults over
            // the stored product.
            Console.WriteLine($"Error loading product: {ex.Message}");
            loadError = $"Error loading product: {ex.Message}";
        }
    }

    private void SetActiveTab(string tab)
    {
        selectedTab = tab;
    }

    private async Task OnSubmit()
    {
        // Cleared first so a message from an earlier failed attempt does not outlive a successful
        // save, and so OnSaveAndAddNew can read saveError to learn whether this attempt failed.
        saveError = null;
        try
        {
            // Both the create and the update DTO carry the Active checkbox.
            if (isNewProduct)
            {
                var createDto = new CreateProductDto
                {
                    Name = product.Name,
                    Description = product.Description,
                    Price = product.Price,
                    StockQuantity = product.StockQuantity,
                    CategoryId = product.CategoryId,
                    Weight = product.Weight,
                    WeightUnit = product.WeightUnit,
                    IsActive = product.IsActive
                };
                
                var result = await ProductService.CreateProductAsync(createDto);
                // Moves to the edit route of the new product; the router passes the new id into
                // ProductId, so isNewProduct turns false and later saves call UpdateProductAsync.
                Navigation.NavigateTo($"/blazor/admin/products/{result.Id}");
            }
            else
            {
                var updateDto = new UpdateProductDto
                {
                    Name = product.Name,
                    Description = product.Description,
                    Price = product.Price,
                    StockQuantity = product.StockQuantity,
                    CategoryId = product.CategoryId,
                    Weight = product.Weight,
                    WeightUnit = product.WeightUnit,
                    IsActive = product.IsActive
                };
                
                // An update stays on the same route and keeps the entered values in the form.
                await ProductService.UpdateProductAsync(ProductId!.Value, updateDto);
            }
        }
        catch (Exception ex)
        {
            // The user is shown the error and stays on the page with the input.
            Console.WriteLine($"Error saving product: {ex.Message}");
            saveError = $"Error saving product: {ex.Message}";
        }
    }

    /// <summary>
    /// Runs the EditForm's validation itself, since the button is no submit button, then OnSubmit.
    /// </summary>
    private async Task OnSaveAndAddNew()
    {
        // Validate returns false when a field is invalid; a null editContext also stops here,
        // because null compared with true is not equal.
        if (editContext?.Validate() != true) return;
        // OnSubmit catches its own exceptions; a failed save keeps the form and the route.
        await OnSubmit();
        if (saveError != null) return;
        // The form is replaced with defaults only after a successful save; EditForm then gets a
        // new Model and builds a new EditContext, which the ChildContent lambda stores on the next
        // render.
        InitializeNewProduct();
        selectedTab = "details";
        // OnSubmit has just navigated to the new product's id; this moves the address back to the
        // bare create route.
        Navigation.NavigateTo("/blazor/admin/products");
    }

    private void OnCancel()
    {
        // forceLoad makes the browser request /Admin/Products from the server instead of routing
        // inside the Blazor app.
        Navigation.NavigateTo("/Admin/Products", forceLoad: true);
    }

    private async Task CreateQuickMultiBuy(int quantity, decimal discountPercent)
    {
        Console.WriteLine($"Creating multi-buy: {quantity} items with {discountPercent}% discount");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals per position so the renderer's diff can match frames
        // between renders, even when conditional blocks are skipped; each helper takes one outer
        // number and opens a region for its own numbering.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container-fluid");
        builder.AddMarkupContent(2, "<div class=\"row mb-4\"><div class=\"col\"><h1><i class=\"fas fa-box\"></i> Products - Enhanced UI</h1></div></div>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "nav nav-tabs nav-tabs-mobile mb-4");
        // Only the details tab stays enabled in create mode; the other three take isNewProduct as
        // their disabled flag.
        AddTabButton(builder, 5, "details", "fa-edit", "Product Details", false);
        AddTabButton(builder, 6, "variants", "fa-layer-group", "Variants", isNewProduct);
        AddTabButton(builder, 7, "multibuys", "fa-percentage", "Multi-Buys", isNewProduct);
        AddTabButton(builder, 8, "photos", "fa-camera", "Photos", isNewProduct);
        builder.CloseElement();

        // A load failure hides the form, leaving only the tabs and the alert below.
        if (selectedTab == "details" && loadError == null)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "card");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "card-body");
            builder.OpenComponent<EditForm>(13);
            builder.AddComponentParameter(14, "Model", product);
            // OnValidSubmit runs only after EditForm's own validation passes, triggered by the
            // submit button in BuildDetailsForm.
            builder.AddComponentParameter(15, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnSubmit));
            // The form body is built by BuildDetailsForm against the component's own product
            // field; the EditContext argument is kept for Save + Add New's validation. Every
            // input binds straight to product, which is also the EditForm Model.
            builder.AddComponentParameter(16, "ChildContent", (RenderFragment<EditContext>)(context => { editContext = context; return BuildDetailsForm; }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Each non-details tab also checks isNewProduct, so in create mode nothing renders for it
        // even if selectedTab names it.
        if (selectedTab == "variants" && !isNewProduct)
        {
            builder.AddMarkupContent(17,
                "<div class=\"card\"><div class=\"card-header\"><h5><i class=\"fas fa-layer-group\"></i> Product Variants</h5></div>" +
                "<div class=\"card-body\"><p class=\"text-info\">This is where product variants would be managed. Integration pending with existing variation system.</p>" +
                "<button class=\"btn btn-primary\"><i class=\"fas fa-plus\"></i> Add Variant</button></div></div>");
        }

        if (selectedTab == "multibuys" && !isNewProduct)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "card");
            builder.AddMarkupContent(20, "<div class=\"card-header\"><h5><i class=\"fas fa-percentage\"></i> Multi-Buy Offers</h5></div>");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "card-body");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "row mb-3");
            // Each button shows its offer as text; quantity 2 with 10m renders "Buy 2 Get 10%
            // Off".
            AddMultiBuyButton(builder, 25, 2, 10m);
            AddMultiBuyButton(builder, 26, 3, 15m);
            AddMultiBuyButton(builder, 27, 5, 20m);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (selectedTab == "photos" && !isNewProduct)
        {
            builder.AddMarkupContent(28,
                "<div class=\"card\"><div class=\"card-header\"><h5><i class=\"fas fa-camera\"></i> Product Photos</h5></div>" +
                "<div class=\"card-body\"><p class=\"text-info\">Photo management integration pending.</p>" +
                "<input type=\"file\" class=\"form-control\" accept=\"image/*\" multiple>" +
                "<small class=\"form-text text-muted\">Select multiple images to upload.</small></div></div>");
        }

        if (loadError != null || saveError != null)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "alert alert-danger mt-3");
            // loadError wins when both are set; saveError appears only after a failed OnSubmit and
            // is cleared by the next attempt.
            builder.AddContent(31, loadError ?? saveError);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Rendered as the EditForm's child content, so the validator, the summary and every Input
    /// component receive the form's EditContext as a cascading value.
    /// </summary>
    private void BuildDetailsForm(RenderTreeBuilder builder)
    {
        // Attaches data-annotations validation to the cascaded EditContext; ValidationSummary
        // lists every current message from it.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        builder.OpenComponent<ValidationSummary>(1);
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col-md-8");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mb-3");
        builder.AddMarkupContent(8, "<label class=\"form-label\">Product Name</label>");
        // AddValidationMessage consumes two sequence numbers, 10 for the component and 11 for its
        // For parameter, which is why the next element starts at 12; the same gap follows every
        // validated field.
        AddInput<InputText, string>(builder, 9, "form-control", product.Name, value => product.Name = value, () => product.Name);
        AddValidationMessage(builder, 10, () => product.Name);
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "mb-3");
        builder.AddMarkupContent(14, "<label class=\"form-label\">Description</label>");
        AddInput<InputTextArea, string>(builder, 15, "form-control", product.Description, value => product.Description = value, () => product.Description, rows: "4");
        AddValidationMessage(builder, 16, () => product.Description);
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "row");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "col-md-4");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "mb-3");
        builder.AddMarkupContent(24, "<label class=\"form-label\">Price (£)</label>");
        AddInput<InputNumber<decimal>, decimal>(builder, 25, "form-control", product.Price, value => product.Price = value, () => product.Price);
        AddValidationMessage(builder, 26, () => product.Price);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "col-md-4");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "mb-3");
        builder.AddMarkupContent(32, "<label class=\"form-label\">Stock Quantity</label>");
        AddInput<InputNumber<int>, int>(builder, 33, "form-control", product.StockQuantity, value => product.StockQuantity = value, () => product.StockQuantity);
        AddValidationMessage(builder, 34, () => product.StockQuantity);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "col-md-4");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "mb-3");
        builder.AddMarkupContent(40, "<label class=\"form-label\">Category</label>");
        // BuildCategoryOptions supplies the options as ChildContent; the bound value is a Guid
        // parsed from the chosen option.
        AddInput<InputSelect<Guid>, Guid>(builder, 41, "form-select", product.CategoryId, value => product.CategoryId = value, () => product.CategoryId, BuildCategoryOptions);
        AddValidationMessage(builder, 42, () => product.CategoryId);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "row");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "col-md-6");
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "mb-3");
        builder.AddMarkupContent(50, "<label class=\"form-label\">Weight/Volume</label>");
        AddInput<InputNumber<decimal>, decimal>(builder, 51, "form-control", product.Weight, value => product.Weight = value, () => product.Weight);
        AddValidationMessage(builder, 52, () => product.Weight);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "col-md-6");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "mb-3");
        builder.AddMarkupContent(58, "<label class=\"form-label\">Unit</label>");
        // No validation message follows the unit select, so the numbering goes straight from 59 to
        // 60.
        AddInput<InputSelect<ProductWeightUnit>, ProductWeightUnit>(builder, 59, "form-select", product.WeightUnit, value => product.WeightUnit = value, () => product.WeightUnit, BuildWeightUnitOptions);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "mb-3");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "form-check");
        AddInput<InputCheckbox, bool>(builder, 64, "form-check-input", product.IsActive, value => product.IsActive = value, () => product.IsActive);
        builder.AddMarkupContent(65, "<label class=\"form-check-label\">Active (visible in catalog)</label>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "btn-group-mobile");
        // The only submit button, so it alone triggers OnValidSubmit; the two buttons after it are
        // type button and run only their onclick handlers.
        builder.AddMarkupContent(68, "<button type=\"submit\" class=\"btn btn-primary\"><i class=\"fas fa-save\"></i> Save</button>");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "type", "button");
        builder.AddAttribute(71, "class", "btn btn-success");
        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveAndAddNew));
        builder.AddMarkupContent(73, "<i class=\"fas fa-plus\"></i> Save + Add New");
        builder.CloseElement();
        builder.OpenElement(74, "button");
        builder.AddAttribute(75, "type", "button");
        builder.AddAttribute(76, "class", "btn btn-secondary");
        builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddMarkupContent(78, "<i class=\"fas fa-times\"></i> Cancel");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "col-md-4");
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "card");
        builder.AddMarkupContent(83, "<div class=\"card-header\"><h5>Quick Actions</h5></div>");
        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "card-body");
        if (!isNewProduct)
        {
            builder.OpenElement(86, "p");
            builder.AddMarkupContent(87, "<strong>Product ID:</strong> ");
            builder.AddContent(88, ProductId);
            builder.CloseElement();
            // Quick actions only switch selectedTab, the same as the tab buttons above the card.
            AddQuickActionButton(builder, 89, "btn btn-outline-primary btn-sm w-100 mb-2", "variants", "fa-layer-group", "Manage Variants");
            AddQuickActionButton(builder, 90, "btn btn-outline-success btn-sm w-100 mb-2", "multibuys", "fa-percentage", "Setup Multi-Buys");
            AddQuickActionButton(builder, 91, "btn btn-outline-info btn-sm w-100", "photos", "fa-camera", "Manage Photos");
        }
        else
        {
            builder.AddMarkupContent(92, "<div class=\"alert alert-info\"><small>Save the product first to enable variants, multi-buys, and photo management.</small></div>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildCategoryOptions(RenderTreeBuilder builder)
    {
        // The first option has an empty value and serves as a prompt; a new product's CategoryId
        // stays Guid.Empty until the user picks a category.
        builder.AddMarkupContent(0, "<option value>Select a category</option>");
        foreach (var category in categories)
        {
            // Every iteration reuses sequences 1 to 3, the usual layout for frames emitted in a
            // loop.
            builder.OpenElement(1, "option");
            builder.AddAttribute(2, "value", category.Id);
            builder.AddContent(3, category.Name);
            builder.CloseElement();
        }
    }

    private void BuildWeightUnitOptions(RenderTreeBuilder builder)
    {
        foreach (var unit in Enum.GetValues<ProductWeightUnit>())
        {
            builder.OpenElement(0, "option");
            // The option value is the enum value written as text, which
            // InputSelect<ProductWeightUnit> parses back into the enum on change.
            builder.AddAttribute(1, "value", unit);
            builder.AddContent(2, unit.ToString());
            builder.CloseElement();
        }
    }

    private void AddTabButton(RenderTreeBuilder builder, int sequence, string tab, string icon, string title, bool disabled)
    {
        // The region gives the helper its own numbering starting at 0, so several calls can share
        // the same body while the outer sequence keeps the calls apart.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        // An inactive tab gets "nav-link " with a trailing space.
        builder.AddAttribute(1, "class", "nav-link " + (selectedTab == tab ? "active" : ""));
        // The lambda captures this call's tab, so each button selects its own tab.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveTab(tab)));
        // A false bool attribute is left off the rendered element, so enabled tabs carry no
        // disabled attribute.
        builder.AddAttribute(3, "disabled", disabled);
        builder.AddMarkupContent(4, $"<i class=\"fas {icon}\"></i> {title}");
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddQuickActionButton(RenderTreeBuilder builder, int sequence, string cssClass, string tab, string icon, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveTab(tab)));
        builder.AddMarkupContent(3, $"<i class=\"fas {icon}\"></i> {title}");
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddMultiBuyButton(RenderTreeBuilder builder, int sequence, int quantity, decimal discountPercent)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-md-4");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "btn btn-outline-secondary w-100 mb-2");
        // As with the tab helpers, the closure captures this call's quantity and discount.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateQuickMultiBuy(quantity, discountPercent)));
        builder.AddContent(5, $"Buy {quantity} Get {discountPercent}% Off");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddInput<TComponent, TValue>(RenderTreeBuilder builder, int sequence, string cssClass, TValue value,
        Action<TValue> setter, Expression<Func<TValue>> expression, RenderFragment? options = null, string? rows = null)
        where TComponent : IComponent
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TComponent>(0);
        // class and rows are not parameters of the Input components; they land in the component's
        // captured extra attributes and are copied onto the rendered element.
        builder.AddComponentParameter(1, "class", cssClass);
        // rows and ChildContent keep their sequences 2 and 6 whether or not they are emitted,
        // keeping the diff aligned.
        if (rows != null)
        {
            builder.AddComponentParameter(2, "rows", rows);
        }
        builder.AddComponentParameter(3, "Value", value);
        // The callback targets this component, so after the setter writes the field the page
        // re-renders with the new value.
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create(this, setter));
        // ValueExpression tells the component which model field it edits, so its validation state
        // and the matching ValidationMessage refer to the same field.
        builder.AddComponentParameter(5, "ValueExpression", expression);
        if (options != null)
        {
            builder.AddComponentParameter(6, "ChildContent", options);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddValidationMessage<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> expression)
    {
        // Uses sequence and sequence + 1 in the caller's own numbering with no region, so the
        // caller must leave the next number free.
        builder.OpenComponent<ValidationMessage<TValue>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", expression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Form-side copy of a product; LoadProduct fills it from a DTO, and OnSubmit copies it field
    /// by field into CreateProductDto or UpdateProductDto.
    /// </summary>
    public class ProductFormModel
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Price { get; set; } = 0.01m;
        public int StockQuantity { get; set; }
        public Guid CategoryId { get; set; } = Guid.Empty;
        public decimal Weight { get; set; } = 0.01m;
        /// <summary>
        /// No initializer, so a bare new ProductFormModel() holds the enum's default value, while
        /// InitializeNewProduct sets Unit explicitly.
        /// </summary>
        public ProductWeightUnit WeightUnit { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
