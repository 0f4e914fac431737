/*
 * Create-or-edit page for a single product, reached with or without a product id in the route. On
 * start it loads the category list and then either copies an existing product into the editable
 * form model or fills that model with defaults. On save, the form model is copied field by field
 * into a create or an update DTO and sent to the product service. A create then reloads the page
 * on the new product's id, while an update stays on the page. Failures while loading or saving are
 * caught and kept as message strings in loadError and saveError.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using LittleShop.DTOs;
using LittleShop.Services;
using LittleShop.Enums;

namespace LittleShop.Areas.Admin.Components.Products
{
    [Route("/admin/products/blazor")]
    [Route("/admin/products/blazor/{ProductId:guid}")]
    public partial class ProductsBlazorSimple : ComponentBase
    {
        [Parameter] public Guid? ProductId { get; set; }

        /// <summary>
        /// A missing id or an empty GUID puts the page in create mode; this flag chooses between
        /// load and reset at start and between create and update on submit.
        /// </summary>
        private bool isNewProduct => ProductId == null || ProductId == Guid.Empty;
        private List<CategoryDto> categories = new();
        /// <summary>
        /// The field initializer's defaults stay in place when LoadProduct gets no product back,
        /// and in that case loadError stays null.
        /// </summary>
        private ProductFormModel product = new();
        private string selectedTab = "details";
        private string? loadError;
        private string? saveError;

        // Simple form class
        public class ProductFormModel
        {
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            /// <summary>
            /// Price and Weight start at 0.01 rather than zero; InitializeNewProduct repeats these
            /// same values.
            /// </summary>
            public decimal Price { get; set; } = 0.01m;
            public int StockQuantity { get; set; } = 0;
            public Guid CategoryId { get; set; } = Guid.Empty;
            public decimal Weight { get; set; } = 0.01m;
            public ProductWeightUnit WeightUnit { get; set; }
            public bool IsActive { get; set; } = true;
        }

        protected override async Task OnInitializedAsync()
        {
            // Categories load before the product and outside any try block, so an exception here
            // leaves OnInitializedAsync without reaching the product load.
            await LoadCategories();
            
            if (!isNewProduct)
            {
                await LoadProduct();
            }
            else
            {
                // Besides the field defaults, this sets WeightUnit explicitly to Unit, whereas the
                // model itself leaves it at the enum's default value.
                InitializeNewProduct();
            }
        }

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
            var categoryResult = await CategoryService.GetAllCategoriesAsync();
            categories = categoryResult.ToList();
        }

        private async Task LoadProduct()
        {
            try
            {
                // The null-forgiving Value is only reached when isNewProduct is false, which means
                // ProductId has a value.
                var productDto = await ProductService.GetProductByIdAsync(ProductId!.Value);
                if (productDto != null)
                {
                    product = new ProductFormModel
                    {
                        Name = productDto.Name,
                        Description = productDto.Description,
                        Price = productDto.Price,
                        StockQuantity = productDto.StockQuantity,
                        CategoryId = productDto.CategoryId,
                        Weight = productDto.Weight,
                        WeightUnit = productDto.WeightUnit,
                        IsActive = productDto.IsActive
                    };
                }
            }
            catch (Exception ex)
            {
                // Handle error
                Console.WriteLine($"Error loading product: {ex.Message}");
                // The exception is caught and stored rather than rethrown, so the page still
                // renders with whatever form values it already had.
                loadError = $"Error loading product: {ex.Message}";
            }
        }

        private void SetActiveTab(string tab)
        {
            selectedTab = tab;
        }

        private async Task OnSubmit()
        {
            // Clearing the message first means saveError only reflects this attempt;
            // OnSaveAndAddNew reads it afterwards to decide whether the save succeeded.
            saveError = null;
            try
            {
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
                    // The Id from the returned DTO becomes the route parameter of the page that is
                    // loaded next.
                    var result = await ProductService.CreateProductAsync(createDto);
                    
                    // Navigate to edit mode with new product ID; Blazor.cshtml hosts this component
                    // without a router, so only a full load opens the new page.
                    Navigation.NavigateTo($"/admin/products/blazor/{result.Id}", forceLoad: true);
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
                    // After an update the page is not reloaded, so the form keeps showing the
                    // values the user entered.
                    await ProductService.UpdateProductAsync(ProductId!.Value, updateDto);
                }
            }
            catch (Exception ex)
            {
                // Handle error
                Console.WriteLine($"Error saving product: {ex.Message}");
                saveError = $"Error saving product: {ex.Message}";
            }
        }

        private async Task OnSaveAndAddNew(EditContext editContext)
        {
            // The button is no submit button, so it runs the form's validation itself. OnSubmit
            // catches its own exceptions; a failed save keeps the form and the page.
            if (!editContext.Validate()) return;
            await OnSubmit();
            // A non-null saveError, set by OnSubmit's catch block, stops the reset and navigation
            // so the user's input stays on screen.
            if (saveError != null) return;
            
            // Reset form for new product
            InitializeNewProduct();
            // The active tab goes back to the same "details" value that selectedTab starts with.
            selectedTab = "details";
            
            // Navigate to new product mode
            Navigation.NavigateTo("/admin/products/blazor", forceLoad: true);
        }

        private void OnCancel()
        {
            // A forced load is used here as well; the target path is the admin product list rather
            // than a route of this component.
            Navigation.NavigateTo("/Admin/Products", forceLoad: true);
        }

        private async Task CreateQuickMultiBuy(int quantity, decimal discountPercent)
        {
            // Only writes the requested quantity and discount percent to the console, for example
            // (3, 10) prints "3 items with 10% discount".
            Console.WriteLine($"Creating multi-buy: {quantity} items with {discountPercent}% discount");
        }
    }
}
