/*
 * Defines what a caller submits to record one bot activity, plus a summary shape for live
 * activity. The data-annotation attributes set required fields and maximum string lengths, which
 * are checked when the model is validated.
 */
using System.ComponentModel.DataAnnotations;

namespace LittleShop.DTOs;

public class CreateBotActivityDto
{
    [Required]
    public Guid BotId { get; set; }

    [Required]
    [StringLength(256)]
    public string SessionIdentifier { get; set; } = string.Empty;

    /// <summary>
    /// These strings are not marked Required, so they default to empty when the caller omits them.
    /// </summary>
    [StringLength(100)]
    public string UserDisplayName { get; set; } = string.Empty;

    [Required]
    [StringLength(50)]
    public string ActivityType { get; set; } = string.Empty;

    [Required]
    [StringLength(500)]
    public string ActivityDescription { get; set; } = string.Empty;

    /// <summary>
    /// These fields are nullable so a missing product, order, value or quantity stays distinct from
    /// zero.
    /// </summary>
    public Guid? ProductId { get; set; }
    
    [StringLength(200)]
    public string ProductName { get; set; } = string.Empty;
    
    public Guid? OrderId { get; set; }
    
    public decimal? Value { get; set; }
    
    public int? Quantity { get; set; }
    
    [StringLength(100)]
    public string CategoryName { get; set; } = string.Empty;
    
    /// <summary>
    /// When the caller leaves Platform out, it is recorded as "Telegram".
    /// </summary>
    [StringLength(100)]
    public string Platform { get; set; } = "Telegram";
    
    [StringLength(50)]
    public string DeviceType { get; set; } = string.Empty;
    
    [StringLength(100)]
    public string Location { get; set; } = string.Empty;
    
    /// <summary>
    /// Metadata defaults to an empty JSON object and, unlike the other strings, has no length
    /// limit.
    /// </summary>
    public string Metadata { get; set; } = "{}";
}

public class LiveActivitySummaryDto
{
    public int ActiveUsers { get; set; }
    public int TotalActivitiesLast5Min { get; set; }
    public int ProductViewsLast5Min { get; set; }
    public int CartsActiveNow { get; set; }
    public decimal TotalValueInCartsNow { get; set; }
    /// <summary>
    /// These lists start out empty, so a summary with no users or activities still carries empty
    /// lists instead of nulls.
    /// </summary>
    public List<string> ActiveUserNames { get; set; } = new();
    public List<BotActivityDto> RecentActivities { get; set; } = new();
}
