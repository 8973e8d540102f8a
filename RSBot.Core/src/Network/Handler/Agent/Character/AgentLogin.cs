/*
 * Logs the character in. Request 0x6103: string username, string password, string character.
 * Reply 0xA103: byte 1 when accepted (the character data follows), else byte 2 and string reason.
 */
using RSBot.Core.Event;

namespace RSBot.Core.Network.Handler.Agent.Character;

public static class AgentLogin
{
    public static string Refusal { get; internal set; }

    public static void Send(string username, string password, string character)
    {
        Refusal = null;
        var packet = new Packet(0x6103);
        packet.WriteString(username);
        packet.WriteString(password);
        packet.WriteString(character);
        PacketManager.SendPacket(packet, PacketDestination.Server);
    }
}

internal sealed class AgentLoginResponse : IPacketHandler
{
    public ushort Opcode => 0xA103;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        if (packet.ReadByte() == 1)
            return;
        AgentLogin.Refusal = packet.ReadString();
        Log.Warn("Login refused: " + AgentLogin.Refusal);
        EventManager.FireEvent("OnLoginRefused", AgentLogin.Refusal);
    }
}
