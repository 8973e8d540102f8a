/*
 * The answer on using an item of the bag (0x704C: byte slot, the item's type id), 0xB04C: byte 1,
 * byte slot, ushort amount left; or byte 2 and ushort reason (1 no such item, 2 not usable now,
 * 3 not usable here). Fires OnInventoryUpdate after a use.
 */
using RSBot.Core.Event;

namespace RSBot.Core.Network.Handler.Agent.Inventory;

internal sealed class ItemUseResponse : IPacketHandler
{
    public ushort Opcode => 0xB04C;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var player = Game.Player;
        if (player == null)
            return;
        if (packet.ReadByte() != 1)
        {
            Log.Warn($"Item use refused ({packet.ReadUShort()}).");
            return;
        }
        var slot = packet.ReadByte();
        player.Inventory.SetItem(slot, player.Inventory.GetItemAt(slot)?.Record, packet.ReadUShort());
        EventManager.FireEvent("OnInventoryUpdate");
    }
}
