/*
 * Records bot metrics and bot sessions through LittleShopContext and builds summaries from them.
 * Metrics are saved singly or in batches, each stamped with the server's UTC time and with its
 * metadata stored as JSON text. Sessions are started, partly updated, ended, and swept closed
 * after inactivity. Read methods filter by bot and by optional inclusive date bounds, then map
 * entities to DTOs through two private mappers that turn the JSON back into dictionaries.
 * Summaries load the matching rows into memory and aggregate them there, including a per-day time
 * series.
 */
using LittleShop.Data;
using LittleShop.DTOs;
using LittleShop.Enums;
using LittleShop.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace LittleShop.Services;

public class BotMetricsService : IBotMetricsService
{
    private readonly LittleShopContext _context;
    private readonly ILogger<BotMetricsService> _logger;

    public BotMetricsService(LittleShopContext context, ILogger<BotMetricsService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// The timestamp and id are set on the server, not taken from the DTO. The entity is saved at
    /// once and returned through MapMetricToDto, so the returned metadata is the JSON
    /// round-tripped, not the caller's original objects.
    /// </summary>
    public async Task<BotMetricDto> RecordMetricAsync(Guid botId, CreateBotMetricDto dto)
    {
        var metric = new BotMetric
        {
            Id = Guid.NewGuid(),
            BotId = botId,
            MetricType = dto.MetricType,
            Value = dto.Value,
            Category = dto.Category,
            Description = dto.Description,
            Metadata = JsonSerializer.Serialize(dto.Metadata),
            RecordedAt = DateTime.UtcNow
        };

        _context.BotMetrics.Add(metric);
        await _context.SaveChangesAsync();

        return MapMetricToDto(metric);
    }

    /// <summary>
    /// Unlike RecordMetricAsync, any exception here is logged and reported as false instead of
    /// thrown. A null Metrics list ends up here as false, and an empty one saves nothing and still
    /// returns true.
    /// </summary>
    public async Task<bool> RecordMetricsBatchAsync(Guid botId, BotMetricsBatchDto dto)
    {
        try
        {
            // ToList materializes the projection once, so the logged count matches the rows added.
            var metrics = dto.Metrics.Select(m => new BotMetric
            {
                Id = Guid.NewGuid(),
                BotId = botId,
                MetricType = m.MetricType,
                Value = m.Value,
                Category = m.Category,
                Description = m.Description,
                Metadata = JsonSerializer.Serialize(m.Metadata),
                RecordedAt = DateTime.UtcNow
            }).ToList();

            _context.BotMetrics.AddRange(metrics);
            await _context.SaveChangesAsync();

            _logger.LogInformation("Recorded {Count} metrics for bot {BotId}", metrics.Count, botId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record metrics batch for bot {BotId}", botId);
            return false;
        }
    }

    /// <summary>
    /// Both bounds are inclusive, and a missing bound leaves that side open. Rows come newest first
    /// and are capped at 1000, so a wide range yields only the latest 1000.
    /// </summary>
    public async Task<IEnumerable<BotMetricDto>> GetBotMetricsAsync(Guid botId, DateTime? startDate = null, DateTime? endDate = null)
    {
        var query = _context.BotMetrics.Where(m => m.BotId == botId);

        if (startDate.HasValue)
            query = query.Where(m => m.RecordedAt >= startDate.Value);

        if (endDate.HasValue)
            query = query.Where(m => m.RecordedAt <= endDate.Value);

        var metrics = await query
            .OrderByDescending(m => m.RecordedAt)
            .Take(1000) // Limit for performance
            .ToListAsync();

        // Select is lazy, so the mapping runs when the caller enumerates the result.
        return metrics.Select(MapMetricToDto);
    }

    public async Task<BotMetricsSummaryDto> GetMetricsSummaryAsync(Guid botId, DateTime? startDate = null, DateTime? endDate = null)
    {
        // An unknown bot gets a summary with only BotId set and every other field at its default.
        var bot = await _context.Bots.FindAsync(botId);
        if (bot == null)
            return new BotMetricsSummaryDto { BotId = botId };

        // With no dates given, the window is the 30 days ending now.
        var start = startDate ?? DateTime.UtcNow.AddDays(-30);
        var end = endDate ?? DateTime.UtcNow;

        // Unlike GetBotMetricsAsync, there is no row cap, so every metric in the window is loaded.
        var metrics = await _context.BotMetrics
            .Where(m => m.BotId == botId && m.RecordedAt >= start && m.RecordedAt <= end)
            .ToListAsync();

        var sessions = await _context.BotSessions
            .Where(s => s.BotId == botId && s.StartedAt >= start && s.StartedAt <= end)
            .ToListAsync();

        // UniqueSessions counts distinct SessionIdentifier values, so two sessions sharing one
        // identifier add 2 to TotalSessions and 1 to UniqueSessions. TotalErrors sums the Value of
        // Error metrics and truncates it to int; it does not count rows.
        var summary = new BotMetricsSummaryDto
        {
            BotId = botId,
            BotName = bot.Name,
            PeriodStart = start,
            PeriodEnd = end,
            TotalSessions = sessions.Count,
            UniqueSessions = sessions.Select(s => s.SessionIdentifier).Distinct().Count(),
            TotalOrders = sessions.Sum(s => s.OrderCount),
            TotalRevenue = sessions.Sum(s => s.TotalSpent),
            TotalMessages = sessions.Sum(s => s.MessageCount),
            TotalErrors = (int)metrics.Where(m => m.MetricType == MetricType.Error).Sum(m => m.Value)
        };

        // Calculate average response time
        var responseTimeMetrics = metrics.Where(m => m.MetricType == MetricType.ResponseTime).ToList();
        // The guard is needed because Average throws on an empty sequence. With no samples,
        // AverageResponseTime keeps its default.
        if (responseTimeMetrics.Any())
        {
            summary.AverageResponseTime = responseTimeMetrics.Average(m => m.Value);
        }

        // Calculate uptime percentage
        var uptimeMetrics = metrics.Where(m => m.MetricType == MetricType.Uptime).ToList();
        if (uptimeMetrics.Any())
        {
            // Uptime values are read as minutes and divided by the window length. For the default
            // 30-day window (43200 minutes), values summing to 21600 give 50. A zero-length window
            // makes the decimal divisor zero, and the division throws.
            var totalMinutes = (end - start).TotalMinutes;
            var uptimeMinutes = uptimeMetrics.Sum(m => m.Value);
            summary.UptimePercentage = (uptimeMinutes / (decimal)totalMinutes) * 100;
        }

        // Group metrics by type
        summary.MetricsByType = metrics
            .GroupBy(m => m.MetricType.ToString())
            .ToDictionary(g => g.Key, g => g.Sum(m => m.Value));

        // Generate time series data
        summary.TimeSeries = GenerateTimeSeries(metrics, start, end);

        // MetricsByType now holds the summed Value per metric type, keyed by the enum name.
        // TimeSeries holds one point per day that had metrics.
        return summary;
    }

    /// <summary>
    /// The counters start at zero, and LastActivityAt equals StartedAt. EndedAt stays unset, which
    /// is what activeOnly queries and cleanup treat as open.
    /// </summary>
    public async Task<BotSessionDto> StartSessionAsync(Guid botId, CreateBotSessionDto dto)
    {
        var session = new BotSession
        {
            Id = Guid.NewGuid(),
            BotId = botId,
            SessionIdentifier = dto.SessionIdentifier,
            Platform = dto.Platform,
            StartedAt = DateTime.UtcNow,
            LastActivityAt = DateTime.UtcNow,
            Language = dto.Language,
            Country = dto.Country,
            IsAnonymous = dto.IsAnonymous,
            Metadata = JsonSerializer.Serialize(dto.Metadata),
            OrderCount = 0,
            MessageCount = 0,
            TotalSpent = 0
        };

        _context.BotSessions.Add(session);
        await _context.SaveChangesAsync();

        _logger.LogInformation("Started session {SessionId} for bot {BotId}", session.Id, botId);
        return MapSessionToDto(session);
    }

    /// <summary>
    /// Only supplied fields are written, and counters are replaced, not incremented, so callers
    /// must send running totals. Every call, even one with an empty DTO, refreshes LastActivityAt,
    /// which keeps the session out of CleanupInactiveSessionsAsync. The method returns false only
    /// for an unknown id.
    /// </summary>
    public async Task<bool> UpdateSessionAsync(Guid sessionId, UpdateBotSessionDto dto)
    {
        var session = await _context.BotSessions.FindAsync(sessionId);
        if (session == null)
            return false;

        session.LastActivityAt = DateTime.UtcNow;

        if (dto.OrderCount.HasValue)
            session.OrderCount = dto.OrderCount.Value;

        if (dto.MessageCount.HasValue)
            session.MessageCount = dto.MessageCount.Value;

        if (dto.TotalSpent.HasValue)
            session.TotalSpent = dto.TotalSpent.Value;

        // This sets EndedAt again even if the session already ended, whereas EndSessionAsync
        // refuses in that case.
        if (dto.EndSession.HasValue && dto.EndSession.Value)
            session.EndedAt = DateTime.UtcNow;

        // Null leaves the stored JSON as it is, while an empty dictionary replaces it.
        if (dto.Metadata != null)
            session.Metadata = JsonSerializer.Serialize(dto.Metadata);

        await _context.SaveChangesAsync();
        return true;
    }

    public async Task<BotSessionDto?> GetSessionAsync(Guid sessionId)
    {
        var session = await _context.BotSessions.FindAsync(sessionId);
        return session != null ? MapSessionToDto(session) : null;
    }

    /// <summary>
    /// Returns at most 100 sessions, newest first. activeOnly keeps only sessions with no EndedAt.
    /// </summary>
    public async Task<IEnumerable<BotSessionDto>> GetBotSessionsAsync(Guid botId, bool activeOnly = false)
    {
        var query = _context.BotSessions.Where(s => s.BotId == botId);

        if (activeOnly)
            query = query.Where(s => s.EndedAt == null);

        var sessions = await query
            .OrderByDescending(s => s.StartedAt)
            .Take(100)
            .ToListAsync();

        return sessions.Select(MapSessionToDto);
    }

    /// <summary>
    /// Unlike GetMetricsSummaryAsync, there is no default window, so omitting both dates covers
    /// every session of the bot. ActiveSessions plus CompletedSessions always equals TotalSessions.
    /// </summary>
    public async Task<BotSessionSummaryDto> GetSessionSummaryAsync(Guid botId, DateTime? startDate = null, DateTime? endDate = null)
    {
        var query = _context.BotSessions.Where(s => s.BotId == botId);

        if (startDate.HasValue)
            query = query.Where(s => s.StartedAt >= startDate.Value);

        if (endDate.HasValue)
            query = query.Where(s => s.StartedAt <= endDate.Value);

        var sessions = await query.ToListAsync();

        var summary = new BotSessionSummaryDto
        {
            TotalSessions = sessions.Count,
            ActiveSessions = sessions.Count(s => s.EndedAt == null),
            CompletedSessions = sessions.Count(s => s.EndedAt != null)
        };

        // With no sessions, the averages and breakdowns keep their DTO defaults, since Average
        // would throw on an empty list.
        if (sessions.Any())
        {
            var completedSessions = sessions.Where(s => s.EndedAt != null).ToList();
            if (completedSessions.Any())
            {
                // Only ended sessions count toward the duration, measured in minutes. Sessions of
                // 10 and 20 minutes give 15.
                summary.AverageSessionDuration = (decimal)completedSessions.Average(s => 
                    (s.EndedAt!.Value - s.StartedAt).TotalMinutes);
            }

            // These averages include still-open sessions, so an active session with no orders
            // pulls them down.
            summary.AverageOrdersPerSession = (decimal)sessions.Average(s => s.OrderCount);
            summary.AverageSpendPerSession = sessions.Average(s => s.TotalSpent);

            // Group by platform
            summary.SessionsByPlatform = sessions
                .GroupBy(s => s.Platform)
                .ToDictionary(g => g.Key, g => g.Count());

            // Group by country
            summary.SessionsByCountry = sessions
                .Where(s => !string.IsNullOrEmpty(s.Country))
                .GroupBy(s => s.Country!)
                .ToDictionary(g => g.Key, g => g.Count());

            // Group by language
            summary.SessionsByLanguage = sessions
                .GroupBy(s => s.Language)
                .ToDictionary(g => g.Key, g => g.Count());
        }

        // SessionsByCountry skips sessions whose Country is null or empty, so its counts can total
        // less than TotalSessions. The platform and language groupings include every session.
        return summary;
    }

    /// <summary>
    /// False covers both an unknown id and an already-ended session, so repeated calls never move
    /// EndedAt.
    /// </summary>
    public async Task<bool> EndSessionAsync(Guid sessionId)
    {
        var session = await _context.BotSessions.FindAsync(sessionId);
        if (session == null || session.EndedAt != null)
            return false;

        session.EndedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();

        _logger.LogInformation("Ended session {SessionId}", sessionId);
        return true;
    }

    /// <summary>
    /// A session is closed when it is still open and its LastActivityAt is strictly before now
    /// minus inactiveMinutes. It gets EndedAt = now, not its last activity time. With the default
    /// 30 at 12:00, a session last active at 11:29 closes and one active at 11:30 stays open. Zero
    /// or a negative value moves the cutoff to now or later, closing nearly all open sessions.
    /// </summary>
    public async Task<int> CleanupInactiveSessionsAsync(int inactiveMinutes = 30)
    {
        var cutoffTime = DateTime.UtcNow.AddMinutes(-inactiveMinutes);

        var inactiveSessions = await _context.BotSessions
            .Where(s => s.EndedAt == null && s.LastActivityAt < cutoffTime)
            .ToListAsync();

        foreach (var session in inactiveSessions)
        {
            session.EndedAt = DateTime.UtcNow;
        }

        // This save runs even when nothing matched; the method returns the number of sessions
        // closed.
        await _context.SaveChangesAsync();

        _logger.LogInformation("Cleaned up {Count} inactive sessions", inactiveSessions.Count);
        return inactiveSessions.Count;
    }

    /// <summary>
    /// JSON that deserializes to null yields an empty dictionary. A null or malformed string
    /// throws, the exception is swallowed, and the empty dictionary stands. Values come back as
    /// JsonElement, not their original types.
    /// </summary>
    private BotMetricDto MapMetricToDto(BotMetric metric)
    {
        var metadata = new Dictionary<string, object>();
        try
        {
            metadata = JsonSerializer.Deserialize<Dictionary<string, object>>(metric.Metadata) ?? new();
        }
        catch { }

        return new BotMetricDto
        {
            Id = metric.Id,
            BotId = metric.BotId,
            MetricType = metric.MetricType,
            Value = metric.Value,
            Category = metric.Category,
            Description = metric.Description,
            RecordedAt = metric.RecordedAt,
            Metadata = metadata
        };
    }

    /// <summary>
    /// Uses the same fallback as MapMetricToDto: unreadable or null metadata becomes an empty
    /// dictionary instead of failing the whole mapping.
    /// </summary>
    private BotSessionDto MapSessionToDto(BotSession session)
    {
        var metadata = new Dictionary<string, object>();
        try
        {
            metadata = JsonSerializer.Deserialize<Dictionary<string, object>>(session.Metadata) ?? new();
        }
        catch { }

        return new BotSessionDto
        {
            Id = session.Id,
            BotId = session.BotId,
            SessionIdentifier = session.SessionIdentifier,
            Platform = session.Platform,
            StartedAt = session.StartedAt,
            LastActivityAt = session.LastActivityAt,
            EndedAt = session.EndedAt,
            OrderCount = session.OrderCount,
            MessageCount = session.MessageCount,
            TotalSpent = session.TotalSpent,
            Language = session.Language,
            Country = session.Country,
            IsAnonymous = session.IsAnonymous,
            Metadata = metadata
        };
    }

    /// <summary>
    /// Walks calendar days from start's date through end's date inclusive, adding a point only for
    /// days that have metrics, so empty days are left out rather than zero-filled. Starting at
    /// 18:00 on the 3rd and ending at 09:00 on the 5th checks the 3rd, 4th and 5th. Each day
    /// rescans the whole list, so the work grows with days times metrics.
    /// </summary>
    private List<TimeSeriesDataPoint> GenerateTimeSeries(List<BotMetric> metrics, DateTime start, DateTime end)
    {
        var timeSeries = new List<TimeSeriesDataPoint>();
        var currentDate = start.Date;

        while (currentDate <= end.Date)
        {
            var dayMetrics = metrics.Where(m => m.RecordedAt.Date == currentDate).ToList();
            
            if (dayMetrics.Any())
            {
                timeSeries.Add(new TimeSeriesDataPoint
                {
                    Timestamp = currentDate,
                    Label = currentDate.ToString("yyyy-MM-dd"),
                    Value = dayMetrics.Sum(m => m.Value)
                });
            }

            currentDate = currentDate.AddDays(1);
        }

        return timeSeries;
    }
}
