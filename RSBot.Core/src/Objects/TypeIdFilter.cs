/*
 * Matches items by their type ids; a zero id matches any value at that level.
 */
using RSBot.Core.Client.ReferenceObjects;

namespace RSBot.Core.Objects;

public sealed class TypeIdFilter(byte typeId1, byte typeId2, byte typeId3, byte typeId4)
{
    public bool EqualsRefItem(RefObjCommon item) =>
        item != null &&
        (typeId1 == 0 || item.TypeID1 == typeId1) && (typeId2 == 0 || item.TypeID2 == typeId2) &&
        (typeId3 == 0 || item.TypeID3 == typeId3) && (typeId4 == 0 || item.TypeID4 == typeId4);
}
