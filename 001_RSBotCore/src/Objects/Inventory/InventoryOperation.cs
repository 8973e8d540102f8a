/*
 * The kinds of inventory operation, the second byte of a 0xB034 reply (after the result byte).
 */
namespace RSBot.Core.Objects.Inventory;

public enum InventoryOperation : byte
{
    SP_PICK_ITEM = 6,
    SP_BUY_ITEM_MALL = 24
}
