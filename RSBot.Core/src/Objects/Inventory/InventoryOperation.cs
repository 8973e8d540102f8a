/*
 * The kinds of inventory operation, the second byte of a 0xB034 reply (after the result byte).
 */
namespace RSBot.Core.Objects.Inventory;

public enum InventoryOperation : byte
{
    SP_MOVE_ITEM_STORAGE_STORAGE = 1,
    SP_MOVE_ITEM_INVENTORY_STORAGE = 2,
    SP_MOVE_ITEM_STORAGE_INVENTORY = 3,
    SP_PICK_ITEM = 6,
    SP_BUY_ITEM = 8,
    SP_SELL_ITEM = 9,
    SP_STORAGE_WITHDRAW_GOLD = 11,
    SP_STORAGE_DEPOSIT_GOLD = 12,
    SP_BUY_ITEM_MALL = 24,
    SP_MOVE_ITEM_GUILD_GUILD = 29,
    SP_MOVE_ITEM_INVENTORY_GUILD = 30,
    SP_MOVE_ITEM_GUILD_INVENTORY = 31,
    SP_GUILD_DEPOSIT_GOLD = 32,
    SP_GUILD_WITHDRAW_GOLD = 33,
    /// <summary>The server sets a slot's item and amount: items an NPC talk exchanged or a request used up.</summary>
    SP_UPDATE_SLOT = 64
}
