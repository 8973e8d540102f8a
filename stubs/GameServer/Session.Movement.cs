/*
 * Stand-in for the game server: the character's moves. 0x7021: byte 1 (to a place), position; the
 * character is there at once and the server says so with 0xB021: uint unique id, position.
 * A dead character does not move (no answer). Players come into or leave sight (Session.Trace.cs).
 */
namespace GameServer;

public sealed partial class Session
{
    [Opcode(0x7021)]
    private void Move(Reader reader)
    {
        if (reader.Byte() != 1 || Character == null || Character.Dead)
            return;
        Character.Position = reader.Position();
        Send(0xB021, new Writer().UInt(Character.UniqueId).Position(Character.Position));
        UpdateSight();
    }
}
