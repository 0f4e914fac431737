namespace LittleShop.Services;

/// <summary>
/// Seeds the sample catalog, postage rates and orders; meant to run on every start.
/// </summary>
public interface IDataSeederService
{
    Task SeedSampleDataAsync();
}
