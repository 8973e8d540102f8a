using RSBot.Core.Network;
using RSBot.Core.Objects;
using Xunit;

namespace RSBot.Core.Tests;

public class FatigueTests
{
    private static FatigueSnapshot Receive(ushort opcode, byte[] payload)
    {
        PacketManager.RegisterAll(typeof(Game).Assembly);
        PacketManager.HandlePacket(new Packet(opcode, payload));
        return Game.Fatigue.GetSnapshot();
    }

    /// <summary>
    /// This lays one record into a zeroed payload: seconds at offset, full hours at offset+9 and
    /// reward hours at offset+10, so a record at 15 needs 26 bytes.
    /// </summary>
    private static byte[] Record(int offset, uint seconds, byte full, byte reward, int length)
    {
        var bytes = new byte[length];
        BitConverter.GetBytes(seconds).CopyTo(bytes, offset);
        bytes[offset + 9] = full;
        bytes[offset + 10] = reward;
        return bytes;
    }

    [Fact]
    public void ServerReadingReachesGameFatigue()
    {
        GameFixture.InGame();
        // Reset comes first, so Until waits for a fresh server reading and not one left by an
        // earlier test.
        Game.Fatigue.Reset();
        GameFixture.Server.World.Characters[0].PlayedSeconds = 3000;
        GameFixture.Until(() => Game.Fatigue.GetSnapshot().State != FatigueBonusState.Unknown);
        var snapshot = Game.Fatigue.GetSnapshot();
        Assert.Equal(FatigueBonusState.Green, snapshot.State);
        Assert.Equal((1, 3), (snapshot.FullExpHours, snapshot.TotalRewardHours));
        Assert.InRange(snapshot.SecondsSpent, 3000u, 3700u);
        // With one full hour, remaining is 3600 seconds less those spent, so 3000 spent leaves
        // 600.
        Assert.Equal(3600 - (int)snapshot.SecondsSpent, snapshot.RemainingSeconds);
    }

    [Fact]
    public void LayoutsAndOffsets()
    {
        // Legacy four bytes: ushort seconds, full, reward; only on 0x3122.
        var legacy = Receive(0x3122, [0x10, 0x0E, 2, 4]);
        // 0x10, 0x0E read little-endian is 3600 seconds, which is under the 2 full hours, so the
        // state is Green with 7200 − 3600 = 3600 left.
        Assert.Equal((FatigueBonusState.Green, 3600u, 3600), (legacy.State, legacy.SecondsSpent, legacy.RemainingSeconds));
        Assert.Equal(FatigueBonusState.Unknown, Receive(0x3123, [0x10, 0x0E, 2, 4]).State);

        // A 26-byte payload fits both offsets: 0x3123 prefers 15, 0x3122 prefers 0.
        var both = Record(0, 100, 1, 2, 26);
        // Only bytes 15 to 25 are copied, so the record at 0 keeps full 1 and the record at 15 has
        // full 3.
        Record(15, 200, 3, 4, 26).Skip(15).ToArray().CopyTo(both, 15);
        Assert.Equal((byte)3, Receive(0x3123, both).FullExpHours);
        Assert.Equal((byte)1, Receive(0x3122, both).FullExpHours);

        // Implausible limits fall through; nothing fitting resets to Unknown.
        Assert.Equal((byte)5, Receive(0x3123, Record(0, 0, 5, 6, 11)).FullExpHours);
        Assert.Equal(FatigueBonusState.Unknown, Receive(0x3123, Record(0, 0, 5, 4, 11)).State);
        Assert.Equal(FatigueBonusState.Unknown, Receive(0x3123, Record(0, 0, 25, 25, 11)).State);
        Assert.Equal(FatigueBonusState.Unknown, Receive(0x3123, new byte[10]).State);
    }

    [Fact]
    public void StatusStates()
    {
        var status = new FatigueStatus();
        Assert.Equal(FatigueBonusState.Unknown, status.GetSnapshot().State);
        status.Update(3599, 1, 3);
        Assert.Equal((FatigueBonusState.Green, 1), (status.GetSnapshot().State, status.GetSnapshot().RemainingSeconds));
        status.Update(3600, 1, 3);
        // At 3600 the full hour is spent, giving Orange with 3 × 3600 − 3600 = 7200 seconds left.
        Assert.Equal((FatigueBonusState.Orange, 7200), (status.GetSnapshot().State, status.GetSnapshot().RemainingSeconds));
        status.Update(10800, 1, 3);
        Assert.Equal((FatigueBonusState.Black, 0), (status.GetSnapshot().State, status.GetSnapshot().RemainingSeconds));
        status.Update(0, 0, 0);
        Assert.Equal(FatigueBonusState.Unknown, status.GetSnapshot().State);
        status.Update(10, 2, 1);
        Assert.Equal(FatigueBonusState.Unknown, status.GetSnapshot().State);
        status.Update(10, 1, 1);
        status.Reset();
        Assert.Equal(FatigueBonusState.Unknown, status.GetSnapshot().State);
    }
}
