/*
 * The resurrection skill chosen in the Skills tab, kept in the player config as its chain (skill
 * group), so an upgrade keeps the choice; the trace casts it on the dead.
 */
using RSBot.Core.Objects.Skill;

namespace RSBot.Core.Components;

public static partial class SkillManager
{
    public const string ResurrectionSkillKey = "RSBot.Skills.ResurrectionSkill";

    /// <summary>The highest known level of the chosen chain; null when none is chosen or known.</summary>
    public static SkillInfo ResurrectionSkill
    {
        get
        {
            var group = PlayerConfig.Get(ResurrectionSkillKey, string.Empty);
            return group.Length == 0 ? null : Game.Player?.Skills.KnownSkills.ToArray()
                .Where(s => s.Record?.Basic_Group == group)
                .OrderByDescending(s => s.Record.Basic_Level).FirstOrDefault();
        }
    }
}
