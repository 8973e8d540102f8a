/*
 * Stand-in for the game server: selecting an NPC (0x7045 -> 0xB045) within TalkRange metres, and
 * closing its talk (0x704B -> 0xB04B). The selected NPC is kept for the talks that follow.
 */
namespace GameServer;

public sealed partial class Session
{
    public const double TalkRange = 20;

    public Npc SelectedNpc { get; private set; }

    [Opcode(0x7045)]
    private void SelectNpc(Reader reader)
    {
        var id = reader.UInt();
        var npc = World.Npcs.FirstOrDefault(n => n.UniqueId == id);
        if (npc == null || npc.Position.DistanceTo(Character.Position) > TalkRange)
        {
            Send(0xB045, new Writer().Byte(2).UShort((ushort)(npc == null ? 1 : 2)));
            return;
        }
        SelectedNpc = npc;
        Send(0xB045, new Writer().Byte(1).UInt(id));
    }

    [Opcode(0x704B)]
    private void CloseTalk(Reader reader)
    {
        reader.UInt();
        SelectedNpc = null;
        Send(0xB04B, new Writer().Byte(1));
    }
}
