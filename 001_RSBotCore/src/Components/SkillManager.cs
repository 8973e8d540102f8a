/*
 * The character's skills as other parts choose them. ResurrectionSkill is the known skill whose id
 * the player config keeps under "RSBot.Skills.ResurrectionSkill" (chosen on the Skills tab); null
 * when none is chosen or the character no longer knows it.
 */
using RSBot.Core.Objects.Skill;

namespace RSBot.Core.Components;

public static partial class SkillManager
{
    public static SkillInfo ResurrectionSkill
    {
        get
        {
            var id = PlayerConfig.Get("RSBot.Skills.ResurrectionSkill", 0u);
            return id == 0 ? null : Game.Player?.Skills.KnownSkills.FirstOrDefault(s => s.Id == id);
        }
    }
}
