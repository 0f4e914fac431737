/*
 * Entity Framework Core context for the whole shop. It is built from injected options, so the
 * provider and connection are chosen at registration. Each DbSet property is expression-bodied
 * over Set<T>(), so there is no setter to initialise and no null to warn about. EF still discovers
 * each entity type from these properties.
 */
using LittleShop.Models;
using Microsoft.EntityFrameworkCore;

namespace LittleShop.Data;

public class LittleShopContext : DbContext
{
    public LittleShopContext(DbContextOptions<LittleShopContext> options) : base(options)
    {
    }

    /// <summary>
    /// Both the admin cookie login and the JWT login look up users here by username.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductPhoto> ProductPhotos => Set<ProductPhoto>();
    public DbSet<ProductMultiBuy> ProductMultiBuys => Set<ProductMultiBuy>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
    public DbSet<VariantCollection> VariantCollections => Set<VariantCollection>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<OrderItem> OrderItems => Set<OrderItem>();
    public DbSet<CryptoPayment> CryptoPayments => Set<CryptoPayment>();
    public DbSet<SalesLedger> SalesLedgers => Set<SalesLedger>();
    public DbSet<ShippingRate> ShippingRates => Set<ShippingRate>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerMessage> CustomerMessages => Set<CustomerMessage>();
    public DbSet<PushSubscription> PushSubscriptions => Set<PushSubscription>();
    public DbSet<Bot> Bots => Set<Bot>();
    public DbSet<BotActivity> BotActivities => Set<BotActivity>();
    public DbSet<SystemSetting> SystemSettings => Set<SystemSetting>();
}
