/*
 * The Skills plugin's start, created by the bot's start: it sets the skill down going, learns the
 * ticked chains when a character has loaded (OnEnterGame, once Game.Ready holds) and when its SP
 * change (the view learns on a changed tick), and gives the bot the Skills tab.
 */
using RSBot.Core.Event;
using RSBot.Skills.Components;

namespace RSBot.Skills;

public sealed class SkillsPlugin
{
    public string Title => "Skills";

    /// <summary>
    /// Sets the plugin's parts going; returns the view for the bot's tab. Called on the UI thread after
    /// Kernel.Initialize(...) and before the bot connects.
    /// </summary>
    public Control Start()
    {
        SkillDown.Initialize();
        EventManager.SubscribeEvent("OnEnterGame", LearnChosen);
        EventManager.SubscribeEvent("OnUpdateSkillPoints", LearnChosen);
        return Views.View.Instance;
    }

    /// <summary>Learns on a worker: the events come on the packet thread, which must stay free for the answers.</summary>
    internal static void LearnChosen() => Task.Run(SkillTree.LearnChosen);
}
