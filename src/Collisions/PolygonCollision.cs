/*
 * Holds a convex polygon built from an arbitrary point set by a Graham scan, and tests it against
 * points, other polygons, rectangles, circles and diamonds. Rectangles and diamonds are turned
 * into four-vertex lists and, like other polygons, go through a shared Separating Axis Theorem
 * check. The point test walks the edges with cross-product signs and so relies on the hull's
 * winding order. The circle test combines the point test with closest-point-on-edge distances. The
 * center is the truncated vertex average and is the reference UpdatePosition uses to translate
 * every vertex.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObraDex.Collisions
{
    /// <summary>
    /// A convex polygon collision shape.
    /// Points are supplied in any order; the constructor computes the convex hull
    /// (Graham scan) so irregular point sets automatically form a convex polygon.
    /// </summary>
    public class PolygonCollision : ICollision
    {
        public int CenterX { get; set; }
        public int CenterY { get; set; }
        /// <summary>
        /// This list is mutable. Replacing or editing it directly bypasses the hull computation and
        /// UpdateCenter, so the center and winding are set only by the list constructor.
        /// </summary>
        public List<Vector2> Vertices { get; set; }

        public PolygonCollision()
        {
            // Starts with an empty vertex list and center (0,0). Until vertices are set, the
            // point, circle and SAT tests all return false.
            Vertices = new List<Vector2>();
        }

        public PolygonCollision(List<Vector2> points)
        {
            Vertices = ComputeConvexHull(points);
            UpdateCenter();
        }

        /// <summary>
        /// Graham scan returning counter-clockwise convex hull vertices.
        /// </summary>
        public static List<Vector2> ComputeConvexHull(List<Vector2> points)
        {
            // Fewer than three points cannot form a hull, so a copy of the input is returned
            // unchanged, and null becomes an empty list.
            if (points == null || points.Count < 3)
                return new List<Vector2>(points ?? new List<Vector2>());

            // pick lowest point (min Y, then min X)
            Vector2 pivot = points[0];
            // The point with the lowest Y, ties broken by lowest X, is always a hull vertex and
            // serves as the origin for angle sorting.
            foreach (var p in points)
            {
                if (p.Y < pivot.Y || (p.Y == pivot.Y && p.X < pivot.X))
                    pivot = p;
            }

            // sort by polar angle then by distance
            var sorted = points.Where(p => p != pivot)
                .OrderBy(p => Math.Atan2(p.Y - pivot.Y, p.X - pivot.X))
                .ThenBy(p => Vector2.DistanceSquared(pivot, p))
                .ToList();

            // Every copy equal to the pivot was filtered out above, so duplicates of it never
            // enter the hull. Points sharing an angle are ordered nearest first.
            var hull = new Stack<Vector2>();
            hull.Push(pivot);

            foreach (var pt in sorted)
            {
                // Pops the top until the last kept point, the one below it and the new point make
                // a strictly positive cross. A zero cross means collinear, so middle points on a
                // straight run are dropped. For example, with pivot (0,0), then (2,0) and (4,0),
                // the cross at (4,0) is zero, so (2,0) is popped and only (0,0) and (4,0) remain.
                while (hull.Count > 1)
                {
                    var top = hull.Pop();
                    if (Cross(hull.Peek(), top, pt) > 0)
                    {
                        hull.Push(top);
                        break;
                    }
                }
                hull.Push(pt);
            }

            // A stack enumerates from the top, so reversing it restores pivot-first order of
            // increasing angle, which is the winding the point test expects.
            return hull.Reverse().ToList();
        }

        // cross product of vectors (a-o) and (b-o)
        private static float Cross(Vector2 o, Vector2 a, Vector2 b)
        {
            // Positive for a counter-clockwise turn from o through a to b in standard axes, zero
            // when the three points are collinear.
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        // ============================================================
        // 1. Point inside polygon  (sign-of-cross-product test)
        // ============================================================
        public bool IsCollision(int x, int y)
        {
            // Fewer than three vertices enclose no area, so no point is inside.
            if (Vertices == null || Vertices.Count < 3)
                return false;

            int n = Vertices.Count;
            for (int i = 0; i < n; i++)
            {
                var v0 = Vertices[i];
                var v1 = Vertices[(i + 1) % n];

                // The point must lie on the non-negative side of every edge, and one negative
                // cross product puts it outside. Zero means it is on the edge line, so boundary
                // points count as inside.
                float cross = (v1.X - v0.X) * (y - v0.Y) - (v1.Y - v0.Y) * (x - v0.X);
                if (cross < 0)
                    return false;
            }

            return true;
        }

        // ============================================================
        // 2. Polygon vs Polygon SAT (Separating Axis Theorem)
        // ============================================================
        public bool IsCollision(PolygonCollision other)
        {
            return SATOverlap(this.Vertices, other.Vertices);
        }

        // ============================================================
        // 3. Polygon vs Rectangle
        // ============================================================
        public bool IsCollision(RectangleCollision rect)
        {
            var rectVerts = new List<Vector2>
            {
                new Vector2(rect.LeftX, rect.TopY),
                new Vector2(rect.RightX, rect.TopY),
                new Vector2(rect.RightX, rect.BottomY),
                new Vector2(rect.LeftX, rect.BottomY)
            };
            // Corner order around the rectangle matters because SAT builds its axes from
            // consecutive vertices.
            return SATOverlap(this.Vertices, rectVerts);
        }

        // ============================================================
        // 4. Polygon vs Circle
        // ============================================================
        public bool IsCollision(CircleCollision circle)
        {
            // A degenerate polygon is rejected up front, matching the point test.
            if (Vertices == null || Vertices.Count < 3)
                return false;

            if (IsCollision(circle.CenterX, circle.CenterY))
                return true;

            // Comparing squared distances against the squared radius avoids a square root per
            // edge.
            float r2 = circle.Radius * circle.Radius;
            var center = new Vector2(circle.CenterX, circle.CenterY);

            // Each edge's closest point to the circle center is checked, and a distance of exactly
            // the radius counts as a hit.
            for (int i = 0; i < Vertices.Count; i++)
            {
                var a = Vertices[i];
                var b = Vertices[(i + 1) % Vertices.Count];
                var closest = ClosestPointOnSegment(center, a, b);
                if (Vector2.DistanceSquared(center, closest) <= r2)
                    return true;
            }

            return false;
        }

        // ============================================================
        // 5. Polygon vs Diamond
        // ============================================================
        public bool IsCollision(DiamondCollision diamond)
        {
            var diamVerts = new List<Vector2>
            {
                new Vector2(diamond.CenterX, diamond.TopY),
                new Vector2(diamond.RightX, diamond.CenterY),
                new Vector2(diamond.CenterX, diamond.BottomY),
                new Vector2(diamond.LeftX, diamond.CenterY)
            };
            return SATOverlap(this.Vertices, diamVerts);
        }

        public void UpdatePosition(int x, int y)
        {
            // The shift is relative to the stored center, so on a default-constructed polygon
            // (center 0,0, no vertices) only the center moves.
            int dx = x - CenterX;
            int dy = y - CenterY;
            for (int i = 0; i < Vertices.Count; i++)
            {
                Vertices[i] = new Vector2(Vertices[i].X + dx, Vertices[i].Y + dy);
            }
            CenterX = x;
            CenterY = y;
        }

        public void Draw(Color? drawColor = null, bool alwaysDraw = false) { }
        public void DrawEditing(Color color, Vector2? rubberBandTarget = null) { }

        #region Helpers

        private void UpdateCenter()
        {
            if (Vertices == null || Vertices.Count == 0)
            {
                CenterX = 0; CenterY = 0;
                return;
            }
            // Vertex coordinates are averaged and then truncated toward zero: x values 0 and 3
            // give 1.5, which becomes 1, and an average of -1.5 becomes -1. This is the vertex
            // mean, not the area centroid.
            CenterX = (int)Vertices.Average(v => v.X);
            CenterY = (int)Vertices.Average(v => v.Y);
        }

        /// <summary>
        /// Separating Axis Theorem overlap test for two convex polygons.
        /// </summary>
        private static bool SATOverlap(List<Vector2> polyA, List<Vector2> polyB)
        {
            // Inputs with fewer than two vertices report no overlap.
            if (polyA == null || polyA.Count < 2 || polyB == null || polyB.Count < 2)
                return false;

            // test axes from polyA edges
            for (int i = 0; i < polyA.Count; i++)
            {
                var edge = polyA[(i + 1) % polyA.Count] - polyA[i];
                // The edge normal is not normalized. That is enough, because both polygons are
                // projected onto the same axis and only the order of the two intervals is
                // compared.
                var axis = new Vector2(-edge.Y, edge.X); // perpendicular

                ProjectOntoAxis(polyA, axis, out float minA, out float maxA);
                ProjectOntoAxis(polyB, axis, out float minB, out float maxB);

                // The comparisons are strict, so intervals that only touch do not separate, and
                // shapes sharing an edge or a vertex count as colliding.
                if (maxA < minB || maxB < minA)
                    return false; // separating axis found
            }

            // test axes from polyB edges
            for (int i = 0; i < polyB.Count; i++)
            {
                var edge = polyB[(i + 1) % polyB.Count] - polyB[i];
                var axis = new Vector2(-edge.Y, edge.X);

                ProjectOntoAxis(polyA, axis, out float minA, out float maxA);
                ProjectOntoAxis(polyB, axis, out float minB, out float maxB);

                if (maxA < minB || maxB < minA)
                    return false;
            }

            // No axis from either polygon separates them, which for convex shapes proves they
            // overlap.
            return true;
        }

        private static void ProjectOntoAxis(List<Vector2> poly, Vector2 axis, out float min, out float max)
        {
            // Min and max are seeded from the first vertex, which the caller's count check
            // guarantees exists.
            float dot = Vector2.Dot(poly[0], axis);
            min = dot;
            max = dot;
            for (int i = 1; i < poly.Count; i++)
            {
                dot = Vector2.Dot(poly[i], axis);
                if (dot < min) min = dot;
                if (dot > max) max = dot;
            }
        }

        private static Vector2 ClosestPointOnSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float lengthSq = ab.LengthSquared();
            if (lengthSq == 0) return a;
            // t is clamped so projections before or past the edge snap to its endpoints. A
            // zero-length edge was already handled by returning its start.
            float t = Math.Max(0f, Math.Min(1f, Vector2.Dot(point - a, ab) / lengthSq));
            return a + t * ab;
        }
        #endregion
    }
}
