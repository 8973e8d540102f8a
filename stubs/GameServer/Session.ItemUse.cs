/*
 * Stand-in for the game server: using an item of the bag, 0x704C: byte slot, the item's type id
 * (an int or a ushort, by the client type). Answer 0xB04C (layout in the bot's ItemUseResponse.cs).
 * ItemUses says what an item does, by its type ids (ItemData columns TypeID1-4); other items are
 * not usable here (3). A resurrection scroll (3,3,3,6) brings the dead character back (0x3017); a
 * return scroll (3,3,3,1) brings the character to the first town of RefRegion.txt (0x34B5, position).
 */
namespace GameServer;

public sealed partial class Session
{
    /// <summary>Item type ids -> using it: the refusal, or 0 after it was used.</summary>
    private static readonly Dictionary<string, Func<Session, ushort>> ItemUses = new()
    {
        ["3,3,3,6"] = s =>
        {
            if (!s.Character.Dead)
                return 2;
            s.World.SetDead(s.Character.Name, false);
            return 0;
        },
        ["3,3,3,1"] = s =>
        {
            var town = s.World.Rows("RefRegion.txt").First(r => r[3] == "1");
            s.Character.Position = new Place { Region = ushort.Parse(town[1]), X = 960, Y = 960 };
            s.Send(0x34B5, new Writer().Position(s.Character.Position));
            return 0;
        }
    };

    [Opcode(0x704C)]
    private void UseItem(Reader reader)
    {
        var slot = reader.Byte();
        var item = Character.Inventory.FirstOrDefault(i => i.Slot == slot && i.Amount > 0);
        var use = item == null ? null : ItemUses.GetValueOrDefault(string.Join(",", World.ItemRow(item.Code).Skip(4).Take(4)));
        var refusal = item == null ? (ushort)1 : use == null ? (ushort)3 : use(this);
        if (refusal != 0)
        {
            Send(0xB04C, new Writer().Byte(2).UShort(refusal));
            return;
        }
        item.Amount--;
        Send(0xB04C, new Writer().Byte(1).Byte(item.Slot).UShort(item.Amount));
        if (item.Amount == 0)
            Character.Inventory.Remove(item);
    }
}
