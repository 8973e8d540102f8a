/*
 * A handler reads every packet of its opcode that travels towards its destination; a hook sees the
 * packet first and returns it, a replacement, or null to drop it.
 */
namespace RSBot.Core.Network;

public interface IPacketHandler
{
    ushort Opcode { get; }
    PacketDestination Destination { get; }
    void Invoke(Packet packet);
}

public interface IPacketHook
{
    ushort Opcode { get; }
    PacketDestination Destination { get; }
    Packet ReplacePacket(Packet packet);
}
