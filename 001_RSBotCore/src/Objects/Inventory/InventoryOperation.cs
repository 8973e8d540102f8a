/*
 * The kinds of inventory operation, the second byte of a 0xB034 reply (after the result byte).
 */
namespace RSBot.Core.Objects.Inventory;

public enum InventoryOperation : byte
{
    SP_PICK_ITEM = 6,
    /// <summary>The server sets a slot's item and amount: items an NPC talk exchanged or a request used up.</summary>
    SP_UPDATE_SLOT = 64,
    SP_BUY_ITEM_MALL = 24
}
