/*
 * Converts System.Numerics vectors into System.Drawing points.
 */
namespace RSBot.Map.Renderer;

public static class VectorExtensions
{
    public static System.Drawing.PointF ToPointF(this System.Numerics.Vector2 value)
    {
        return new System.Drawing.PointF(value.X, value.Y);
    }

    public static System.Drawing.PointF ToPointF(this System.Numerics.Vector3 value)
    {
        // Uses X and Z and drops Y, projecting the point onto the X-Z plane.
        return new System.Drawing.PointF(value.X, value.Z);
    }
}
