namespace LittleShop.Enums;

/// <summary>
/// The coins a crypto payment can be requested in.
/// </summary>
public enum CryptoCurrency
{
    BTC,
    ETH,
    LTC,
    XMR,
    DASH,
    DOGE,
    ZEC,
    USDT
}
