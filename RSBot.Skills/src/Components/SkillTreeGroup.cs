using RSBot.Core;
using RSBot.Core.Client.ReferenceObjects;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Skill;
using System.Collections.Generic;
using System.Linq;

namespace RSBot.Skills.Components;

/// <summary>A named, ordered group of skill chains in a mastery's skill tree.</summary>
internal sealed class SkillTreeGroup
{
    public string Name;
    public int Order;
    public List<SkillChain> Chains = [];
}

internal sealed class SkillChain
{
    public string Group;
    public byte Row;

    /// <summary>The levels of the chain.</summary>
    public List<RefSkill> Levels = [];

    /// <summary>
    /// Throws when Levels is empty.
    /// </summary>
    public RefSkill First => Levels[0];

    /// <summary>
    /// The highest level of this chain's group among the known skills, or 0 when none is known or
    /// there is no skill list.
    /// </summary>
    public int KnownLevel
    {
        get
        {
            var known = Game.Player?.Skills?.KnownSkills;
            if (known is null)
                return 0;

            var level = 0;
            foreach (var skill in known.ToArray())
                if (skill?.Record?.Basic_Group == Group && skill.Record.Basic_Level > level)
                    level = skill.Record.Basic_Level;
            return level;
        }
    }

    /// <summary>The next level to learn: the first level above what is already known.</summary>
    public RefSkill Next
    {
        get
        {
            var known = KnownLevel;
            // Relies on Levels being in ascending order. Known level 3 gives level 4. Null when
            // every level is known.
            return Levels.FirstOrDefault(l => l.Basic_Level > known);
        }
    }
}
