/*
 * Decodes fatigue packets sent to the client and passes the result to Game.Fatigue; both handlers
 * share one parser. A reading with plausible limits calls Update, while a payload that fits no
 * layout, or throws while parsing, calls Reset so the status becomes unknown rather than stale.
 */
namespace RSBot.Core.Network.Handler.Agent;

/// <summary>
/// Parses the GARLAFEN fatigue payload: little-endian uint32 seconds
/// followed by the full/reward hour maxima at bytes 9-10 of the record.
/// A four-byte legacy response holds uint16 seconds followed by both limits.
/// </summary>
internal static class FatigueTimeUpdateParser
{
    public static void Parse(Packet packet)
    {
        try
        {
            var bytes = packet.GetBytes();
            // Only opcode 0x3122 accepts the four-byte layout; if its limits fail the checks, it
            // falls through to the longer layouts below.
            if (packet.Opcode == 0x3122 && bytes.Length == 4)
            {
                var seconds = BitConverter.ToUInt16(bytes, 0);
                var fullHours = bytes[2];
                var rewardHours = bytes[3];
                if (fullHours is > 0 and <= 24 &&
                    rewardHours >= fullHours && rewardHours <= 24)
                {
                    Game.Fatigue.Update(seconds, fullHours, rewardHours);
                    Log.Debug(
                        $"GARLAFEN fatigue updated: {seconds}s used, limits {fullHours}/{rewardHours}h.");
                    return;
                }
            }

            // The two opcodes check the record positions in opposite order, and the first position
            // with plausible limits wins.
            var offsets = packet.Opcode == 0x3122
                ? new[] { 0, 15 }
                : new[] { 15, 0 };
            foreach (var offset in offsets)
            {
                if (!TryRead(
                        bytes, offset, out var used, out var fullHours,
                        out var rewardHours))
                    continue;
                Game.Fatigue.Update(used, fullHours, rewardHours);
                return;
            }

            Game.Fatigue.Reset();
            Log.Debug(
                $"Unable to parse fatigue packet {packet.HexCode}: unsupported payload length {bytes.Length}.");
        }
        catch (Exception ex)
        {
            Game.Fatigue.Reset();
            Log.Debug("Unable to parse fatigue packet " + packet.HexCode + ": " + ex.Message);
        }
    }

    private static bool TryRead(
        byte[] bytes, int offset, out uint secondsSpent,
        out byte fullExpHours, out byte totalRewardHours)
    {
        secondsSpent = 0;
        fullExpHours = 0;
        totalRewardHours = 0;
        // Needs 11 bytes from the offset: uint32 seconds in the first four, limits at +9 and +10,
        // with bytes +4 to +8 unread; a 26-byte payload fits both offset 0 and offset 15.
        if (offset < 0 || bytes == null || bytes.Length < offset + 11)
            return false;
        secondsSpent = BitConverter.ToUInt32(bytes, offset);
        fullExpHours = bytes[offset + 9];
        totalRewardHours = bytes[offset + 10];
        // Plausible limits are full hours from 1 to 24 and reward hours from the full hours up to
        // 24.
        return fullExpHours is > 0 and <= 24 &&
            totalRewardHours >= fullExpHours &&
            totalRewardHours <= 24;
    }
}

/// <summary>
/// Updates the cached fatigue timer when the GARLAFEN server sends one.
/// </summary>
internal sealed class FatigueTimeUpdateResponse : IPacketHandler
{
    public ushort Opcode => 0x3123;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet) => FatigueTimeUpdateParser.Parse(packet);
}

internal sealed class LegacyFatigueTimeUpdateResponse : IPacketHandler
{
    public ushort Opcode => 0x3122;
    public PacketDestination Destination => PacketDestination.Client;

    public void Invoke(Packet packet) => FatigueTimeUpdateParser.Parse(packet);
}
