/*
 * Chat that reaches the character, 0x3026: byte type (2 whisper, 4 party, others are not read
 * further by anyone here), string sender, string message. Fires OnChatReceived; also the game
 * events that silence the chat commands.
 * 0x3556 game event: byte event (1 BOI, 2 HWT, 3 Styria), byte 1 running / 0 ended.
 */
using RSBot.Core.Components;
using RSBot.Core.Event;

namespace RSBot.Core.Network.Handler.Agent.Chat;

internal sealed class ChatResponse : IPacketHandler
{
    public ushort Opcode => 0x3026;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
        => EventManager.FireEvent("OnChatReceived", packet.ReadByte(), packet.ReadString(), packet.ReadString());
}

internal sealed class GameEventResponse : IPacketHandler
{
    private static readonly string[] Names = ["", "BOI", "HWT", "Styria"];

    public ushort Opcode => 0x3556;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var id = packet.ReadByte();
        var running = packet.ReadByte() == 1;
        TraceCommands.SetEvent(id, running);
        Log.Notify($"Event {(id < Names.Length ? Names[id] : id.ToString())} {(running ? "runs: chat commands paused" : "ended")}.");
    }
}
