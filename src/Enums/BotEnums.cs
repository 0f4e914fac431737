/*
 * Bot type and status enums, each with a single member.
 */
namespace LittleShop.Enums;

public enum BotType
{
    Telegram
}

public enum BotStatus
{
    Active
}
