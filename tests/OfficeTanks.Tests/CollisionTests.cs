/*
 * Checks the collision shapes and CollisionDetection dispatch with no game state, so this class
 * runs outside the Game collection. All 25 pairings of rectangle, circle, diamond, polygon and
 * group must agree on overlap and gap. Corner and rim cases separate near misses from hits. Groups
 * and triangles must keep their layout when moved, turned or lengthened.
 */
using Microsoft.Xna.Framework;
using ObraDex.Collisions;
using Xunit;

namespace OfficeTanks.Tests;

public class CollisionTests
{
    // Every shape is about 40 across; "near" ones sit 30 to the right of the one at 100,100 and
    // "far" ones 200 to the right.
    private static ICollision Shape(string kind, int cx) => kind switch
    {
        "rect" => new RectangleCollision(cx - 20, 80, 40, 40),
        "circle" => new CircleCollision(cx, 100, 20f),
        "diamond" => new DiamondCollision(cx, 100, 20, 20),
        "group" => new CollisionGroup(new[] { Shape("circle", cx), Shape("rect", cx + 1000) }),
        _ => new PolygonCollision(new List<Vector2>
            { new(cx - 20, 80), new(cx + 20, 80), new(cx + 20, 120), new(cx - 20, 120) }),
    };

    /// <summary>
    /// Every ordered pair of the five kinds, so both argument orders of each mix are checked.
    /// </summary>
    public static TheoryData<string, string> Pairs()
    {
        var kinds = new[] { "rect", "circle", "diamond", "polygon", "group" };
        var data = new TheoryData<string, string>();
        foreach (var a in kinds)
            foreach (var b in kinds)
                data.Add(a, b);
        return data;
    }

    [Theory]
    [MemberData(nameof(Pairs))]
    public void EveryPairOfShapesCollidesWhenOverlappingAndNotWhenApart(string a, string b)
    {
        // Shapes about 40 across with centres 30 apart overlap by about 10. At 300 they stand 200
        // apart, and the group's rectangle 1000 further right meets nothing either.
        Assert.True(CollisionDetection.Check(Shape(a, 100), Shape(b, 130)));
        Assert.True(CollisionDetection.Check(Shape(a, 100), Shape(b, 100)));
        Assert.False(CollisionDetection.Check(Shape(a, 100), Shape(b, 300)));
    }

    [Fact]
    public void CornersAndRimsTellNearMissesFromHits()
    {
        var rect = new RectangleCollision(0, 0, 100, 100);
        Assert.True(rect.IsCollision(new CircleCollision(107, 107, 10f)));    // 9.9 from the corner
        Assert.False(rect.IsCollision(new CircleCollision(108, 108, 10f)));   // 11.3 from it
        Assert.False(new DiamondCollision(100, 100, 20, 20).IsCollision(new CircleCollision(125, 125, 10f)));
        // The rim counts: (3,4) is exactly 5 from the centre, while (4,4) is about 5.66 away and
        // misses.
        Assert.True(new CircleCollision(0, 0, 5f).IsCollision(3, 4));
        Assert.False(new CircleCollision(0, 0, 5f).IsCollision(4, 4));
        // The corner (100,100) is inside because the edges count, while x 101 is one past the
        // right edge.
        Assert.True(rect.IsCollision(100, 100));
        Assert.False(rect.IsCollision(101, 50));
    }

    [Fact]
    public void PointChecksGroupsAndTrianglesGoThroughTheirOwnTest()
    {
        var group = new CollisionGroup(new ICollision[]
        {
            new RectangleCollision(0, 0, 10, 10), new CircleCollision(100, 0, 5f),
        });
        // A group hits when any member does: (102,2) falls in the circle, while (50,0) lies in the
        // gap between the members.
        Assert.True(CollisionDetection.Check(group, 102, 2));
        Assert.False(CollisionDetection.Check(group, 50, 0));

        // The move shifts every member by the same 1000, so the rectangle's left edge goes from 0
        // to 1000 and the circle now covers (1102,2).
        group.UpdatePosition(group.CenterX + 1000, group.CenterY);
        Assert.True(CollisionDetection.Check(new List<ICollision> { group }, 1102, 2));
        Assert.Equal(1000, ((RectangleCollision)group.Collisions[0]).LeftX);

        // Apex at the origin, far edge about 86 ahead.
        var triangle = new TriangleCollision(0, 0, new Vector2(1, 0), 100, 60);
        // Points 5 and 80 along the axis lie inside; -5, behind the apex, and 95, past the far
        // edge, do not.
        Assert.True(CollisionDetection.Check(triangle, 5, 0) && CollisionDetection.Check(triangle, 80, 0));
        Assert.False(CollisionDetection.Check(triangle, -5, 0) || CollisionDetection.Check(triangle, 95, 0));
        Assert.Throws<NotImplementedException>(() => CollisionDetection.Check(triangle, new CircleCollision(0, 0, 1f)));
    }

    [Fact]
    public void TrianglesKeepTheirPlaceWhenTurnedMovedOrLengthenedAndHitADiamondAroundThem()
    {
        var triangle = new TriangleCollision(0, 0, new Vector2(1, 0), 100, 60);
        var centroid = triangle.GetCentroid();
        // Rotate180 turns the triangle about its centroid: with the apex at 0 and the far edge
        // near 86, the centroid is near 57, so the flipped shape spans about 29 to 115.
        triangle.Rotate180();
        Assert.Equal(centroid, triangle.GetCentroid());
        Assert.True(triangle.IsCollision(100, 0));
        Assert.False(triangle.IsCollision(10, 0));

        triangle.UpdateLength(100);
        Assert.True(triangle.IsCollision(-80, 0));

        centroid = triangle.GetCentroid();
        // The centroid moves by exactly 200, so the shape is moved without being turned or
        // resized.
        triangle.UpdatePosition(200, 0);
        Assert.Equal(centroid + new Vector2(200, 0), triangle.GetCentroid());
        Assert.True(triangle.IsCollision(120, 0));
        Assert.False(triangle.IsCollision(-80, 0));

        var small = new TriangleCollision(10, 10, new Vector2(1, 0), 20, 60);
        // The small triangle lies wholly inside the large diamond, so one shape inside another
        // counts as a hit.
        Assert.True(CollisionDetection.Check(new DiamondCollision(0, 0, 100, 100), small));
    }

    [Fact]
    public void MovingAShapeMovesItsCentreToThePoint()
    {
        var rect = new RectangleCollision(0, 0, 40, 20);
        // A 40 by 20 box centred on (500,300) spans 480 to 520 by 290 to 310, so its old area near
        // (20,10) is now empty.
        rect.UpdatePosition(500, 300);
        Assert.True(rect.IsCollision(new CircleCollision(480, 290, 1f)));
        Assert.False(rect.IsCollision(new CircleCollision(20, 10, 1f)));
        Assert.Equal((500, 300), (rect.CenterX, rect.CenterY));
    }
}
