/*
 * A place in the game world: a region (x sector in the low byte, y sector in the high byte; the
 * high bit marks a dungeon) and the local X, Y (0..1920, ten units a metre) and Z (height).
 */
using RSBot.Core.Components;

namespace RSBot.Core.Objects;

public readonly struct Region(ushort id)
{
    public ushort Id { get; } = id;
    public byte X => (byte)(Id & 0xFF);
    public byte Y => (byte)((Id >> 8) & 0x7F);
    public bool IsDungeon => (Id & 0x8000) != 0;
}

public struct Position
{
    public Position(float x, float y, Region region)
    {
        X = x;
        Y = y;
        Region = region;
        Z = 0;
        ZOffset = 0;
    }

    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float ZOffset { get; set; }
    public Region Region { get; set; }

    /// <summary>Metres between two places, in world coordinates (Area.WorldOf).</summary>
    public double DistanceTo(Position other)
    {
        var (x1, y1) = Area.WorldOf(this);
        var (x2, y2) = Area.WorldOf(other);
        return Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
    }

    public double DistanceToPlayer() => Game.Player == null ? double.MaxValue : DistanceTo(Game.Player.Position);
}

public sealed class Movement
{
    public Position Source { get; set; }
}
