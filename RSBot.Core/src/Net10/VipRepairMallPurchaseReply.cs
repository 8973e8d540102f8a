/*
 * Hands every inventory reply from the server, 0xB034, to the item-mall auto-buy before the
 * inventory handler reads it (net10.0 build): the awaited purchase reply comes back as the
 * inventory update it grants, a repeat of it is dropped, and anything else passes unchanged.
 */
using RSBot.Core.Components;

namespace RSBot.Core.Network.Handler.Agent.Inventory;

internal sealed class VipRepairMallPurchaseReply : IPacketHook
{
    public ushort Opcode => 0xB034;

    public PacketDestination Destination => PacketDestination.Client;

    public Packet ReplacePacket(Packet packet) => VipRepairMall.RewritePurchaseForClient(packet);
}
