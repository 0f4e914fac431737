/*
 * Admin-only MVC controller that shows and edits settings stored through ISystemSettingsService:
 * switches for the TBTC and TLTC test currencies, and the SilverPay connection settings. Index
 * reads each setting by key into a view model. The POST actions write settings back under those
 * same keys and end by redirecting to Index, passing the outcome through TempData.
 * TestSilverPayConnection calls the SilverPay service and records the time, success flag and
 * message of the attempt under the SilverPay.LastTest keys, which Index reads back for display.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using LittleShop.Services;

namespace LittleShop.Areas.Admin.Controllers
{
    [Area("Admin")]
    [Authorize(Policy = "AdminOnly")]
    public class SystemSettingsController : Controller
    {
        /// <summary>
        /// The single settings store: Index reads the keys that the POST actions write, so a key
        /// name changed in one place must change in the others.
        /// </summary>
        private readonly ISystemSettingsService _systemSettingsService;
        /// <summary>
        /// Used only by TestSilverPayConnection, as a live probe of the stored configuration.
        /// </summary>
        private readonly ISilverPayService _silverPayService;
        private readonly ILogger<SystemSettingsController> _logger;

        public SystemSettingsController(
            ISystemSettingsService systemSettingsService,
            ISilverPayService silverPayService,
            ILogger<SystemSettingsController> logger)
        {
            _systemSettingsService = systemSettingsService;
            _silverPayService = silverPayService;
            _logger = logger;
        }

        // GET: Admin/SystemSettings
        public async Task<IActionResult> Index()
        {
            // A failure in any read falls to the catch, which renders an empty model, so the page
            // still loads.
            try
            {
                // Only TBTC and TLTC are queried, each by its own call. Missing string settings
                // become "", so the view never gets nulls. LastTestSuccess defaults to false
                // before any test, and LastTestDate stays null. IsConfigured depends on BaseUrl
                // alone, so a stored URL with no API key still counts as configured.
                var model = new SystemSettingsViewModel();
                
                // Get test currency settings
                model.TestCurrencies = new Dictionary<string, bool>
                {
                    ["TBTC"] = await _systemSettingsService.IsTestCurrencyEnabledAsync("TBTC"),
                    ["TLTC"] = await _systemSettingsService.IsTestCurrencyEnabledAsync("TLTC")
                };

                // Get SilverPay configuration and status
                model.SilverPaySettings = new SilverPaySettingsViewModel
                {
                    BaseUrl = await _systemSettingsService.GetSettingAsync("SilverPay.BaseUrl") ?? "",
                    ApiKey = await _systemSettingsService.GetSettingAsync("SilverPay.ApiKey") ?? "",
                    WebhookSecret = await _systemSettingsService.GetSettingAsync("SilverPay.WebhookSecret") ?? "",
                    DefaultWebhookUrl = await _systemSettingsService.GetSettingAsync("SilverPay.DefaultWebhookUrl") ?? "",
                    LastTestDate = await _systemSettingsService.GetSettingAsync<DateTime?>("SilverPay.LastTestDate"),
                    LastTestSuccess = await _systemSettingsService.GetSettingAsync<bool>("SilverPay.LastTestSuccess", false),
                    LastTestMessage = await _systemSettingsService.GetSettingAsync("SilverPay.LastTestMessage") ?? ""
                };

                // Check if SilverPay is configured
                model.SilverPaySettings.IsConfigured = !string.IsNullOrEmpty(model.SilverPaySettings.BaseUrl);

                return View(model);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading system settings");
                // ViewBag rather than TempData, because this path renders the view directly
                // instead of redirecting.
                ViewBag.Error = "Failed to load system settings";
                return View(new SystemSettingsViewModel());
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateTestCurrencies(SystemSettingsViewModel model)
        {
            try
            {
                // With a null or empty dictionary nothing is written, yet the success message is
                // still set.
                if (model.TestCurrencies != null)
                {
                    foreach (var currency in model.TestCurrencies)
                    {
                        // Each pair is written by its own call. If one throws partway, the
                        // currencies already written are not undone here, and the catch reports
                        // failure.
                        await _systemSettingsService.SetTestCurrencyEnabledAsync(currency.Key, currency.Value);
                        _logger.LogInformation("Updated test currency {Currency} to {Enabled}", currency.Key, currency.Value);
                    }
                }

                // A redirect follows, so Index shows the stored SilverPay settings beside the switches.
                TempData["Success"] = "Test currency settings updated successfully";
                return RedirectToAction("Index");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating test currency settings");
                TempData["Error"] = "Failed to update test currency settings";
                return RedirectToAction("Index");
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UpdateSilverPaySettings(SilverPaySettingsViewModel model)
        {
            try
            {
                // Save SilverPay settings
                await _systemSettingsService.SetSettingAsync("SilverPay.BaseUrl", model.BaseUrl ?? "", "SilverPay API base URL");
                // Null fields are stored as "", so submitting a field blank overwrites its stored
                // value with an empty string; for example, leaving the API key blank erases it.
                // The four writes are separate calls, and keys written before a failure stay
                // updated.
                await _systemSettingsService.SetSettingAsync("SilverPay.ApiKey", model.ApiKey ?? "", "SilverPay API authentication key");
                await _systemSettingsService.SetSettingAsync("SilverPay.WebhookSecret", model.WebhookSecret ?? "", "SilverPay webhook validation secret");
                await _systemSettingsService.SetSettingAsync("SilverPay.DefaultWebhookUrl", model.DefaultWebhookUrl ?? "", "Default webhook URL for SilverPay notifications");

                // Only the fact of the update is logged, not the values.
                _logger.LogInformation("Updated SilverPay settings");
                TempData["Success"] = "SilverPay settings updated successfully";
                return RedirectToAction("Index");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating SilverPay settings");
                TempData["Error"] = "Failed to update SilverPay settings";
                return RedirectToAction("Index");
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> TestSilverPayConnection()
        {
            try
            {
                // This will test the connection using current settings
                string? baseUrl = await _systemSettingsService.GetSettingAsync("SilverPay.BaseUrl");

                // A missing or empty base URL stops here before any SilverPay call, and no
                // LastTest values are recorded for that attempt.
                if (string.IsNullOrEmpty(baseUrl))
                {
                    TempData["Error"] = "SilverPay base URL not configured";
                    return RedirectToAction("Index");
                }

                // Test with a simple API call
                var currencies = await _silverPayService.GetSupportedCurrenciesAsync();
                
                // Success needs a non-null, non-empty list. For example, a list of BTC and LTC
                // stores the message "Successfully connected. Supported currencies: BTC, LTC". A
                // null or empty list is recorded as a failed test, but it is shown to the admin as
                // a warning, not an error.
                if (currencies != null && currencies.Count > 0)
                {
                    // Stored as UTC, so Index shows the UTC time unless the view converts it.
                    await _systemSettingsService.SetSettingAsync("SilverPay.LastTestDate", DateTime.UtcNow);
                    await _systemSettingsService.SetSettingAsync("SilverPay.LastTestSuccess", true);
                    await _systemSettingsService.SetSettingAsync("SilverPay.LastTestMessage", $"Successfully connected. Supported currencies: {string.Join(", ", currencies)}");
                    
                    TempData["Success"] = $"SilverPay connection successful! Supported currencies: {string.Join(", ", currencies)}";
                    _logger.LogInformation("SilverPay connection test successful. Currencies: {Currencies}", string.Join(", ", currencies));
                }
                else
                {
                    await _systemSettingsService.SetSettingAsync("SilverPay.LastTestDate", DateTime.UtcNow);
                    await _systemSettingsService.SetSettingAsync("SilverPay.LastTestSuccess", false);
                    await _systemSettingsService.SetSettingAsync("SilverPay.LastTestMessage", "Connection established but no currencies returned");
                    
                    TempData["Warning"] = "SilverPay connection established but no supported currencies returned";
                    _logger.LogWarning("SilverPay connection test returned no currencies");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the SilverPay call or from the writes above land here, and the
                // raw exception message becomes both the stored LastTestMessage and the admin
                // notice. If these writes also throw, the exception leaves the action.
                await _systemSettingsService.SetSettingAsync("SilverPay.LastTestDate", DateTime.UtcNow);
                await _systemSettingsService.SetSettingAsync("SilverPay.LastTestSuccess", false);
                await _systemSettingsService.SetSettingAsync("SilverPay.LastTestMessage", ex.Message);
                
                TempData["Error"] = $"SilverPay connection test failed: {ex.Message}";
                _logger.LogError(ex, "SilverPay connection test failed");
            }

            // Reached by the success, warning and caught-failure paths alike.
            return RedirectToAction("Index");
        }
    }

    /// <summary>
    /// Index model. The initializers keep both properties non-null, so Index's catch can render a
    /// fresh instance.
    /// </summary>
    public class SystemSettingsViewModel
    {
        public Dictionary<string, bool> TestCurrencies { get; set; } = new();
        public SilverPaySettingsViewModel SilverPaySettings { get; set; } = new();
    }

    /// <summary>
    /// Bound as the form model by UpdateSilverPaySettings, which saves only the four connection
    /// fields. IsConfigured and the LastTest values are set only by Index, for display.
    /// </summary>
    public class SilverPaySettingsViewModel
    {
        public string BaseUrl { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public string WebhookSecret { get; set; } = "";
        public string DefaultWebhookUrl { get; set; } = "";
        public bool IsConfigured { get; set; }
        public DateTime? LastTestDate { get; set; }
        public bool LastTestSuccess { get; set; }
        public string LastTestMessage { get; set; } = "";
    }
}
