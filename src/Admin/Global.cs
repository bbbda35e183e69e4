using Microsoft.Xna.Framework;

namespace ObraDex.Admin;

public static class Global
{
    /// <summary>Closes the given fraction of the gap between current and target.</summary>
    public static float Ease(float current, float target, float fraction)
        => current + (target - current) * fraction;

    public static Vector2 Ease(Vector2 current, Vector2 target, float fraction)
        => current + (target - current) * fraction;

    public static float ApproxDist(Vector2 a, Vector2 b)
        => ApproxDist(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    public static float ApproxDist(int x1, int y1, int x2, int y2)
        => ApproxDist(Math.Abs(x1 - x2), Math.Abs(y1 - y2));

    public static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;

    /// <summary>
    /// The longer side plus half the shorter one: never below the true distance and at most 12%
    /// above it, with no square root.
    /// </summary>
    private static float ApproxDist(float dx, float dy)
        => Math.Max(dx, dy) + Math.Min(dx, dy) / 2f;
}
