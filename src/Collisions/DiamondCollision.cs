/*
 * Represents a rhombus collision shape by an integer center and half-extents, and tests it against
 * points, other diamonds, rectangles, circles and triangles. Nearly every shape test is built from
 * the point test, which uses the normalized diamond equation on vertices and centers. The diamond
 * and rectangle tests then fall through to an exhaustive edge-against-edge segment intersection
 * based on cross products. The circle test instead finds the nearest perimeter point by projecting
 * onto each edge. Position and size are plain mutable properties, and the vertex coordinates are
 * derived from them on every read, so no cached state can go stale.
 */
using ObraDex.Admin;
using Microsoft.Xna.Framework;
using System;

namespace ObraDex.Collisions
{
    /// <summary>
    /// A diamond (rhombus) collision shape.
    /// The diamond is defined by its center and its half-width/half-height (the distances
    /// from the center to the left/right and top/bottom vertices respectively).
    /// </summary>
    public class DiamondCollision : ICollision
    {
        /// <summary>
        /// Center and half-extents are in integer world units. Nothing enforces positive
        /// half-extents, and the point test treats zero or negative ones as an empty shape.
        /// </summary>
        public int CenterX { get; set; }
        public int CenterY { get; set; }
        public int HalfWidth { get; set; }
        public int HalfHeight { get; set; }

        /// <summary>
        /// Vertex coordinates are recomputed on each read. For example, center (10,10) with
        /// half-extents 4 and 2 gives top y 8, bottom y 12, left x 6 and right x 14.
        /// </summary>
        public int TopY => CenterY - HalfHeight;
        public int BottomY => CenterY + HalfHeight;
        public int LeftX => CenterX - HalfWidth;
        public int RightX => CenterX + HalfWidth;

        public DiamondCollision() { }

        public DiamondCollision(int centerX, int centerY, int halfWidth, int halfHeight)
        {
            CenterX = centerX;
            CenterY = centerY;
            HalfWidth = halfWidth;
            HalfHeight = halfHeight;
        }

        /// <summary>
        /// Integer division halves the size, so an odd size loses one unit: size 5 gives
        /// half-extents of 2 and a full width of 4.
        /// </summary>
        public DiamondCollision(int centerX, int centerY, int size)
            : this(centerX, centerY, size / 2, size / 2)
        {
        }

        //with normalized diamond equation |x-cx|/hw + |y-cy|/hh <= 1
        public bool IsCollision(int x, int y)
        {
            // Rejecting non-positive half-extents here also keeps the divisions below from
            // dividing by zero.
            if (HalfWidth <= 0 || HalfHeight <= 0)
                return false;

            // Each axis offset is scaled by its half-extent, which turns the diamond into the unit
            // rhombus. For example, center (0,0) with half-extents 4 and 2 and point (2,1) gives
            // 0.5 + 0.5 = 1, which counts as inside because the boundary is inclusive.
            float ndx = Math.Abs(x - CenterX) / (float)HalfWidth;
            float ndy = Math.Abs(y - CenterY) / (float)HalfHeight;
            return (ndx + ndy) <= 1.0f;
        }

        // 2. Diamond vs Diamond - vertex and center containment checks in both directions,
        //    then edge-against-edge intersections.
        public bool IsCollision(DiamondCollision other)
        {
            //vertices inside the other diamond
            if (other.IsCollision(CenterX, TopY)) return true;
            if (other.IsCollision(CenterX, BottomY)) return true;
            if (other.IsCollision(LeftX, CenterY)) return true;
            if (other.IsCollision(RightX, CenterY)) return true;

            //other's vertices inside this diamond
            if (IsCollision(other.CenterX, other.TopY)) return true;
            if (IsCollision(other.CenterX, other.BottomY)) return true;
            if (IsCollision(other.LeftX, other.CenterY)) return true;
            if (IsCollision(other.RightX, other.CenterY)) return true;

            // Center checks are one more cheap early exit before the costlier edge loop.
            if (IsCollision(other.CenterX, other.CenterY)) return true;
            if (other.IsCollision(CenterX, CenterY)) return true;

            // Reached only when no vertex or center lies inside the other shape, e.g. a wide flat
            // diamond crossing a tall thin one like a plus sign, where only the edges cross.
            return CheckEdgeIntersections(other);
        }

        // 3. Diamond vs Rectangle - check rectangle corners against the diamond (rhombus
        //    equation), then line-segment intersection between the two edge sets.
        public bool IsCollision(RectangleCollision rect)
        {
            // Rectangle corners go through this diamond's point test, and diamond vertices go
            // through the rectangle's own point test. Boundary handling in each direction
            // therefore follows whichever shape is doing the testing.
            if (IsCollision(rect.LeftX, rect.TopY)) return true;
            if (IsCollision(rect.RightX, rect.TopY)) return true;
            if (IsCollision(rect.LeftX, rect.BottomY)) return true;
            if (IsCollision(rect.RightX, rect.BottomY)) return true;

            if (rect.IsCollision(CenterX, TopY)) return true;
            if (rect.IsCollision(CenterX, BottomY)) return true;
            if (rect.IsCollision(LeftX, CenterY)) return true;
            if (rect.IsCollision(RightX, CenterY)) return true;

            if (rect.IsCollision(CenterX, CenterY)) return true;
            if (IsCollision(rect.CenterX, rect.CenterY)) return true;

            // Catches overlaps where no corner, vertex or center lies inside the other shape, such
            // as a long thin rectangle crossing the diamond with its own center far outside.
            return CheckDiamondRectEdgeIntersections(rect);
        }

        // 4. Diamond vs Circle - either the circle's center lies inside the diamond or the
        //    closest point on the diamond's boundary is within the circle's radius.
        public bool IsCollision(CircleCollision circle)
        {
            // The nearest perimeter point is computed before the containment check, so its cost is
            // paid even when the circle's center is inside.
            var closest = GetClosestPointOnEdge(circle.CenterX, circle.CenterY);

            if (IsCollision(circle.CenterX, circle.CenterY)) return true;

            // Perimeter coordinates are cast to int before the distance call, so fractional
            // positions on slanted edges are truncated toward zero.
            return Admin.Global.ApproxDist((int)closest.X, (int)closest.Y, circle.CenterX, circle.CenterY) <= circle.Radius;
        }

        // 5. Diamond vs Triangle
        public bool IsCollision(TriangleCollision triangle)
        {
            // The four vertices and the centre are tested against the triangle, then the
            // triangle's centroid against this diamond; the triangle's edges are not checked here.
            if (triangle.IsCollision(CenterX, TopY)) return true;
            if (triangle.IsCollision(CenterX, BottomY)) return true;
            if (triangle.IsCollision(LeftX, CenterY)) return true;
            if (triangle.IsCollision(RightX, CenterY)) return true;
            if (triangle.IsCollision(CenterX, CenterY)) return true;
            var centroid = triangle.GetCentroid();
            // The centroid is truncated to int before the point test.
            if (IsCollision((int)centroid.X, (int)centroid.Y)) return true;
            return false;
        }

        /// <summary>
        /// Only the center moves; the vertices follow because they are derived on each read.
        /// </summary>
        public void UpdatePosition(int x, int y)
        {
            CenterX = x;
            CenterY = y;
        }

        /// <summary>
        /// Values are stored as given. A zero or negative half-extent makes the point test return
        /// false for every point.
        /// </summary>
        public void UpdateSize(int halfWidth, int halfHeight)
        {
            HalfWidth = halfWidth;
            HalfHeight = halfHeight;
        }

        public void Draw(Color? drawColor = null, bool alwaysDraw = false) { }

        #region Helpers

        /// <summary>
        /// Returns the closest point on the diamond perimeter to the given point.
        /// </summary>
        private Vector2 GetClosestPointOnEdge(int px, int py)
        {
            // Vertices are built in order around the perimeter (top, right, bottom, left), so
            // consecutive pairs form the four edges.
            var vTop = new Vector2(CenterX, TopY);
            var vRight = new Vector2(RightX, CenterY);
            var vBottom = new Vector2(CenterX, BottomY);
            var vLeft = new Vector2(LeftX, CenterY);
            var p = new Vector2(px, py);

            // The first edge seeds the best candidate. Later edges replace it only when strictly
            // closer, so ties keep the earlier edge.
            var closest = ClosestPointOnLineSegment(p, vTop, vRight);
            float bestDist = Vector2.DistanceSquared(p, closest);

            var candidate = ClosestPointOnLineSegment(p, vRight, vBottom);
            float dist = Vector2.DistanceSquared(p, candidate);
            if (dist < bestDist) { closest = candidate; bestDist = dist; }

            candidate = ClosestPointOnLineSegment(p, vBottom, vLeft);
            dist = Vector2.DistanceSquared(p, candidate);
            if (dist < bestDist) { closest = candidate; bestDist = dist; }

            candidate = ClosestPointOnLineSegment(p, vLeft, vTop);
            dist = Vector2.DistanceSquared(p, candidate);
            if (dist < bestDist) { closest = candidate; }

            return closest;
        }

        private static Vector2 ClosestPointOnLineSegment(
            Vector2 point,
            Vector2 lineStart,
            Vector2 lineEnd)
        {
            var line = lineEnd - lineStart;
            float lenSq = line.LengthSquared();
            // A zero-length segment, such as one from a diamond with a zero half-extent, would
            // divide by zero here, so its start is returned.
            if (lenSq == 0f) return lineStart;
            // t is the point's projection onto the segment as a fraction of its length, clamped to
            // the ends. With segment (0,0)-(10,0), point (4,3) gives t = 40/100 = 0.4 and result
            // (4,0). Point (-5,2) gives a negative t, which is clamped to 0 and returns the start.
            float t = Math.Max(0f, Math.Min(1f, Vector2.Dot(point - lineStart, line) / lenSq));
            return lineStart + t * line;
        }

        /// <summary>
        /// Checks if the edges of the two diamonds (each tested as a convex polygon) intersect.
        /// </summary>
        private bool CheckEdgeIntersections(DiamondCollision other)
        {
            var vTopA = new Vector2(CenterX, TopY);
            var vRightA = new Vector2(RightX, CenterY);
            var vBottomA = new Vector2(CenterX, BottomY);
            var vLeftA = new Vector2(LeftX, CenterY);

            var vTopB = new Vector2(other.CenterX, other.TopY);
            var vRightB = new Vector2(other.RightX, other.CenterY);
            var vBottomB = new Vector2(other.CenterX, other.BottomY);
            var vLeftB = new Vector2(other.LeftX, other.CenterY);

            // Each of this diamond's four edges is tested against each of the other's four, at
            // most sixteen segment tests, stopping at the first hit.
            var edgesA = new[] { new[] { vTopA, vRightA }, new[] { vRightA, vBottomA }, new[] { vBottomA, vLeftA }, new[] { vLeftA, vTopA } };
            var edgesB = new[] { new[] { vTopB, vRightB }, new[] { vRightB, vBottomB }, new[] { vBottomB, vLeftB }, new[] { vLeftB, vTopB } };

            foreach (var ea in edgesA)
            {
                foreach (var eb in edgesB)
                {
                    if (LineSegmentsIntersect(ea[0], ea[1], eb[0], eb[1]))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if any edge of the diamond intersects any edge of the axis-aligned rectangle.
        /// </summary>
        private bool CheckDiamondRectEdgeIntersections(RectangleCollision rect)
        {
            var dTop = new Vector2(CenterX, TopY);
            var dRight = new Vector2(RightX, CenterY);
            var dBottom = new Vector2(CenterX, BottomY);
            var dLeft = new Vector2(LeftX, CenterY);

            var rTL = new Vector2(rect.LeftX, rect.TopY);
            var rTR = new Vector2(rect.RightX, rect.TopY);
            var rBL = new Vector2(rect.LeftX, rect.BottomY);
            var rBR = new Vector2(rect.RightX, rect.BottomY);

            var dEdges = new[] { new[] { dTop, dRight }, new[] { dRight, dBottom }, new[] { dBottom, dLeft }, new[] { dLeft, dTop } };
            // Rectangle edges join its corners in order around it. Only the pairing of endpoints
            // matters, not the direction of each edge.
            var rEdges = new[] { new[] { rTL, rTR }, new[] { rTR, rBR }, new[] { rBR, rBL }, new[] { rBL, rTL } };

            foreach (var de in dEdges)
            {
                foreach (var re in rEdges)
                {
                    if (LineSegmentsIntersect(de[0], de[1], re[0], re[1]))
                        return true;
                }
            }
            return false;
        }

        private static bool LineSegmentsIntersect(
            Vector2 a1, Vector2 a2,
            Vector2 b1, Vector2 b2)
        {
            // d1 and d2 are cross-product signs telling which side of segment b each end of
            // segment a lies on; d3 and d4 do the same for b's ends relative to a.
            float d1 = CrossProduct(b2 - b1, a1 - b1);
            float d2 = CrossProduct(b2 - b1, a2 - b1);
            float d3 = CrossProduct(a2 - a1, b1 - a1);
            float d4 = CrossProduct(a2 - a1, b2 - a1);

            // Strictly opposite signs on both pairs means the segments properly cross each other.
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;

            // A zero cross product means the endpoint is collinear with the other segment. It
            // touches only if it also lies within that segment's bounds, which covers shared
            // endpoints and overlapping collinear edges.
            if (d1 == 0 && IsOnSegment(b1, b2, a1)) return true;
            if (d2 == 0 && IsOnSegment(b1, b2, a2)) return true;
            if (d3 == 0 && IsOnSegment(a1, a2, b1)) return true;
            if (d4 == 0 && IsOnSegment(a1, a2, b2)) return true;

            return false;
        }

        private static float CrossProduct(Vector2 a, Vector2 b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        private static bool IsOnSegment(Vector2 segStart, Vector2 segEnd, Vector2 point)
        {
            // This is an inclusive bounding-box test. It means "on the segment" only because
            // callers use it once the point is already known to be collinear.
            return Math.Min(segStart.X, segEnd.X) <= point.X && point.X <= Math.Max(segStart.X, segEnd.X) &&
                   Math.Min(segStart.Y, segEnd.Y) <= point.Y && point.Y <= Math.Max(segStart.Y, segEnd.Y);
        }

        #endregion
    }
}
