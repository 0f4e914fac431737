/*
 * Imports products from CSV text and exports them back in the same ten-column layout. Import
 * splits the text into lines and checks the header for the seven required columns. It then reads
 * each data row by header name and passes it to ImportSingleProductAsync. That method checks the
 * category and weight unit, then creates the product, its multibuy offers and its photos inside
 * one database transaction. Per-row outcomes go into one ProductImportResultDto shared across
 * these calls, and GenerateTemplateAsCsv and ExportProductsAsCsvAsync write the header that the
 * import expects.
 */
using LittleShop.DTOs;
using LittleShop.Enums;
using LittleShop.Services;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text;
using LittleShop.Data;

namespace LittleShop.Services;

public class ProductImportService : IProductImportService
{
    /// <summary>
    /// Used here only to open the transaction around each row; the product service performs the
    /// writes.
    /// </summary>
    private readonly LittleShopContext _context;
    private readonly IProductService _productService;
    private readonly ICategoryService _categoryService;
    private readonly ILogger<ProductImportService> _logger;

    public ProductImportService(
        LittleShopContext context,
        IProductService productService,
        ICategoryService categoryService,
        ILogger<ProductImportService> logger)
    {
        _context = context;
        _productService = productService;
        _categoryService = categoryService;
        _logger = logger;
    }

    /// <summary>
    /// Reads the whole stream into one string before parsing; disposing the reader also closes the
    /// caller's stream.
    /// </summary>
    public async Task<ProductImportResultDto> ImportFromCsvAsync(Stream csvStream)
    {
        using var reader = new StreamReader(csvStream);
        var csvText = await reader.ReadToEndAsync();
        return await ImportFromTextAsync(csvText);
    }

    public async Task<ProductImportResultDto> ImportFromTextAsync(string csvText)
    {
        var result = new ProductImportResultDto();
        // Splitting on '\n' alone leaves a trailing '\r' on each line of a CRLF file, and the Trim
        // in ParseCsvLine removes it from the last field. Empty lines are dropped, so the row
        // numbers reported below count only non-empty lines.
        var lines = csvText.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        
        if (lines.Length == 0)
        {
            result.Errors.Add(new ProductImportErrorDto 
            { 
                RowNumber = 0, 
                ProductName = "File", 
                ErrorMessages = { "CSV file is empty" }
            });
            return result;
        }

        // Parse header row
        var headers = ParseCsvLine(lines[0]);
        var expectedHeaders = new[] { "Name", "Description", "Price", "Weight", "WeightUnit", "StockQuantity", "CategoryName", "IsActive", "Variations", "PhotoUrls" };
        
        // Validate headers
        foreach (var expectedHeader in expectedHeaders.Take(7)) // Required headers only
        {
            if (!headers.Contains(expectedHeader, StringComparer.OrdinalIgnoreCase))
            {
                result.Errors.Add(new ProductImportErrorDto 
                { 
                    RowNumber = 0, 
                    ProductName = "Header", 
                    ErrorMessages = { $"Missing required column: {expectedHeader}" }
                });
            }
        }

        if (result.Errors.Any())
        {
            return result;
        }

        // Counts every non-empty line after the header. Each row below increments exactly one of
        // SuccessfulImports or FailedImports, so the two add up to this total.
        result.TotalRows = lines.Length - 1; // Exclude header

        // Get categories for lookup
        var categories = await _categoryService.GetAllCategoriesAsync();
        // Category names are matched ignoring case. Two categories whose names differ only by case
        // make ToDictionary throw here, outside the per-row catch, which ends the whole import.
        var categoryLookup = categories.ToDictionary(c => c.Name, c => c.Id, StringComparer.OrdinalIgnoreCase);

        // Process data rows
        for (int i = 1; i < lines.Length; i++)
        {
            try
            {
                var values = ParseCsvLine(lines[i]);
                
                // Only the number of fields is checked; which field is which comes from the
                // header, through GetValue.
                if (values.Length < 7) // Minimum required fields
                {
                    // RowNumber is i + 1, so the header counts as row 1 and the first data row is
                    // reported as row 2.
                    result.Errors.Add(new ProductImportErrorDto 
                    { 
                        RowNumber = i + 1, 
                        ProductName = values.Length > 0 ? values[0] : "Unknown", 
                        ErrorMessages = { "Insufficient columns in row" }
                    });
                    result.FailedImports++;
                    continue;
                }

                // Blank cells fall back to the defaults given here, so an empty Price becomes 0
                // and an empty IsActive becomes true. Decimals parse with the invariant culture,
                // so 29.99 needs a point. int.Parse uses the current culture, and bool.Parse
                // accepts only true or false in any letter case, so a value such as yes throws
                // into the catch below.
                var importDto = new ProductImportDto
                {
                    Name = GetValue(values, headers, "Name", ""),
                    Description = GetValue(values, headers, "Description", ""),
                    Price = decimal.Parse(GetValue(values, headers, "Price", "0"), CultureInfo.InvariantCulture),
                    Weight = decimal.Parse(GetValue(values, headers, "Weight", "0"), CultureInfo.InvariantCulture),
                    WeightUnit = GetValue(values, headers, "WeightUnit", "Grams"),
                    StockQuantity = int.Parse(GetValue(values, headers, "StockQuantity", "0")),
                    CategoryName = GetValue(values, headers, "CategoryName", ""),
                    IsActive = bool.Parse(GetValue(values, headers, "IsActive", "true")),
                    Variations = GetValue(values, headers, "Variations", null),
                    PhotoUrls = GetValue(values, headers, "PhotoUrls", null)
                };

                // The shared result is passed in so the helper records the row's success or
                // failure itself.
                await ImportSingleProductAsync(importDto, categoryLookup, result, i + 1);
            }
            catch (Exception ex)
            {
                // Reached only by parse failures in this method. Failures during creation are
                // caught inside ImportSingleProductAsync, which reports the product name instead
                // of Parse Error.
                result.Errors.Add(new ProductImportErrorDto 
                { 
                    RowNumber = i + 1, 
                    ProductName = "Parse Error", 
                    ErrorMessages = { ex.Message }
                });
                result.FailedImports++;
            }
        }

        _logger.LogInformation("Product import completed: {Success} successful, {Failed} failed", 
            result.SuccessfulImports, result.FailedImports);

        return result;
    }

    private async Task ImportSingleProductAsync(
        ProductImportDto importDto, 
        Dictionary<string, Guid> categoryLookup, 
        ProductImportResultDto result, 
        int rowNumber)
    {
        // Both checks run before returning, so a single error entry can carry the category and
        // unit messages together.
        var errors = new List<string>();

        // Validate category
        if (!categoryLookup.TryGetValue(importDto.CategoryName, out var categoryId))
        {
            errors.Add($"Category '{importDto.CategoryName}' not found");
        }

        // Validate weight unit
        if (!Enum.TryParse<ProductWeightUnit>(importDto.WeightUnit, true, out var weightUnit))
        {
            errors.Add($"Invalid weight unit: {importDto.WeightUnit}");
        }

        if (errors.Any())
        {
            result.Errors.Add(new ProductImportErrorDto 
            { 
                RowNumber = rowNumber, 
                ProductName = importDto.Name, 
                ErrorMessages = errors
            });
            result.FailedImports++;
            return;
        }

        try
        {
            // Create product
            var createProductDto = new CreateProductDto
            {
                Name = importDto.Name,
                Description = importDto.Description,
                Price = importDto.Price,
                Weight = importDto.Weight,
                WeightUnit = weightUnit,
                StockQuantity = importDto.StockQuantity,
                CategoryId = categoryId
            };

            // The product, its offers and photos are saved in one transaction (the services share
            // this context), so a row whose offer or photo throws keeps nothing and lists nothing.
            using var transaction = await _context.Database.BeginTransactionAsync();
            var product = await _productService.CreateProductAsync(createProductDto);

            // Import multibuy variations if provided
            if (!string.IsNullOrEmpty(importDto.Variations))
            {
                await ImportProductMultiBuysAsync(product.Id, importDto.Variations);
            }

            // Import photo URLs if provided
            if (!string.IsNullOrEmpty(importDto.PhotoUrls))
            {
                await ImportProductPhotosAsync(product.Id, importDto.PhotoUrls);
            }

            await transaction.CommitAsync();
            result.ImportedProducts.Add(product);
            result.SuccessfulImports++;
        }
        catch (Exception ex)
        {
            // Catches failures from product creation, offer or photo parsing, and the commit. Each
            // is reported under the row's product name.
            result.Errors.Add(new ProductImportErrorDto 
            { 
                RowNumber = rowNumber, 
                ProductName = importDto.Name, 
                ErrorMessages = { ex.Message }
            });
            result.FailedImports++;
        }
    }

    private async Task ImportProductMultiBuysAsync(Guid productId, string variationsText)
    {
        // Format: "Name:Qty:Price;Name:Qty:Price"
        var variations = variationsText.Split(';', StringSplitOptions.RemoveEmptyEntries);
        
        for (int i = 0; i < variations.Length; i++)
        {
            // Empty parts are removed, so "Pack::5:x" shifts the price into the quantity slot.
            // An entry with fewer than three parts fails the row. SortOrder is the entry's index.
            // For example, "Single Item:1:29.99;Twin Pack:2:55.00" gives two offers with
            // SortOrder 0 and 1.
            var parts = variations[i].Split(':', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3)
            {
                // A fourth part becomes the description, and any parts past it are ignored.
                // Quantity uses current-culture int parsing, while Price uses the invariant
                // culture. A parse failure propagates to ImportSingleProductAsync and fails the
                // row.
                var createMultiBuyDto = new CreateProductMultiBuyDto
                {
                    ProductId = productId,
                    Name = parts[0].Trim(),
                    Description = parts.Length > 3 ? parts[3].Trim() : "", // Optional description
                    Quantity = int.Parse(parts[1].Trim()),
                    Price = decimal.Parse(parts[2].Trim(), CultureInfo.InvariantCulture),
                    SortOrder = i
                };

                await _productService.CreateProductMultiBuyAsync(createMultiBuyDto);
            }
            else
            {
                throw new FormatException($"Invalid offer: {variations[i]} (expected Name:Qty:Price)");
            }
        }
    }

    /// <summary>
    /// Each URL is stored as given after trimming. DisplayOrder counts from 1 in list order,
    /// whereas offer SortOrder starts at 0.
    /// </summary>
    private async Task ImportProductPhotosAsync(Guid productId, string photoUrlsText)
    {
        // Format: "url1;url2;url3"
        var urls = photoUrlsText.Split(';', StringSplitOptions.RemoveEmptyEntries);
        
        for (int i = 0; i < urls.Length; i++)
        {
            var createPhotoDto = new CreateProductPhotoDto
            {
                ProductId = productId,
                PhotoUrl = urls[i].Trim(),
                DisplayOrder = i + 1
            };

            await _productService.AddProductPhotoAsync(createPhotoDto);
        }
    }

    /// <summary>
    /// Three sample rows show a full product, one with only offers, and a minimal one. Empty quoted
    /// cells import as absent because GetValue turns empty values into the null defaults. The rows
    /// import only where categories named Electronics, Clothing and Books exist.
    /// </summary>
    public string GenerateTemplateAsCsv()
    {
        var sb = new StringBuilder();
        
        // Headers
        sb.AppendLine("Name,Description,Price,Weight,WeightUnit,StockQuantity,CategoryName,IsActive,Variations,PhotoUrls");
        
        // Sample Data 1 - with variations and photos
        sb.AppendLine("\"Example Product 1\",\"High-quality example product with great features\",29.99,150,Grams,50,Electronics,true,\"Single Item:1:29.99;Twin Pack:2:55.00;Triple Pack:3:79.99\",\"https://example.com/photo1.jpg;https://example.com/photo2.jpg\"");
        
        // Sample Data 2 - simple product
        sb.AppendLine("\"Example Product 2\",\"Another sample product for import testing\",19.99,200,Grams,25,Clothing,true,\"Individual:1:19.99;Pair:2:35.00\",\"\"");
        
        // Sample Data 3 - minimal product
        sb.AppendLine("\"Simple Product\",\"Basic product without variations\",9.99,100,Grams,100,Books,true,\"\",\"\"");

        return sb.ToString();
    }

    /// <summary>
    /// Writes one row per product, in the import's column order. Offers are written as
    /// Name:Qty:Price only, so their descriptions are not carried. Photos are written as their
    /// FilePath values, ordered by SortOrder and joined by semicolons.
    /// </summary>
    public async Task<string> ExportProductsAsCsvAsync()
    {
        var products = await _productService.GetAllProductsAsync();
        var sb = new StringBuilder();
        
        // Headers
        sb.AppendLine("Name,Description,Price,Weight,WeightUnit,StockQuantity,CategoryName,IsActive,Variations,PhotoUrls");
        
        foreach (var product in products)
        {
            // Build variations string
            var variations = string.Join(";", product.MultiBuys
                .OrderBy(v => v.SortOrder)
                .Select(v => FormattableString.Invariant($"{v.Name}:{v.Quantity}:{v.Price:F2}")));
            
            // Build photo URLs string
            var photoUrls = string.Join(";", product.Photos
                .OrderBy(p => p.SortOrder)
                .Select(p => p.FilePath));
            
            // Text fields are wrapped in quotes so embedded commas survive re-import, and quotes in
            // the name and description are doubled so they keep the columns. IsActive is
            // lower-cased to match the template, and F2 writes 55 as 55.00 with the invariant
            // culture's point, which the import parses.
            var line = FormattableString.Invariant($"\"{product.Name.Replace("\"", "\"\"")}\",\"{product.Description.Replace("\"", "\"\"")}\",{product.Price:F2},{product.Weight:F2},{product.WeightUnit},{product.StockQuantity},\"{product.CategoryName}\",{product.IsActive.ToString().ToLower()},\"{variations}\",\"{photoUrls}\"");
            sb.AppendLine(line);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Splits one line on commas that fall outside quotes. Quote characters only toggle the
    /// in-quotes state and are never kept, so a,"b,c",d gives a, then b,c, then d. A doubled quote
    /// toggles twice and vanishes, so "Say ""hi""" gives Say hi. Each field is trimmed, and an
    /// empty line yields one empty field.
    /// </summary>
    private string[] ParseCsvLine(string line)
    {
        var values = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;
        
        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            
            if (c == '"')
            {
                inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            {
                values.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }
        
        // Add the last value
        values.Add(current.ToString().Trim());
        
        return values.ToArray();
    }

    /// <summary>
    /// Finds the column by header name ignoring case and takes the first match, so column order in
    /// the file is free. A missing column, a short row, or a cell that is empty after trimming
    /// quotes and spaces all return defaultValue, which may be null.
    /// </summary>
    private string GetValue(string[] values, string[] headers, string columnName, string defaultValue)
    {
        var index = Array.FindIndex(headers, h => h.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        if (index >= 0 && index < values.Length)
        {
            var value = values[index].Trim('"', ' ');
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }
        return defaultValue;
    }
}
