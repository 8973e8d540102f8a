/*
 * Flags that other parts of the bot read while deciding whether the bag may change: a shop talk in
 * progress, and pick-ups by the character or its ability pet (this program runs no pick-up).
 */
namespace RSBot.Core.Components;

public static partial class ShoppingManager
{
    public static bool Running { get; internal set; }
}

public static class PickupManager
{
    public static bool RunningAbilityPetPickup { get; internal set; }
    public static bool RunningPlayerPickup { get; internal set; }
}
