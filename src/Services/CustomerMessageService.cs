/*
 * Stores and reads customer messages through an EF Core context and maps the entities to DTOs with
 * AutoMapper. Admin messages are created as pending Telegram messages. A sender can poll them in
 * batches with GetPendingMessagesAsync and report each outcome through the mark methods, which
 * load by key, call the entity's own state method and save. Threads are not stored separately:
 * each message's ThreadId is its customer id, and thread views are built from a customer's
 * non-archived messages.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Models;

namespace LittleShop.Services;

public class CustomerMessageService : ICustomerMessageService
{
    private readonly LittleShopContext _context;
    private readonly IMapper _mapper;
    private readonly ILogger<CustomerMessageService> _logger;

    public CustomerMessageService(LittleShopContext context, IMapper mapper, ILogger<CustomerMessageService> logger)
    {
        _context = context;
        _mapper = mapper;
        _logger = logger;
    }

    /// <summary>
    /// The fields below are overwritten whatever the DTO carries, so callers cannot choose the
    /// direction, status, platform or time. Any exception, including a failed save, is logged and
    /// turned into a null result.
    /// </summary>
    public async Task<CustomerMessageDto?> CreateMessageAsync(CreateCustomerMessageDto createMessageDto)
    {
        try
        {
            var message = _mapper.Map<CustomerMessage>(createMessageDto);
            message.Id = Guid.NewGuid();
            message.Direction = MessageDirection.AdminToCustomer;
            message.CreatedAt = DateTime.UtcNow;
            message.Status = MessageStatus.Pending;
            message.Platform = "Telegram"; // Default for now
            // Setting ThreadId to the customer id puts every message for one customer into a
            // single thread, which matches the per-customer grouping used by the thread queries.
            message.ThreadId = message.CustomerId; // Thread by customer

            _context.CustomerMessages.Add(message);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Created message {MessageId} for customer {CustomerId}", 
                message.Id, message.CustomerId);

            // The message is read back so the returned DTO has its related customer, order, admin,
            // parent and replies loaded; the freshly mapped entity has none of these.
            return await GetMessageByIdAsync(message.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating message for customer {CustomerId}", createMessageDto.CustomerId);
            return null;
        }
    }

    public async Task<CustomerMessageDto?> GetMessageByIdAsync(Guid id)
    {
        // Only this lookup includes ParentMessage and Replies, so DTOs from the list methods are
        // mapped without them.
        var message = await _context.CustomerMessages
            .Include(m => m.Customer)
            .Include(m => m.Order)
            .Include(m => m.AdminUser)
            .Include(m => m.ParentMessage)
            .Include(m => m.Replies)
            .FirstOrDefaultAsync(m => m.Id == id);

        if (message == null)
            return null;

        return _mapper.Map<CustomerMessageDto>(message);
    }

    /// <summary>
    /// Returns the customer's non-archived messages, newest first, with only customer, order and
    /// admin loaded.
    /// </summary>
    public async Task<IEnumerable<CustomerMessageDto>> GetCustomerMessagesAsync(Guid customerId)
    {
        var messages = await _context.CustomerMessages
            .Include(m => m.Customer)
            .Include(m => m.Order)
            .Include(m => m.AdminUser)
            .Where(m => m.CustomerId == customerId && !m.IsArchived)
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync();

        return messages.Select(m => _mapper.Map<CustomerMessageDto>(m));
    }

    public async Task<IEnumerable<CustomerMessageDto>> GetOrderMessagesAsync(Guid orderId)
    {
        var messages = await _context.CustomerMessages
            .Include(m => m.Customer)
            .Include(m => m.Order)
            .Include(m => m.AdminUser)
            .Where(m => m.OrderId == orderId && !m.IsArchived)
            .OrderByDescending(m => m.CreatedAt)
            .ToListAsync();

        return messages.Select(m => _mapper.Map<CustomerMessageDto>(m));
    }

    /// <summary>
    /// Builds the send queue: pending admin-to-customer messages for one platform whose scheduled
    /// time has passed or is unset and which have not expired. Lower Priority values come first,
    /// then older messages; priority 1 is sent before priority 2 even if it is newer. An expired
    /// message is skipped here but keeps its Pending status.
    /// </summary>
    public async Task<IEnumerable<CustomerMessageDto>> GetPendingMessagesAsync(string platform = "Telegram")
    {
        var messages = await _context.CustomerMessages
            .Include(m => m.Customer)
            .Include(m => m.Order)
            .Include(m => m.AdminUser)
            .Where(m => m.Status == MessageStatus.Pending && 
                       m.Platform == platform && 
                       m.Direction == MessageDirection.AdminToCustomer &&
                       (m.ScheduledFor == null || m.ScheduledFor <= DateTime.UtcNow) &&
                       (m.ExpiresAt == null || m.ExpiresAt > DateTime.UtcNow))
            .OrderBy(m => m.Priority)
            .ThenBy(m => m.CreatedAt)
            .Take(50) // Limit batch size
            .ToListAsync();

        return messages.Select(m => _mapper.Map<CustomerMessageDto>(m));
    }

    /// <summary>
    /// Returns false when no message has this id. The platform's own message id is stored only when
    /// a non-empty value is given, so an earlier id is kept otherwise.
    /// </summary>
    public async Task<bool> MarkMessageAsSentAsync(Guid messageId, string? platformMessageId = null)
    {
        var message = await _context.CustomerMessages.FindAsync(messageId);
        if (message == null) return false;

        message.MarkAsSent();
        if (!string.IsNullOrEmpty(platformMessageId))
        {
            message.PlatformMessageId = platformMessageId;
        }

        await _context.SaveChangesAsync();

        _logger.LogInformation("Marked message {MessageId} as sent", messageId);
        return true;
    }

    /// <summary>
    /// Follows the same load, update and save pattern as marking a message as sent, and returns
    /// false for an unknown id.
    /// </summary>
    public async Task<bool> MarkMessageAsDeliveredAsync(Guid messageId)
    {
        var message = await _context.CustomerMessages.FindAsync(messageId);
        if (message == null) return false;

        message.MarkAsDelivered(null);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Marked message {MessageId} as delivered", messageId);
        return true;
    }

    /// <summary>
    /// The reason is handed to the entity and also written to the warning log.
    /// </summary>
    public async Task<bool> MarkMessageAsFailedAsync(Guid messageId, string reason)
    {
        var message = await _context.CustomerMessages.FindAsync(messageId);
        if (message == null) return false;

        message.MarkAsFailed(reason);
        await _context.SaveChangesAsync();

        _logger.LogWarning("Marked message {MessageId} as failed: {Reason}", messageId, reason);
        return true;
    }

    /// <summary>
    /// Gathers a customer's non-archived messages oldest first into one thread DTO, with every
    /// message included. OrderId stays null because one thread spans all of the customer's orders.
    /// </summary>
    public async Task<MessageThreadDto?> GetMessageThreadAsync(Guid customerId)
    {
        var messages = await _context.CustomerMessages
            .Include(m => m.Customer)
            .Include(m => m.Order)
            .Include(m => m.AdminUser)
            .Where(m => m.CustomerId == customerId && !m.IsArchived)
            .OrderBy(m => m.CreatedAt)
            .ToListAsync();

        // Returning early also keeps Min and Max below from running on an empty list, where they
        // would throw.
        if (!messages.Any())
            return null;

        // All messages share this customer id, so the first message's customer stands for the
        // whole thread.
        var customer = messages.First().Customer;
        var thread = new MessageThreadDto
        {
            ThreadId = customerId,
            Subject = customer?.DisplayName ?? "Unknown Customer",
            CustomerId = customerId,
            CustomerName = customer?.DisplayName ?? "Unknown",
            OrderId = null,
            OrderReference = null,
            StartedAt = messages.Min(m => m.CreatedAt),
            LastMessageAt = messages.Max(m => m.CreatedAt),
            MessageCount = messages.Count,
            HasUnreadMessages = messages.Any(m => m.Direction == MessageDirection.CustomerToAdmin && m.Status != MessageStatus.Read),
            RequiresResponse = messages.Any(m => m.RequiresResponse && m.Status != MessageStatus.Read),
            Messages = messages.Select(m => _mapper.Map<CustomerMessageDto>(m)).ToList()
        };

        return thread;
    }

    /// <summary>
    /// Builds one summary per customer in the query itself, without message lists, and keeps the
    /// 100 threads with the latest activity. Unread means a customer-to-admin message not yet in
    /// Read status.
    /// </summary>
    public async Task<IEnumerable<MessageThreadDto>> GetActiveThreadsAsync()
    {
        var threads = await _context.CustomerMessages
            .Include(m => m.Customer)
            .Include(m => m.Order)
            .Where(m => !m.IsArchived)
            .GroupBy(m => m.CustomerId)
            .Select(g => new MessageThreadDto
            {
                ThreadId = g.First().CustomerId,
                Subject = g.First().Customer != null ? g.First().Customer.DisplayName : "Unknown Customer",
                CustomerId = g.First().CustomerId,
                CustomerName = g.First().Customer != null ? g.First().Customer.DisplayName : "Unknown",
                OrderId = null,
                OrderReference = null,
                StartedAt = g.Min(m => m.CreatedAt),
                LastMessageAt = g.Max(m => m.CreatedAt),
                MessageCount = g.Count(),
                HasUnreadMessages = g.Any(m => m.Direction == MessageDirection.CustomerToAdmin && m.Status != MessageStatus.Read),
                RequiresResponse = g.Any(m => m.RequiresResponse && m.Status != MessageStatus.Read)
            })
            .OrderByDescending(t => t.LastMessageAt)
            .Take(100)
            .ToListAsync();

        return threads;
    }

    // Customer messaging support
    public async Task<bool> ValidateCustomerExistsAsync(Guid customerId)
    {
        return await _context.Customers.AnyAsync(c => c.Id == customerId);
    }

    public async Task<bool> ValidateOrderBelongsToCustomerAsync(Guid orderId, Guid customerId)
    {
        // Gives false both for an unknown order and for an order that belongs to a different
        // customer.
        return await _context.Orders.AnyAsync(o => o.Id == orderId && o.CustomerId == customerId);
    }

    /// <summary>
    /// Unlike CreateMessageAsync, this keeps the caller's id, direction, status and timestamps as
    /// given and only sets ThreadId. Any exception is logged and reported as false.
    /// </summary>
    public async Task<bool> CreateCustomerToAdminMessageAsync(CustomerMessage message)
    {
        try
        {
            message.ThreadId = message.CustomerId; // Thread by customer
            
            _context.CustomerMessages.Add(message);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Created customer message {MessageId} from customer {CustomerId}", 
                message.Id, message.CustomerId);
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating customer message from customer {CustomerId}", message.CustomerId);
            return false;
        }
    }
}
