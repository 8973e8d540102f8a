/*
 * Sends a request to the server to learn the given mastery, then waits for the server's reply
 * before returning.
 */
using RSBot.Core.Network;

namespace RSBot.Skills.Components;

internal class LearnMasteryHandler
{
    public static void LearnMastery(uint masteryId)
    {
        var packet = new Packet(0x70A2);
        packet.WriteInt(masteryId);
        packet.WriteByte(1);
        
        var awaitReply = new AwaitCallback(null, 0xB0A2);
        PacketManager.SendPacket(packet, PacketDestination.Server, awaitReply);
        // The caller stays blocked during this wait, which the 1000 argument bounds.
        awaitReply.AwaitResponse(1000);
    }
}
