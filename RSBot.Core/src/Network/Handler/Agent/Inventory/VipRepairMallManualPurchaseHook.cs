/*
 * While VipRepairMall reports Busy, outgoing 0x7034 packets whose first byte is 24 are replaced by
 * null after notifying the user; all others pass unchanged.
 */
namespace RSBot.Core.Network.Handler.Agent.Inventory;

internal class VipRepairMallManualPurchaseHook : IPacketHook
{
    public ushort Opcode => 0x7034;

    public PacketDestination Destination => PacketDestination.Server;

    public Packet ReplacePacket(Packet packet)
    {
        var bytes = packet.GetBytes();
        if (bytes.Length != 0 && bytes[0] == 24 &&
            global::RSBot.Core.Components.VipRepairMall.Busy)
        {
            Log.Notify("Item Mall: hãy chờ giao dịch tự mua kết thúc trước khi mua thủ công.");
            return null;
        }
        return packet;
    }
}
