/*
 * Updates of the character's numbers, 0x304E: byte kind, then 1 gold (ulong), 2 SP (uint),
 * 3 HP and MP (uint HP, uint MP). Fires OnUpdateGold, OnUpdateSkillPoints or OnUpdateHPMP.
 */
using RSBot.Core.Event;

namespace RSBot.Core.Network.Handler.Agent.Character;

internal sealed class CharacterStatsUpdate : IPacketHandler
{
    public ushort Opcode => 0x304E;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet)
    {
        var player = Game.Player;
        if (player == null)
            return;
        switch (packet.ReadByte())
        {
            case 1:
                player.Gold = packet.ReadULong();
                EventManager.FireEvent("OnUpdateGold");
                break;
            case 2:
                player.SkillPoints = packet.ReadUInt();
                EventManager.FireEvent("OnUpdateSkillPoints");
                break;
            case 3:
                player.Health = packet.ReadUInt();
                player.Mana = packet.ReadUInt();
                EventManager.FireEvent("OnUpdateHPMP");
                break;
        }
    }
}
