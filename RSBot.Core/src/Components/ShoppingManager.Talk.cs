/*
 * Selecting a town NPC and closing its talk.
 * 0x7045 select: uint unique id; reply 0xB045: byte 1 and uint unique id, or byte 2 and ushort error
 *   (the NPC is too far away or not there).
 * 0x704B close the talk: uint unique id; reply 0xB04B: byte 1.
 */
using RSBot.Core.Network;
using RSBot.Core.Objects.Spawn;

namespace RSBot.Core.Components;

public static partial class ShoppingManager
{
    /// <summary>Selects the nearest NPC of that code name; Game.SelectedEntity is it once the server agrees.</summary>
    public static void SelectNPC(string npcCodeName)
    {
        var npc = SpawnManager.GetEntities<SpawnedNpcNpc>().Where(n => n.Record?.CodeName == npcCodeName)
            .OrderBy(n => n.Movement.Source.DistanceToPlayer()).FirstOrDefault();
        if (npc != null)
            Select(npc, out _);
    }

    /// <summary>Selects the NPC; refusal is the server's error code, 0 when it did not refuse.</summary>
    internal static bool Select(SpawnedNpc npc, out ushort refusal)
    {
        ushort error = 0;
        var packet = new Packet(0x7045);
        packet.WriteUInt(npc.UniqueId);
        var callback = new AwaitCallback(response =>
        {
            if (response.ReadByte() == 1)
                return response.ReadUInt() == npc.UniqueId ? AwaitCallbackResult.Success : AwaitCallbackResult.Fail;
            error = response.ReadUShort();
            return AwaitCallbackResult.Fail;
        }, 0xB045);
        PacketManager.SendPacket(packet, PacketDestination.Server, callback);
        callback.AwaitResponse(3000);
        refusal = error;
        if (callback.IsCompleted)
            Game.SelectedEntity = npc;
        return callback.IsCompleted;
    }

    /// <summary>Closes the talk with the selected NPC.</summary>
    public static void CloseShop()
    {
        var selected = Game.SelectedEntity;
        Running = false;
        if (selected == null)
            return;
        var packet = new Packet(0x704B);
        packet.WriteUInt(selected.UniqueId);
        var callback = new AwaitCallback(null, 0xB04B);
        PacketManager.SendPacket(packet, PacketDestination.Server, callback);
        callback.AwaitResponse(3000);
    }
}
