/*
 * Berserk mode of the character and the players in sight.
 * 0x30BF entity state: uint unique id, byte kind (4 Berserk), byte 1 on / 0 off. Fires OnBerserk.
 * 0xB0A7 answer on the character's Berserk request (0x70A7: byte 1): byte 1 done, or byte 2 and
 *   ushort reason (3 the character is dead, 7 Berserk already).
 */
using RSBot.Core.Event;

namespace RSBot.Core.Network.Handler.Agent.Entity;

internal sealed class EntityStateResponse : IPacketHandler
{
    public ushort Opcode => 0x30BF;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var uniqueId = packet.ReadUInt();
        if (packet.ReadByte() != 4)
            return;
        var on = packet.ReadByte() == 1;
        if (Game.Player?.UniqueId == uniqueId)
            Game.Player.Berserk = on;
        EventManager.FireEvent("OnBerserk", uniqueId, on);
    }
}

internal sealed class BerserkResponse : IPacketHandler
{
    public ushort Opcode => 0xB0A7;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        if (packet.ReadByte() == 2)
            Log.Warn($"Berserk refused ({packet.ReadUShort()}).");
    }
}
