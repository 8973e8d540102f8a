/*
 * Whether something stands between two places. The game's navigation mesh (the walls and
 * objects of each region) is not in the media here, so only what the places themselves tell
 * counts: a dungeon is its own plane, so no straight line joins it to the field or to another
 * dungeon; any other straight line is free.
 */
using RSBot.Core.Objects;

namespace RSBot.Core.Components;

public static class NavMeshApi
{
    public enum NavMeshRaycastType
    {
        /// <summary>Walls and objects that never move.</summary>
        StaticCollision
    }

    public static bool Raycast(Position from, Position to, NavMeshRaycastType type)
        => from.Region.IsDungeon != to.Region.IsDungeon || (from.Region.IsDungeon && from.Region.Id != to.Region.Id);
}

public static class PositionExtensions
{
    /// <summary>True when the straight line from here to there is blocked.</summary>
    public static bool HasCollisionBetween(this Position from, Position to, NavMeshApi.NavMeshRaycastType type)
        => NavMeshApi.Raycast(from, to, type);
}
