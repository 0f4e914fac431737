/*
 * Fills the shop database with a fixed demo catalogue and sample order history, or, if that
 * catalogue is already there, only resets its stock counts. The public entry point hands off to a
 * private seeder. The seeder first deletes leftover products matching fixed name fragments, then
 * uses one product name as the marker for whether seeding has happened before. On a fresh database
 * it writes categories, products, shipping rates, orders, order items and crypto payments as
 * separate batches, each saved before the batches that point at it. Later lists find earlier rows
 * by list index through Ids generated in code, so the shared context and the order of the lists
 * tie the batches together.
 */
using Microsoft.EntityFrameworkCore;
using LittleShop.Data;
using LittleShop.Models;
using LittleShop.Enums;

namespace LittleShop.Services;

/// <summary>
/// Holds no state of its own beyond the injected context and logger, so every run's behaviour
/// depends only on what is already in the database.
/// </summary>
public class DataSeederService : IDataSeederService
{
    /// <summary>
    /// Shared by every step. Rows added or loaded through it stay tracked, which the stock update
    /// relies on to write its changes with one save.
    /// </summary>
    private readonly LittleShopContext _context;
    private readonly ILogger<DataSeederService> _logger;

    /// <summary>
    /// Both dependencies are stored as given, with no null checks.
    /// </summary>
    public DataSeederService(LittleShopContext context, ILogger<DataSeederService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Every call goes down the same path. Whether it seeds from scratch or only resets stock is
    /// decided by what the database already holds.
    /// </summary>
    public async Task SeedSampleDataAsync()
    {
        // Always use production-ready seeding for user-deployed version
        await SeedProductionDataAsync();
    }

    /// <summary>
    /// Not wrapped in one transaction: each SaveChangesAsync commits its own batch. If a later
    /// batch throws, the earlier ones stay. A rerun then finds the marker product and only resets
    /// stock, so it does not fill in the missing rows.
    /// </summary>
    private async Task SeedProductionDataAsync()
    {
        _logger.LogInformation("Setting up production-ready catalog...");

        // Remove test data that might exist from testing
        var testProducts = await _context.Products
            .Where(p => p.Name.Contains("JAMES") || p.Name.Contains("dsasada") || p.Name.Contains("asdsads"))
            .ToListAsync();
        
        // Deletes only when the query matched something, so a clean database costs no extra save.
        if (testProducts.Any())
        {
            _context.Products.RemoveRange(testProducts);
            // Saved before the marker check runs, so cleanup happens on both the fresh-seed path
            // and the stock-only path.
            await _context.SaveChangesAsync();
            _logger.LogInformation("Removed {Count} test products", testProducts.Count);
        }

        // Check if production data already exists - if so, just update stock
        var sampleDataExists = await _context.Products.AnyAsync(p => p.Name.Contains("Wireless Noise-Cancelling Headphones"));
        // The marker is a substring match on one product name, so any product whose name contains
        // it counts. For example, a product renamed with a suffix added still stops the full seed.
        if (sampleDataExists)
        {
            // Returns straight after the stock reset, so categories, rates, orders and payments
            // are never added a second time on a rerun.
            await UpdateProductionStockAsync();
            return;
        }

        // Clean, professional categories
        _logger.LogInformation("Seeding sample data...");
        // All three categories are created unconditionally, without checking for existing rows of
        // the same name.
        var categories = new List<Category>
        {
            new Category
            {
                // Ids are made here, not by the database, so later lists can copy them before
                // anything is saved.
                Id = Guid.NewGuid(),
                Name = "Electronics",
                Description = "Electronic devices and accessories",
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new Category
            {
                Id = Guid.NewGuid(),
                Name = "Clothing",
                Description = "Apparel and fashion items",
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new Category
            {
                Id = Guid.NewGuid(),
                Name = "Books",
                Description = "Physical and digital books",
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            }
        };

        // Saved first because every product below points at one of these categories through
        // CategoryId.
        _context.Categories.AddRange(categories);
        await _context.SaveChangesAsync();
        _logger.LogInformation("Created {Count} categories", categories.Count);

        // Get category references for products
        var electronicsCategory = await _context.Categories.FirstOrDefaultAsync(c => c.Name == "Electronics");
        // Looked up by name after saving. If a category with the same name already existed,
        // FirstOrDefaultAsync may return that older row rather than the one just added, and its Id
        // is what the products then use.
        var clothingCategory = await _context.Categories.FirstOrDefaultAsync(c => c.Name == "Clothing");
        var booksCategory = await _context.Categories.FirstOrDefaultAsync(c => c.Name == "Books");

        // Only logs. The null case is covered by the fallbacks on each product's CategoryId, which
        // use the matching entry of the categories list at index 0, 1 or 2.
        if (electronicsCategory == null || clothingCategory == null || booksCategory == null)
        {
            _logger.LogWarning("Categories not found, creating them first");
        }

        // Clean sample products with professional descriptions
        var products = new List<Product>
        {
            // Electronics
            new Product
            {
                // The order of this list matters. Order items further down pick products by index:
                // 0 is the headphones, 1 the charging stand, 2 the power bank, 3 the phone case
                // and 4 the T-shirt. Inserting or reordering entries changes which product each
                // item points at. The names and stock figures here must also match the dictionary
                // in UpdateProductionStockAsync for the stock reset to find them.
                Id = Guid.NewGuid(),
                Name = "Wireless Noise-Cancelling Headphones",
                Description = "Premium Bluetooth 5.0 headphones with active noise cancellation, 30-hour battery life, and crystal-clear audio. Perfect for music, calls, and travel. Includes carrying case and charging cable.",
                Price = 149.99m,
                Weight = 280, // grams
                WeightUnit = ProductWeightUnit.Grams,
                StockQuantity = 25,
                CategoryId = electronicsCategory?.Id ?? categories[0].Id,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new Product
            {
                Id = Guid.NewGuid(),
                Name = "Fast Wireless Charging Stand",
                Description = "15W fast wireless charger compatible with iPhone, Samsung, and Qi-enabled devices. Anti-slip base, LED indicator, includes AC adapter. Charge through most phone cases up to 5mm thick.",
                Price = 34.99m,
                Weight = 180, // grams
                WeightUnit = ProductWeightUnit.Grams,
                StockQuantity = 50,
                CategoryId = electronicsCategory?.Id ?? categories[0].Id,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new Product
            {
                Id = Guid.NewGuid(),
                Name = "Ultra-Slim Power Bank 20,000mAh",
                Description = "High-capacity portable charger with dual USB-A and USB-C ports. Fast charging technology, digital display shows remaining power. Charges iPhone 13 up to 4 times, includes USB-C cable.",
                Price = 59.99m,
                Weight = 450, // grams
                WeightUnit = ProductWeightUnit.Grams,
                StockQuantity = 35,
                CategoryId = electronicsCategory?.Id ?? categories[0].Id,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new Product
            {
                Id = Guid.NewGuid(),
                Name = "Premium Phone Case with MagSafe",
                Description = "Military-grade protection with built-in MagSafe compatibility. Drop-tested to 12 feet, raised camera and screen edges, clear back shows your phone's design. Compatible with iPhone 14/15 series.",
                Price = 29.99m,
                Weight = 65, // grams
                WeightUnit = ProductWeightUnit.Grams,
                StockQuantity = 75,
                CategoryId = electronicsCategory?.Id ?? categories[0].Id,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            
            // Clothing
            new Product
            {
                Id = Guid.NewGuid(),
                Name = "Premium Cotton T-Shirt",
                Description = "100% organic cotton, pre-shrunk, tagless design. Soft, breathable fabric in classic fit. Available in multiple colors. Perfect for casual wear or layering. Machine washable, retains shape after washing.",
                Price = 24.99m,
                Weight = 180, // grams
                WeightUnit = ProductWeightUnit.Grams,
                StockQuantity = 100,
                CategoryId = clothingCategory?.Id ?? categories[1].Id,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new Product
            {
                Id = Guid.NewGuid(),
                Name = "Classic Denim Jeans",
                Description = "Premium denim with perfect stretch for comfort. Classic 5-pocket styling, reinforced stress points, fade-resistant color. Available in multiple washes and sizes. Timeless style that works with everything.",
                Price = 79.99m,
                Weight = 650, // grams
                WeightUnit = ProductWeightUnit.Grams,
                StockQuantity = 60,
                CategoryId = clothingCategory?.Id ?? categories[1].Id,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new Product
            {
                Id = Guid.NewGuid(),
                Name = "Cozy Knit Sweater",
                Description = "Soft merino wool blend, lightweight yet warm. Crew neck design, ribbed cuffs and hem. Perfect for layering or wearing alone. Hand-washable, pill-resistant fabric maintains shape and softness.",
                Price = 89.99m,
                Weight = 320, // grams
                WeightUnit = ProductWeightUnit.Grams,
                StockQuantity = 40,
                CategoryId = clothingCategory?.Id ?? categories[1].Id,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            
            // Books
            new Product
            {
                Id = Guid.NewGuid(),
                Name = "The Complete Guide to Cryptocurrency",
                Description = "Comprehensive guide to understanding Bitcoin, Ethereum, DeFi, and blockchain technology. Written for beginners and enthusiasts. 400+ pages with real-world examples, investment strategies, and security tips.",
                Price = 39.99m,
                Weight = 580, // grams
                WeightUnit = ProductWeightUnit.Grams,
                StockQuantity = 30,
                CategoryId = booksCategory?.Id ?? categories[2].Id,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new Product
            {
                Id = Guid.NewGuid(),
                Name = "Modern Web Development Handbook",
                Description = "Learn React, Node.js, and modern JavaScript. Hands-on projects, best practices, and deployment strategies. Includes access to online code repository and video tutorials. Perfect for career advancement.",
                Price = 49.99m,
                Weight = 720, // grams
                WeightUnit = ProductWeightUnit.Grams,
                StockQuantity = 25,
                CategoryId = booksCategory?.Id ?? categories[2].Id,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new Product
            {
                Id = Guid.NewGuid(),
                Name = "Mindfulness and Productivity Journal",
                Description = "Daily planner with mindfulness exercises and productivity techniques. 6-month undated format, premium paper, goal-setting frameworks. Improve focus, reduce stress, achieve work-life balance.",
                Price = 27.99m,
                Weight = 380, // grams
                WeightUnit = ProductWeightUnit.Grams,
                StockQuantity = 45,
                CategoryId = booksCategory?.Id ?? categories[2].Id,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            }
        };

        // Saved before order items, which point at these products by ProductId.
        _context.Products.AddRange(products);
        await _context.SaveChangesAsync();
        _logger.LogInformation("Created {Count} products", products.Count);

        // Create shipping rates
        var shippingRates = new List<ShippingRate>
        {
            new ShippingRate
            {
                // Covers United Kingdom only, in weight bands 0 to 100, 100 to 2000 and 2000 to
                // 10000, in the same units as MinWeight and MaxWeight. Express, at 0 to 30000,
                // overlaps all of them, so a light parcel falls into several rates at once.
                Id = Guid.NewGuid(),
                Name = "Royal Mail First Class",
                Description = "Next working day delivery",
                Country = "United Kingdom",
                MinWeight = 0,
                MaxWeight = 100,
                Price = 2.99m,
                MinDeliveryDays = 1,
                MaxDeliveryDays = 2,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new ShippingRate
            {
                Id = Guid.NewGuid(),
                Name = "Royal Mail Second Class",
                Description = "2-3 working days delivery",
                Country = "United Kingdom",
                MinWeight = 0,
                MaxWeight = 100,
                Price = 1.99m,
                MinDeliveryDays = 2,
                MaxDeliveryDays = 3,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new ShippingRate
            {
                Id = Guid.NewGuid(),
                Name = "Royal Mail Small Parcel",
                Description = "For items up to 2kg",
                Country = "United Kingdom",
                MinWeight = 100,
                MaxWeight = 2000,
                Price = 4.99m,
                MinDeliveryDays = 1,
                MaxDeliveryDays = 3,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new ShippingRate
            {
                Id = Guid.NewGuid(),
                Name = "Royal Mail Medium Parcel",
                Description = "For items 2kg to 10kg",
                Country = "United Kingdom",
                MinWeight = 2000,
                MaxWeight = 10000,
                Price = 8.99m,
                MinDeliveryDays = 1,
                MaxDeliveryDays = 3,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            },
            new ShippingRate
            {
                Id = Guid.NewGuid(),
                Name = "Express Delivery",
                Description = "Guaranteed next day delivery",
                Country = "United Kingdom",
                MinWeight = 0,
                MaxWeight = 30000,
                Price = 14.99m,
                MinDeliveryDays = 1,
                MaxDeliveryDays = 1,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            }
        };

        // No other seeded row references a shipping rate, so this save's place in the sequence is
        // not forced by any link.
        _context.ShippingRates.AddRange(shippingRates);
        await _context.SaveChangesAsync();
        _logger.LogInformation("Created {Count} shipping rates", shippingRates.Count);

        // Create sample orders with clean customer data
        var orders = new List<Order>
        {
            new Order
            {
                // Each TotalAmount equals the sum of its items' TotalPrice below. For order 0 that
                // is 89.99 + 19.99 = 109.98, and for order 2 it is 49.98 + 34.99 = 84.97.
                // Timestamps are offsets from the current UTC time, so the history always looks
                // recent and each order's paid and shipped times fall after its creation time.
                Id = Guid.NewGuid(),
                IdentityReference = "CUST001",
                Status = OrderStatus.PendingPayment,
                TotalAmount = 109.98m,
                Currency = "GBP",
                ShippingName = "John Smith",
                ShippingAddress = "123 High Street",
                ShippingCity = "London",
                ShippingPostCode = "SW1A 1AA",
                ShippingCountry = "United Kingdom",
                Notes = "Please leave with neighbor if not home",
                CreatedAt = DateTime.UtcNow.AddDays(-5),
                UpdatedAt = DateTime.UtcNow.AddDays(-5)
            },
            new Order
            {
                Id = Guid.NewGuid(),
                IdentityReference = "CUST002",
                Status = OrderStatus.PaymentReceived,
                TotalAmount = 44.98m,
                Currency = "GBP",
                ShippingName = "Sarah Johnson",
                ShippingAddress = "456 Oak Avenue",
                ShippingCity = "Manchester",
                ShippingPostCode = "M1 2AB",
                ShippingCountry = "United Kingdom",
                Notes = null,
                CreatedAt = DateTime.UtcNow.AddDays(-3),
                UpdatedAt = DateTime.UtcNow.AddDays(-2),
                PaidAt = DateTime.UtcNow.AddDays(-2)
            },
            new Order
            {
                Id = Guid.NewGuid(),
                IdentityReference = "CUST003",
                Status = OrderStatus.Processing,
                TotalAmount = 84.97m,
                Currency = "GBP",
                ShippingName = "Michael Brown",
                ShippingAddress = "789 Park Lane",
                ShippingCity = "Birmingham",
                ShippingPostCode = "B1 1AA",
                ShippingCountry = "United Kingdom",
                Notes = "Gift wrapping requested",
                CreatedAt = DateTime.UtcNow.AddDays(-4),
                UpdatedAt = DateTime.UtcNow.AddDays(-1),
                PaidAt = DateTime.UtcNow.AddDays(-3)
            },
            new Order
            {
                Id = Guid.NewGuid(),
                IdentityReference = "CUST004",
                Status = OrderStatus.Shipped,
                TotalAmount = 79.98m,
                Currency = "GBP",
                ShippingName = "Emma Wilson",
                ShippingAddress = "321 Queen Street",
                ShippingCity = "Liverpool",
                ShippingPostCode = "L1 1AA",
                ShippingCountry = "United Kingdom",
                Notes = "Express delivery",
                TrackingNumber = "RM123456789GB",
                CreatedAt = DateTime.UtcNow.AddDays(-7),
                UpdatedAt = DateTime.UtcNow.AddHours(-12),
                PaidAt = DateTime.UtcNow.AddDays(-6),
                ShippedAt = DateTime.UtcNow.AddHours(-12)
            },
            new Order
            {
                Id = Guid.NewGuid(),
                IdentityReference = "CUST005",
                Status = OrderStatus.Delivered,
                TotalAmount = 34.99m,
                Currency = "GBP",
                ShippingName = "David Taylor",
                ShippingAddress = "555 Castle Road",
                ShippingCity = "Edinburgh",
                ShippingPostCode = "EH1 1AA",
                ShippingCountry = "United Kingdom",
                Notes = null,
                TrackingNumber = "RM987654321GB",
                CreatedAt = DateTime.UtcNow.AddDays(-10),
                UpdatedAt = DateTime.UtcNow.AddDays(-2),
                PaidAt = DateTime.UtcNow.AddDays(-9),
                ShippedAt = DateTime.UtcNow.AddDays(-7)
            }
        };

        // Saved before order items and payments, which both reference orders by index through
        // OrderId.
        _context.Orders.AddRange(orders);
        await _context.SaveChangesAsync();
        _logger.LogInformation("Created {Count} orders", orders.Count);

        // Create order items
        var orderItems = new List<OrderItem>
        {
            // Order 1
            new OrderItem
            {
                // UnitPrice and TotalPrice are fixed figures here, not read from the product rows,
                // so a product's catalogue price and the price recorded on its items can differ.
                // TotalPrice is Quantity times UnitPrice. For example, order 2's power bank line
                // is 2 × 24.99 = 49.98.
                Id = Guid.NewGuid(),
                OrderId = orders[0].Id,
                ProductId = products[0].Id,
                Quantity = 1,
                UnitPrice = 89.99m,
                TotalPrice = 89.99m
            },
            new OrderItem
            {
                Id = Guid.NewGuid(),
                OrderId = orders[0].Id,
                ProductId = products[1].Id,
                Quantity = 1,
                UnitPrice = 19.99m,
                TotalPrice = 19.99m
            },
            
            // Order 2
            new OrderItem
            {
                Id = Guid.NewGuid(),
                OrderId = orders[1].Id,
                ProductId = products[2].Id,
                Quantity = 1,
                UnitPrice = 24.99m,
                TotalPrice = 24.99m
            },
            new OrderItem
            {
                Id = Guid.NewGuid(),
                OrderId = orders[1].Id,
                ProductId = products[1].Id,
                Quantity = 1,
                UnitPrice = 19.99m,
                TotalPrice = 19.99m
            },

            // Order 3
            new OrderItem
            {
                Id = Guid.NewGuid(),
                OrderId = orders[2].Id,
                ProductId = products[2].Id,
                Quantity = 2,
                UnitPrice = 24.99m,
                TotalPrice = 49.98m
            },
            new OrderItem
            {
                Id = Guid.NewGuid(),
                OrderId = orders[2].Id,
                ProductId = products[4].Id,
                Quantity = 1,
                UnitPrice = 34.99m,
                TotalPrice = 34.99m
            },

            // Order 4
            new OrderItem
            {
                Id = Guid.NewGuid(),
                OrderId = orders[3].Id,
                ProductId = products[3].Id,
                Quantity = 1,
                UnitPrice = 59.99m,
                TotalPrice = 59.99m
            },
            new OrderItem
            {
                Id = Guid.NewGuid(),
                OrderId = orders[3].Id,
                ProductId = products[1].Id,
                Quantity = 1,
                UnitPrice = 19.99m,
                TotalPrice = 19.99m
            },

            // Order 5
            new OrderItem
            {
                Id = Guid.NewGuid(),
                OrderId = orders[4].Id,
                ProductId = products[4].Id,
                Quantity = 1,
                UnitPrice = 34.99m,
                TotalPrice = 34.99m
            }
        };

        // The last save that depends on both products and orders existing.
        _context.OrderItems.AddRange(orderItems);
        await _context.SaveChangesAsync();
        _logger.LogInformation("Created {Count} order items", orderItems.Count);

        // Create sample crypto payments
        var payments = new List<CryptoPayment>
        {
            new CryptoPayment
            {
                // Only orders 1, 2 and 3 get a payment. Order 0, which is still pending payment,
                // and order 4 have none. Each payment's PaidAt matches its order's PaidAt offset,
                // for example two days back for order 1. The USDT RequiredAmount of 79.98 equals
                // order 3's TotalAmount.
                Id = Guid.NewGuid(),
                OrderId = orders[1].Id,
                Currency = CryptoCurrency.BTC,
                WalletAddress = "bc1qxy2kgdygjrsqtzq2n0yrf2493p83kkfjhx0wlh",
                RequiredAmount = 0.00089m,
                PaidAmount = 0.00089m,
                Status = PaymentStatus.Paid,
                BTCPayInvoiceId = "INV001",
                TransactionHash = "3a1b9e330afbe003e0f8c7d0e3c3f7e3a1b9e330afbe003e0",
                CreatedAt = DateTime.UtcNow.AddDays(-2).AddHours(-1),
                PaidAt = DateTime.UtcNow.AddDays(-2),
                ExpiresAt = DateTime.UtcNow.AddDays(-1)
            },
            new CryptoPayment
            {
                Id = Guid.NewGuid(),
                OrderId = orders[2].Id,
                Currency = CryptoCurrency.XMR,
                WalletAddress = "4AdUndXHHZ6cfufTMvppY6JwXNb9b1LoaGain57XbP",
                RequiredAmount = 0.45m,
                PaidAmount = 0.45m,
                Status = PaymentStatus.Paid,
                BTCPayInvoiceId = "INV002",
                TransactionHash = "7c4b5e440bfce113f1f9c8d1f4e4f8e7c4b5e440bfce113f1",
                CreatedAt = DateTime.UtcNow.AddDays(-3).AddHours(-2),
                PaidAt = DateTime.UtcNow.AddDays(-3),
                ExpiresAt = DateTime.UtcNow.AddDays(-2)
            },
            new CryptoPayment
            {
                Id = Guid.NewGuid(),
                OrderId = orders[3].Id,
                Currency = CryptoCurrency.USDT,
                WalletAddress = "0x742d35Cc6634C0532925a3b844Bc9e7595f0bEb7",
                RequiredAmount = 79.98m,
                PaidAmount = 79.98m,
                Status = PaymentStatus.Paid,
                BTCPayInvoiceId = "INV003",
                TransactionHash = "0x9f2e5b550afe223c5e1f9c9d2f5e5f9f2e5b550afe223c5e1",
                CreatedAt = DateTime.UtcNow.AddDays(-6).AddHours(-1),
                PaidAt = DateTime.UtcNow.AddDays(-6),
                ExpiresAt = DateTime.UtcNow.AddDays(-5)
            }
        };

        // Saved last, after the orders these payments reference.
        _context.CryptoPayments.AddRange(payments);
        await _context.SaveChangesAsync();
        _logger.LogInformation("Created {Count} crypto payments", payments.Count);

        // Reached only on the fresh-seed path. The stock-only path logs its own completion
        // message.
        _logger.LogInformation("Sample data seeding completed successfully!");
    }

    /// <summary>
    /// Resets stock on the products the seeder created. Each is found by exact name, whereas the
    /// marker check above uses a substring match. All changes are written by a single save at the
    /// end.
    /// </summary>
    private async Task UpdateProductionStockAsync()
    {
        _logger.LogInformation("Updating production product stock levels...");
        
        // Set realistic stock levels for demo/testing
        var stockUpdates = new Dictionary<string, int>
        {
            { "Wireless Noise-Cancelling Headphones", 25 },
            { "Fast Wireless Charging Stand", 50 },
            { "Ultra-Slim Power Bank 20,000mAh", 35 },
            { "Premium Phone Case with MagSafe", 75 },
            { "Premium Cotton T-Shirt", 100 },
            { "Classic Denim Jeans", 60 },
            { "Cozy Knit Sweater", 40 },
            { "The Complete Guide to Cryptocurrency", 30 },
            { "Modern Web Development Handbook", 25 },
            { "Mindfulness and Productivity Journal", 45 }
        };

        // One database query per entry, ten in all, while each change waits in the tracked context
        // until the final save.
        foreach (var update in stockUpdates)
        {
            // If several products share the name, only the first one returned is updated.
            var product = await _context.Products.FirstOrDefaultAsync(p => p.Name == update.Key);
            if (product != null)
            {
                var oldStock = product.StockQuantity;
                // Sets the count outright rather than adjusting it. For example, headphones at 3
                // go back to 25, discarding any stock changes made since seeding.
                product.StockQuantity = update.Value;
                product.UpdatedAt = DateTime.UtcNow;
                _logger.LogInformation("Updated stock for {Product} from {OldStock} to {NewStock}", 
                    product.Name, oldStock, update.Value);
            }
            else
            {
                // A missing product is logged and skipped, so the others are still updated.
                _logger.LogWarning("Product not found: {ProductName}", update.Key);
            }
        }

        // Runs even if no product was found, in which case nothing has changed and nothing is
        // written.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Production stock update completed!");
    }
}
