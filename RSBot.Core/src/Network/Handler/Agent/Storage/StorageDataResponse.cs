/*
 * The contents of a storage, sent when its keeper's window opens (before the open reply):
 * 0x3049 storage, 0x3255 guild storage: ulong gold, byte capacity, byte count of
 * [byte slot, uint item id, ushort amount]. Replaces Player.Storage or Player.GuildStorage and
 * fires OnStorageUpdate.
 */
using RSBot.Core.Event;
using RSBot.Core.Objects;

namespace RSBot.Core.Network.Handler.Agent.Storage;

internal class StorageDataResponse : IPacketHandler
{
    public virtual ushort Opcode => 0x3049;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var player = Game.Player;
        if (player == null)
            return;
        var storage = new InventoryItemCollection { Gold = packet.ReadULong(), Capacity = packet.ReadByte() };
        for (int i = 0, count = packet.ReadByte(); i < count; i++)
            storage.SetItem(packet.ReadByte(), Game.ReferenceManager.GetRefItem(packet.ReadUInt()), packet.ReadUShort());
        if (Opcode == 0x3255)
            player.GuildStorage = storage;
        else
            player.Storage = storage;
        EventManager.FireEvent("OnStorageUpdate");
    }
}

internal sealed class GuildStorageDataResponse : StorageDataResponse
{
    public override ushort Opcode => 0x3255;
}
