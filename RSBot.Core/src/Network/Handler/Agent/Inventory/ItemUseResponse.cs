/*
 * The answer to using an item, 0xB04C (request 0x704C: byte slot, then the item's type ids as an
 * int for client types after Europe, else a ushort): byte 1, byte slot, ushort amount left; or
 * byte 2, ushort error. Fires OnInventoryUpdate after a use; a refused use ends a teleport that
 * waited for it.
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
            player.Teleportation.IsTeleporting = false;
            Log.Warn($"Item not used (error 0x{packet.ReadUShort():X4}).");
            return;
        }

        var slot = packet.ReadByte();
        player.Inventory.SetItem(slot, player.Inventory.GetItemAt(slot)?.Record, packet.ReadUShort());
        EventManager.FireEvent("OnInventoryUpdate");
    }
}
