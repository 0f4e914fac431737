/*
 * Manages shop orders through one shared database context. Read methods load orders with their
 * customer, items (product and multi-buy) and payments, then map them to DTOs in memory, newest
 * first. CreateOrderAsync prices each requested item inside a transaction and saves the order and
 * its items together. The workflow methods move an order through PaymentReceived, Accepted,
 * Packing, Dispatched and Delivered, with hold and cancel, each refusing the wrong starting
 * status. UpdateOrderStatusAsync writes sales ledger rows and deducts stock once per order on
 * payment. Admin push and customer Telegram messages go out only after the save, and their
 * failures are logged rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Models;
using LittleShop.Enums;

namespace LittleShop.Services
{
    public class OrderService : IOrderService
    {
        /// <summary>
        /// Every method works through this one context, so entities it loads are tracked, and
        /// changes to them are written by the next SaveChangesAsync, including ledger rows and
        /// stock changes staged by the private helpers.
        /// </summary>
        private readonly LittleShopContext _context;
        private readonly ILogger<OrderService> _logger;
        /// <summary>
        /// Used only by CreateOrderAsync, to turn Telegram user details into a stored customer.
        /// </summary>
        private readonly ICustomerService _customerService;
        /// <summary>
        /// Called by both notification helpers; any exception it throws is caught and logged there.
        /// </summary>
        private readonly IPushNotificationService _pushNotificationService;
        /// <summary>
        /// Called only from SendOrderStatusNotification, and only when the order's Customer
        /// navigation is loaded.
        /// </summary>
        private readonly ITeleBotMessagingService _teleBotMessagingService;

        public OrderService(
            LittleShopContext context,
            ILogger<OrderService> logger,
            ICustomerService customerService,
            IPushNotificationService pushNotificationService,
            ITeleBotMessagingService teleBotMessagingService)
        {
            _context = context;
            _logger = logger;
            _customerService = customerService;
            _pushNotificationService = pushNotificationService;
            _teleBotMessagingService = teleBotMessagingService;
        }

        /// <summary>
        /// All four lookups run in one query before mapping, because MapToDto reads item products,
        /// multi-buys and payments and would fail or miss data on navigations that were not
        /// included.
        /// </summary>
        public async Task<IEnumerable<OrderDto>> GetAllOrdersAsync()
        {
            var orders = await _context.Orders
                .Include(o => o.Customer)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.Product)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.ProductMultiBuy)
                .Include(o => o.Payments)
                .OrderByDescending(o => o.CreatedAt)
                .ToListAsync();

            // Select is deferred: each enumeration of the result maps the already-loaded list
            // again, without another database round trip.
            return orders.Select(MapToDto);
        }

        /// <summary>
        /// Matches IdentityReference exactly. Orders created for a customer keep a null identity
        /// reference, so they never appear here.
        /// </summary>
        public async Task<IEnumerable<OrderDto>> GetOrdersByIdentityAsync(string identityReference)
        {
            var orders = await _context.Orders
                .Include(o => o.Customer)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.Product)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.ProductMultiBuy)
                .Include(o => o.Payments)
                .Where(o => o.IdentityReference == identityReference)
                .OrderByDescending(o => o.CreatedAt)
                .ToListAsync();

            return orders.Select(MapToDto);
        }

        /// <summary>
        /// Filters on the stored CustomerId; anonymous orders have a null CustomerId and are
        /// excluded.
        /// </summary>
        public async Task<IEnumerable<OrderDto>> GetOrdersByCustomerIdAsync(Guid customerId)
        {
            var orders = await _context.Orders
                .Include(o => o.Customer)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.Product)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.ProductMultiBuy)
                .Include(o => o.Payments)
                .Where(o => o.CustomerId == customerId)
                .OrderByDescending(o => o.CreatedAt)
                .ToListAsync();

            return orders.Select(MapToDto);
        }

        /// <summary>
        /// Returns null when no order has the id. CreateOrderAsync reuses this to return the saved
        /// order with all its relations.
        /// </summary>
        public async Task<OrderDto?> GetOrderByIdAsync(Guid id)
        {
            var order = await _context.Orders
                .Include(o => o.Customer)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.Product)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.ProductMultiBuy)
                .Include(o => o.Payments)
                .FirstOrDefaultAsync(o => o.Id == id);

            return order == null ? null : MapToDto(order);
        }

        /// <summary>
        /// Builds the order, prices every item and saves them in one transaction. Any exception,
        /// including validation failures thrown part-way through the item loop, reaches the catch,
        /// which rolls back and rethrows, so the caller sees the original exception.
        /// </summary>
        public async Task<OrderDto> CreateOrderAsync(CreateOrderDto createOrderDto)
        {
            // The transaction opens before customer resolution, so the single SaveChangesAsync
            // below and the commit after it are the only points where the order becomes durable.
            using var transaction = await _context.Database.BeginTransactionAsync();
            try
            {
                // Handle customer assignment and persistence
                Guid? customerId = null;
                string? identityReference = null;

                // Precedence: CustomerInfo beats CustomerId, which beats IdentityReference. Only
                // one of customerId and identityReference is ever set, and the other stays null.
                if (createOrderDto.CustomerInfo != null)
                {
                    // Telegram automatic persistence: Get or create customer
                    var customer = await _customerService.GetOrCreateCustomerAsync(
                        createOrderDto.CustomerInfo.TelegramUserId,
                        createOrderDto.CustomerInfo.TelegramDisplayName,
                        createOrderDto.CustomerInfo.TelegramUsername,
                        createOrderDto.CustomerInfo.TelegramFirstName,
                        createOrderDto.CustomerInfo.TelegramLastName);
                    // If get-or-create returns null, the order is saved with neither a customer id
                    // nor an identity reference.
                    customerId = customer?.Id;
                }
                else if (createOrderDto.CustomerId.HasValue)
                {
                    // Existing customer
                    customerId = createOrderDto.CustomerId.Value;
                }
                else
                {
                    // Anonymous order with identity reference
                    identityReference = createOrderDto.IdentityReference;
                }

                // Every new order starts as PendingPayment in GBP. TotalAmount stays zero until
                // the item loop has summed the line totals.
                var order = new Order
                {
                    Id = Guid.NewGuid(),
                    CustomerId = customerId,
                    IdentityReference = identityReference,
                    Status = OrderStatus.PendingPayment,
                    TotalAmount = 0, // Will be calculated
                    Currency = "GBP",
                    ShippingName = createOrderDto.ShippingName,
                    ShippingAddress = createOrderDto.ShippingAddress,
                    ShippingCity = createOrderDto.ShippingCity,
                    ShippingPostCode = createOrderDto.ShippingPostCode,
                    ShippingCountry = createOrderDto.ShippingCountry,
                    Notes = createOrderDto.Notes,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                // The order is only staged here; it and its items are inserted together by the
                // SaveChangesAsync after the loop.
                _context.Orders.Add(order);

                decimal totalAmount = 0;

                // An empty Items list skips the loop, and the order is saved with a total of zero.
                foreach (var itemDto in createOrderDto.Items)
                {
                    // Zero or negative quantities are rejected before any lookup, and the throw
                    // rolls back the whole order.
                    if (itemDto.Quantity <= 0)
                    {
                        throw new ArgumentException($"Quantity for product {itemDto.ProductId} must be greater than zero");
                    }

                    // A missing product and an inactive product give the same exception.
                    var product = await _context.Products.FindAsync(itemDto.ProductId);
                    if (product == null || !product.IsActive)
                    {
                        throw new ArgumentException($"Product {itemDto.ProductId} not found or inactive");
                    }

                    ProductMultiBuy? multiBuy = null;
                    decimal unitPrice;

                    // A multi-buy must exist, be active and belong to this line's product.
                    // Otherwise the line is rejected rather than falling back to the product
                    // price.
                    if (itemDto.ProductMultiBuyId.HasValue)
                    {
                        multiBuy = await _context.ProductMultiBuys.FindAsync(itemDto.ProductMultiBuyId.Value);
                        if (multiBuy == null || !multiBuy.IsActive || multiBuy.ProductId != itemDto.ProductId)
                        {
                            throw new ArgumentException($"Product multi-buy {itemDto.ProductMultiBuyId} not found, inactive, or doesn't belong to product {itemDto.ProductId}");
                        }
                        // The multi-buy price becomes the unit price and is then multiplied by the
                        // quantity. A price of 12.50 with quantity 2 gives a line total of 25.00.
                        unitPrice = multiBuy.Price;
                    }
                    else
                    {
                        unitPrice = product.Price;
                    }

                    // Unit price and line total are copied onto the item, so the order's amounts
                    // stay fixed if product or multi-buy prices change later.
                    var orderItem = new OrderItem
                    {
                        Id = Guid.NewGuid(),
                        OrderId = order.Id,
                        ProductId = itemDto.ProductId,
                        ProductMultiBuyId = itemDto.ProductMultiBuyId,
                        Quantity = itemDto.Quantity,
                        UnitPrice = unitPrice,
                        TotalPrice = unitPrice * itemDto.Quantity
                    };

                    _context.OrderItems.Add(orderItem);
                    // Example: a product at 10.00 with quantity 3 (30.00) plus a multi-buy line of
                    // 25.00 gives a TotalAmount of 55.00.
                    totalAmount += orderItem.TotalPrice;
                }

                order.TotalAmount = totalAmount;

                // Writes the order and all items at once; the commit follows only if the save
                // succeeds.
                await _context.SaveChangesAsync();
                await transaction.CommitAsync();

                // The log names the customer or the identity, matching whichever one was set
                // above.
                if (customerId.HasValue)
                {
                    _logger.LogInformation("Created order {OrderId} for customer {CustomerId} with total {Total}", 
                        order.Id, customerId.Value, totalAmount);
                }
                else
                {
                    _logger.LogInformation("Created order {OrderId} for identity {Identity} with total {Total}", 
                        order.Id, identityReference, totalAmount);
                }

                // Send notifications
                await SendNewOrderNotification(order);

                // Reads the order again so the returned DTO carries product names, multi-buy
                // names, customer details and payments. The null-forgiving operator relies on the
                // order having just been committed.
                return (await GetOrderByIdAsync(order.Id))!;
            }
            catch
            {
                // Rolls back, then rethrows with the original stack trace.
                await transaction.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Sets any requested status without checking the transition, unlike the workflow methods
        /// below. Items with Product and Payments are included because the ledger helper reads
        /// item.Product.Name and the completed payment. Returns false only when the order does not
        /// exist.
        /// </summary>
        public async Task<bool> UpdateOrderStatusAsync(Guid id, UpdateOrderStatusDto updateOrderStatusDto)
        {
            var order = await _context.Orders
                .Include(o => o.Customer)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.Product)
                .Include(o => o.Payments)
                .FirstOrDefaultAsync(o => o.Id == id);
            
            if (order == null)
            {
                return false;
            }

            // The previous status feeds the once-per-order ledger check, the log line and the
            // notification body.
            var previousStatus = order.Status;
            order.Status = updateOrderStatusDto.Status;
            
            // An empty or null tracking number or note leaves the stored value as it is. A
            // non-empty note replaces the old one rather than appending.
            if (!string.IsNullOrEmpty(updateOrderStatusDto.TrackingNumber))
            {
                order.TrackingNumber = updateOrderStatusDto.TrackingNumber;
            }
            
            if (!string.IsNullOrEmpty(updateOrderStatusDto.Notes))
            {
                order.Notes = updateOrderStatusDto.Notes;
            }

            // ShippedAt is stamped only the first time an order is set to Shipped, so repeating
            // that update keeps the original time.
            if (updateOrderStatusDto.Status == OrderStatus.Shipped && !order.ShippedAt.HasValue)
            {
                order.ShippedAt = DateTime.UtcNow;
            }
            
            // Record sales ledger when payment is received (fulfilled sale), once per order: an
            // order set back to PaymentReceived, e.g. from Accepted or OnHold, already has its sale.
            if (updateOrderStatusDto.Status == OrderStatus.PaymentReceived && previousStatus != OrderStatus.PaymentReceived
                && !await _context.SalesLedgers.AnyAsync(sl => sl.OrderId == order.Id))
            {
                // Ledger rows and stock changes are only staged in the context; the
                // SaveChangesAsync below writes them in the same save as the new status.
                await RecordSalesLedgerAsync(order);
                
                // Deduct stock when payment is confirmed
                await DeductStockAsync(order);
            }

            // UpdatedAt is refreshed on every successful call, even when the status does not
            // change.
            order.UpdatedAt = DateTime.UtcNow;

            // The notification is sent after this save, so a notification failure cannot undo the
            // status change.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Updated order {OrderId} status from {PreviousStatus} to {NewStatus}", 
                id, previousStatus, updateOrderStatusDto.Status);

            // Send notifications for status changes
            await SendOrderStatusNotification(order, previousStatus, updateOrderStatusDto.Status);

            return true;
        }

        /// <summary>
        /// Lets an identity cancel its own order. The stored IdentityReference must equal the given
        /// one, and the order must still be PendingPayment. Both failures return false without
        /// saying which. No notification is sent, and stock needs no change, because stock is
        /// deducted only on payment.
        /// </summary>
        public async Task<bool> CancelOrderAsync(Guid id, string identityReference)
        {
            var order = await _context.Orders.FindAsync(id);
            
            if (order == null || order.IdentityReference != identityReference)
            {
                return false;
            }

            // Only allow cancellation of pending orders
            if (order.Status != OrderStatus.PendingPayment)
            {
                return false;
            }

            order.Status = OrderStatus.Cancelled;
            order.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync();

            _logger.LogInformation("Cancelled order {OrderId} by identity {Identity}", id, identityReference);
            return true;
        }

        /// <summary>
        /// Needs Items with Product and Payments loaded, because oi.Product.Name is read directly;
        /// Customer may be absent and then maps to null. DisplayName uses the Telegram display
        /// name, else "@" plus the username, else first and last name trimmed: first "Ann" and no
        /// last name give "Ann". CustomerType buckets TotalOrders: 0 New, 1 First-time, 2–4
        /// Regular, 5–19 Loyal, 20 or more VIP, so 7 orders give "Loyal".
        /// </summary>
        private static OrderDto MapToDto(Order order)
        {
            return new OrderDto
            {
                Id = order.Id,
                CustomerId = order.CustomerId,
                IdentityReference = order.IdentityReference,
                Status = order.Status,
                Customer = order.Customer == null ? null : new CustomerSummaryDto
                {
                    Id = order.Customer.Id,
                    DisplayName = !string.IsNullOrEmpty(order.Customer.TelegramDisplayName)
                        ? order.Customer.TelegramDisplayName
                        : !string.IsNullOrEmpty(order.Customer.TelegramUsername)
                            ? $"@{order.Customer.TelegramUsername}"
                            : $"{order.Customer.TelegramFirstName} {order.Customer.TelegramLastName}".Trim(),
                    TelegramUsername = order.Customer.TelegramUsername,
                    TotalOrders = order.Customer.TotalOrders,
                    TotalSpent = order.Customer.TotalSpent,
                    CustomerType = order.Customer.TotalOrders == 0 ? "New"
                        : order.Customer.TotalOrders == 1 ? "First-time"
                        : order.Customer.TotalOrders < 5 ? "Regular"
                        : order.Customer.TotalOrders < 20 ? "Loyal"
                        : "VIP",
                    RiskScore = order.Customer.RiskScore,
                    LastActiveAt = order.Customer.LastActiveAt,
                    IsBlocked = order.Customer.IsBlocked
                },
                TotalAmount = order.TotalAmount,
                Currency = order.Currency,
                ShippingName = order.ShippingName,
                ShippingAddress = order.ShippingAddress,
                ShippingCity = order.ShippingCity,
                ShippingPostCode = order.ShippingPostCode,
                ShippingCountry = order.ShippingCountry,
                Notes = order.Notes,
                TrackingNumber = order.TrackingNumber,
                CreatedAt = order.CreatedAt,
                UpdatedAt = order.UpdatedAt,
                PaidAt = order.PaidAt,
                AcceptedAt = order.AcceptedAt,
                PackingStartedAt = order.PackingStartedAt,
                DispatchedAt = order.DispatchedAt,
                ExpectedDeliveryDate = order.ExpectedDeliveryDate,
                ActualDeliveryDate = order.ActualDeliveryDate,
                OnHoldAt = order.OnHoldAt,
                AcceptedByUser = order.AcceptedByUser,
                PackedByUser = order.PackedByUser,
                DispatchedByUser = order.DispatchedByUser,
                OnHoldReason = order.OnHoldReason,
                ShippedAt = order.ShippedAt,
                Items = order.Items.Select(oi => new OrderItemDto
                {
                    Id = oi.Id,
                    ProductId = oi.ProductId,
                    ProductMultiBuyId = oi.ProductMultiBuyId,
                    ProductName = oi.Product.Name,
                    ProductMultiBuyName = oi.ProductMultiBuy?.Name,
                    Quantity = oi.Quantity,
                    UnitPrice = oi.UnitPrice,
                    TotalPrice = oi.TotalPrice
                }).ToList(),
                Payments = order.Payments.Select(cp => new CryptoPaymentDto
                {
                    Id = cp.Id,
                    OrderId = cp.OrderId,
                    Currency = cp.Currency,
                    WalletAddress = cp.WalletAddress,
                    RequiredAmount = cp.RequiredAmount,
                    PaidAmount = cp.PaidAmount,
                    Status = cp.Status,
                    BTCPayInvoiceId = cp.BTCPayInvoiceId,
                    TransactionHash = cp.TransactionHash,
                    CreatedAt = cp.CreatedAt,
                    PaidAt = cp.PaidAt,
                    ExpiresAt = cp.ExpiresAt
                }).ToList()
            };
        }

        // Order workflow methods

        public async Task<bool> AcceptOrderAsync(Guid id, string userName, AcceptOrderDto acceptDto)
        {
            // Customer is included only so that the notification below can reach the customer by
            // Telegram.
            var order = await _context.Orders
                .Include(o => o.Customer)
                .FirstOrDefaultAsync(o => o.Id == id);
            // Accepting is allowed only from PaymentReceived; any other status, or a missing
            // order, returns false.
            if (order == null || order.Status != OrderStatus.PaymentReceived)
            {
                return false;
            }

            // Always PaymentReceived here, because of the guard above.
            var previousStatus = order.Status;
            order.Status = OrderStatus.Accepted;
            order.AcceptedAt = DateTime.UtcNow;
            order.AcceptedByUser = userName;
            
            // A non-empty note replaces the existing Notes; empty input keeps it.
            if (!string.IsNullOrEmpty(acceptDto.Notes))
            {
                order.Notes = acceptDto.Notes;
            }

            order.UpdatedAt = DateTime.UtcNow;
            // AcceptedAt, set here, is what RemoveFromHoldAsync later reads to send a held order
            // back to Accepted.
            await _context.SaveChangesAsync();

            _logger.LogInformation("Order {OrderId} accepted by {User}", id, userName);

            // Send Telegram notification to customer about acceptance
            await SendOrderStatusNotification(order, previousStatus, OrderStatus.Accepted);

            return true;
        }

        /// <summary>
        /// Moves Accepted to Packing and stamps PackingStartedAt and the user. Those stamps let
        /// RemoveFromHoldAsync restore Packing.
        /// </summary>
        public async Task<bool> StartPackingAsync(Guid id, string userName, StartPackingDto packingDto)
        {
            var order = await _context.Orders
                .Include(o => o.Customer)
                .FirstOrDefaultAsync(o => o.Id == id);
            // Any status other than Accepted, including Packing itself, returns false, so packing
            // cannot be started twice.
            if (order == null || order.Status != OrderStatus.Accepted)
            {
                return false;
            }

            var previousStatus = order.Status;
            order.Status = OrderStatus.Packing;
            order.PackingStartedAt = DateTime.UtcNow;
            order.PackedByUser = userName;
            
            if (!string.IsNullOrEmpty(packingDto.Notes))
            {
                order.Notes = packingDto.Notes;
            }

            order.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            _logger.LogInformation("Order {OrderId} packing started by {User}", id, userName);

            // Send Telegram notification to customer that packing has started
            await SendOrderStatusNotification(order, previousStatus, OrderStatus.Packing);

            return true;
        }

        /// <summary>
        /// Moves Packing to Dispatched, stamping the time and the user and storing the tracking
        /// number exactly as given, even if empty.
        /// </summary>
        public async Task<bool> DispatchOrderAsync(Guid id, string userName, DispatchOrderDto dispatchDto)
        {
            var order = await _context.Orders
                .Include(o => o.Customer)
                .FirstOrDefaultAsync(o => o.Id == id);
            if (order == null || order.Status != OrderStatus.Packing)
            {
                return false;
            }

            order.Status = OrderStatus.Dispatched;
            order.DispatchedAt = DateTime.UtcNow;
            order.DispatchedByUser = userName;
            order.TrackingNumber = dispatchDto.TrackingNumber;
            
            // Calculate expected delivery date
            var expectedDelivery = DateTime.UtcNow.AddDays(dispatchDto.EstimatedDeliveryDays);
            // Skip weekends for UK delivery
            while (expectedDelivery.DayOfWeek == DayOfWeek.Saturday || expectedDelivery.DayOfWeek == DayOfWeek.Sunday)
            {
                // Runs at most twice, because Saturday moves to Sunday and Sunday moves to Monday.
                expectedDelivery = expectedDelivery.AddDays(1);
            }
            // Example: dispatch on a Thursday with 3 estimated days lands on Sunday, and the loop
            // moves it to Monday. The time of day is kept from the dispatch moment.
            order.ExpectedDeliveryDate = expectedDelivery;
            
            if (!string.IsNullOrEmpty(dispatchDto.Notes))
            {
                order.Notes = dispatchDto.Notes;
            }

            order.UpdatedAt = DateTime.UtcNow;
            // ShippedAt is copied from DispatchedAt, so readers of ShippedAt also see dispatched
            // orders.
            order.ShippedAt = order.DispatchedAt; // Maintain legacy compatibility
            
            await _context.SaveChangesAsync();

            _logger.LogInformation("Order {OrderId} dispatched by {User} with tracking {TrackingNumber}", 
                id, userName, dispatchDto.TrackingNumber);

            // Send Telegram notification to customer that order has been dispatched
            await SendOrderStatusNotification(order, OrderStatus.Packing, OrderStatus.Dispatched);

            // The notification has already been sent with Packing as the previous status, which
            // the guard guarantees.
            return true;
        }

        public async Task<bool> PutOnHoldAsync(Guid id, string userName, PutOnHoldDto holdDto)
        {
            // Only an order not yet dispatched can be put on hold, as RemoveFromHoldAsync returns
            // it to its step from the order's stamps. The order is loaded without Customer and no
            // notification is sent.
            var order = await _context.Orders.FindAsync(id);
            // Dispatched, Delivered, Cancelled, Refunded and OnHold orders are refused. Holding an
            // order twice therefore fails and keeps the first OnHoldAt and reason.
            if (order == null || order.Status is not (OrderStatus.PendingPayment or OrderStatus.PaymentReceived or OrderStatus.Accepted or OrderStatus.Packing))
            {
                return false;
            }

            // The previous status is not stored; RemoveFromHoldAsync rebuilds it from the order's
            // timestamps.
            order.Status = OrderStatus.OnHold;
            order.OnHoldAt = DateTime.UtcNow;
            order.OnHoldReason = holdDto.Reason;
            
            if (!string.IsNullOrEmpty(holdDto.Notes))
            {
                order.Notes = holdDto.Notes;
            }

            order.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            _logger.LogInformation("Order {OrderId} put on hold by {User}: {Reason}", 
                id, userName, holdDto.Reason);

            return true;
        }

        /// <summary>
        /// Returns a held order to the furthest step its stamps show, checked from latest to
        /// earliest, then clears the hold fields. No notification is sent.
        /// </summary>
        public async Task<bool> RemoveFromHoldAsync(Guid id, string userName)
        {
            var order = await _context.Orders.FindAsync(id);
            if (order == null || order.Status != OrderStatus.OnHold)
            {
                return false;
            }

            // Determine which status to return to based on assignment. Payment is stamped by the
            // payment webhook (PaidAt) or recorded in the sales ledger by UpdateOrderStatusAsync.
            if (order.AcceptedAt != null && order.PackingStartedAt != null)
            {
                // Both stamps mean packing had started, for example an order held while in
                // Packing.
                order.Status = OrderStatus.Packing;
            }
            else if (order.AcceptedAt != null)
            {
                // Accepted but never packed: for example, an order put on hold straight after
                // acceptance returns to Accepted.
                order.Status = OrderStatus.Accepted;
            }
            else if (order.PaidAt != null || await _context.SalesLedgers.AnyAsync(sl => sl.OrderId == order.Id))
            {
                // The ledger query runs only when PaidAt is null, because the || short-circuits.
                order.Status = OrderStatus.PaymentReceived;
            }
            else
            {
                // No payment evidence at all, so the order goes back to waiting for payment.
                order.Status = OrderStatus.PendingPayment;
            }

            // Clearing the reason and time means the order no longer looks held in the DTO.
            order.OnHoldAt = null;
            order.OnHoldReason = null;
            order.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            _logger.LogInformation("Order {OrderId} removed from hold by {User}, returned to {Status}", 
                id, userName, order.Status);

            return true;
        }

        /// <summary>
        /// Moves Dispatched to Delivered. It uses the supplied delivery date, or the current UTC
        /// time when none is given. No notification is sent.
        /// </summary>
        public async Task<bool> MarkDeliveredAsync(Guid id, MarkDeliveredDto deliveredDto)
        {
            var order = await _context.Orders.FindAsync(id);
            if (order == null || order.Status != OrderStatus.Dispatched)
            {
                return false;
            }

            order.Status = OrderStatus.Delivered;
            order.ActualDeliveryDate = deliveredDto.ActualDeliveryDate ?? DateTime.UtcNow;
            
            if (!string.IsNullOrEmpty(deliveredDto.Notes))
            {
                order.Notes = deliveredDto.Notes;
            }

            order.UpdatedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            _logger.LogInformation("Order {OrderId} marked as delivered", id);

            return true;
        }

        /// <summary>
        /// Same loading and newest-first order as the other list queries, filtered to one exact
        /// status.
        /// </summary>
        public async Task<IEnumerable<OrderDto>> GetOrdersByStatusAsync(OrderStatus status)
        {
            var orders = await _context.Orders
                .Include(o => o.Customer)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.Product)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.ProductMultiBuy)
                .Include(o => o.Payments)
                .Where(o => o.Status == status)
                .OrderByDescending(o => o.CreatedAt)
                .ToListAsync();

            return orders.Select(MapToDto);
        }

        /// <summary>
        /// Lists orders still waiting on payment or on acceptance after payment.
        /// </summary>
        public async Task<IEnumerable<OrderDto>> GetOrdersRequiringActionAsync()
        {
            var orders = await _context.Orders
                .Include(o => o.Customer)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.Product)
                .Include(o => o.Items)
                    .ThenInclude(oi => oi.ProductMultiBuy)
                .Include(o => o.Payments)
                .Where(o => o.Status == OrderStatus.PendingPayment || 
                           o.Status == OrderStatus.PaymentReceived)
                .OrderByDescending(o => o.CreatedAt)
                .ToListAsync();

            return orders.Select(MapToDto);
        }

        /// <summary>
        /// Returns Accepted orders, the ones ready to start packing, not orders already in Packing.
        /// </summary>
        public async Task<IEnumerable<OrderDto>> GetOrdersForPackingAsync()
        {
            return await GetOrdersByStatusAsync(OrderStatus.Accepted);
        }

        /// <summary>
        /// Held orders of any earlier step, because the hold does not record which step it
        /// interrupted.
        /// </summary>
        public async Task<IEnumerable<OrderDto>> GetOrdersOnHoldAsync()
        {
            return await GetOrdersByStatusAsync(OrderStatus.OnHold);
        }

        /// <summary>
        /// Runs after the order is committed; exceptions are logged here, so a push failure never
        /// fails order creation.
        /// </summary>
        private async Task SendNewOrderNotification(Order order)
        {
            try
            {
                var title = "🛒 New Order Received";
                // The short id is the first eight characters of the Guid's default text form, and
                // the amount has two decimals: a total of 55 shows as £55.00.
                var body = $"Order #{order.Id.ToString().Substring(0, 8)} created for £{order.TotalAmount:F2}. Awaiting payment.";

                await _pushNotificationService.SendOrderNotificationAsync(order.Id, title, body);
                _logger.LogInformation("Sent new order notification for order {OrderId}", order.Id);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send new order notification for order {OrderId}", order.Id);
            }
        }

        /// <summary>
        /// Sends the admin push first, then the Telegram message only when Customer is loaded. All
        /// callers in this class include Customer before calling. Both sends share one try, so if
        /// the push throws, the Telegram message is skipped, and the exception is logged rather
        /// than rethrown.
        /// </summary>
        private async Task SendOrderStatusNotification(Order order, OrderStatus previousStatus, OrderStatus newStatus)
        {
            try
            {
                var title = GetOrderStatusNotificationTitle(newStatus);
                var body = GetOrderStatusNotificationBody(order, previousStatus, newStatus);

                // Send push notification to admins
                await _pushNotificationService.SendOrderNotificationAsync(order.Id, title, body);
                
                // Send Telegram message to customer (silent if no telegramUserId)
                if (order.Customer != null)
                {
                    // Only the order id and new status are passed; the messaging service builds
                    // the customer text itself.
                    await _teleBotMessagingService.SendOrderStatusUpdateAsync(order.Id, newStatus);
                }
                
                _logger.LogInformation("Sent order status notifications for order {OrderId}: {Status} (Admin + Customer)", 
                    order.Id, newStatus);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send order status notification for order {OrderId}", order.Id);
            }
        }

        /// <summary>
        /// PendingPayment, Shipped and any other status without an entry get the generic title.
        /// </summary>
        private static string GetOrderStatusNotificationTitle(OrderStatus status)
        {
            return status switch
            {
                OrderStatus.PaymentReceived => "💰 Payment Confirmed",
                OrderStatus.Accepted => "✅ Order Accepted",
                OrderStatus.Packing => "📦 Being Packed",
                OrderStatus.Dispatched => "🚚 Order Dispatched",
                OrderStatus.Delivered => "🎉 Order Delivered",
                OrderStatus.OnHold => "⏸\uFE0F Order On Hold",
                OrderStatus.Cancelled => "❌ Order Cancelled",
                OrderStatus.Refunded => "💸 Order Refunded",
                _ => "📋 Order Updated"
            };
        }

        /// <summary>
        /// Short id and two-decimal amount are built as in the new-order message. The fallback
        /// names both statuses: PendingPayment restored from OnHold reads "status updated from
        /// OnHold to PendingPayment".
        /// </summary>
        private static string GetOrderStatusNotificationBody(Order order, OrderStatus previousStatus, OrderStatus newStatus)
        {
            var orderIdShort = order.Id.ToString().Substring(0, 8);
            var amount = order.TotalAmount.ToString("F2");
            
            return newStatus switch
            {
                OrderStatus.PaymentReceived => $"Order #{orderIdShort} payment confirmed (£{amount}). Ready for acceptance.",
                OrderStatus.Accepted => $"Order #{orderIdShort} has been accepted and is ready for packing.",
                OrderStatus.Packing => $"Order #{orderIdShort} is being packed. Will be dispatched soon.",
                OrderStatus.Dispatched => $"Order #{orderIdShort} dispatched with tracking: {order.TrackingNumber ?? "TBA"}",
                OrderStatus.Delivered => $"Order #{orderIdShort} has been delivered successfully.",
                OrderStatus.OnHold => $"Order #{orderIdShort} has been put on hold: {order.OnHoldReason}",
                OrderStatus.Cancelled => $"Order #{orderIdShort} has been cancelled.",
                OrderStatus.Refunded => $"Order #{orderIdShort} has been refunded (£{amount}).",
                _ => $"Order #{orderIdShort} status updated from {previousStatus} to {newStatus}."
            };
        }

        /// <summary>
        /// Records sales ledger entry when payment is confirmed (fulfilled sale)
        /// </summary>
        private async Task RecordSalesLedgerAsync(Order order)
        {
            // Uses the first completed payment, if any; with none, the crypto fields are null.
            // That payment's whole PaidAmount is repeated on every row of the order, while
            // SalePriceFiat is the line total: 3 × 10.00 gives 30.00.
            var completedPayment = order.Payments.FirstOrDefault(p => p.Status == PaymentStatus.Completed);
            
            foreach (var item in order.Items)
            {
                var salesLedger = new SalesLedger
                {
                    Id = Guid.NewGuid(),
                    OrderId = order.Id,
                    ProductId = item.ProductId,
                    ProductName = item.Product.Name,
                    Quantity = item.Quantity,
                    SalePriceFiat = item.TotalPrice,
                    FiatCurrency = "GBP",
                    SalePriceBTC = completedPayment?.PaidAmount,
                    Cryptocurrency = completedPayment?.Currency.ToString(),
                    SoldAt = DateTime.UtcNow
                };
                
                // Rows are only added to the context; UpdateOrderStatusAsync saves them with the
                // status change.
                _context.SalesLedgers.Add(salesLedger);
                
                _logger.LogInformation("Recorded sales ledger entry for Order {OrderId}, Product {ProductId}, Quantity {Quantity}", 
                    order.Id, item.ProductId, item.Quantity);
            }
        }

        /// <summary>
        /// Deducts stock quantities when payment is confirmed
        /// </summary>
        private async Task DeductStockAsync(Order order)
        {
            // FindAsync returns the tracked product, so two lines for the same product see the
            // already-reduced stock. With stock 5 and two lines of 3, the first leaves 2 and the
            // second only logs a warning. Shortfalls never deduct partially and never block the
            // status change; a missing product is skipped silently.
            foreach (var item in order.Items)
            {
                var product = await _context.Products.FindAsync(item.ProductId);
                if (product != null && product.StockQuantity >= item.Quantity)
                {
                    product.StockQuantity -= item.Quantity;
                    product.UpdatedAt = DateTime.UtcNow;
                    
                    _logger.LogInformation("Deducted {Quantity} units from product {ProductId} stock (Order {OrderId})", 
                        item.Quantity, item.ProductId, order.Id);
                }
                else if (product != null)
                {
                    _logger.LogWarning("Insufficient stock for product {ProductId}. Order {OrderId} requires {Required} but only {Available} available", 
                        item.ProductId, order.Id, item.Quantity, product.StockQuantity);
                }
            }
        }
    }
}
