using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace ObraDex.Collisions
{
    /// <summary>
    /// ICollision type for grouping collisions together into a single body, while using the sum of their collisions for checks.
    /// </summary>
    public class CollisionGroup : ICollision
    {
        #region CollisionGroup Const
        public const string CATEGORY_NOMOVE = "NoMove";
        public const string CATEGORY_GRASS = "Grass";
        public const string CATEGORY_BRUSH = "Brush";

        /// <summary>
        /// Its center is the truncated average of its members' centers.
        /// </summary>
        public const int BOUNDARY_MIN = 40;

        #endregion

        // Collection of individual collisions that comprise this body
        public List<ICollision> Collisions { get; set; }

        public int CenterX { get; set; }
        public int CenterY { get; set; }

        /// <summary>
        /// Constructor of no Collision parameters
        /// </summary>
        public CollisionGroup()
        {
            // The center stays at 0,0 until the first AddCollision.
            Collisions = new List<ICollision>();
        }

        /// <summary>
        /// Constructor with initial pre-existing shapes
        /// </summary>
        /// <param name="collisions"></param>
        public CollisionGroup(IEnumerable<ICollision> collisions)
        {
            Collisions = new List<ICollision>();
            Collisions.AddRange(collisions);
            // Members keep their positions. Only the group center is derived from them.
            UpdateCenter();
        }

        /// <summary>
        /// Add a Collision shape to this multi-body
        /// </summary>
        /// <param name="collision"></param>
        public void AddCollision(ICollision collision)
        {
            Collisions.Add(collision);
            // Adding a member re-averages the center from all member centers, which drops any
            // center set earlier by UpdatePosition.
            UpdateCenter();
        }

        /// <summary>
        /// Check if this group collection overlaps a specified point
        /// </summary>
        public bool IsCollision(int x, int y)
            => Collisions.Any(c => c.IsCollision(x, y));

        /// <summary>
        /// Move the collision body towards the input coordinates, based on its center coordinates
        /// </summary>
        public void UpdatePosition(int x, int y)
        {
            // Calculate the displacement from the current center
            int dx = x - CenterX;
            // Each member moves by the same whole-pixel offset, so their spacing is preserved.
            // Members at 0 and 3 average to center 1. Moving to 10 gives dx 9 and places them at 9
            // and 12.
            int dy = y - CenterY;

            // Apply the displacement to all collisions
            foreach (var collision in Collisions)
                collision.UpdatePosition(collision.CenterX + dx, collision.CenterY + dy);

            // Update the center of the object
            CenterX = x;
            // The center takes the requested point directly rather than being re-averaged.
            CenterY = y;
        }

        /// <summary>
        /// Draws debug art for all collision members
        /// </summary>
        public void Draw(Color? drawColor, bool alwaysDraw = false)
        {
            foreach (var collision in Collisions)
                collision.Draw(drawColor, alwaysDraw);
        }

        /// <summary>
        /// Generate the spatial center point for this group collection
        /// </summary>
        private void UpdateCenter()
        {
            // The Collisions setter is public, so the list may have been replaced with null.
            if (Collisions == null || Collisions.Count == 0)
            {
                CenterX = 0;
                CenterY = 0;
                return;
            }
            // Average yields a double, and the cast truncates toward zero. Centers 1 and 2 give 1,
            // and centers -1 and -2 give -1.
            CenterX = (int)Collisions.Average(c => c.CenterX);
            CenterY = (int)Collisions.Average(c => c.CenterY);
        }

        /// <summary>
        /// Check for which members of this collision group overlap a specified point
        /// </summary>
        public List<ICollision> GetCollidersAt(int x, int y)
        {
            // Returns every member that contains the point, or an empty list when none do.
            List<ICollision> overlaps = new();
            foreach (ICollision collision in Collisions)
                if (collision.IsCollision(x, y))
                    overlaps.Add(collision);
            return overlaps;
        }
    }
}
