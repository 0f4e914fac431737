/*
 * Checks the application's configuration at startup. It throws InvalidOperationException on the
 * first setting it treats as fatal and logs warnings for softer problems. ValidateConfiguration is
 * the entry point: it runs the JWT check only in Production or when Jwt:Key has a value, then runs
 * the SilverPay, production-safeguard and environment checks in that order. A throw in an earlier
 * check stops every later one. Several checks get stricter only when the host environment is
 * Production, and the class keeps no state beyond its three injected services.
 */
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LittleShop.Services;

public class ConfigurationValidationService
{
    private readonly IConfiguration _configuration;
    private readonly IWebHostEnvironment _environment;
    private readonly ILogger<ConfigurationValidationService> _logger;

    public ConfigurationValidationService(
        IConfiguration configuration,
        IWebHostEnvironment environment,
        ILogger<ConfigurationValidationService> logger)
    {
        _configuration = configuration;
        _environment = environment;
        _logger = logger;
    }

    public void ValidateConfiguration()
    {
        _logger.LogInformation("🔍 Validating application configuration...");

        // A key set in any environment is still checked, so a short key fails even outside
        // Production. Without a key, Development only logs a warning, and other non-production
        // environments skip the check silently.
        if (_environment.IsProduction() || !string.IsNullOrEmpty(_configuration["Jwt:Key"]))
        {
            ValidateJwtConfiguration();
        }
        else if (_environment.IsDevelopment())
        {
            _logger.LogWarning("⚠️ JWT validation skipped in development. Configure Jwt:Key for production readiness.");
        }

        ValidateSilverPayConfiguration();
        ValidateProductionSafeguards();
        ValidateEnvironmentConfiguration();

        // Reached only when no check threw, so this line marks a full pass.
        _logger.LogInformation("✅ Configuration validation completed successfully");
    }

    private void ValidateJwtConfiguration()
    {
        var jwtKey = _configuration["Jwt:Key"];
        
        if (string.IsNullOrEmpty(jwtKey))
        {
            throw new InvalidOperationException(
                "🚨 CRITICAL: JWT Key not configured. Set Jwt:Key in appsettings.json");
        }

        // The match is a case-sensitive substring test, so the phrase anywhere inside a longer key
        // still rejects it.
        if (jwtKey.Contains("ThisIsASuperSecretKey"))
        {
            throw new InvalidOperationException(
                "🚨 CRITICAL: Default JWT key detected. Generate a new secure key!");
        }

        // Length counts UTF-16 characters, so a 31-character key fails and a 32-character key
        // passes.
        if (jwtKey.Length < 32)
        {
            throw new InvalidOperationException(
                "🚨 CRITICAL: JWT key too short. Must be at least 32 characters.");
        }

        _logger.LogInformation("✅ JWT configuration validated");
    }

    private void ValidateSilverPayConfiguration()
    {
        var silverPayUrl = _configuration["SilverPay:BaseUrl"];
        var silverPayKey = _configuration["SilverPay:ApiKey"];

        if (string.IsNullOrEmpty(silverPayUrl))
        {
            throw new InvalidOperationException(
                "🚨 CRITICAL: SilverPay BaseUrl not configured");
        }

        if (string.IsNullOrEmpty(silverPayKey))
        {
            throw new InvalidOperationException(
                "🚨 CRITICAL: SilverPay ApiKey not configured");
        }

        // Outside Production, localhost URLs and test-looking keys are accepted without comment.
        if (_environment.IsProduction())
        {
            // Check for development/test values in production
            if (silverPayUrl.Contains("localhost") || silverPayUrl.Contains("127.0.0.1"))
            {
                throw new InvalidOperationException(
                    "🚨 CRITICAL: SilverPay configured with localhost in production!");
            }

            // These matches are case-sensitive, so a key containing "Test" is not flagged, and a
            // match only warns rather than stopping startup.
            if (silverPayKey.Contains("test") || silverPayKey.Contains("mock") || silverPayKey.Contains("demo"))
            {
                _logger.LogWarning("⚠️ WARNING: SilverPay API key contains test/mock indicators in production");
            }
        }

        _logger.LogInformation("✅ SilverPay configuration validated");
    }

    private void ValidateProductionSafeguards()
    {
        // Check for any remaining development configurations
        var devConfigurations = _configuration.GetSection("SilverPay").GetChildren()
            .Where(x => x.Key.ToLower().Contains("mock") || x.Key.ToLower().Contains("test"))
            .ToList();

        // These warnings are logged in every environment, not just Production.
        if (devConfigurations.Any())
        {
            foreach (var config in devConfigurations)
            {
                _logger.LogWarning("⚠️ Found mock/test configuration: {Key} = {Value}", 
                    config.Key, config.Value);
            }
        }

        if (_environment.IsProduction())
        {
            // Check for any configuration that might enable dangerous behaviors
            var mockServiceEnabled = _configuration.GetValue<bool>("SilverPay:UseMockService");
            if (mockServiceEnabled)
            {
                throw new InvalidOperationException(
                    "🚨 CRITICAL: Mock service enabled in production! Set SilverPay:UseMockService to false");
            }

            // Check for other potential development settings
            var dangerousConfigs = new[]
            {
                "Testing:Enabled",
                "Mock:Enabled",
                "Development:MockPayments",
                "Debug:MockServices"
            };

            // The first key that reads as true throws, so any later keys in the list are not
            // checked on that run.
            foreach (var configKey in dangerousConfigs)
            {
                if (_configuration.GetValue<bool>(configKey))
                {
                    throw new InvalidOperationException(
                        $"🚨 CRITICAL: Dangerous test configuration enabled in production: {configKey}");
                }
            }
        }

        _logger.LogInformation("✅ Production safeguards validated");
    }

    private void ValidateEnvironmentConfiguration()
    {
        _logger.LogInformation("🌍 Environment: {Environment}", _environment.EnvironmentName);

        // Validate database connection string
        var connectionString = _configuration.GetConnectionString("DefaultConnection");
        if (string.IsNullOrEmpty(connectionString))
        {
            throw new InvalidOperationException(
                "🚨 CRITICAL: Database connection string not configured");
        }

        // SQLite is detected only by the file name appearing in the string, and finding it
        // produces a warning rather than a failure.
        if (_environment.IsProduction() && connectionString.Contains("littleshop.db"))
        {
            _logger.LogWarning("⚠️ WARNING: Using SQLite database in production. Consider PostgreSQL/SQL Server for production.");
        }

        _logger.LogInformation("✅ Environment configuration validated");
    }
}
