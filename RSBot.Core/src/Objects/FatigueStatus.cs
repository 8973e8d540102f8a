/*
 * Keeps the last fatigue reading and projects it forward with wall-clock time, so readers get a
 * current estimate between packets. Update stores a reading with its UTC time, GetSnapshot
 * classifies the projected seconds against the two hour limits, and Reset returns to the unknown
 * state; all three share one lock.
 */
namespace RSBot.Core.Objects;

/// <summary>
/// One immutable result of GetSnapshot; RemainingSeconds counts down to the next limit and is 0 for
/// Unknown and Black.
/// </summary>
public readonly struct FatigueSnapshot
{
    public FatigueSnapshot(FatigueBonusState state, int remainingSeconds,
        uint secondsSpent, byte fullExpHours, byte totalRewardHours)
    {
        State = state;
        RemainingSeconds = remainingSeconds;
        SecondsSpent = secondsSpent;
        FullExpHours = fullExpHours;
        TotalRewardHours = totalRewardHours;
    }

    public FatigueBonusState State { get; }
    public int RemainingSeconds { get; }
    public uint SecondsSpent { get; }
    public byte FullExpHours { get; }
    public byte TotalRewardHours { get; }
}

public sealed class FatigueStatus
{
    private readonly object _sync = new();
    private uint _secondsSpent;
    private byte _fullExpHours;
    private byte _totalRewardHours;
    private DateTime _updatedUtc;
    private bool _hasValue;

    public void Update(uint secondsSpent, byte fullExpHours, byte totalRewardHours)
    {
        lock (_sync)
        {
            _secondsSpent = secondsSpent;
            _fullExpHours = fullExpHours;
            _totalRewardHours = totalRewardHours;
            _updatedUtc = DateTime.UtcNow;
            // Non-GARLAFEN payloads (including all-zero bytes) are unsupported, not an
            // authoritative "zero fatigue" reading. Keep the state unknown.
            _hasValue = fullExpHours > 0 && totalRewardHours >= fullExpHours;
        }
    }

    public FatigueSnapshot GetSnapshot()
    {
        lock (_sync)
        {
            if (!_hasValue)
                return new FatigueSnapshot(FatigueBonusState.Unknown, 0, 0, 0, 0);

            // Time since the last Update is added, clamped to uint.MaxValue, and a clock moved
            // backwards adds zero; for example 3,000 s reported plus 700 s elapsed with limits 1/3
            // h gives 3,700 ≥ 3,600, so Orange with 10,800 − 3,700 = 7,100 s left.
            var elapsed = Math.Max(0, (long)(DateTime.UtcNow - _updatedUtc).TotalSeconds);
            var current = Math.Min(uint.MaxValue, _secondsSpent + (ulong)elapsed);
            var fullLimit = _fullExpHours * 3600UL;
            var rewardLimit = _totalRewardHours * 3600UL;
            if (current < fullLimit)
                return new FatigueSnapshot(
                    FatigueBonusState.Green,
                    (int)Math.Min(int.MaxValue, fullLimit - current),
                    (uint)current, _fullExpHours, _totalRewardHours);
            if (current < rewardLimit)
                return new FatigueSnapshot(
                    FatigueBonusState.Orange,
                    (int)Math.Min(int.MaxValue, rewardLimit - current),
                    (uint)current, _fullExpHours, _totalRewardHours);
            // At or beyond the reward limit the state is Black and nothing remains.
            return new FatigueSnapshot(
                FatigueBonusState.Black, 0, (uint)current,
                _fullExpHours, _totalRewardHours);
        }
    }

    /// <summary>
    /// Clears the reading, so snapshots report Unknown until the next valid Update.
    /// </summary>
    public void Reset()
    {
        lock (_sync)
        {
            _secondsSpent = 0;
            _fullExpHours = 0;
            _totalRewardHours = 0;
            _updatedUtc = DateTime.MinValue;
            _hasValue = false;
        }
    }
}
