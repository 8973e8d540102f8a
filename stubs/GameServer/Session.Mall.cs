/*
 * Stand-in for the game server: an item-mall purchase, 0x7034 type 24: ushort shop group id, byte
 * shop index, byte tab index, byte slot, string package code, ushort count (1), ulong 0, uint
 * package id. The route is read from the media as the bot reads it: the group's shops in mapping
 * order, each shop's tabs in file order, the good at that slot. The package's items go into the
 * first free bag slot from 13 and its price (item price times count, in gold: this stand-in keeps
 * no silk) is taken; the reply is 0xB034 [1, 24, ushort group, byte shop, byte tab, byte slot,
 * byte 1, byte bag slot, ushort 1, uint 0] (15 bytes), then the gold 0x304E [1, ulong gold].
 * Refused: 0xB034 [2, ushort code]: 1 no such good or package, 2 not enough gold, 3 bag full.
 */
namespace GameServer;

public sealed partial class Session
{
    [Opcode(0x7034)]
    private void MallPurchase(Reader reader)
    {
        if (reader.Byte() != 24)
            return;
        var group = reader.UShort();
        byte shop = reader.Byte(), tab = reader.Byte(), slot = reader.Byte();
        var package = reader.String();
        var count = reader.UShort();
        reader.ULong();
        var packageId = reader.UInt();

        var groupCode = World.Rows("RefShopGroup.txt").FirstOrDefault(r => r[2] == group.ToString())?[3];
        var known = World.Rows("RefShop.txt").Select(r => r[3]).ToList();
        var shops = World.Rows("RefMappingShopGroup.txt").Where(r => r[2] == groupCode).Select(r => r[3])
            .Where(known.Contains).ToList();
        var tabs = shop < shops.Count ? World.Rows("RefShopTab.txt").Where(r => r[4] == shops[shop]).Select(r => r[3]).ToList() : [];
        var sold = tab < tabs.Count && World.Rows("RefShopGoods.txt").Any(r => r[2] == tabs[tab] && r[3] == package && r[4] == slot.ToString());
        var scrap = World.Rows("RefScrapOfPackageItem.txt").FirstOrDefault(r => r[2] == package);
        var id = World.Rows("RefPackageItem.txt").FirstOrDefault(r => r[3] == package)?[2];
        if (count != 1 || !sold || scrap == null || id != packageId.ToString())
        {
            Send(0xB034, new Writer().Byte(2).UShort(1));
            return;
        }

        // A package of Data 0 (the premium ticket) holds one item.
        var amount = Math.Max((ushort)1, ushort.Parse(scrap[4]));
        var price = ulong.Parse(World.ItemRow(scrap[3])[10]) * amount;
        var free = Enumerable.Range(13, Math.Max(0, Character.Capacity - 13)).Where(s => Character.Inventory.All(i => i.Slot != s))
            .DefaultIfEmpty(-1).First();
        if (Character.Gold < price || free < 0)
        {
            Send(0xB034, new Writer().Byte(2).UShort((ushort)(Character.Gold < price ? 2 : 3)));
            return;
        }

        Character.Gold -= price;
        Character.Inventory.Add(new Item { Slot = (byte)free, Code = scrap[3], Amount = amount });
        Send(0xB034, new Writer().Byte(1).Byte(24).UShort(group).Byte(shop).Byte(tab).Byte(slot).Byte(1).Byte((byte)free).UShort(1).UInt(0));
        Send(0x304E, new Writer().Byte(1).ULong(Character.Gold));
    }
}
