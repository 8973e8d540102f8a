/*
 * World coordinates of a place: each region is 192 m wide and region 135 starts at 0; inside a
 * region the local coordinates count ten units a metre. A dungeon region has its own plane, so its
 * local coordinates are used as they are.
 */
using RSBot.Core.Objects;

namespace RSBot.Core.Components;

public static class Area
{
    public static (double X, double Y) WorldOf(Position position)
    {
        if (position.Region.IsDungeon)
            return (position.X / 10d, position.Y / 10d);
        return ((position.Region.X - 135) * 192d + position.X / 10d, (position.Region.Y - 92) * 192d + position.Y / 10d);
    }
}
