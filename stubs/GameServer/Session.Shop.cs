/*
 * Stand-in for the game server: the town NPCs' windows — the shop, the smith's repair, the storage
 * and the guild storage — on the world's gold, bag, storage and guild storage. Layouts and error
 * numbers as the bot states them (RSBot.Core Components/ShoppingManager.Window.cs):
 * 0x7046 talk with option 1 (the shop) -> 0xB046;
 * 0x703C / 0x7250 storage / guild storage open -> 0x3049 / 0x3255 contents, then 0xB03C / 0xB250;
 * 0x703E repair all -> 0x304E gold, 0xB03E; 0x7034 buy, sell, storage moves and gold -> 0x304E, 0xB034.
 * Rules: the NPC is the selected one, within TalkRange, with that window open; shops are NPCs with a
 * shop group in the media, smiths have _SMITH in their code, storage keepers _WAREHOUSE, guild
 * storage keepers _GUILD_STORAGE. Prices are ItemData's Price column, the same to buy and to sell;
 * a repair costs Price × Wear / 100 for each worn equipped item. Buying takes at most one stack.
 */
namespace GameServer;

public sealed partial class World
{
    public List<Item> GuildStorage { get; set; } = new();
    public ulong GuildStorageGold { get; set; }
    public byte StorageCapacity { get; set; } = 150;
    public byte GuildStorageCapacity { get; set; } = 30;

    /// <summary>The NPC's shop tabs in the media's order, each from slot index to the item code sold there.</summary>
    public List<Dictionary<byte, string>> ShopTabs(string npcCode)
    {
        var group = Rows("RefShopGroup.txt").FirstOrDefault(r => r[4] == npcCode)?[3];
        var shops = Rows("RefShop.txt").Select(r => r[3]).ToList();
        var scraps = Rows("RefScrapOfPackageItem.txt").ToDictionary(r => r[2], r => r[3]);
        var goods = Rows("RefShopGoods.txt");
        return Rows("RefMappingShopGroup.txt").Where(m => m[2] == group && shops.Contains(m[3]))
            .SelectMany(m => Rows("RefShopTab.txt").Where(t => t[4] == m[3]))
            .Select(t => goods.Where(g => g[2] == t[3] && scraps.ContainsKey(g[3])).ToDictionary(g => byte.Parse(g[4]), g => scraps[g[3]]))
            .ToList();
    }
}

public sealed partial class Session
{
    private enum Window { Shop, Storage, Guild }

    private Npc _windowNpc;
    private Window _window;

    [Opcode(0x7046)]
    private void Talk(Reader reader)
    {
        var npc = Selected(reader.UInt());
        if (reader.Byte() != 1)
            return;
        ushort error = npc == null ? (ushort)1 : Far(npc) ? (ushort)2 : !World.ShopTabs(npc.Code).Any(t => t.Count > 0) ? (ushort)8 : (ushort)0;
        if (error == 0)
            (_windowNpc, _window) = (npc, Window.Shop);
        Reply(0xB046, error);
    }

    [Opcode(0x703C)]
    private void OpenStorage(Reader reader) => OpenStorage(reader.UInt(), false);

    [Opcode(0x7250)]
    private void OpenGuildStorage(Reader reader) => OpenStorage(reader.UInt(), true);

    private void OpenStorage(uint npcId, bool guild)
    {
        var npc = Selected(npcId);
        ushort error = npc == null ? (ushort)1 : Far(npc) ? (ushort)2 : !npc.Code.Contains(guild ? "_GUILD_STORAGE" : "_WAREHOUSE") ? (ushort)8 : (ushort)0;
        if (error == 0)
        {
            (_windowNpc, _window) = (npc, guild ? Window.Guild : Window.Storage);
            var contents = new Writer().ULong(StorageGold(guild)).Byte(Capacity(guild)).Byte((byte)Storage(guild).Count);
            foreach (var item in Storage(guild))
                contents.Byte(item.Slot).UInt(World.ItemId(item.Code)).UShort(item.Amount);
            Send(guild ? (ushort)0x3255 : (ushort)0x3049, contents);
        }
        Reply(guild ? (ushort)0xB250 : (ushort)0xB03C, error);
    }

    [Opcode(0x703E)]
    private void Repair(Reader reader)
    {
        var error = Check(reader.UInt(), Window.Shop);
        var worn = Character.Inventory.Where(i => i.Slot < 13 && i.Wear > 0).ToList();
        var cost = worn.Aggregate(0UL, (sum, i) => sum + Price(i.Code) * i.Wear / 100);
        if (error == 0)
            error = !_windowNpc.Code.Contains("_SMITH") ? (ushort)8 : worn.Count == 0 ? (ushort)7 : Character.Gold < cost ? (ushort)3 : (ushort)0;
        if (error == 0)
        {
            worn.ForEach(i => i.Wear = 0);
            SetGold(Character.Gold - cost);
        }
        Reply(0xB03E, error);
    }

    [Opcode(0x7034)]
    private void InventoryOperation(Reader reader)
    {
        var operation = reader.Byte();
        var reply = new Writer().Byte(1).Byte(operation);
        ushort error = operation switch
        {
            8 => Buy(reader.Byte(), reader.Byte(), reader.UShort(), reader.UInt(), reply),
            9 => Sell(reader.Byte(), reader.UShort(), reader.UInt(), reply),
            1 or 2 or 3 or 29 or 30 or 31 => MoveItem(operation, reader.Byte(), reader.Byte(), reader.UInt(), reply),
            11 or 12 or 32 or 33 => MoveGold(operation, reader.ULong(), reader.UInt(), reply),
            _ => ushort.MaxValue
        };
        // The other operations have their own answers (Session.Mall.cs).
        if (error != ushort.MaxValue)
            Send(0xB034, error == 0 ? reply : new Writer().Byte(2).UShort(error));
    }

    private ushort Buy(byte tab, byte slot, ushort amount, uint npcId, Writer reply)
    {
        var error = Check(npcId, Window.Shop);
        var tabs = error == 0 ? World.ShopTabs(_windowNpc.Code) : [];
        if (error != 0 || tab >= tabs.Count || !tabs[tab].TryGetValue(slot, out var code))
            return error != 0 ? error : (ushort)6;
        var max = ushort.Parse(World.ItemRow(code)[9]);
        var cost = Price(code) * amount;
        var stacks = Character.Inventory.Where(i => i.Slot >= 13 && i.Code == code && i.Amount < max).OrderBy(i => i.Slot).ToList();
        var free = Enumerable.Range(13, Math.Max(0, Character.Capacity - 13)).Where(s => Character.Inventory.All(i => i.Slot != s)).ToList();
        if (amount == 0 || amount > max)
            return 9;
        if (Character.Gold < cost)
            return 3;
        if (stacks.Sum(i => max - i.Amount) + free.Count * max < amount)
            return 5;

        var changed = new List<Item>();
        int left = amount;
        foreach (var stack in stacks.TakeWhile(_ => left > 0))
        {
            var add = Math.Min(left, max - stack.Amount);
            stack.Amount += (ushort)add;
            left -= add;
            changed.Add(stack);
        }
        if (left > 0)
        {
            changed.Add(new Item { Slot = (byte)free[0], Code = code, Amount = (ushort)left });
            Character.Inventory.Add(changed[^1]);
        }
        SetGold(Character.Gold - cost);
        reply.Byte((byte)changed.Count);
        changed.ForEach(i => reply.Byte(i.Slot).UInt(World.ItemId(i.Code)).UShort(i.Amount));
        return 0;
    }

    private ushort Sell(byte slot, ushort amount, uint npcId, Writer reply)
    {
        var error = Check(npcId, Window.Shop);
        var item = Character.Inventory.FirstOrDefault(i => i.Slot == slot && slot >= 13);
        if (error != 0 || item == null)
            return error != 0 ? error : (ushort)6;
        if (amount == 0 || amount > item.Amount)
            return 9;
        item.Amount -= amount;
        if (item.Amount == 0)
            Character.Inventory.Remove(item);
        SetGold(Character.Gold + Price(item.Code) * amount);
        reply.Byte(1).Byte(slot).UInt(World.ItemId(item.Code)).UShort(item.Amount);
        return 0;
    }

    /// <summary>1/29 within the (guild) storage, 2/30 from the bag into it, 3/31 from it into the bag.</summary>
    private ushort MoveItem(byte operation, byte from, byte to, uint npcId, Writer reply)
    {
        var guild = operation >= 29;
        var error = Check(npcId, guild ? Window.Guild : Window.Storage);
        var kind = guild ? operation - 28 : operation;
        var storage = Storage(guild);
        var (source, target, first, end, full) = kind switch
        {
            1 => (storage, storage, 0, (int)Capacity(guild), (ushort)4),
            2 => (Character.Inventory, storage, 0, Capacity(guild), (ushort)4),
            _ => (storage, Character.Inventory, 13, Character.Capacity, (ushort)5)
        };
        var moving = source.FirstOrDefault(i => i.Slot == from && (kind != 2 || from >= 13));
        var there = target.FirstOrDefault(i => i.Slot == to);
        if (error != 0 || moving == null)
            return error != 0 ? error : (ushort)6;
        if (to < first || to >= end || (there != null && kind != 1))
            return full;

        if (there != null)
            there.Slot = from;
        source.Remove(moving);
        moving.Slot = to;
        target.Add(moving);
        reply.Byte(from).Byte(to);
        return 0;
    }

    /// <summary>12/32 deposit, 11/33 withdraw.</summary>
    private ushort MoveGold(byte operation, ulong amount, uint npcId, Writer reply)
    {
        var guild = operation >= 29;
        var deposit = operation is 12 or 32;
        var error = Check(npcId, guild ? Window.Guild : Window.Storage);
        if (error != 0)
            return error;
        if (amount == 0)
            return 9;
        if ((deposit ? Character.Gold : StorageGold(guild)) < amount)
            return 3;
        var stored = deposit ? StorageGold(guild) + amount : StorageGold(guild) - amount;
        if (guild)
            World.GuildStorageGold = stored;
        else
            Character.StorageGold = stored;
        SetGold(deposit ? Character.Gold - amount : Character.Gold + amount);
        reply.ULong(stored);
        return 0;
    }

    private Npc Selected(uint npcId) => SelectedNpc?.UniqueId == npcId ? SelectedNpc : null;

    private bool Far(Npc npc) => npc.Position.DistanceTo(Character.Position) > TalkRange;

    /// <summary>0, or why the request on that window of the NPC is refused.</summary>
    private ushort Check(uint npcId, Window window)
        => _windowNpc == null || _window != window || SelectedNpc != _windowNpc || npcId != _windowNpc.UniqueId ? (ushort)1
            : Far(_windowNpc) ? (ushort)2 : (ushort)0;

    private ulong Price(string code) => ulong.Parse(World.ItemRow(code)[10]);

    private List<Item> Storage(bool guild) => guild ? World.GuildStorage : Character.Storage;
    private ulong StorageGold(bool guild) => guild ? World.GuildStorageGold : Character.StorageGold;
    private byte Capacity(bool guild) => guild ? World.GuildStorageCapacity : World.StorageCapacity;

    private void SetGold(ulong gold)
    {
        Character.Gold = gold;
        Send(0x304E, new Writer().Byte(1).ULong(gold));
    }

    private void Reply(ushort opcode, ushort error) => Send(opcode, error == 0 ? new Writer().Byte(1) : new Writer().Byte(2).UShort(error));
}
