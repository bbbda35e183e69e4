/*
 * An axis-aligned box hit shape, stored as its top-left corner plus its size, with the right,
 * bottom and centre worked out on each read. Point, box and circle tests include the edges, and
 * diamond checks are handed to the diamond.
 */
using Microsoft.Xna.Framework;
using System;

namespace ObraDex.Collisions
{
    /// <summary>
    /// An axis-aligned rectangle. Its edges count as inside, as the diamond's and polygon's do.
    /// </summary>
    public class RectangleCollision : ICollision
    {
        public int LeftX { get; private set; }
        public int TopY { get; private set; }
        public int Width { get; }
        public int Height { get; }

        public int RightX => LeftX + Width;
        public int BottomY => TopY + Height;
        /// <summary>
        /// Integer halving drops the remainder, so a box 41 wide at LeftX 0 reports CenterX 20.
        /// </summary>
        public int CenterX => LeftX + Width / 2;
        public int CenterY => TopY + Height / 2;

        public RectangleCollision(int leftX, int topY, int width, int height)
        {
            LeftX = leftX;
            TopY = topY;
            Width = width;
            Height = height;
        }

        public bool IsCollision(int x, int y)
            => x >= LeftX && x <= RightX && y >= TopY && y <= BottomY;

        public bool IsCollision(RectangleCollision other)
            => LeftX <= other.RightX && other.LeftX <= RightX
            && TopY <= other.BottomY && other.TopY <= BottomY;

        public bool IsCollision(CircleCollision circle)
        {
            // The rectangle's point nearest the circle's centre decides.
            float dx = circle.CenterX - Math.Clamp(circle.CenterX, LeftX, RightX);
            // Clamping gives the box's nearest point; a centre inside the box clamps to itself, so
            // dx and dy are zero and it always hits.
            float dy = circle.CenterY - Math.Clamp(circle.CenterY, TopY, BottomY);
            return dx * dx + dy * dy <= circle.Radius * circle.Radius;
        }

        public bool IsCollision(DiamondCollision diamond) => diamond.IsCollision(this);

        public void UpdatePosition(int x, int y)
        {
            // This uses the same halving as CenterX, so CenterX reads back x exactly: a 40 by 20
            // box moved to (500,300) gets LeftX 480 and TopY 290.
            LeftX = x - Width / 2;
            TopY = y - Height / 2;
        }

        public void Draw(Color? drawColor = null, bool alwaysDraw = false) { }
    }
}
