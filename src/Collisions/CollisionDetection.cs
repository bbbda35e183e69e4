/*
 * Decides whether any body in one set of collision shapes overlaps any body in another, or whether
 * a body covers a point. The list-against-list Check switches on the runtime shape type of each
 * pair and calls that pair's IsCollision. It unwraps a CollisionGroup on either side by recursing
 * into its Collisions. The single-body overloads wrap their arguments in one-element lists and
 * reuse that check, while the point overloads ask each body's own IsCollision(x, y).
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ObraDex.Collisions
{
    /// <summary>
    /// Class for performing all collision-detection between various objects.
    /// </summary>
    public static class CollisionDetection
    {
        /// <summary>
        /// Check if any of the ICollision bodies in <c>bodiesA</c> are in collision with any of the <c>bodiesB</c>.
        /// </summary>
        public static bool Check(List<ICollision> bodiesA,
                                 List<ICollision> bodiesB)
        {
            // Scans every pairing in order and returns true at the first overlap found, so an
            // empty bodiesA or bodiesB yields false. Because of that early return, a bodyA that
            // would reach the throwing default case is only reached when no earlier pair collided.
            foreach (var bodyA in bodiesA)
            {
                // A CollisionGroup on either side is checked through its members. A bodyA type
                // matched by no case, such as a triangle or a null entry, falls to default and
                // throws. A bodyB of any other type, or null, is skipped without a check.
                switch (bodyA)
                {
                    // A rectangle on the A side is tested against rectangles, circles, diamonds,
                    // polygons and groups; a TriangleCollision in bodiesB is one of the types this
                    // case passes over.
                    case RectangleCollision bodyARect:
                        foreach (var bodyB in bodiesB)
                        {
                            switch (bodyB)
                            {
                                case RectangleCollision bodyBRect:
                                    if (bodyARect.IsCollision(bodyBRect))
                                        return true;
                                    break;
                                case CircleCollision bodyBCircle:
                                    if (bodyARect.IsCollision(bodyBCircle))
                                        return true;
                                    break;
                                case DiamondCollision bodyBDiamond:
                                    if (bodyARect.IsCollision(bodyBDiamond))
                                        return true;
                                    break;
                                // Rectangle against polygon is evaluated by the polygon's
                                // IsCollision with the rectangle as argument. The circle and
                                // diamond cases use the same reversal against polygons.
                                case PolygonCollision bodyBPoly:
                                    if (bodyBPoly.IsCollision(bodyARect))
                                        return true;
                                    break;
                                // The current body is checked against the group's members through
                                // the single-body overload, which wraps it in a one-element list;
                                // a group nested inside that group recurses again.
                                case CollisionGroup bodyBGroup:
                                    if (Check(bodyA, bodyBGroup.Collisions))
                                        return true;
                                    break;
                            }
                        }
                        break;
                    // A circle on the A side covers the same shape types and groups as the
                    // rectangle case and likewise passes over triangles; it uses its own
                    // IsCollision except against polygons.
                    case CircleCollision bodyACircle:
                        foreach (var bodyB in bodiesB)
                        {
                            switch (bodyB)
                            {
                                case RectangleCollision bodyBRect:
                                    if (bodyACircle.IsCollision(bodyBRect))
                                        return true;
                                    break;
                                case CircleCollision bodyBCircle:
                                    if (bodyACircle.IsCollision(bodyBCircle))
                                        return true;
                                    break;
                                case DiamondCollision bodyBDiamond:
                                    if (bodyACircle.IsCollision(bodyBDiamond))
                                        return true;
                                    break;
                                case PolygonCollision bodyBPoly:
                                    if (bodyBPoly.IsCollision(bodyACircle))
                                        return true;
                                    break;
                                case CollisionGroup bodyBGroup:
                                    if (Check(bodyA, bodyBGroup.Collisions))
                                        return true;
                                    break;
                            }
                        }
                        break;
                    // The diamond case is the only A-side case with a TriangleCollision branch, so
                    // a diamond/triangle pair is tested here while triangles paired with other
                    // A-side shapes are passed over.
                    case DiamondCollision bodyADiamond:
                        foreach (var bodyB in bodiesB)
                        {
                            switch (bodyB)
                            {
                                case RectangleCollision bodyBRect:
                                    if (bodyADiamond.IsCollision(bodyBRect))
                                        return true;
                                    break;
                                case CircleCollision bodyBCircle:
                                    if (bodyADiamond.IsCollision(bodyBCircle))
                                        return true;
                                    break;
                                case DiamondCollision bodyBDiamond:
                                    if (bodyADiamond.IsCollision(bodyBDiamond))
                                        return true;
                                    break;
                                case TriangleCollision bodyBTriangle:
                                    if (bodyADiamond.IsCollision(bodyBTriangle))
                                        return true;
                                    break;
                                case PolygonCollision bodyBPoly:
                                    if (bodyBPoly.IsCollision(bodyADiamond))
                                        return true;
                                    break;
                                case CollisionGroup bodyBGroup:
                                    if (Check(bodyA, bodyBGroup.Collisions))
                                        return true;
                                    break;
                            }
                        }
                        break;
                    // A polygon on the A side calls its own IsCollision in every branch, including
                    // against another polygon.
                    case PolygonCollision bodyAPoly:
                        foreach (var bodyB in bodiesB)
                        {
                            switch (bodyB)
                            {
                                case RectangleCollision bodyBRect:
                                    if (bodyAPoly.IsCollision(bodyBRect))
                                        return true;
                                    break;
                                case CircleCollision bodyBCircle:
                                    if (bodyAPoly.IsCollision(bodyBCircle))
                                        return true;
                                    break;
                                case DiamondCollision bodyBDiamond:
                                    if (bodyAPoly.IsCollision(bodyBDiamond))
                                        return true;
                                    break;
                                case PolygonCollision bodyBPoly:
                                    if (bodyAPoly.IsCollision(bodyBPoly))
                                        return true;
                                    break;
                                case CollisionGroup bodyBGroup:
                                    if (Check(bodyA, bodyBGroup.Collisions))
                                        return true;
                                    break;
                            }
                        }
                        break;
                    // A group in bodiesA is expanded by checking its member list against the whole
                    // bodiesB, so groups on both sides are unwrapped level by level; an exception
                    // thrown for a member deeper in the recursion propagates out of the outer
                    // call.
                    case CollisionGroup bodyAGroup:
                        if (Check(bodyAGroup.Collisions, bodiesB))
                            return true;
                        break;
                    default:
                        throw new NotImplementedException("Triangles collision against other shape colliders not yet supported!");
                }
            }
            return false;
        }

        /// <summary>
        /// The single body goes through the same type dispatch, so a lone CollisionGroup is still
        /// unwrapped and a bodyA type with no case still throws.
        /// </summary>
        public static bool Check(ICollision bodyA, List<ICollision> bodiesB)
            => Check(new List<ICollision>() { bodyA }, bodiesB);

        /// <summary>
        /// Argument order decides which side a type must be handled on: a diamond checked against a
        /// triangle reaches the diamond case's triangle branch, while a triangle checked against a
        /// diamond falls to the default case and throws.
        /// </summary>
        public static bool Check(ICollision bodyA, ICollision bodyB)
            => Check(new List<ICollision>() { bodyA }, new List<ICollision>() { bodyB });

        /// <summary>
        /// True as soon as any body covers the point (x, y); an empty list gives false. No type
        /// dispatch is involved here, since each body answers the point test itself.
        /// </summary>
        public static bool Check(List<ICollision> bodiesA, int x, int y)
        {
            foreach (var collider in bodiesA)
                if (Check(collider, x, y))
                    return true;
            return false;
        }

        /// <summary>
        /// For a CollisionGroup this is true when any of its members covers the point.
        /// </summary>
        public static bool Check(ICollision bodyA, int x, int y)
            => bodyA.IsCollision(x, y);
    }
}
