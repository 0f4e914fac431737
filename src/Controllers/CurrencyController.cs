using Microsoft.AspNetCore.Mvc;
using LittleShop.Services;

namespace LittleShop.Controllers;

[ApiController]
[Route("api/[controller]")]
public class CurrencyController : ControllerBase
{
    private readonly ISilverPayService _silverPayService;
    private readonly ISystemSettingsService _systemSettingsService;
    private readonly ILogger<CurrencyController> _logger;

    public CurrencyController(
        ISilverPayService silverPayService,
        ISystemSettingsService systemSettingsService,
        ILogger<CurrencyController> logger)
    {
        _silverPayService = silverPayService;
        _systemSettingsService = systemSettingsService;
        _logger = logger;
    }

    [HttpGet("available")]
    public async Task<ActionResult<IEnumerable<string>>> GetAvailableCurrencies()
    {
        try
        {
            var availableCurrencies = new List<string>();
            
            // Get supported currencies from SilverPay
            var supportedCurrencies = await _silverPayService.GetSupportedCurrenciesAsync();
            
            // Markers of test currencies
            var testCurrencies = new[] { "TBTC", "TETH", "TLTC", "TESTBTC", "TESTNET" };
            
            // A coin counts as a test coin if it contains any marker. For example, "TBTC" is a
            // test coin and needs a setting, while "BTC" and "TRX" do not.
            foreach (var currency in supportedCurrencies)
            {
                // Check if this is a test currency
                var isTestCurrency = testCurrencies.Any(tc => currency.Contains(tc, StringComparison.OrdinalIgnoreCase));
                
                if (isTestCurrency)
                {
                    // Only include test currencies if they're enabled in settings
                    var isEnabled = await _systemSettingsService.IsTestCurrencyEnabledAsync(currency);
                    // Each test coin is checked against the settings on its own, so enabling one
                    // test network does not enable the others.
                    if (isEnabled)
                    {
                        // The provider's order is kept, and a coin listed twice by the provider is
                        // added twice.
                        availableCurrencies.Add(currency);
                    }
                }
                else
                {
                    // Always include real currencies
                    availableCurrencies.Add(currency);
                }
            }
            
            _logger.LogInformation("Available currencies: {Currencies}", string.Join(", ", availableCurrencies));
            
            return Ok(availableCurrencies);
        }
        catch (Exception ex)
        {
            // Buyers still get a success response with only BTC and ETH, whether the provider
            // failed, the settings lookup failed or the list was null. The real coins that were
            // already collected are dropped.
            _logger.LogError(ex, "Error getting available currencies");
            // Return a default fallback currencies list
            return Ok(new[] { "BTC", "ETH" });
        }
    }

    [HttpGet("silverpay/supported")]
    public async Task<ActionResult<IEnumerable<string>>> GetSilverPaySupportedCurrencies()
    {
        try
        {
            var supportedCurrencies = await _silverPayService.GetSupportedCurrenciesAsync();
            return Ok(supportedCurrencies);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting SilverPay supported currencies");
            // Unlike the buyer list, the raw provider list has no fallback, so a failure here
            // returns 500.
            return StatusCode(500, "Failed to get supported currencies");
        }
    }
}
