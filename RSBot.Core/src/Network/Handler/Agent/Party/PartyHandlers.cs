/*
 * The party and teleports.
 * 0x3065 party: string leader (empty: in no party), byte count, count x string member name.
 * 0x3864 a party member took a teleport: string name, uint teleport id. Fires OnPartyMemberTeleport.
 * 0xB05A answer on the character's teleport (0x705A: uint teleport id): byte 1 and the position
 *   it arrived at, or byte 2 and ushort reason (1 no such teleport, 2 too far from it, 3 dead).
 *   What is in sight there comes in spawn and despawn frames.
 */
using RSBot.Core.Components;
using RSBot.Core.Event;
using RSBot.Core.Network.Handler.Agent.Character;

namespace RSBot.Core.Network.Handler.Agent.Party;

internal sealed class PartyResponse : IPacketHandler
{
    public ushort Opcode => 0x3065;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var leader = packet.ReadString();
        var members = new string[packet.ReadByte()];
        for (var i = 0; i < members.Length; i++)
            members[i] = packet.ReadString();
        Components.Party.Set(leader, members);
    }
}

internal sealed class PartyTeleportResponse : IPacketHandler
{
    public ushort Opcode => 0x3864;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet) => EventManager.FireEvent("OnPartyMemberTeleport", packet.ReadString(), packet.ReadUInt());
}

internal sealed class TeleportResponse : IPacketHandler
{
    public ushort Opcode => 0xB05A;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var player = Game.Player;
        if (player == null)
            return;
        if (packet.ReadByte() == 1)
            player.Movement.Source = PositionReader.Read(packet);
        else
            Log.Warn($"Teleport refused ({packet.ReadUShort()}).");
        player.Teleportation.IsTeleporting = false;
    }
}
