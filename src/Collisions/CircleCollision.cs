/*
 * A circular hit shape. It tests points and other circles itself by comparing squared distances
 * with squared radii, so it needs no square root. Rectangle and diamond checks are handed to those
 * shapes, so the rectangle–circle maths lives only in RectangleCollision. UpdatePosition moves
 * only the centre, and Draw does nothing.
 */
using Microsoft.Xna.Framework;

namespace ObraDex.Collisions
{
    /// <summary>
    /// A circle around CenterX/CenterY. Points on the rim count as inside.
    /// </summary>
    public class CircleCollision : ICollision
    {
        public int CenterX { get; private set; }
        public int CenterY { get; private set; }
        public float Radius { get; }

        public CircleCollision(int x, int y, float radius)
        {
            CenterX = x;
            CenterY = y;
            Radius = radius;
        }

        public bool IsCollision(int x, int y)
        {
            float dx = x - CenterX;
            float dy = y - CenterY;
            // The rim counts as inside: with its centre at (0,0) and a radius of 5, the point
            // (3,4) gives 25 ≤ 25 and hits, while (4,4) gives 32 and misses.
            return dx * dx + dy * dy <= Radius * Radius;
        }

        public bool IsCollision(RectangleCollision rect) => rect.IsCollision(this);

        public bool IsCollision(CircleCollision other)
        {
            float dx = other.CenterX - CenterX;
            float dy = other.CenterY - CenterY;
            float reach = Radius + other.Radius;
            return dx * dx + dy * dy <= reach * reach;
        }

        public bool IsCollision(DiamondCollision diamond) => diamond.IsCollision(this);

        public void UpdatePosition(int x, int y)
        {
            CenterX = x;
            CenterY = y;
        }

        public void Draw(Color? drawColor = null, bool alwaysDraw = false) { }
    }
}
