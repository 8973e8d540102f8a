/*
 * The character's masteries and known skills.
 */
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Objects.Skill;

/// <summary>
/// Skill, mastery and buff entries keep only their id (and a mastery's level) and look their
/// reference record up again on each read of Record.
/// </summary>
public sealed class SkillInfo(uint id)
{
    public uint Id { get; } = id;
    public RefSkill Record => Game.ReferenceManager.GetRefSkill(Id);
}

public sealed class MasteryInfo(uint id, byte level)
{
    public uint Id { get; } = id;
    public byte Level { get; set; } = level;
    /// <summary>
    /// An id missing from SkillMasteryData gives null rather than throwing.
    /// </summary>
    public RefSkillMastery Record => Game.ReferenceManager.SkillMasteryData.TryGetValue(Id, out var record) ? record : null;
}

public sealed class Skills
{
    public List<SkillInfo> KnownSkills { get; } = new();
    public List<MasteryInfo> Masteries { get; } = new();
    public uint PendingWithdrawSkill { get; set; }
}

public sealed class BuffInfo(uint id)
{
    public uint Id { get; } = id;
    public RefSkill Record => Game.ReferenceManager.GetRefSkill(Id);
}
