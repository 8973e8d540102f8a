/*
 * What runs at a town NPC before its shopping. The town walk of a running bot (the botbase, behind
 * the licence) calls AtNpc at each NPC it reaches; the Skills plugin takes skills down at a
 * potion merchant there.
 */
namespace RSBot.Core.Components;

public static class TownNpcHooks
{
    /// <summary>Raised with the NPC's code name, on the walk's thread.</summary>
    public static event Action<string> BeforeShop;

    /// <summary>The town walk's step at one NPC: every hook runs, one that throws is logged.</summary>
    public static void AtNpc(string npcCodeName)
    {
        foreach (var hook in BeforeShop?.GetInvocationList().Cast<Action<string>>() ?? [])
        {
            try
            {
                hook(npcCodeName);
            }
            catch (Exception e)
            {
                Log.Warn($"At {npcCodeName}: {e.Message}");
            }
        }
    }
}
