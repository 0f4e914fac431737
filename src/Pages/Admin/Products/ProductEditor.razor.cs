/*
 * Serves an admin page that creates a product or edits an existing one, building its markup in
 * code with RenderTreeBuilder and Radzen components. OnInitializedAsync loads categories and
 * active variant collections, then, when the route carries a product id, copies that product into
 * _model, _photos and _multiBuys. Inputs write straight into _model. The Save submit runs EditForm
 * validation and then SaveProduct, which creates or updates through IProductService and then
 * reconciles the multi-buy grid with the stored offers in SaveMultiBuys. Photo upload and deletion
 * go to the service at once and do nothing until a product id exists, while _saving and _saveError
 * are shared by the save and clone paths to disable buttons and show failures.
 */
namespace LittleShop.Pages.Admin.Products;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using Radzen;
using Radzen.Blazor;
using LittleShop.DTOs;
using LittleShop.Services;
using LittleShop.Enums;
using System.Linq.Expressions;
using System.Text.Json;

/// <summary>
/// Two routes reach the same component: the bare path opens it in create mode with ProductId null,
/// and the path ending in a Guid opens edit mode. The :guid constraint keeps other trailing
/// segments from matching. Access goes through the AdminOnly authorization policy.
/// </summary>
[Authorize(Policy = "AdminOnly")]
[Route("/Admin/Products/Editor")]
[Route("/Admin/Products/Editor/{ProductId:guid}")]
public class ProductEditor : ComponentBase
{
    /// <summary>
    /// Used for one browser call, window.confirm, before a photo is deleted.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private IVariantCollectionService VariantCollectionService { get; set; } = default!;
    [Inject] private ICategoryService CategoryService { get; set; } = default!;
    [Inject] private IProductService ProductService { get; set; } = default!;
    
    /// <summary>
    /// Filled from the {ProductId:guid} route segment. Null means create mode: SaveProduct takes
    /// the create branch, the Clone button is not rendered, and photo upload or deletion return
    /// without doing anything.
    /// </summary>
    [Parameter] public Guid? ProductId { get; set; }
    
    /// <summary>
    /// Holds every value the form edits and is the EditForm's Model. LoadProduct and Save + New in
    /// create mode replace it as a whole. EditForm then builds a fresh EditContext for the new
    /// instance, and the ChildContent lambda stores that context in _editContext on the next
    /// render.
    /// </summary>
    private ProductFormModel _model = new();
    /// <summary>
    /// Kept apart from _model.Name so the heading shows the name as last loaded, not the text being
    /// typed; only LoadProduct sets it.
    /// </summary>
    private string _productName = "";
    /// <summary>
    /// Starts true so the first render, which happens while OnInitializedAsync is still awaiting,
    /// shows the spinner instead of a form over empty lists.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// True while a save or clone runs; RenderActions uses it to disable Save, Clone and Save + New
    /// so a second click can't start a parallel request.
    /// </summary>
    private bool _saving;
    private bool _uploading;
    /// <summary>
    /// Null hides the alert. Save, clone and photo deletion write their exception message here;
    /// save and clone clear it first, and the alert's close button sets it back to null.
    /// </summary>
    private string? _saveError;
    /// <summary>
    /// Captured from EditForm's ChildContent each time the form renders, so it stays null until the
    /// first render with _loading false.
    /// </summary>
    private EditContext? _editContext;
    
    // Data
    private List<CategoryDto> _categories = new();
    /// <summary>
    /// Holds only active collections, so the variant dropdown offers no inactive one.
    /// </summary>
    private List<VariantCollectionDto> _variantCollections = new();
    private List<ProductPhotoDto> _photos = new();
    /// <summary>
    /// The working copy behind the multi-buy grid. Rows are added, removed and ticked only in
    /// memory; SaveMultiBuys compares it with the stored offers by Id when the product is saved.
    /// </summary>
    private List<ProductMultiBuyDto> _multiBuys = new();
    /// <summary>
    /// Source for the Sales History grid; while it is empty, that section shows an info message
    /// instead of a grid.
    /// </summary>
    private List<SalesLedgerDto> _salesLedger = new();
    
    // Photo handling
    private int _selectedPhotoIndex;
    /// <summary>
    /// Two-way bound to the file input's Value and set back to null after an upload so the input no
    /// longer holds the last picture. The _selectedPhotoIndex field beside it is the carousel's
    /// bound slide index.
    /// </summary>
    private string? _uploadedPhotoBase64;
    
    // Weight units
    private ProductWeightUnit[] _weightUnits = Enum.GetValues<ProductWeightUnit>();
    
    /// <summary>
    /// Dropdown data is loaded before the product so both lists are in place when the form first
    /// appears. _loading is cleared on either path, including after LoadProduct has started
    /// navigating away for a missing product.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadDropdownData();
        
        if (ProductId.HasValue)
        {
            await LoadProduct(ProductId.Value);
        }
        
        _loading = false;
    }
    
    /// <summary>
    /// Categories are used as returned; variant collections are fetched in full and filtered to
    /// IsActive in memory.
    /// </summary>
    private async Task LoadDropdownData()
    {
        _categories = (await CategoryService.GetAllCategoriesAsync()).ToList();
        var collections = await VariantCollectionService.GetAllVariantCollectionsAsync();
        _variantCollections = collections.Where(vc => vc.IsActive).ToList();
    }
    
    /// <summary>
    /// Copies one product into the editor's state. A missing product sends the browser back to the
    /// product list with forceLoad, a full page load, and leaves the state untouched. Photos and
    /// MultiBuys are copied into new lists with ToList, so adding or removing grid rows doesn't
    /// change the DTO's own collections; the row objects themselves are shared.
    /// </summary>
    private async Task LoadProduct(Guid productId)
    {
        var product = await ProductService.GetProductByIdAsync(productId);
        if (product == null)
        {
            Navigation.NavigateTo("/Admin/Products", forceLoad: true);
            return;
        }
        
        _productName = product.Name;
        // A null VariantsJson becomes "[]", the same value the form model starts with, so the
        // textarea never receives null from a stored product.
        _model = new ProductFormModel
        {
            Name = product.Name,
            Description = product.Description,
            Price = product.Price,
            Weight = product.Weight,
            WeightUnit = product.WeightUnit,
            StockQuantity = product.StockQuantity,
            CategoryId = product.CategoryId,
            VariantCollectionId = product.VariantCollectionId,
            VariantsJson = product.VariantsJson ?? "[]",
            IsActive = product.IsActive
        };
        
        _photos = product.Photos.ToList();
        _multiBuys = product.MultiBuys.ToList();
    }
    
    /// <summary>
    /// Bound to OnValidSubmit, so EditForm has already validated _model against its data
    /// annotations when this runs; it saves and stays on the page.
    /// </summary>
    private async Task HandleSaveProduct()
    {
        await SaveProduct(false);
    }
    
    /// <summary>
    /// Validate runs the DataAnnotationsValidator rules over _model and updates the validation
    /// messages just as a submit would. Because of the != true test, a null _editContext also stops
    /// here before anything is sent.
    /// </summary>
    private async Task HandleSaveAndNew()
    {
        // Save + New is no submit button, so it runs the form's validation itself.
        if (_editContext?.Validate() != true) return;
        await SaveProduct(true);
    }
    
    /// <summary>
    /// Saves the form in either mode; createNew decides what happens afterwards. In create mode,
    /// true empties the model, photos and multi-buys while ProductId stays null, ready for another
    /// product, and false navigates to the edit route of the created product. In edit mode, true
    /// navigates to the empty create route and false reloads the product so the heading, photos and
    /// multi-buy ids match what was stored. Any exception becomes _saveError, and finally resets
    /// _saving either way.
    /// </summary>
    private async Task SaveProduct(bool createNew)
    {
        // Set before the first await, so the render that happens while the request is pending
        // already shows the buttons disabled.
        _saving = true;
        _saveError = null;
        
        try
        {
            // The mode check uses the route parameter, not anything in _model, so a form filled
            // after Save + New in create mode is created again rather than updated.
            if (ProductId == null)
            {
                // Create new product
                var createDto = new CreateProductDto
                {
                    Name = _model.Name,
                    Description = _model.Description,
                    Price = _model.Price,
                    Weight = _model.Weight,
                    WeightUnit = _model.WeightUnit,
                    StockQuantity = _model.StockQuantity,
                    CategoryId = _model.CategoryId,
                    VariantCollectionId = _model.VariantCollectionId,
                    VariantsJson = _model.VariantsJson,
                    IsActive = _model.IsActive
                };
                
                // SaveMultiBuys needs the id the service hands back, so it can only run after the
                // product exists.
                var created = await ProductService.CreateProductAsync(createDto);
                await SaveMultiBuys(created.Id);
                
                if (createNew)
                {
                    // Clear form for new product
                    _model = new ProductFormModel();
                    _photos.Clear();
                    _multiBuys.Clear();
                }
                else
                {
                    // Navigate to edit mode for the new product
                    Navigation.NavigateTo($"/Admin/Products/Editor/{created.Id}");
                }
            }
            else
            {
                // Update existing product
                var updateDto = new UpdateProductDto
                {
                    Name = _model.Name,
                    Description = _model.Description,
                    Price = _model.Price,
                    Weight = _model.Weight,
                    WeightUnit = _model.WeightUnit,
                    StockQuantity = _model.StockQuantity,
                    CategoryId = _model.CategoryId,
                    VariantCollectionId = _model.VariantCollectionId,
                    VariantsJson = _model.VariantsJson,
                    IsActive = _model.IsActive
                };
                
                // The product is updated before its multi-buys, and the reload below runs only
                // after both, so the reloaded state includes the reconciled offers.
                await ProductService.UpdateProductAsync(ProductId.Value, updateDto);
                await SaveMultiBuys(ProductId.Value);
                
                if (createNew)
                {
                    Navigation.NavigateTo("/Admin/Products/Editor");
                }
                else
                {
                    // Reload to get fresh data
                    await LoadProduct(ProductId.Value);
                }
            }
        }
        catch (Exception ex)
        {
            // The message appears in the alert under the form; calls that already succeeded
            // earlier in the try stay stored.
            _saveError = $"Error saving product: {ex.Message}";
        }
        finally
        {
            _saving = false;
        }
    }
    
    /// <summary>
    /// Stores the multi-buy grid's edits with the product: stored offers that were removed from
    /// the grid are deleted, new ones are created, and unticked ones are made inactive.
    /// </summary>
    private async Task SaveMultiBuys(Guid productId)
    {
        // Matching is by Id. Rows made by AddMultiBuy carry a fresh client-side Guid that no
        // stored offer has, which is how they are told apart. Example: with stored offers A and B
        // and grid rows B and C, A is deleted, B is left as it is, and C is created.
        var stored = (await ProductService.GetProductMultiBuysAsync(productId)).ToList();
        // Deletes run before creates and every call is awaited in turn, so an exception part-way
        // leaves the earlier changes stored.
        foreach (var removed in stored.Where(s => _multiBuys.All(mb => mb.Id != s.Id)))
        {
            await ProductService.DeleteProductMultiBuyAsync(removed.Id);
        }
        foreach (var multiBuy in _multiBuys)
        {
            if (stored.All(s => s.Id != multiBuy.Id))
            {
                // The row's Id is replaced with the one the service returned, so the IsActive
                // update just below, and any later save, address the stored offer and not the
                // client-side Guid.
                multiBuy.Id = (await ProductService.CreateProductMultiBuyAsync(new CreateProductMultiBuyDto
                {
                    ProductId = productId,
                    Name = multiBuy.Name,
                    Description = multiBuy.Description,
                    Quantity = multiBuy.Quantity,
                    Price = multiBuy.Price,
                    SortOrder = multiBuy.SortOrder
                })).Id;
            }
            // For rows that already existed, IsActive is the only field written here; quantity,
            // price, name, description and sort order of an offer are sent only when it is first
            // created.
            if (!multiBuy.IsActive)
            {
                await ProductService.UpdateProductMultiBuyAsync(multiBuy.Id, new UpdateProductMultiBuyDto { IsActive = false });
            }
        }
    }
    
    /// <summary>
    /// Creates a new product from the current form values, edits not yet saved included, with "
    /// (Copy)" appended to the name, then opens the copy in the editor. Photos and multi-buys are
    /// not part of CreateProductDto and no multi-buy call follows, so the copy starts without them.
    /// </summary>
    private async Task HandleCloneProduct()
    {
        // Clone is only rendered in edit mode; this guard covers any other call made without a
        // product id.
        if (ProductId == null) return;
        
        _saving = true;
        _saveError = null;
        
        try
        {
            var cloneDto = new CreateProductDto
            {
                Name = _model.Name + " (Copy)",
                Description = _model.Description,
                Price = _model.Price,
                Weight = _model.Weight,
                WeightUnit = _model.WeightUnit,
                StockQuantity = _model.StockQuantity,
                CategoryId = _model.CategoryId,
                VariantCollectionId = _model.VariantCollectionId,
                VariantsJson = _model.VariantsJson,
                IsActive = _model.IsActive
            };
            
            var cloned = await ProductService.CreateProductAsync(cloneDto);
            Navigation.NavigateTo($"/Admin/Products/Editor/{cloned.Id}");
        }
        catch (Exception ex)
        {
            _saveError = $"Error cloning product: {ex.Message}";
        }
        finally
        {
            _saving = false;
        }
    }
    
    /// <summary>
    /// The file input hands over the picked image as a data URL; it is stored through the product
    /// service as an uploaded file, and the stored photos are shown again.
    /// </summary>
    private async Task OnPhotoSelected(string value)
    {
        // In create mode nothing can be uploaded, since the photo is attached to a stored product
        // id; an empty value is ignored as well.
        if (ProductId == null || string.IsNullOrEmpty(value)) return;

        _uploading = true;
        // The value is a data URL of the form "data:image/png;base64,...", and everything after
        // the first comma is the Base64 payload. With no comma, IndexOf gives -1, the start index
        // becomes 0 and the whole string is decoded.
        var bytes = Convert.FromBase64String(value[(value.IndexOf(',') + 1)..]);
        // The stream is disposed when this method returns, so AddProductPhotoAsync has to have
        // read it by the time its task completes.
        using var stream = new MemoryStream(bytes);
        // The file name comes from the MIME subtype: "data:image/png;base64,..." splits on ';' to
        // "data:image/png", then on '/' to "png", giving "photo.png".
        var fileName = "photo." + value.Split(';')[0].Split('/').Last();
        await ProductService.AddProductPhotoAsync(ProductId.Value, new FormFile(stream, 0, bytes.Length, "file", fileName));
        // The photo list is read back from the stored product so the carousel shows the stored
        // entries; if the product can no longer be found, the current list is kept.
        _photos = (await ProductService.GetProductByIdAsync(ProductId.Value))?.Photos ?? _photos;
        _uploadedPhotoBase64 = null;
        _uploading = false;
    }
    
    /// <summary>
    /// Asks through the browser's window.confirm, which returns false on Cancel. Otherwise the
    /// photo is removed from the product and from the local list shown in the carousel.
    /// </summary>
    private async Task DeletePhoto(Guid photoId)
    {
        if (ProductId == null) return;
        
        var confirmed = await JS.InvokeAsync<bool>("confirm", "Delete this photo?");
        if (!confirmed) return;
        
        try
        {
            await ProductService.RemoveProductPhotoAsync(ProductId.Value, photoId);
            // The local list changes only after the service call succeeds; on an exception the
            // photo stays in the carousel and the error alert appears.
            _photos.RemoveAll(p => p.Id == photoId);
        }
        catch (Exception ex)
        {
            _saveError = $"Error deleting photo: {ex.Message}";
        }
    }
    
    /// <summary>
    /// The row exists only in memory until the next save, and its new Guid marks it as not yet
    /// stored for SaveMultiBuys. Quantity 1 and the current product price are starting values.
    /// SortOrder is the row count before adding, so rows get 0, 1, 2 in the order they are added.
    /// </summary>
    private void AddMultiBuy()
    {
        _multiBuys.Add(new ProductMultiBuyDto
        {
            Id = Guid.NewGuid(),
            Quantity = 1,
            Price = _model.Price,
            PricePerUnit = _model.Price,
            IsActive = true,
            SortOrder = _multiBuys.Count
        });
    }
    
    private void RemoveMultiBuy(ProductMultiBuyDto multiBuy)
    {
        // Only the in-memory row goes; a stored offer behind it is deleted by SaveMultiBuys at the
        // next save.
        _multiBuys.Remove(multiBuy);
    }
    
    // Rendering
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers in this method are fixed constants for Blazor's diffing; the helpers
        // called through regions or separate fragments number from 0 in their own scope.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            title.AddContent(0, ProductId.HasValue ? "Edit Product" : "Create Product")));
        builder.CloseComponent();
        
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "container-fluid py-4");
        
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row mb-4");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col");
        builder.OpenElement(8, "h2");
        builder.AddMarkupContent(9, "<i class=\"fas fa-box\"></i> ");
        // Uses _productName, so the heading keeps the stored name while the name box is being
        // edited.
        builder.AddContent(10, ProductId.HasValue ? "Edit: " + _productName : "Create New Product");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        
        // While loading, only the spinner is rendered, so the EditForm, and with it _editContext,
        // does not exist yet.
        if (_loading)
        {
            builder.AddMarkupContent(11, "<div class=\"text-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"><span class=\"visually-hidden\">Loading...</span></div> <p class=\"mt-2\">Loading product data...</p></div>");
        }
        else
        {
            builder.OpenComponent<EditForm>(12);
            builder.AddComponentParameter(13, "Model", _model);
            // The Save button in RenderActions is a submit button, so clicking it makes EditForm
            // validate and call HandleSaveProduct only if the model is valid.
            builder.AddComponentParameter(14, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleSaveProduct));
            // The EditContext argument is kept for Save + New's validation. The form body always
            // renders from this component's own fields, and EditForm's cascade still reaches
            // DataAnnotationsValidator and ValidationMessage.
            builder.AddAttribute(15, "ChildContent", (RenderFragment<EditContext>)(context => { _editContext = context; return RenderFormContent; }));
            builder.CloseComponent();
            
            // The alert sits outside the EditForm and shows any _saveError; its close button
            // clears the field, so the alert is gone on the next render.
            if (_saveError != null)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "alert alert-danger alert-dismissible fade show mt-3");
                builder.AddAttribute(18, "role", "alert");
                builder.AddMarkupContent(19, "<i class=\"fas fa-exclamation-triangle\"></i> ");
                builder.AddContent(20, _saveError);
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "type", "button");
                builder.AddAttribute(23, "class", "btn-close");
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _saveError = null; }));
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        
        builder.CloseElement();
    }
    
    private void RenderFormContent(RenderTreeBuilder builder)
    {
        // Validates _model's data annotations through the cascaded EditContext and feeds the
        // ValidationMessage components in the details card.
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();
        
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "row");
        
        builder.OpenElement(3, "div");
        // The Bootstrap order classes put the photos left of the details on large screens and
        // below them on smaller ones.
        builder.AddAttribute(4, "class", "col-lg-4 order-lg-1 order-2 mb-4");
        // Regions give each helper its own sequence numbering, so RenderPhotosCard,
        // RenderDetailsCard and RenderActions can all start at 0 inside this builder without
        // clashing.
        builder.OpenRegion(5);
        RenderPhotosCard(builder);
        builder.CloseRegion();
        builder.CloseElement();
        
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col-lg-8 order-lg-2 order-1 mb-4");
        builder.OpenRegion(8);
        RenderDetailsCard(builder);
        builder.CloseRegion();
        builder.OpenComponent<RadzenAccordion>(9);
        builder.AddComponentParameter(10, "class", "mt-4");
        // The accordion content is passed as a separate RenderFragment, so its items use their own
        // sequence numbers.
        builder.AddAttribute(11, "Items", (RenderFragment)RenderAccordionItems);
        builder.CloseComponent();
        builder.OpenRegion(12);
        RenderActions(builder);
        builder.CloseRegion();
        builder.CloseElement();
        
        builder.CloseElement();
    }
    
    private void RenderPhotosCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddMarkupContent(2, "<div class=\"card-header\"><h5><i class=\"fas fa-images\"></i> Product Photos</h5></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        
        // The carousel is built only when photos exist; otherwise a placeholder is shown, and the
        // file input below is rendered in both cases.
        if (_photos.Any())
        {
            builder.OpenComponent<RadzenCarousel>(5);
            builder.AddComponentParameter(6, "Style", "height: 300px;");
            builder.AddComponentParameter(7, "SelectedIndex", _selectedPhotoIndex);
            // Keeps the selected slide in _selectedPhotoIndex so re-renders don't reset the
            // carousel position.
            builder.AddComponentParameter(8, "SelectedIndexChanged", EventCallback.Factory.Create<int>(this, index => { _selectedPhotoIndex = index; }));
            builder.AddAttribute(9, "Items", (RenderFragment)RenderPhotoSlides);
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(10, "<div class=\"text-center py-5 text-muted\"><i class=\"fas fa-camera fa-3x mb-3\"></i> <p>No photos uploaded</p></div>");
        }
        
        builder.AddMarkupContent(11, "<hr>");
        builder.OpenComponent<RadzenFileInput<string>>(12);
        builder.AddComponentParameter(13, "Accept", "image/*");
        // Change hands the picked file to OnPhotoSelected, which uploads it at once; there is no
        // separate upload button.
        builder.AddComponentParameter(14, "Change", EventCallback.Factory.Create<string>(this, OnPhotoSelected));
        builder.AddComponentParameter(15, "class", "w-100 mb-2");
        builder.AddComponentParameter(16, "Value", _uploadedPhotoBase64);
        builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _uploadedPhotoBase64 = value; }));
        builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<string>>)(() => _uploadedPhotoBase64!));
        builder.CloseComponent();
        
        if (_uploading)
        {
            builder.AddMarkupContent(19, "<div class=\"text-center\"><div class=\"spinner-border spinner-border-sm\" role=\"status\"></div> <span class=\"ms-2\">Uploading...</span></div>");
        }
        
        builder.CloseElement();
        builder.CloseElement();
    }
    
    private void RenderPhotoSlides(RenderTreeBuilder builder)
    {
        foreach (var photo in _photos)
        {
            builder.OpenComponent<RadzenCarouselItem>(0);
            // The foreach variable is new on each pass, so every slide lambda keeps its own photo
            // and its delete button removes that photo.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(slide => RenderPhotoSlide(slide, photo)));
            builder.CloseComponent();
        }
    }
    
    private void RenderPhotoSlide(RenderTreeBuilder builder, ProductPhotoDto photo)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "position-relative");
        
        builder.OpenElement(2, "img");
        builder.AddAttribute(3, "src", photo.FilePath);
        builder.AddAttribute(4, "class", "w-100");
        builder.AddAttribute(5, "style", "height: 300px; object-fit: contain;");
        builder.AddAttribute(6, "alt", photo.AltText);
        builder.CloseElement();
        
        builder.OpenElement(7, "button");
        // type="button" keeps the click from submitting the EditForm that this card sits inside.
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "btn btn-danger btn-sm position-absolute top-0 end-0 m-2");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeletePhoto(photo.Id)));
        builder.AddMarkupContent(11, "<i class=\"fas fa-trash\"></i>");
        builder.CloseElement();
        
        builder.CloseElement();
    }
    
    /// <summary>
    /// Each input follows the same binding pattern: Value shows the _model property, ValueChanged
    /// writes it back, and ValueExpression names the property so validation messages and field
    /// state attach to the right field.
    /// </summary>
    private void RenderDetailsCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddMarkupContent(2, "<div class=\"card-header\"><h5><i class=\"fas fa-info-circle\"></i> Product Details</h5></div>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-body");
        
        // Name
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "mb-3");
        builder.AddMarkupContent(7, "<label class=\"form-label\">Product Name *</label>");
        builder.OpenComponent<RadzenTextBox>(8);
        builder.AddComponentParameter(9, "class", "w-100");
        builder.AddComponentParameter(10, "Placeholder", "Enter product name");
        builder.AddComponentParameter(11, "Value", _model.Name);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _model.Name = value; }));
        builder.AddComponentParameter(13, "ValueExpression", (Expression<Func<string>>)(() => _model.Name));
        builder.CloseComponent();
        // AddValidationMessage takes this sequence number and the next, so the following element
        // starts two higher, at 16; the same gap of two follows every validation message in this
        // method.
        AddValidationMessage(builder, 14, () => _model.Name);
        builder.CloseElement();
        
        // Description
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "mb-3");
        builder.AddMarkupContent(18, "<label class=\"form-label\">Description *</label>");
        builder.OpenComponent<RadzenTextArea>(19);
        builder.AddComponentParameter(20, "class", "w-100");
        builder.AddComponentParameter(21, "Rows", 4);
        builder.AddComponentParameter(22, "Placeholder", "Enter product description");
        builder.AddComponentParameter(23, "Value", _model.Description);
        builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _model.Description = value; }));
        builder.AddComponentParameter(25, "ValueExpression", (Expression<Func<string>>)(() => _model.Description));
        builder.CloseComponent();
        AddValidationMessage(builder, 26, () => _model.Description);
        builder.CloseElement();
        
        // Price, weight and unit
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "row");
        
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(32, "<label class=\"form-label\">Price (£) *</label>");
        builder.OpenComponent<RadzenNumeric<decimal>>(33);
        builder.AddComponentParameter(34, "class", "w-100");
        builder.AddComponentParameter(35, "ShowUpDown", false);
        builder.AddComponentParameter(36, "Step", "0.01M");
        builder.AddComponentParameter(37, "Value", _model.Price);
        builder.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { _model.Price = value; }));
        builder.AddComponentParameter(39, "ValueExpression", (Expression<Func<decimal>>)(() => _model.Price));
        builder.CloseComponent();
        // Price must be at least 0.01 by its Range attribute, so a price of 0 shows a message here
        // and stops Save and Save + New.
        AddValidationMessage(builder, 40, () => _model.Price);
        builder.CloseElement();
        
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(44, "<label class=\"form-label\">Weight/Volume *</label>");
        builder.OpenComponent<RadzenNumeric<decimal>>(45);
        builder.AddComponentParameter(46, "class", "w-100");
        builder.AddComponentParameter(47, "ShowUpDown", false);
        builder.AddComponentParameter(48, "Step", "0.01M");
        builder.AddComponentParameter(49, "Value", _model.Weight);
        builder.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => { _model.Weight = value; }));
        builder.AddComponentParameter(51, "ValueExpression", (Expression<Func<decimal>>)(() => _model.Weight));
        builder.CloseComponent();
        // A weight of 0 passes validation; only negative values fail.
        AddValidationMessage(builder, 52, () => _model.Weight);
        builder.CloseElement();
        
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(56, "<label class=\"form-label\">Unit</label>");
        // The list holds every ProductWeightUnit value and has no validation message; new products
        // start at Kilogram.
        builder.OpenComponent<RadzenDropDown<ProductWeightUnit>>(57);
        builder.AddComponentParameter(58, "Data", _weightUnits);
        builder.AddComponentParameter(59, "class", "w-100");
        builder.AddComponentParameter(60, "Value", _model.WeightUnit);
        builder.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<ProductWeightUnit>(this, value => { _model.WeightUnit = value; }));
        builder.AddComponentParameter(62, "ValueExpression", (Expression<Func<ProductWeightUnit>>)(() => _model.WeightUnit));
        builder.CloseComponent();
        builder.CloseElement();
        
        builder.CloseElement();
        
        // Category and stock
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "row");
        
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "col-md-6 mb-3");
        builder.AddMarkupContent(67, "<label class=\"form-label\">Category *</label>");
        // Shows each category's Name and stores its Id in CategoryId.
        builder.OpenComponent<RadzenDropDown<Guid>>(68);
        builder.AddComponentParameter(69, "Data", _categories);
        builder.AddComponentParameter(70, "TextProperty", "Name");
        builder.AddComponentParameter(71, "ValueProperty", "Id");
        builder.AddComponentParameter(72, "class", "w-100");
        builder.AddComponentParameter(73, "Placeholder", "Select category");
        builder.AddComponentParameter(74, "Value", _model.CategoryId);
        builder.AddComponentParameter(75, "ValueChanged", EventCallback.Factory.Create<Guid>(this, value => { _model.CategoryId = value; }));
        builder.AddComponentParameter(76, "ValueExpression", (Expression<Func<Guid>>)(() => _model.CategoryId));
        builder.CloseComponent();
        AddValidationMessage(builder, 77, () => _model.CategoryId);
        builder.CloseElement();
        
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "col-md-6 mb-3");
        builder.AddMarkupContent(81, "<label class=\"form-label\">Stock Quantity</label>");
        // Stock has no validation attribute on the model and no validation message, so any int the
        // box accepts is saved.
        builder.OpenComponent<RadzenNumeric<int>>(82);
        builder.AddComponentParameter(83, "class", "w-100");
        builder.AddComponentParameter(84, "ShowUpDown", true);
        builder.AddComponentParameter(85, "Value", _model.StockQuantity);
        builder.AddComponentParameter(86, "ValueChanged", EventCallback.Factory.Create<int>(this, value => { _model.StockQuantity = value; }));
        builder.AddComponentParameter(87, "ValueExpression", (Expression<Func<int>>)(() => _model.StockQuantity));
        builder.CloseComponent();
        builder.CloseElement();
        
        builder.CloseElement();
        
        // Active flag
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "form-check mb-3");
        // Bound to IsActive, which starts true for a new product.
        builder.OpenComponent<RadzenCheckBox<bool>>(90);
        builder.AddComponentParameter(91, "Value", _model.IsActive);
        builder.AddComponentParameter(92, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { _model.IsActive = value; }));
        builder.AddComponentParameter(93, "ValueExpression", (Expression<Func<bool>>)(() => _model.IsActive));
        builder.CloseComponent();
        builder.AddMarkupContent(94, "<label class=\"form-check-label ms-2\">Product is Active</label>");
        builder.CloseElement();
        
        builder.CloseElement();
        builder.CloseElement();
    }
    
    /// <summary>
    /// Each AddAccordionItem call takes four sequence numbers, hence the steps of 4.
    /// </summary>
    private void RenderAccordionItems(RenderTreeBuilder builder)
    {
        AddAccordionItem(builder, 0, "Variants", "palette", RenderVariantsSection);
        AddAccordionItem(builder, 4, "Multi-Buys", "tags", RenderMultiBuysSection);
        AddAccordionItem(builder, 8, "Sales History", "trending_up", RenderSalesHistorySection);
    }
    
    private void RenderVariantsSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "p-3");
        
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "mb-3");
        builder.AddMarkupContent(4, "<label class=\"form-label\">Variant Collection (Optional)</label>");
        // A nullable Guid together with AllowClear lets the choice be cleared, which stores null
        // for a product with no variant collection.
        builder.OpenComponent<RadzenDropDown<Guid?>>(5);
        builder.AddComponentParameter(6, "Data", _variantCollections);
        builder.AddComponentParameter(7, "TextProperty", "Name");
        builder.AddComponentParameter(8, "ValueProperty", "Id");
        builder.AddComponentParameter(9, "AllowClear", true);
        builder.AddComponentParameter(10, "class", "w-100");
        builder.AddComponentParameter(11, "Placeholder", "Select variant collection");
        builder.AddComponentParameter(12, "Value", _model.VariantCollectionId);
        builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => { _model.VariantCollectionId = value; }));
        builder.AddComponentParameter(14, "ValueExpression", (Expression<Func<Guid?>>)(() => _model.VariantCollectionId));
        builder.CloseComponent();
        builder.AddMarkupContent(15, "<small class=\"form-text text-muted\">Select a reusable variant template or leave empty for custom variants</small>");
        builder.CloseElement();
        
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "mb-3");
        builder.AddMarkupContent(18, "<label class=\"form-label\">Variants JSON</label>");
        builder.OpenComponent<RadzenTextArea>(19);
        builder.AddComponentParameter(20, "class", "w-100 font-monospace");
        builder.AddComponentParameter(21, "Rows", 6);
        builder.AddComponentParameter(22, "Placeholder", "[{\"Size\":\"M\",\"Colour\":\"Red\",\"Stock\":10}]");
        // The JSON text is stored as typed and passed on unchanged in the create and update DTOs.
        builder.AddComponentParameter(23, "Value", _model.VariantsJson);
        builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _model.VariantsJson = value; }));
        builder.AddComponentParameter(25, "ValueExpression", (Expression<Func<string>>)(() => _model.VariantsJson));
        builder.CloseComponent();
        builder.AddMarkupContent(26, "<small class=\"form-text text-muted\">Define product variants as JSON array of objects</small>");
        builder.CloseElement();
        
        builder.CloseElement();
    }
    
    private void RenderMultiBuysSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "p-3");
        
        builder.OpenComponent<RadzenButton>(2);
        builder.AddComponentParameter(3, "Text", "Add Multi-Buy");
        builder.AddComponentParameter(4, "Icon", "add");
        builder.AddComponentParameter(5, "ButtonStyle", ButtonStyle.Success);
        builder.AddComponentParameter(6, "Size", ButtonSize.Small);
        builder.AddComponentParameter(7, "class", "mb-3");
        // Adds a row to _multiBuys; the grid appears on the next render, as it is only built when
        // the list has rows.
        builder.AddComponentParameter(8, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AddMultiBuy));
        builder.CloseComponent();
        
        if (_multiBuys.Any())
        {
            builder.OpenComponent<RadzenDataGrid<ProductMultiBuyDto>>(9);
            builder.AddComponentParameter(10, "Data", _multiBuys);
            builder.AddComponentParameter(11, "class", "mb-3");
            builder.AddAttribute(12, "Columns", (RenderFragment)RenderMultiBuyColumns);
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(13, "<div class=\"alert alert-info\"><i class=\"fas fa-info-circle\"></i> No multi-buy offers configured. Add quantity-based pricing above.</div>");
        }
        
        builder.CloseElement();
    }
    
    /// <summary>
    /// AddColumn takes five sequence numbers per column, so the columns start at 0, 5, 10, 15 and
    /// 20.
    /// </summary>
    private void RenderMultiBuyColumns(RenderTreeBuilder builder)
    {
        AddColumn<ProductMultiBuyDto>(builder, 0, "Quantity", "Quantity", "100px");
        // Prices show with two decimals after a pound sign; 12.5 shows as "£12.50".
        AddColumn<ProductMultiBuyDto>(builder, 5, "Price", "Price", "120px",
            multiBuy => cell => cell.AddContent(0, "£" + multiBuy.Price.ToString("F2")));
        AddColumn<ProductMultiBuyDto>(builder, 10, "PricePerUnit", "Per Unit", "120px",
            multiBuy => cell => cell.AddContent(0, "£" + multiBuy.PricePerUnit.ToString("F2")));
        // The checkbox writes straight into the row object in _multiBuys; the change reaches the
        // server only through SaveMultiBuys.
        AddColumn<ProductMultiBuyDto>(builder, 15, null, "Active", "80px", multiBuy => cell =>
        {
            cell.OpenComponent<RadzenCheckBox<bool>>(0);
            cell.AddComponentParameter(1, "Value", multiBuy.IsActive);
            cell.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { multiBuy.IsActive = value; }));
            cell.AddComponentParameter(3, "ValueExpression", (Expression<Func<bool>>)(() => multiBuy.IsActive));
            cell.CloseComponent();
        });
        // The empty title leaves the header of the delete button column blank.
        AddColumn<ProductMultiBuyDto>(builder, 20, null, "", "80px", multiBuy => cell =>
        {
            cell.OpenComponent<RadzenButton>(0);
            cell.AddComponentParameter(1, "Icon", "delete");
            cell.AddComponentParameter(2, "ButtonStyle", ButtonStyle.Danger);
            cell.AddComponentParameter(3, "Size", ButtonSize.Small);
            cell.AddComponentParameter(4, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveMultiBuy(multiBuy)));
            cell.CloseComponent();
        });
    }
    
    private void RenderSalesHistorySection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "p-3");
        
        if (_salesLedger.Any())
        {
            builder.OpenComponent<RadzenDataGrid<SalesLedgerDto>>(2);
            builder.AddComponentParameter(3, "Data", _salesLedger);
            builder.AddAttribute(4, "Columns", (RenderFragment)RenderSalesColumns);
            builder.CloseComponent();
        }
        else
        {
            builder.AddMarkupContent(5, "<div class=\"alert alert-info\"><i class=\"fas fa-info-circle\"></i> No sales recorded yet for this product.</div>");
        }
        
        builder.CloseElement();
    }
    
    private void RenderSalesColumns(RenderTreeBuilder builder)
    {
        // The sale time is formatted with the current culture's month abbreviations and a 24-hour
        // clock.
        AddColumn<SalesLedgerDto>(builder, 0, "SoldAt", "Date", "150px",
            sale => cell => cell.AddContent(0, sale.SoldAt.ToString("MMM dd, yyyy HH:mm")));
        AddColumn<SalesLedgerDto>(builder, 5, "Quantity", "Qty", "80px");
        // The text is the currency code, then a pound sign, then two decimals, so "GBP" and 9.5
        // show as "GBP £9.50".
        AddColumn<SalesLedgerDto>(builder, 10, null, "Fiat Price", "120px",
            sale => cell => cell.AddContent(0, sale.FiatCurrency + " £" + sale.SalePriceFiat.ToString("F2")));
        AddColumn<SalesLedgerDto>(builder, 15, null, "Crypto Price", "180px", sale => cell =>
        {
            if (sale.SalePriceBTC.HasValue)
            {
                // Eight decimals, then the Cryptocurrency text as a second piece of content with
                // no separator; 0.00012 shows as "0.00012000" followed directly by that text.
                cell.AddContent(0, sale.SalePriceBTC.Value.ToString("F8"));
                cell.AddContent(1, sale.Cryptocurrency);
            }
            else
            {
                // A sale with no crypto price shows N/A.
                cell.AddMarkupContent(2, "<span class=\"text-muted\">N/A</span>");
            }
        });
    }
    
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mt-4");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-body");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex justify-content-between flex-wrap gap-2");
        
        builder.OpenComponent<RadzenButton>(6);
        builder.AddComponentParameter(7, "Text", "Back to Products");
        builder.AddComponentParameter(8, "Icon", "arrow_back");
        builder.AddComponentParameter(9, "ButtonStyle", ButtonStyle.Secondary);
        // forceLoad makes a full page load of the product list, so unsaved changes in the form are
        // dropped.
        builder.AddComponentParameter(10, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => Navigation.NavigateTo("/Admin/Products", forceLoad: true)));
        builder.CloseComponent();
        
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "d-flex gap-2");
        
        builder.OpenComponent<RadzenButton>(13);
        builder.AddComponentParameter(14, "Text", "Save");
        builder.AddComponentParameter(15, "Icon", "save");
        builder.AddComponentParameter(16, "ButtonStyle", ButtonStyle.Primary);
        // The submit type is what ties this button to the EditForm's OnValidSubmit; it has no
        // Click handler of its own.
        builder.AddComponentParameter(17, "ButtonType", ButtonType.Submit);
        builder.AddComponentParameter(18, "Disabled", _saving);
        builder.CloseComponent();
        
        // Clone appears only in edit mode, since it copies the product that was loaded.
        if (ProductId.HasValue)
        {
            builder.OpenComponent<RadzenButton>(19);
            builder.AddComponentParameter(20, "Text", "Clone");
            builder.AddComponentParameter(21, "Icon", "content_copy");
            builder.AddComponentParameter(22, "ButtonStyle", ButtonStyle.Info);
            builder.AddComponentParameter(23, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCloneProduct));
            builder.AddComponentParameter(24, "Disabled", _saving);
            builder.CloseComponent();
        }
        
        builder.OpenComponent<RadzenButton>(25);
        builder.AddComponentParameter(26, "Text", "Save + New");
        builder.AddComponentParameter(27, "Icon", "add");
        builder.AddComponentParameter(28, "ButtonStyle", ButtonStyle.Success);
        // A plain Click, not a submit, so HandleSaveAndNew validates through _editContext itself.
        builder.AddComponentParameter(29, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSaveAndNew));
        builder.AddComponentParameter(30, "Disabled", _saving);
        builder.CloseComponent();
        
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
    
    /// <summary>
    /// Uses sequence for the component and sequence + 1 for For, so callers leave a gap of two.
    /// </summary>
    private static void AddValidationMessage<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> field)
    {
        builder.OpenComponent<ValidationMessage<TValue>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", field);
        builder.CloseComponent();
    }
    
    /// <summary>
    /// Takes four sequence numbers, sequence through sequence + 3.
    /// </summary>
    private static void AddAccordionItem(RenderTreeBuilder builder, int sequence, string text, string icon, RenderFragment content)
    {
        builder.OpenComponent<RadzenAccordionItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "Icon", icon);
        builder.AddAttribute(sequence + 3, "ChildContent", content);
        builder.CloseComponent();
    }
    
    /// <summary>
    /// Always reserves five sequence numbers, sequence through sequence + 4, even when Property or
    /// Template is skipped, so each attribute keeps the same number between renders. A null
    /// property gives a column with no bound field; in the calls here, every such column has a
    /// template for its content.
    /// </summary>
    private static void AddColumn<TItem>(RenderTreeBuilder builder, int sequence, string? property, string title, string width, RenderFragment<TItem>? template = null)
    {
        builder.OpenComponent<RadzenDataGridColumn<TItem>>(sequence);
        if (property != null)
        {
            builder.AddComponentParameter(sequence + 1, "Property", property);
        }
        builder.AddComponentParameter(sequence + 2, "Title", title);
        builder.AddComponentParameter(sequence + 3, "Width", width);
        if (template != null)
        {
            builder.AddAttribute(sequence + 4, "Template", template);
        }
        builder.CloseComponent();
    }
    
    // Form models and DTOs
    public class ProductFormModel
    {
        /// <summary>
        /// Name must be non-empty, not only whitespace, and at most 200 characters.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.StringLength(200)]
        public string Name { get; set; } = "";
        
        [System.ComponentModel.DataAnnotations.Required]
        public string Description { get; set; } = "";
        
        /// <summary>
        /// The Range bounds are doubles applied to a decimal: 0.01 passes, while 0 or 0.009 fail.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Range(0.01, double.MaxValue)]
        public decimal Price { get; set; }
        
        /// <summary>
        /// A weight of 0 passes; any negative weight fails.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Range(0, double.MaxValue)]
        public decimal Weight { get; set; }
        
        /// <summary>
        /// New products start in kilograms.
        /// </summary>
        public ProductWeightUnit WeightUnit { get; set; } = ProductWeightUnit.Kilogram;
        
        public int StockQuantity { get; set; }
        
        [System.ComponentModel.DataAnnotations.Required]
        public Guid CategoryId { get; set; }
        
        /// <summary>
        /// Null means no variant collection is linked.
        /// </summary>
        public Guid? VariantCollectionId { get; set; }
        
        /// <summary>
        /// "[]" is the empty JSON array, the same value LoadProduct uses for a stored null.
        /// </summary>
        public string VariantsJson { get; set; } = "[]";
        
        /// <summary>
        /// New products are active unless the box is unticked.
        /// </summary>
        public bool IsActive { get; set; } = true;
    }
    
    // Sales ledger DTO for display
    public class SalesLedgerDto
    {
        public Guid Id { get; set; }
        public Guid OrderId { get; set; }
        public int Quantity { get; set; }
        public decimal SalePriceFiat { get; set; }
        /// <summary>
        /// Null when the sale has no crypto price; the grid then shows N/A.
        /// </summary>
        public decimal? SalePriceBTC { get; set; }
        public string? Cryptocurrency { get; set; }
        /// <summary>
        /// Shown ahead of the amount in the Fiat Price column.
        /// </summary>
        public string FiatCurrency { get; set; } = "";
        public DateTime SoldAt { get; set; }
    }
}
