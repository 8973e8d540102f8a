/*
 * The character's way back to town: using a return scroll of the bag (item use 0x704C, answered by
 * 0xB04C); the server then sends the character to its town (0x34B5).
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

        var packet = new Packet(0x704C);
        packet.WriteByte(scroll.Slot);
        if (Game.ClientType > ClientType.Europe)
            packet.WriteInt(scroll.Record.Tid);
        else
            packet.WriteUShort(scroll.Record.Tid);
        Teleportation.IsTeleporting = true;
        PacketManager.SendPacket(packet, PacketDestination.Server);
    }
}
