/*
 * Items in the character's bag, a storage or a pet: a slot, the reference record and the amount.
 * Slots 0 to 12 of the bag are the equipment; the normal part starts at slot 13.
 */
using System.Collections;
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Objects;

public sealed class InventoryItem
{
    public byte Slot { get; set; }
    public ushort Amount { get; set; }
    public RefObjItem Record { get; set; }
}

public class InventoryItemCollection : IEnumerable<InventoryItem>
{
    private readonly List<InventoryItem> _items = new();

    public byte Capacity { get; set; }
    public bool IsSorting { get; set; }
    public ulong Gold { get; set; }

    public InventoryItem GetItemAt(byte slot)
    {
        lock (_items) return _items.FirstOrDefault(i => i.Slot == slot);
    }

    public void SetItem(byte slot, RefObjItem record, ushort amount)
    {
        lock (_items)
        {
            _items.RemoveAll(i => i.Slot == slot);
            if (record != null && amount > 0)
                _items.Add(new InventoryItem { Slot = slot, Record = record, Amount = amount });
        }
    }

    public List<InventoryItem> GetItems(Func<InventoryItem, bool> predicate)
    {
        lock (_items) return _items.Where(predicate).OrderBy(i => i.Slot).ToList();
    }

    /// <summary>The items outside the equipment slots.</summary>
    public List<InventoryItem> GetNormalPartItems(Func<InventoryItem, bool> predicate) => GetItems(i => i.Slot >= 13 && predicate(i));

    public IEnumerator<InventoryItem> GetEnumerator()
    {
        lock (_items) return _items.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
