/*
 * The answer on an action of the character (request 0x7074: byte 1 execute, byte type — 3 trace:
 * byte target kind 1, uint target; 4 cast: uint skill id, byte target kind 1, uint target — or
 * byte 2 to stop the trace).
 * 0xB074: byte 1 started, byte type; or byte 2 ended/refused, byte type, ushort reason (0 stopped on
 * request, 1 target not in sight, 2 target out of reach, 3 the character is dead, 4 skill not
 * learned, 5 target not dead, 6 the skill does not resurrect). A trace's answers go to GameTrace; a
 * cast's are read by whoever cast (TraceCommands).
 */
using RSBot.Core.Components;

namespace RSBot.Core.Network.Handler.Agent.Entity;

internal sealed class ActionResponse : IPacketHandler
{
    /// <summary>The reason GameTrace gives itself when no answer came.</summary>
    public const ushort NoAnswer = 0xFFFF;

    private static readonly string[] Reasons =
    [
        "stopped", "the target is not in sight", "the target is out of reach", "the character is dead",
        "the skill is not learned", "the target is not dead", "the skill does not resurrect"
    ];

    public ushort Opcode => 0xB074;
    public PacketDestination Destination => PacketDestination.Client;

    public static string ReasonText(ushort reason)
        => reason < Reasons.Length ? Reasons[reason] : reason == NoAnswer ? "no answer from the server" : $"refused ({reason})";

    public void Invoke(Packet packet)
    {
        var started = packet.ReadByte() == 1;
        if (packet.ReadByte() == 3)
            GameTrace.OnReply(started, started ? (ushort)0 : packet.ReadUShort());
    }
}
