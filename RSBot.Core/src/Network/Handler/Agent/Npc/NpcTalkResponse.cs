/*
 * What the NPC talk replies (layouts in Components/ShoppingManager.Talk.cs) tell the NPC window:
 * 0xB04B talk closed: the window's talk is over, whoever closed it.
 */
using RSBot.Core.Components;

namespace RSBot.Core.Network.Handler.Agent.Npc;

internal sealed class NpcTalkClosedResponse : IPacketHandler
{
    public ushort Opcode => 0xB04B;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet) => ShoppingManager.WindowClosed();
}
