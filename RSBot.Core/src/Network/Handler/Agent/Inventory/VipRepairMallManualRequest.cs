/*
 * Watches outgoing 0x7034 packets and reports those whose first payload byte is 24 to
 * VipRepairMall as manual purchases.
 */
namespace RSBot.Core.Network.Handler.Agent.Inventory;

internal class VipRepairMallManualRequest : IPacketHandler
{
    public ushort Opcode => 0x7034;

    public PacketDestination Destination => PacketDestination.Server;

    public void Invoke(Packet packet)
    {
        var bytes = packet.GetBytes();
        if (bytes.Length != 0 && bytes[0] == 24)
            global::RSBot.Core.Components.VipRepairMall.ObserveManualPurchase();
    }
}
