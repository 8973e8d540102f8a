/*
 * Using an item of the bag (0x704C: byte slot, the item's type id, an int for client types after
 * Europe, else a ushort; answered by 0xB04C), and the character's way back to town with a return
 * scroll; the server then sends the character to its town (0x34B5).
 */
using RSBot.Core.Client;
using RSBot.Core.Network;

namespace RSBot.Core.Objects;

public sealed partial class Player
{
    private static readonly TypeIdFilter ReturnScrollFilter = new(3, 3, 3, 1);

    /// <summary>
    /// Uses the first return scroll of the bag without waiting for the answer (callers run on the
    /// packet thread); Teleportation.IsTeleporting holds until the character arrives.
    /// </summary>
    public void UseReturnScroll()
    {
        var scroll = Inventory.GetNormalPartItems(i => ReturnScrollFilter.EqualsRefItem(i.Record)).FirstOrDefault();
        if (scroll == null)
        {
            Log.Warn("No return scroll in the bag.");
            return;
        }

        Teleportation.IsTeleporting = true;
        UseItem(scroll);
    }

    /// <summary>Sends the use of a bag item without waiting for the answer.</summary>
    public void UseItem(InventoryItem item)
    {
        var packet = new Packet(0x704C);
        packet.WriteByte(item.Slot);
        if (Game.ClientType > ClientType.Europe)
            packet.WriteInt(item.Record.Tid);
        else
            packet.WriteUShort(item.Record.Tid);
        PacketManager.SendPacket(packet, PacketDestination.Server);
    }
}
