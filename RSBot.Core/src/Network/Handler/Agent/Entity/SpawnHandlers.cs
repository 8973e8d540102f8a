/*
 * Entities coming into sight and leaving it, and movements.
 * 0x3015 spawn: byte kind (1 NPC, 2 player), uint unique id, uint model id, position; a player then
 *   has string name and byte life state.
 * 0x3016 despawn: uint unique id.
 * 0xB021 movement: uint unique id, position (the place it is now at); also the reply to the
 *   character's own move request.
 * 0x3017 life state: uint unique id, byte life state (the character's own, or a player in sight).
 */
using RSBot.Core.Components;
using RSBot.Core.Event;
using RSBot.Core.Network.Handler.Agent.Character;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Network.Handler.Agent.Entity;

internal sealed class EntitySpawnResponse : IPacketHandler
{
    public ushort Opcode => 0x3015;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var kind = packet.ReadByte();
        SpawnedBionic entity = kind == 2 ? new SpawnedPlayer() : new SpawnedNpcNpc();
        entity.UniqueId = packet.ReadUInt();
        entity.Record = Game.ReferenceManager.GetRefObjChar(packet.ReadUInt());
        entity.Movement.Source = PositionReader.Read(packet);
        if (entity is SpawnedPlayer player)
        {
            player.Name = packet.ReadString();
            player.LifeState = (LifeState)packet.ReadByte();
        }
        SpawnManager.Add(entity);
        EventManager.FireEvent("OnSpawnEntity", entity);
    }
}

internal sealed class EntityDespawnResponse : IPacketHandler
{
    public ushort Opcode => 0x3016;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var uniqueId = packet.ReadUInt();
        SpawnManager.Remove(uniqueId);
        EventManager.FireEvent("OnDespawnEntity", uniqueId);
    }
}

internal sealed class EntityMovementResponse : IPacketHandler
{
    public ushort Opcode => 0xB021;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var uniqueId = packet.ReadUInt();
        var position = PositionReader.Read(packet);
        if (Game.Player?.UniqueId == uniqueId)
            Game.Player.Movement.Source = position;
        else if (SpawnManager.TryGetEntity<SpawnedBionic>(uniqueId, out var entity))
            entity.Movement.Source = position;
        EventManager.FireEvent("OnEntityMove", uniqueId);
    }
}

internal sealed class EntityLifeStateResponse : IPacketHandler
{
    public ushort Opcode => 0x3017;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var uniqueId = packet.ReadUInt();
        var state = (LifeState)packet.ReadByte();
        if (Game.Player?.UniqueId == uniqueId)
            Game.Player.State.LifeState = state;
        else if (SpawnManager.TryGetEntity<SpawnedPlayer>(uniqueId, out var player))
            player.LifeState = state;
        EventManager.FireEvent("OnLifeStateChanged", uniqueId, state);
    }
}
