/*
 * Manages customer records through an Entity Framework context: it looks customers up by Guid or
 * Telegram user ID, creates, updates, soft-deletes, searches, blocks and unblocks them, and
 * recalculates their metrics. Each method that returns a customer builds a CustomerDto with
 * AutoMapper and then copies DisplayName and CustomerType straight from the entity. Every write
 * sets UTC timestamps on the tracked entity and calls SaveChangesAsync before returning. Deleting
 * only marks a record inactive, so the list and search methods filter on IsActive, while the
 * single-record lookups do not.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Models;

namespace LittleShop.Services;

/// <summary>
/// Each public method does its own query, mutation and save, so no state carries between calls
/// apart from what the injected context tracks.
/// </summary>
public class CustomerService : ICustomerService
{
    private readonly LittleShopContext _context;
    private readonly IMapper _mapper;
    private readonly ILogger<CustomerService> _logger;

    public CustomerService(
        LittleShopContext context,
        IMapper mapper,
        ILogger<CustomerService> logger)
    {
        _context = context;
        _mapper = mapper;
        _logger = logger;
    }

    public async Task<CustomerDto?> GetCustomerByIdAsync(Guid id)
    {
        // Orders are loaded eagerly so the entity's Orders collection is filled before mapping.
        // This lookup does not check IsActive, so soft-deleted customers are still returned.
        var customer = await _context.Customers
            .Include(c => c.Orders)
            .FirstOrDefaultAsync(c => c.Id == id);

        if (customer == null) return null;

        var customerDto = _mapper.Map<CustomerDto>(customer);
        // Both values are read from the entity after mapping, so the DTO gets the entity's values
        // whatever the mapping configuration does with these members.
        customerDto.DisplayName = customer.DisplayName;
        customerDto.CustomerType = customer.CustomerType;
        
        return customerDto;
    }

    public async Task<CustomerDto?> GetCustomerByTelegramUserIdAsync(long telegramUserId)
    {
        // Matches on TelegramUserId rather than the key. If several rows share the ID, the first
        // one found is used.
        var customer = await _context.Customers
            .Include(c => c.Orders)
            .FirstOrDefaultAsync(c => c.TelegramUserId == telegramUserId);

        if (customer == null) return null;

        var customerDto = _mapper.Map<CustomerDto>(customer);
        customerDto.DisplayName = customer.DisplayName;
        customerDto.CustomerType = customer.CustomerType;
        
        return customerDto;
    }

    public async Task<CustomerDto> CreateCustomerAsync(CreateCustomerDto createCustomerDto)
    {
        // Check if customer already exists
        var existingCustomer = await _context.Customers
            .FirstOrDefaultAsync(c => c.TelegramUserId == createCustomerDto.TelegramUserId);

        // A duplicate Telegram ID throws instead of returning the existing record.
        // GetOrCreateCustomerAsync is the path that reuses an existing customer.
        if (existingCustomer != null)
        {
            throw new InvalidOperationException($"Customer with Telegram ID {createCustomerDto.TelegramUserId} already exists");
        }

        var customer = _mapper.Map<Customer>(createCustomerDto);
        // These assignments come after mapping, so they override any Id, timestamps, active flag
        // or retention date the mapping produced from the input.
        customer.Id = Guid.NewGuid();
        customer.CreatedAt = DateTime.UtcNow;
        customer.UpdatedAt = DateTime.UtcNow;
        customer.LastActiveAt = DateTime.UtcNow;
        customer.IsActive = true;
        customer.DataRetentionDate = DateTime.UtcNow.AddYears(2); // 2 year retention policy

        _context.Customers.Add(customer);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Created new customer {CustomerId} for Telegram user {TelegramUserId}", 
            customer.Id, customer.TelegramUserId);

        var customerDto = _mapper.Map<CustomerDto>(customer);
        customerDto.DisplayName = customer.DisplayName;
        customerDto.CustomerType = customer.CustomerType;
        
        return customerDto;
    }

    public async Task<CustomerDto?> UpdateCustomerAsync(Guid id, UpdateCustomerDto updateCustomerDto)
    {
        // FindAsync returns an already-tracked instance if there is one, otherwise it queries by
        // key. Orders are not included here.
        var customer = await _context.Customers.FindAsync(id);
        
        if (customer == null) return null;

        // Mapping onto the tracked instance, rather than into a new object, lets the context
        // detect the changed properties when it saves.
        _mapper.Map(updateCustomerDto, customer);
        customer.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        _logger.LogInformation("Updated customer {CustomerId}", id);

        var customerDto = _mapper.Map<CustomerDto>(customer);
        customerDto.DisplayName = customer.DisplayName;
        customerDto.CustomerType = customer.CustomerType;
        
        return customerDto;
    }

    public async Task<bool> DeleteCustomerAsync(Guid id)
    {
        var customer = await _context.Customers.FindAsync(id);
        
        // A missing customer returns false. The row is never removed; it stays in the table with
        // IsActive false.
        if (customer == null) return false;

        // For data retention - mark as inactive instead of deleting
        customer.IsActive = false;
        // This replaces the two-year date set at creation, so the record's retention now ends 30
        // days after this call.
        customer.DataRetentionDate = DateTime.UtcNow.AddDays(30); // 30 day grace period
        customer.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        _logger.LogInformation("Marked customer {CustomerId} for deletion", id);
        
        return true;
    }

    public async Task<IEnumerable<CustomerDto>> GetAllCustomersAsync()
    {
        // Only active customers, most recently active first. The whole result set is loaded, with
        // no limit, before mapping.
        var customers = await _context.Customers
            .Where(c => c.IsActive)
            .Include(c => c.Orders)
            .OrderByDescending(c => c.LastActiveAt)
            .ToListAsync();

        // Select is deferred, so each DTO is mapped when the caller enumerates the result, working
        // over the list already in memory.
        return customers.Select(c => 
        {
            var customerDto = _mapper.Map<CustomerDto>(c);
            customerDto.DisplayName = c.DisplayName;
            customerDto.CustomerType = c.CustomerType;
            return customerDto;
        });
    }

    public async Task<IEnumerable<CustomerDto>> SearchCustomersAsync(string searchTerm)
    {
        var query = _context.Customers
            .Where(c => c.IsActive)
            .Include(c => c.Orders)
            .AsQueryable();

        // A null, empty or whitespace term skips the filter, and the call returns up to 50 active
        // customers.
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // Both the term and each field are lowercased, so matching ignores case. For example,
            // "Ann" finds a username "joANNa". Email is null-checked before use, the Telegram
            // fields are not.
            searchTerm = searchTerm.ToLower();
            query = query.Where(c =>
                c.TelegramUsername.ToLower().Contains(searchTerm) ||
                c.TelegramDisplayName.ToLower().Contains(searchTerm) ||
                c.TelegramFirstName.ToLower().Contains(searchTerm) ||
                c.TelegramLastName.ToLower().Contains(searchTerm) ||
                (c.Email != null && c.Email.ToLower().Contains(searchTerm)));
        }

        var customers = await query
            .OrderByDescending(c => c.LastActiveAt)
            .Take(50) // Limit results
            .ToListAsync();

        return customers.Select(c => 
        {
            var customerDto = _mapper.Map<CustomerDto>(c);
            customerDto.DisplayName = c.DisplayName;
            customerDto.CustomerType = c.CustomerType;
            return customerDto;
        });
    }

    public async Task<CustomerDto?> GetOrCreateCustomerAsync(long telegramUserId, string displayName, string username = "", string firstName = "", string lastName = "")
    {
        // Inactive customers are matched here too. They are returned without changing IsActive.
        var existingCustomer = await _context.Customers
            .Include(c => c.Orders)
            .FirstOrDefaultAsync(c => c.TelegramUserId == telegramUserId);

        if (existingCustomer != null)
        {
            // Update existing customer with latest Telegram info
            var hasChanges = false;
            
            // Update Telegram profile information
            if (!string.IsNullOrEmpty(displayName) && existingCustomer.TelegramDisplayName != displayName)
            {
                existingCustomer.TelegramDisplayName = displayName;
                hasChanges = true;
            }
            
            if (!string.IsNullOrEmpty(username) && existingCustomer.TelegramUsername != username)
            {
                existingCustomer.TelegramUsername = username;
                hasChanges = true;
            }
            
            if (!string.IsNullOrEmpty(firstName) && existingCustomer.TelegramFirstName != firstName)
            {
                existingCustomer.TelegramFirstName = firstName;
                hasChanges = true;
            }
            
            if (!string.IsNullOrEmpty(lastName) && existingCustomer.TelegramLastName != lastName)
            {
                existingCustomer.TelegramLastName = lastName;
                hasChanges = true;
            }
            
            // Update last active time
            existingCustomer.LastActiveAt = DateTime.UtcNow;
            
            // LastActiveAt was changed in both branches, so both save. hasChanges only decides
            // whether UpdatedAt is changed and whether the update is logged.
            if (hasChanges)
            {
                existingCustomer.UpdatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                _logger.LogInformation("Updated existing customer {CustomerId} information", existingCustomer.Id);
            }
            else
            {
                await _context.SaveChangesAsync(); // Update LastActiveAt
            }

            var existingCustomerDto = _mapper.Map<CustomerDto>(existingCustomer);
            existingCustomerDto.DisplayName = existingCustomer.DisplayName;
            existingCustomerDto.CustomerType = existingCustomer.CustomerType;
            return existingCustomerDto;
        }

        // Create new customer
        var customer = new Customer
        {
            Id = Guid.NewGuid(),
            TelegramUserId = telegramUserId,
            TelegramUsername = username,
            TelegramDisplayName = displayName,
            TelegramFirstName = firstName,
            TelegramLastName = lastName,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow,
            LastActiveAt = DateTime.UtcNow,
            DataRetentionDate = DateTime.UtcNow.AddYears(2),
            IsActive = true,
            AllowOrderUpdates = true,
            AllowMarketing = false,
            Language = "en",
            Timezone = "UTC"
        };

        _context.Customers.Add(customer);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Created new customer {CustomerId} for Telegram user {TelegramUserId} ({DisplayName})", 
            customer.Id, telegramUserId, displayName);

        var customerDto = _mapper.Map<CustomerDto>(customer);
        customerDto.DisplayName = customer.DisplayName;
        customerDto.CustomerType = customer.CustomerType;
        return customerDto;
    }

    public async Task UpdateCustomerMetricsAsync(Guid customerId)
    {
        // Orders are loaded so that UpdateMetrics works on the customer's full order collection.
        var customer = await _context.Customers
            .Include(c => c.Orders)
            .FirstOrDefaultAsync(c => c.Id == customerId);

        // An unknown ID returns silently, with no error and no log.
        if (customer == null) return;

        customer.UpdateMetrics();
        await _context.SaveChangesAsync();

        _logger.LogInformation("Updated metrics for customer {CustomerId}", customerId);
    }

    public async Task<bool> BlockCustomerAsync(Guid customerId, string reason)
    {
        var customer = await _context.Customers.FindAsync(customerId);
        
        if (customer == null) return false;

        // Blocking leaves IsActive unchanged, so a blocked customer still appears in the list and
        // in search results.
        customer.IsBlocked = true;
        customer.BlockReason = reason;
        customer.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        _logger.LogWarning("Blocked customer {CustomerId} - Reason: {Reason}", customerId, reason);
        
        return true;
    }

    public async Task<bool> UnblockCustomerAsync(Guid customerId)
    {
        var customer = await _context.Customers.FindAsync(customerId);
        
        if (customer == null) return false;

        customer.IsBlocked = false;
        // Clearing the reason to null means an unblocked customer keeps no trace of the earlier
        // block.
        customer.BlockReason = null;
        customer.UpdatedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync();

        _logger.LogInformation("Unblocked customer {CustomerId}", customerId);
        
        return true;
    }
}
