/*
 * The parts of the core start that need .NET's own HTTP and crypto stack (net10.0 build only): the
 * item-mall auto-buy, and the bot's start behind the licence.
 */
using RSBot.Core.Components;
using RSBot.Core.Event;

namespace RSBot.Core;

public static partial class Kernel
{
    static partial void StartComponents() => VipRepairMall.Initialize();
}

public sealed partial class Bot
{
    /// <summary>Starts the bot; the licence session decides first.</summary>
    public bool Start()
    {
        if (Running || !BotAuthorization.CanStart("start the bot"))
            return false;
        Running = true;
        EventManager.FireEvent("OnStartBot");
        return true;
    }
}
