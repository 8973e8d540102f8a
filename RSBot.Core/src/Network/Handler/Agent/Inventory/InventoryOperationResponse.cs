/*
 * Applies the inventory replies, 0xB034: byte result (1 done), byte operation, then by operation:
 * SP_PICK_ITEM: byte slot, [int 0 for client types after China], uint item id, ushort amount —
 *   the item now lies in that slot.
 * SP_UPDATE_SLOT (64): the same fields; item id 0 or amount 0 empties the slot (an NPC talk's exchange,
 *   an item used up).
 * A mall purchase (24) is rewritten into SP_PICK_ITEM by the item-mall hook before it gets here.
 * Fires OnInventoryUpdate after any applied change.
 */
using RSBot.Core.Client;
using RSBot.Core.Event;
using RSBot.Core.Objects.Inventory;

namespace RSBot.Core.Network.Handler.Agent.Inventory;

internal sealed partial class InventoryOperationResponse : IPacketHandler
{
    public ushort Opcode => 0xB034;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var player = Game.Player;
        if (player == null || packet.ReadByte() != 1)
            return;

        switch ((InventoryOperation)packet.ReadByte())
        {
            case InventoryOperation.SP_PICK_ITEM:
            case InventoryOperation.SP_UPDATE_SLOT:
                var slot = packet.ReadByte();
                if (Game.ClientType > ClientType.China)
                    packet.ReadInt();
                player.Inventory.SetItem(slot, Game.ReferenceManager.GetRefItem(packet.ReadUInt()), packet.ReadUShort());
                break;
            case var operation when ApplyNpcOperation(player, operation, packet): // InventoryOperationResponse.Npc.cs
                break;
            default:
                return;
        }

        Applied(packet);
        EventManager.FireEvent("OnInventoryUpdate");
    }

    partial void Applied(Packet packet);
}
