/*
 * The replies to learning and taking down skills and masteries; each applies the change to the
 * character's known skills or masteries and fires its event (the skill tree and the Skills plugin
 * listen). A skill point update (0x304E, kind 2) follows each change of SP.
 * 0xB0A1 skill learned (request 0x70A1: uint skill id): byte 1, uint skill id; or byte 2, ushort
 *   error. A skill of a chain already known replaces the lower level (OnSkillUpgraded(old, new)),
 *   else it is added (OnSkillLearned(new)).
 * 0xB0A2 mastery learned (request 0x70A2: uint mastery id, byte 1): byte 1, uint mastery id, byte
 *   new level; or byte 2, ushort error. Fires OnLearnSkillMastery(mastery).
 * 0xB202 skill taken down (request 0x7222: uint potion item id, uint skill id, byte 0): byte 1; or
 *   byte 2, ushort error. The skill is Skills.PendingWithdrawSkill; the level below takes its
 *   place, or none at level 1. Fires OnWithdrawSkill(old, new or null).
 * 0xB203 mastery lowered (request 0x7223: uint potion item id, uint mastery id, byte level): byte 1,
 *   uint mastery id, byte new level; or byte 2, ushort error. Fires OnWithdrawMastery(id, level).
 */
using RSBot.Core.Event;
using RSBot.Core.Objects.Skill;

namespace RSBot.Core.Network.Handler.Agent.Skill;

internal sealed class SkillLearnResponse : IPacketHandler
{
    public ushort Opcode => 0xB0A1;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var known = Game.Player?.Skills.KnownSkills;
        if (known == null || packet.ReadByte() != 1)
            return;

        var learned = new SkillInfo(packet.ReadUInt());
        var group = learned.Record?.Basic_Group;
        var index = known.FindIndex(s => group != null && s.Record?.Basic_Group == group);
        if (index < 0)
        {
            known.Add(learned);
            EventManager.FireEvent("OnSkillLearned", learned);
            return;
        }

        var old = known[index];
        known[index] = learned;
        EventManager.FireEvent("OnSkillUpgraded", old, learned);
    }
}

internal sealed class MasteryLearnResponse : IPacketHandler
{
    public ushort Opcode => 0xB0A2;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        if (Game.Player == null || packet.ReadByte() != 1)
            return;

        var mastery = SetMastery(packet.ReadUInt(), packet.ReadByte());
        Log.Notify($"Mastery [{mastery.Record?.Name ?? mastery.Id.ToString()}] learned: lv.{mastery.Level}.");
        EventManager.FireEvent("OnLearnSkillMastery", mastery);
    }

    internal static MasteryInfo SetMastery(uint id, byte level)
    {
        var masteries = Game.Player.Skills.Masteries;
        var mastery = masteries.FirstOrDefault(m => m.Id == id);
        if (mastery == null)
            masteries.Add(mastery = new MasteryInfo(id, level));
        mastery.Level = level;
        return mastery;
    }
}

internal sealed class SkillWithdrawResponse : IPacketHandler
{
    public ushort Opcode => 0xB202;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var skills = Game.Player?.Skills;
        if (skills == null || packet.ReadByte() != 1)
            return;

        var index = skills.KnownSkills.FindIndex(s => s.Id == skills.PendingWithdrawSkill);
        skills.PendingWithdrawSkill = 0;
        if (index < 0)
            return;

        var old = skills.KnownSkills[index];
        var below = Game.ReferenceManager.SkillData.Values
            .Where(s => s.Basic_Group == old.Record?.Basic_Group && s.Basic_Level == old.Record.Basic_Level - 1)
            .OrderBy(s => s.UI_SkillColumn == 255 ? 1 : 0).FirstOrDefault();
        var lower = below == null ? null : new SkillInfo(below.ID);
        if (lower == null)
            skills.KnownSkills.RemoveAt(index);
        else
            skills.KnownSkills[index] = lower;
        EventManager.FireEvent("OnWithdrawSkill", old, lower);
    }
}

internal sealed class MasteryWithdrawResponse : IPacketHandler
{
    public ushort Opcode => 0xB203;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        if (Game.Player == null || packet.ReadByte() != 1)
            return;

        var mastery = MasteryLearnResponse.SetMastery(packet.ReadUInt(), packet.ReadByte());
        EventManager.FireEvent("OnWithdrawMastery", mastery.Id, mastery.Level);
    }
}
