/*
 * The character data, 0x3013: uint unique id, uint model id, string name, byte level, byte race,
 * ulong gold, uint SP, uint HP, uint max HP, uint MP, uint max MP, position (ushort region, float x,
 * float y, float z), byte bag capacity, byte count of [byte slot, uint item id, ushort amount],
 * byte count of masteries [uint id, byte level], byte count of skills [uint id], byte count of
 * active buffs [uint skill id], byte life state. Fires OnLoadCharacter, then OnEnterGame.
 */
using RSBot.Core.Components;
using RSBot.Core.Event;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Skill;

namespace RSBot.Core.Network.Handler.Agent.Character;

internal sealed class CharacterDataResponse : IPacketHandler
{
    public ushort Opcode => 0x3013;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var player = new Player
        {
            UniqueId = packet.ReadUInt(),
            Record = Game.ReferenceManager.GetRefObjChar(packet.ReadUInt()),
            Name = packet.ReadString(),
            Level = packet.ReadByte(),
            Race = (ObjectCountry)packet.ReadByte(),
            Gold = packet.ReadULong(),
            SkillPoints = packet.ReadUInt(),
            Health = packet.ReadUInt(),
            MaximumHealth = packet.ReadUInt(),
            Mana = packet.ReadUInt(),
            MaximumMana = packet.ReadUInt()
        };
        player.Movement.Source = PositionReader.Read(packet);
        player.Inventory.Capacity = packet.ReadByte();
        for (int i = 0, count = packet.ReadByte(); i < count; i++)
            player.Inventory.SetItem(packet.ReadByte(), Game.ReferenceManager.GetRefItem(packet.ReadUInt()), packet.ReadUShort());
        for (int i = 0, count = packet.ReadByte(); i < count; i++)
            player.Skills.Masteries.Add(new MasteryInfo(packet.ReadUInt(), packet.ReadByte()));
        for (int i = 0, count = packet.ReadByte(); i < count; i++)
            player.Skills.KnownSkills.Add(new SkillInfo(packet.ReadUInt()));
        for (int i = 0, count = packet.ReadByte(); i < count; i++)
            player.State.ActiveBuffs.Add(new BuffInfo(packet.ReadUInt()));
        player.State.LifeState = (LifeState)packet.ReadByte();

        SpawnManager.Clear();
        Game.SelectedEntity = null;
        Game.Player = player;
        PlayerConfig.Load(player.Name);
        Log.Notify($"Character {player.Name} (lv.{player.Level}) loaded.");
        EventManager.FireEvent("OnLoadCharacter");
        Game.Ready = true;
        EventManager.FireEvent("OnEnterGame");
    }
}

/// <summary>Positions in frames: ushort region, float x, float y, float z.</summary>
internal static class PositionReader
{
    public static Position Read(Packet packet)
    {
        var region = new Region(packet.ReadUShort());
        return new Position(packet.ReadFloat(), packet.ReadFloat(), region) { Z = packet.ReadFloat() };
    }

    public static void Write(Packet packet, Position position)
    {
        packet.WriteUShort(position.Region.Id);
        packet.WriteFloat(position.X);
        packet.WriteFloat(position.Y);
        packet.WriteFloat(position.Z);
    }
}
