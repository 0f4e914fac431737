/*
 * Keeps a per-bot register of the Telegram users who have talked to each bot, and moves those
 * users to another bot when one fails. RecordContactAsync creates or refreshes one row per bot and
 * Telegram user. GetOrphanedContactsAsync picks the rows of a bot that are still Active and not
 * yet recovered. Both PrepareContactRecoveryAsync, a read-only report, and MigrateContactsAsync,
 * which copies rows to a target bot and marks the sources Migrated, build on it.
 * CreateContactBackupAsync exports all rows of a bot into DTOs, and RestoreContactsFromBackupAsync
 * imports them into any bot while skipping users already there. Every writing method goes through
 * the shared context and saves once at its end.
 */
using LittleShop.Data;
using LittleShop.Models;
using LittleShop.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LittleShop.Services;

/// <summary>
/// Implementation of bot contact management service
/// </summary>
public class BotContactService : IBotContactService
{
    /// <summary>
    /// Shared EF Core context for every query and write in this service; changes a method makes to
    /// tracked rows are only written by that method's closing SaveChangesAsync.
    /// </summary>
    private readonly LittleShopContext _context;
    private readonly ILogger<BotContactService> _logger;
    /// <summary>
    /// Used only by NotifyContactOfBotChangeAsync to queue the bot-change message.
    /// </summary>
    private readonly IMessageDeliveryService _messageService;

    public BotContactService(
        LittleShopContext context,
        ILogger<BotContactService> logger,
        IMessageDeliveryService messageService)
    {
        _context = context;
        _logger = logger;
        _messageService = messageService;
    }

    /// <summary>
    /// Record contact interaction for orphan recovery
    /// </summary>
    public async Task<BotContact> RecordContactAsync(Guid botId, TelegramUserDto user)
    {
        // A contact is identified by the pair of bot id and Telegram user id, so the same user
        // gets a separate row on each bot.
        var contact = await _context.BotContacts
            .FirstOrDefaultAsync(c => c.BotId == botId && c.TelegramUserId == user.Id);

        if (contact != null)
        {
            // Update existing contact
            contact.TelegramUsername = user.Username ?? string.Empty;
            // Null name parts interpolate as empty and Trim removes the leftover space: FirstName
            // "Ann" with LastName null gives "Ann", and both null give an empty string.
            contact.DisplayName = $"{user.FirstName} {user.LastName}".Trim();
            contact.FirstName = user.FirstName ?? string.Empty;
            contact.LastName = user.LastName ?? string.Empty;
            contact.LastContactDate = DateTime.UtcNow;
            // Each call counts one interaction; a new row starts at 1, so the third call for a
            // user on a bot leaves the count at 3.
            contact.TotalInteractions++;
            contact.UpdatedAt = DateTime.UtcNow;
            
            _context.BotContacts.Update(contact);
        }
        else
        {
            // Create new contact
            contact = new BotContact
            {
                Id = Guid.NewGuid(),
                BotId = botId,
                TelegramUserId = user.Id,
                TelegramUsername = user.Username ?? string.Empty,
                DisplayName = $"{user.FirstName} {user.LastName}".Trim(),
                FirstName = user.FirstName ?? string.Empty,
                LastName = user.LastName ?? string.Empty,
                FirstContactDate = DateTime.UtcNow,
                LastContactDate = DateTime.UtcNow,
                TotalInteractions = 1,
                LastKnownLanguage = user.LanguageCode ?? "en",
                Status = ContactStatus.Active,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                IsActive = true
            };

            // The new row is Active with IsActive set, matching the active-only filter of
            // GetBotContactsAsync; LastKnownLanguage falls back to "en" when Telegram sends no
            // language code.
            await _context.BotContacts.AddAsync(contact);
        }

        // One save covers either the insert or the update, and the returned entity is the tracked
        // instance.
        await _context.SaveChangesAsync();
        _logger.LogInformation("Recorded contact {UserId} for bot {BotId}", user.Id, botId);
        
        return contact;
    }

    /// <summary>
    /// Get all contacts for a specific bot
    /// </summary>
    public async Task<IEnumerable<BotContact>> GetBotContactsAsync(Guid botId, bool activeOnly = true)
    {
        var query = _context.BotContacts
            .Where(c => c.BotId == botId);

        if (activeOnly)
        {
            // Active-only needs both the IsActive flag and the Active status, so rows marked
            // Migrated or Recovered drop out even while IsActive stays true.
            query = query.Where(c => c.IsActive && c.Status == ContactStatus.Active);
        }

        // Most recently contacted users come first.
        return await query.OrderByDescending(c => c.LastContactDate).ToListAsync();
    }

    /// <summary>
    /// Get orphaned contacts from a failed bot
    /// </summary>
    public async Task<IEnumerable<BotContact>> GetOrphanedContactsAsync(Guid failedBotId)
    {
        // Orphans are rows of the failed bot still in Active status and not flagged IsRecovered.
        // Migrated rows fail both tests, so calling MigrateContactsAsync again for the same bot
        // finds nothing left to move. Users with the most interactions come first.
        return await _context.BotContacts
            .Where(c => c.BotId == failedBotId && 
                       c.Status == ContactStatus.Active && 
                       !c.IsRecovered)
            .OrderByDescending(c => c.TotalInteractions)
            .ToListAsync();
    }

    /// <summary>
    /// Migrate contacts from one bot to another
    /// </summary>
    public async Task<bool> MigrateContactsAsync(Guid fromBotId, Guid toBotId)
    {
        try
        {
            // Orphans are read before the target is checked, but no row is changed until the check
            // passes, so a missing target returns false with nothing modified.
            var contactsToMigrate = await GetOrphanedContactsAsync(fromBotId);
            
            var targetBot = await _context.Bots.FindAsync(toBotId);
            if (targetBot == null)
            {
                _logger.LogError("Target bot {BotId} not found", toBotId);
                return false;
            }

            // For each orphan a fresh row is built for the target bot. Its interaction count is
            // reset to 0 and its status is Recovered, and it carries over identity, language,
            // customer link and preferences. It is only added when the target has no row for that
            // user yet; the source row is marked Migrated either way.
            foreach (var contact in contactsToMigrate)
            {
                // Create new contact record for target bot
                var recoveredContact = new BotContact
                {
                    Id = Guid.NewGuid(),
                    BotId = toBotId,
                    TelegramUserId = contact.TelegramUserId,
                    TelegramUsername = contact.TelegramUsername,
                    DisplayName = contact.DisplayName,
                    FirstName = contact.FirstName,
                    LastName = contact.LastName,
                    FirstContactDate = DateTime.UtcNow, // Fresh start with new bot
                    LastContactDate = DateTime.UtcNow,
                    TotalInteractions = 0, // Reset for new bot
                    LastKnownLanguage = contact.LastKnownLanguage,
                    Status = ContactStatus.Recovered,
                    CustomerId = contact.CustomerId, // Preserve customer link
                    IsRecovered = true,
                    RecoveredFromBotId = fromBotId,
                    RecoveredAt = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    IsActive = true,
                    Preferences = contact.Preferences, // Preserve user preferences
                    Notes = $"Migrated from bot {fromBotId} on {DateTime.UtcNow:yyyy-MM-dd}"
                };

                // A user who already has a contact on the target bot keeps that one
                if (!await _context.BotContacts.AnyAsync(c => c.BotId == toBotId && c.TelegramUserId == contact.TelegramUserId))
                    await _context.BotContacts.AddAsync(recoveredContact);

                // Mark original contact as migrated
                contact.Status = ContactStatus.Migrated;
                // Setting IsRecovered on the source row as well keeps it out of the orphan query.
                contact.IsRecovered = true;
                contact.UpdatedAt = DateTime.UtcNow;
                _context.BotContacts.Update(contact);

                _logger.LogInformation("Migrated contact {UserId} from bot {FromBot} to {ToBot}", 
                    contact.TelegramUserId, fromBotId, toBotId);
            }

            // This one save writes every insert and update from the loop. An exception anywhere
            // above it goes to the catch, and the method returns false instead of throwing.
            await _context.SaveChangesAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to migrate contacts from {FromBot} to {ToBot}", fromBotId, toBotId);
            return false;
        }
    }

    /// <summary>
    /// Prepare contact recovery for a failed bot
    /// </summary>
    public async Task<BotContactRecoveryDto> PrepareContactRecoveryAsync(Guid failedBotId)
    {
        // Report only; nothing in this method modifies rows.
        var orphanedContacts = await GetOrphanedContactsAsync(failedBotId);
        // FindAsync gives null for an unknown id, which the report shows as "Unknown" instead of
        // failing.
        var failedBot = await _context.Bots.FindAsync(failedBotId);
        
        // Candidate targets are the other bots in Active status. Each one's CurrentContactCount
        // counts its rows with IsActive set whatever their status, so migrated and recovered rows
        // that keep IsActive are included.
        var availableBots = await _context.Bots
            .Where(b => b.Id != failedBotId && b.Status == Enums.BotStatus.Active)
            .ToListAsync();

        // A contact counts as high value with more than 10 interactions or any customer link. So
        // 11 interactions counts, exactly 10 without a customer does not, and 2 interactions with
        // a CustomerId does.
        return new BotContactRecoveryDto
        {
            FailedBotId = failedBotId,
            FailedBotName = failedBot?.Name ?? "Unknown",
            OrphanedContactCount = orphanedContacts.Count(),
            AvailableRecoveryBots = availableBots.Select(b => new BotInfoDto 
            { 
                Id = b.Id, 
                Name = b.Name, 
                Status = b.Status.ToString(),
                CurrentContactCount = _context.BotContacts.Count(c => c.BotId == b.Id && c.IsActive)
            }).ToList(),
            ContactDetails = orphanedContacts.Select(c => new ContactSummaryDto
            {
                TelegramUserId = c.TelegramUserId,
                Username = c.TelegramUsername,
                DisplayName = c.DisplayName,
                TotalInteractions = c.TotalInteractions,
                LastContactDate = c.LastContactDate,
                IsCustomer = c.CustomerId.HasValue
            }).ToList(),
            HighValueContacts = orphanedContacts.Count(c => c.TotalInteractions > 10 || c.CustomerId.HasValue)
        };
    }

    /// <summary>
    /// Send notification to contact about bot change
    /// </summary>
    public async Task<bool> NotifyContactOfBotChangeAsync(long telegramUserId, string newBotUsername)
    {
        try
        {
            // The username follows an @ as given, so callers pass it without its own leading @.
            var message = $"Hello! Your previous bot is temporarily unavailable. " +
                         $"Please continue your conversation with our new bot: @{newBotUsername} " +
                         $"All your order history and preferences have been preserved.";

            // Use message delivery service to send notification
            await _messageService.QueueRecoveryMessageAsync(telegramUserId, message);
            // true only means the message was queued through IMessageDeliveryService; a queueing
            // exception is logged and reported as false.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to notify user {UserId} of bot change", telegramUserId);
            return false;
        }
    }

    /// <summary>
    /// Create contact backup for specific bot
    /// </summary>
    public async Task<ContactBackupDto> CreateContactBackupAsync(Guid botId)
    {
        // activeOnly: false exports every row of the bot, including Migrated and Recovered ones,
        // ordered by most recent contact.
        var contacts = await GetBotContactsAsync(botId, activeOnly: false);
        var bot = await _context.Bots.FindAsync(botId);
        
        // Status is exported as its enum name so RestoreContactsFromBackupAsync can parse it back;
        // ContactCount equals the length of Contacts when the backup is made.
        return new ContactBackupDto
        {
            BackupId = Guid.NewGuid(),
            BotId = botId,
            BotName = bot?.Name ?? "Unknown",
            BackupDate = DateTime.UtcNow,
            ContactCount = contacts.Count(),
            Contacts = contacts.Select(c => new ContactExportDto
            {
                TelegramUserId = c.TelegramUserId,
                TelegramUsername = c.TelegramUsername,
                DisplayName = c.DisplayName,
                FirstName = c.FirstName,
                LastName = c.LastName,
                FirstContactDate = c.FirstContactDate,
                LastContactDate = c.LastContactDate,
                TotalInteractions = c.TotalInteractions,
                LastKnownLanguage = c.LastKnownLanguage,
                Status = c.Status.ToString(),
                CustomerId = c.CustomerId,
                Preferences = c.Preferences,
                Notes = c.Notes
            }).ToList()
        };
    }

    /// <summary>
    /// Restore contacts from backup
    /// </summary>
    public async Task<bool> RestoreContactsFromBackupAsync(Guid toBotId, ContactBackupDto backup)
    {
        try
        {
            // Each exported contact is looked up by target bot and Telegram user id. Users already
            // on the target are left untouched, so restoring the same backup twice adds nothing
            // the second time.
            foreach (var contactData in backup.Contacts)
            {
                // Check if contact already exists
                var existingContact = await _context.BotContacts
                    .FirstOrDefaultAsync(c => c.BotId == toBotId && c.TelegramUserId == contactData.TelegramUserId);

                if (existingContact == null)
                {
                    // Restored rows keep the backed-up dates, counts and status, and record the
                    // backup's source bot as RecoveredFromBotId. Enum.Parse throws on a status
                    // name that is not a ContactStatus member; the catch turns that into false
                    // before anything is saved.
                    var newContact = new BotContact
                    {
                        Id = Guid.NewGuid(),
                        BotId = toBotId,
                        TelegramUserId = contactData.TelegramUserId,
                        TelegramUsername = contactData.TelegramUsername,
                        DisplayName = contactData.DisplayName,
                        FirstName = contactData.FirstName,
                        LastName = contactData.LastName,
                        FirstContactDate = contactData.FirstContactDate,
                        LastContactDate = contactData.LastContactDate,
                        TotalInteractions = contactData.TotalInteractions,
                        LastKnownLanguage = contactData.LastKnownLanguage,
                        Status = Enum.Parse<ContactStatus>(contactData.Status),
                        CustomerId = contactData.CustomerId,
                        IsRecovered = true,
                        RecoveredFromBotId = backup.BotId,
                        RecoveredAt = DateTime.UtcNow,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow,
                        IsActive = true,
                        Preferences = contactData.Preferences,
                        Notes = $"Restored from backup {backup.BackupId} on {DateTime.UtcNow:yyyy-MM-dd}"
                    };

                    await _context.BotContacts.AddAsync(newContact);
                }
            }

            // One save writes all added rows; the logged count is the number of contacts in the
            // backup, not the number added.
            await _context.SaveChangesAsync();
            _logger.LogInformation("Restored {Count} contacts from backup to bot {BotId}", 
                backup.Contacts.Count, toBotId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore contacts from backup");
            return false;
        }
    }
}

/// <summary>
/// DTO for Telegram user information
/// </summary>
public class TelegramUserDto
{
    /// <summary>
    /// Telegram's numeric user id, matched against BotContact.TelegramUserId.
    /// </summary>
    public long Id { get; set; }
    /// <summary>
    /// Username, FirstName, LastName and LanguageCode may be null; RecordContactAsync replaces
    /// nulls with empty text or "en".
    /// </summary>
    public string Username { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string LanguageCode { get; set; }
}

/// <summary>
/// Bot contact recovery information
/// </summary>
public class BotContactRecoveryDto
{
    public Guid FailedBotId { get; set; }
    public string FailedBotName { get; set; } = string.Empty;
    /// <summary>
    /// Number of orphans found, equal to the length of ContactDetails.
    /// </summary>
    public int OrphanedContactCount { get; set; }
    /// <summary>
    /// Orphans with more than 10 interactions or a linked customer.
    /// </summary>
    public int HighValueContacts { get; set; }
    public List<BotInfoDto> AvailableRecoveryBots { get; set; } = new();
    public List<ContactSummaryDto> ContactDetails { get; set; } = new();
}

/// <summary>
/// Basic bot information for recovery
/// </summary>
public class BotInfoDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Count of the bot's rows with IsActive set, whatever their status.
    /// </summary>
    public int CurrentContactCount { get; set; }
}

/// <summary>
/// Contact summary for recovery operations
/// </summary>
public class ContactSummaryDto
{
    public long TelegramUserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int TotalInteractions { get; set; }
    public DateTime LastContactDate { get; set; }
    /// <summary>
    /// True when the contact has a CustomerId.
    /// </summary>
    public bool IsCustomer { get; set; }
}

/// <summary>
/// Contact backup information
/// </summary>
public class ContactBackupDto
{
    /// <summary>
    /// New id for each backup, written into the Notes of every contact restored from it.
    /// </summary>
    public Guid BackupId { get; set; }
    /// <summary>
    /// Source bot, stored as RecoveredFromBotId on restored rows.
    /// </summary>
    public Guid BotId { get; set; }
    public string BotName { get; set; } = string.Empty;
    public DateTime BackupDate { get; set; }
    public int ContactCount { get; set; }
    public List<ContactExportDto> Contacts { get; set; } = new();
}

/// <summary>
/// Contact export data for backup
/// </summary>
public class ContactExportDto
{
    public long TelegramUserId { get; set; }
    public string TelegramUsername { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public DateTime FirstContactDate { get; set; }
    public DateTime LastContactDate { get; set; }
    public int TotalInteractions { get; set; }
    public string LastKnownLanguage { get; set; } = string.Empty;
    /// <summary>
    /// ContactStatus member name; restore parses it back with Enum.Parse.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public Guid? CustomerId { get; set; }
    public string? Preferences { get; set; }
    public string? Notes { get; set; }
}
