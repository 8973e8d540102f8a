/*
 * The character arrives somewhere else, 0x34B5: position (ushort region, float x, float y,
 * float z). Sent after a return scroll's use. Fires OnTeleportComplete.
 */
using RSBot.Core.Event;

namespace RSBot.Core.Network.Handler.Agent.Character;

internal sealed class TeleportResponse : IPacketHandler
{
    public ushort Opcode => 0x34B5;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var player = Game.Player;
        if (player == null)
            return;

        player.Movement.Source = PositionReader.Read(packet);
        player.Teleportation.IsTeleporting = false;
        Log.Notify($"Teleported to region {player.Position.Region.Id}.");
        EventManager.FireEvent("OnTeleportComplete");
    }
}
