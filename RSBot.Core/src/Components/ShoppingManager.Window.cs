/*
 * The NPC window's talk: which window an NPC opens, opening and closing it, and each action in it.
 * Every method that talks to the game returns null when done, else the reason in words.
 * Requests (each answered by byte 1 and the data below, or by byte 2 and ushort error):
 * 0x7046 talk: uint NPC unique id, byte option (1: the shop) -> 0xB046.
 * 0x703C storage open: uint NPC unique id -> storage data 0x3049, then 0xB03C.
 * 0x7250 guild storage open: uint NPC unique id -> guild storage data 0x3255, then 0xB250.
 * 0x703E repair: uint NPC unique id, byte 2 (all items) -> gold 0x304E, then 0xB03E.
 * 0x7034 inventory operation: byte operation, then
 *   SP_BUY_ITEM: byte tab (its index among the NPC's tabs), byte slot index, ushort amount, uint NPC id;
 *   SP_SELL_ITEM: byte bag slot, ushort amount, uint NPC id;
 *   storage moves (1, 2, 3, 29, 30, 31): byte from slot, byte to slot, uint NPC id;
 *   gold (11, 12, 32, 33): ulong amount, uint NPC id.
 *   -> gold 0x304E when it changes, then 0xB034 (InventoryOperationResponse.Npc.cs).
 * Errors: 1 the talk is not open, 2 too far away, 3 not enough gold, 4 the storage is full, 5 the bag
 * is full, 6 no such item, 7 nothing to repair, 8 this NPC does not offer that, 9 a wrong amount.
 */
using RSBot.Core.Client.ReferenceObjects;
using RSBot.Core.Event;
using RSBot.Core.Network;
using RSBot.Core.Objects;
using RSBot.Core.Objects.Inventory;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Components;

public static partial class ShoppingManager
{
    public enum NpcWindowKind
    {
        Shop,
        Storage,
        Guild
    }

    private static NpcWindowKind _windowKind;

    static ShoppingManager()
    {
        EventManager.SubscribeEvent("OnAgentServerDisconnected", WindowClosed);
        EventManager.SubscribeEvent("OnEnterGame", WindowClosed);
    }

    /// <summary>The NPC whose window is open; null when none is.</summary>
    public static SpawnedNpcNpc WindowNpc { get; private set; }

    public static bool IsStorageNpc(SpawnedNpc npc) => Code(npc).Contains("_WAREHOUSE");

    public static bool IsGuildStorageNpc(SpawnedNpc npc) => Code(npc).Contains("_GUILD_STORAGE");

    /// <summary>An NPC with a shop group that has goods in the media.</summary>
    public static bool IsShopNpc(SpawnedNpc npc) => Tabs(npc).Any(t => t.GetGoods().Any(g => g.Service == 1));

    public static bool IsSmithNpc(SpawnedNpc npc) => Code(npc).Contains("_SMITH");

    /// <summary>Selects the NPC (it has to be within reach) and opens its window of that kind.</summary>
    public static string OpenWindow(SpawnedNpcNpc npc, NpcWindowKind kind)
    {
        if (Game.Player == null || npc == null)
            return "Not in game.";
        CloseWindow();
        if (!Select(npc, out var refusal))
            return refusal == 0 ? "No answer from the game server." : Refusal(refusal);

        var (request, reply) = kind switch { NpcWindowKind.Shop => (0x7046, 0xB046), NpcWindowKind.Storage => (0x703C, 0xB03C), _ => (0x7250, 0xB250) };
        var packet = new Packet((ushort)request);
        packet.WriteUInt(npc.UniqueId);
        if (kind == NpcWindowKind.Shop)
            packet.WriteByte(1);
        var error = Request(packet, (ushort)reply, null);
        if (error != null)
        {
            CloseShop();
            return error;
        }
        _windowKind = kind;
        WindowNpc = npc;
        Running = true;
        return null;
    }

    /// <summary>Closes the talk of the open window.</summary>
    public static string CloseWindow()
    {
        if (WindowNpc == null)
            return null;
        CloseShop();
        WindowClosed();
        return null;
    }

    internal static void WindowClosed()
    {
        WindowNpc = null;
        Running = false;
    }

    /// <summary>Buys the good; at most one stack of it at a time.</summary>
    public static string WindowBuy(RefShopGood good, int amount)
    {
        var item = Game.ReferenceManager.GetRefItem(Game.ReferenceManager.GetRefPackageItem(good?.RefPackageItemCodeName)?.RefItemCodeName ?? "");
        var tab = Tabs(WindowNpc).FindIndex(t => t.CodeName == good?.RefTabCodeName);
        if (item == null || tab < 0)
            return "This shop does not sell that.";
        var packet = Operation(InventoryOperation.SP_BUY_ITEM, true, out var error);
        if (packet == null)
            return error;
        packet.WriteByte((byte)tab);
        packet.WriteByte(good.SlotIndex);
        packet.WriteUShort((ushort)Math.Clamp(amount, 1, Math.Max((int)item.MaxStack, 1)));
        return Send(packet, InventoryOperation.SP_BUY_ITEM);
    }

    /// <summary>Sells that many of the bag's stack, at most the whole stack.</summary>
    public static string WindowSell(InventoryItem item, ushort amount)
    {
        var packet = Operation(InventoryOperation.SP_SELL_ITEM, true, out var error);
        if (packet == null)
            return error;
        packet.WriteByte(item.Slot);
        packet.WriteUShort(Math.Min(amount, item.Amount));
        return Send(packet, InventoryOperation.SP_SELL_ITEM);
    }

    /// <summary>Repairs every worn item at a smith.</summary>
    public static string WindowRepair()
    {
        var npc = WindowNpc;
        if (npc == null || _windowKind != NpcWindowKind.Shop || !IsSmithNpc(npc))
            return "No smith's window is open.";
        var packet = new Packet(0x703E);
        packet.WriteUInt(npc.UniqueId);
        packet.WriteByte(2);
        return Request(packet, 0xB03E, null);
    }

    /// <summary>Puts the bag's item into the first free slot of the open storage.</summary>
    public static string WindowStore(InventoryItem item)
    {
        var storage = OpenStorage();
        var free = FreeSlot(storage, 0);
        if (storage != null && free < 0)
            return Refusal(4);
        var operation = _windowKind == NpcWindowKind.Guild ? InventoryOperation.SP_MOVE_ITEM_INVENTORY_GUILD : InventoryOperation.SP_MOVE_ITEM_INVENTORY_STORAGE;
        return Move(operation, item.Slot, (byte)free);
    }

    /// <summary>Takes the storage's item into the first free slot of the bag.</summary>
    public static string WindowTake(InventoryItem item)
    {
        var free = FreeSlot(Game.Player?.Inventory, 13);
        if (free < 0)
            return Refusal(5);
        var operation = _windowKind == NpcWindowKind.Guild ? InventoryOperation.SP_MOVE_ITEM_GUILD_INVENTORY : InventoryOperation.SP_MOVE_ITEM_STORAGE_INVENTORY;
        return Move(operation, item.Slot, (byte)free);
    }

    /// <summary>Orders the open storage by item, from its first slot on, one move at a time.</summary>
    public static string WindowSort()
    {
        var storage = OpenStorage();
        if (storage == null)
            return "No storage window is open.";
        var operation = _windowKind == NpcWindowKind.Guild ? InventoryOperation.SP_MOVE_ITEM_GUILD_GUILD : InventoryOperation.SP_MOVE_ITEM_STORAGE_STORAGE;
        var items = storage.GetItems(i => i.Record != null);
        var at = items.ToDictionary(i => i.Slot);
        var order = items.OrderBy(i => i.Record.ID).ThenBy(i => i.Slot).ToList();
        storage.IsSorting = true;
        try
        {
            for (byte target = 0; target < order.Count; target++)
            {
                var from = at.First(p => p.Value == order[target]).Key;
                if (from == target)
                    continue;
                var error = Move(operation, from, target);
                if (error != null)
                    return error;
                at.TryGetValue(target, out var there);
                at[target] = order[target];
                if (there == null)
                    at.Remove(from);
                else
                    at[from] = there;
            }
            return null;
        }
        finally
        {
            storage.IsSorting = false;
        }
    }

    /// <summary>Moves gold into the open storage (deposit) or out of it.</summary>
    public static string WindowGold(bool deposit, ulong amount)
    {
        if (amount == 0)
            return Refusal(9);
        var operation = _windowKind == NpcWindowKind.Guild
            ? deposit ? InventoryOperation.SP_GUILD_DEPOSIT_GOLD : InventoryOperation.SP_GUILD_WITHDRAW_GOLD
            : deposit ? InventoryOperation.SP_STORAGE_DEPOSIT_GOLD : InventoryOperation.SP_STORAGE_WITHDRAW_GOLD;
        var packet = Operation(operation, false, out var error);
        if (packet == null)
            return error;
        packet.WriteULong(amount);
        return Send(packet, operation);
    }

    private static string Code(SpawnedNpc npc) => npc?.Record?.CodeName ?? "";

    private static List<RefShopTab> Tabs(SpawnedNpc npc)
        => npc?.Record == null ? [] : Game.ReferenceManager.GetRefShopGroup(npc.Record.CodeName)?.GetShops().SelectMany(s => s.GetTabs()).ToList() ?? [];

    private static InventoryItemCollection OpenStorage()
        => WindowNpc == null || _windowKind == NpcWindowKind.Shop ? null
            : _windowKind == NpcWindowKind.Guild ? Game.Player?.GuildStorage : Game.Player?.Storage;

    private static int FreeSlot(InventoryItemCollection items, int first)
    {
        for (var slot = first; items != null && slot < items.Capacity; slot++)
            if (items.GetItemAt((byte)slot) == null)
                return slot;
        return -1;
    }

    private static string Move(InventoryOperation operation, byte from, byte to)
    {
        var packet = Operation(operation, false, out var error);
        if (packet == null)
            return error;
        packet.WriteByte(from);
        packet.WriteByte(to);
        return Send(packet, operation);
    }

    /// <summary>A 0x7034 request of the operation, when a shop window (or else a storage window) is open.</summary>
    private static Packet Operation(InventoryOperation operation, bool shop, out string error)
    {
        error = shop ? WindowNpc == null || _windowKind != NpcWindowKind.Shop ? "No shop window is open." : null
            : OpenStorage() == null ? "No storage window is open." : null;
        if (error != null)
            return null;
        var packet = new Packet(0x7034);
        packet.WriteByte(operation);
        return packet;
    }

    /// <summary>Ends a 0x7034 request with the NPC's id and waits for its 0xB034 reply.</summary>
    private static string Send(Packet packet, InventoryOperation operation)
    {
        packet.WriteUInt(WindowNpc?.UniqueId ?? 0);
        return Request(packet, 0xB034, reply => reply.ReadByte() == (byte)operation);
    }

    /// <summary>Sends the request and waits for its reply: null when done, else the refusal.</summary>
    private static string Request(Packet packet, ushort replyOpcode, Func<Packet, bool> isMine)
    {
        ushort refusal = 0;
        var callback = new AwaitCallback(reply =>
        {
            if (reply.ReadByte() != 1)
            {
                refusal = reply.ReadUShort();
                return AwaitCallbackResult.Fail;
            }
            return isMine == null || isMine(reply) ? AwaitCallbackResult.Success : AwaitCallbackResult.ConditionFailed;
        }, replyOpcode);
        PacketManager.SendPacket(packet, PacketDestination.Server, callback);
        callback.AwaitResponse(5000);
        return callback.IsCompleted ? null : refusal != 0 ? Refusal(refusal) : "No answer from the game server.";
    }

    private static string Refusal(ushort error) => error switch
    {
        1 => "The talk is not open.",
        2 => "The NPC is too far away.",
        3 => "Not enough gold.",
        4 => "The storage is full.",
        5 => "The bag is full.",
        6 => "No such item.",
        7 => "Nothing to repair.",
        8 => "This NPC does not offer that.",
        9 => "A wrong amount.",
        _ => $"Refused (error {error})."
    };
}
