/*
 * The character's moves. Request 0x7021: byte 1 (to a place), position (ushort region, float x,
 * float y, float z). The server answers with the movement 0xB021 of the character (applied by
 * EntityMovementResponse), once or on the way.
 */
using RSBot.Core.Network;
using RSBot.Core.Network.Handler.Agent.Character;

namespace RSBot.Core.Objects;

public sealed partial class Player
{
    /// <summary>
    /// Asks to move to the place. With wait, waits up to timeout milliseconds until the server puts
    /// the character within tolerance metres of it, and says whether it did; else true once sent.
    /// </summary>
    public bool MoveTo(Position destination, bool wait = true, int tolerance = 0, int timeout = 3000)
    {
        var packet = new Packet(0x7021);
        packet.WriteByte(1);
        PositionReader.Write(packet, destination);
        if (!wait)
        {
            PacketManager.SendPacket(packet, PacketDestination.Server);
            return true;
        }

        var callback = new AwaitCallback(reply => reply.ReadUInt() == UniqueId && PositionReader.Read(reply).DistanceTo(destination) <= tolerance
            ? AwaitCallbackResult.Success : AwaitCallbackResult.ConditionFailed, 0xB021);
        PacketManager.SendPacket(packet, PacketDestination.Server, callback);
        callback.AwaitResponse(timeout);
        return callback.IsCompleted;
    }
}
