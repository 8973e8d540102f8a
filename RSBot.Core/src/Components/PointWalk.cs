/*
 * Walks the character to a place of its region in straight steps of at most StepLength metres,
 * each a move request that waits for the server's answer, until it is within a metre of the place,
 * a step is not made, or Stop is called.
 */
using RSBot.Core.Objects;

namespace RSBot.Core.Components;

public static class PointWalk
{
    public const double StepLength = 30;

    private static CancellationTokenSource _walk;

    public static bool Running { get; private set; }

    /// <summary>Starts the walk to x, y (local units of the character's region); null, or why not.</summary>
    public static string Start(float x, float y)
    {
        var player = Game.Player;
        if (player == null)
            return "Not in game.";
        var target = new Position(x, y, player.Position.Region) { Z = player.Position.Z };
        if (player.Position.HasCollisionBetween(target, NavMeshApi.NavMeshRaycastType.StaticCollision))
            return "No straight way there.";

        Stop();
        var walk = _walk = new CancellationTokenSource();
        Running = true;
        Task.Run(() =>
        {
            try
            {
                while (!walk.IsCancellationRequested && Game.Player == player)
                {
                    var from = player.Position;
                    var distance = from.DistanceTo(target);
                    if (distance <= 1)
                        break;
                    var part = (float)Math.Min(1, StepLength / distance);
                    var step = new Position(from.X + (target.X - from.X) * part, from.Y + (target.Y - from.Y) * part, from.Region) { Z = target.Z };
                    if (!player.MoveTo(step, true, 1, 3000))
                    {
                        Log.Warn("[Walk] The game did not make the move.");
                        break;
                    }
                }
            }
            finally
            {
                if (_walk == walk)
                    Running = false;
            }
        });
        return null;
    }

    public static void Stop()
    {
        _walk?.Cancel();
        Running = false;
    }
}
