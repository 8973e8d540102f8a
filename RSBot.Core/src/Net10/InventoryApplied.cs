/*
 * Hands each applied inventory update to the item-mall auto-buy, which completes its pending
 * purchase when it is the update it built (net10.0 build).
 */
using RSBot.Core.Components;

namespace RSBot.Core.Network.Handler.Agent.Inventory;

internal sealed partial class InventoryOperationResponse
{
    partial void Applied(Packet packet) => VipRepairMall.InventoryApplied(packet);
}
