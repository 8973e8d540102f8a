/*
 * The 0xB034 replies of the talks with town NPCs (requests in Components/ShoppingManager.Window.cs),
 * after byte result 1 and byte operation:
 * SP_BUY_ITEM (8), SP_SELL_ITEM (9): byte count of [byte bag slot, uint item id, ushort amount] —
 *   what each changed bag slot now holds (amount 0: empty).
 * SP_MOVE_ITEM_STORAGE_STORAGE (1), SP_MOVE_ITEM_INVENTORY_STORAGE (2),
 * SP_MOVE_ITEM_STORAGE_INVENTORY (3) and the guild storage's 29, 30, 31: byte from slot, byte to
 *   slot — the item moves there; an item already in the to slot changes places with it.
 * SP_STORAGE_WITHDRAW_GOLD (11), SP_STORAGE_DEPOSIT_GOLD (12), SP_GUILD_DEPOSIT_GOLD (32),
 *   SP_GUILD_WITHDRAW_GOLD (33): ulong gold now in that storage (the character's gold comes as 0x304E).
 * A refusal is byte result 2 and ushort error (ShoppingManager.Refusal), and changes nothing.
 */
using RSBot.Core.Objects;
using RSBot.Core.Objects.Inventory;
using static RSBot.Core.Objects.Inventory.InventoryOperation;

namespace RSBot.Core.Network.Handler.Agent.Inventory;

internal sealed partial class InventoryOperationResponse
{
    private static bool ApplyNpcOperation(Player player, InventoryOperation operation, Packet packet)
    {
        bool guild = operation >= SP_MOVE_ITEM_GUILD_GUILD;
        var storage = guild ? player.GuildStorage : player.Storage;
        switch (operation)
        {
            case SP_BUY_ITEM or SP_SELL_ITEM:
                for (int i = 0, count = packet.ReadByte(); i < count; i++)
                    player.Inventory.SetItem(packet.ReadByte(), Game.ReferenceManager.GetRefItem(packet.ReadUInt()), packet.ReadUShort());
                return true;
            case SP_MOVE_ITEM_STORAGE_STORAGE or SP_MOVE_ITEM_GUILD_GUILD when storage != null:
                Move(storage, packet.ReadByte(), storage, packet.ReadByte());
                return true;
            case SP_MOVE_ITEM_INVENTORY_STORAGE or SP_MOVE_ITEM_INVENTORY_GUILD when storage != null:
                Move(player.Inventory, packet.ReadByte(), storage, packet.ReadByte());
                return true;
            case SP_MOVE_ITEM_STORAGE_INVENTORY or SP_MOVE_ITEM_GUILD_INVENTORY when storage != null:
                Move(storage, packet.ReadByte(), player.Inventory, packet.ReadByte());
                return true;
            case SP_STORAGE_WITHDRAW_GOLD or SP_STORAGE_DEPOSIT_GOLD or SP_GUILD_DEPOSIT_GOLD or SP_GUILD_WITHDRAW_GOLD when storage != null:
                storage.Gold = packet.ReadULong();
                return true;
            default:
                return false;
        }
    }

    private static void Move(InventoryItemCollection source, byte from, InventoryItemCollection target, byte to)
    {
        var moving = source.GetItemAt(from);
        var there = target.GetItemAt(to);
        source.SetItem(from, there?.Record, there?.Amount ?? 0);
        target.SetItem(to, moving?.Record, moving?.Amount ?? 0);
    }
}
