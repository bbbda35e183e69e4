using ObraDex.Admin;
using Microsoft.Xna.Framework;

namespace ObraDex.Collisions;

/// <summary>
/// Triangle hit shape with apex A and far corners B and C, each kept as an offset from the origin
/// at CenterX/CenterY. Exactly three points must be present or GetCentroid throws.
/// </summary>
public class TriangleCollision : ICollision
{
    public int CenterX { get; set; }

    public int CenterY { get; set; }

    public int Length { get; set; }
    public double DegreeSpread { get; set; }

    protected List<Vector2> Points { get; set; }

    protected Vector2 A
    {
        get { return Points[0]; }
        set { Points[0] = value; }
    }

    protected Vector2 B
    {
        get { return Points[1]; }
        set { Points[1] = value; }
    }

    protected Vector2 C
    {
        get { return Points[2]; }
        set { Points[2] = value; }
    }

    protected Vector2 D
    {
        // Midpoint of the far edge, so D minus A gives the facing direction when A is at zero.
        get { return (B + C) / 2; }
    }

    public float DrawThickness { get; set; }

    public TriangleCollision()
    {
    }

    public TriangleCollision(int originX, int originY, Vector2 direction, int length, double degreeSpread)
    {
        // Normalizing a zero vector gives NaN components, so the caller must pass a nonzero
        // direction.
        direction.Normalize();

        double directionAngleRad = Math.Atan2(direction.Y, direction.X);

        // Half the spread goes to each side of the facing. With a 60 degree spread, B sits at +30
        // and C at -30 degrees.
        double spreadRad = Global.DegreesToRadians(degreeSpread / 2);

        // Casting to int truncates toward zero. With length 100 at 45 degrees, 70.71 becomes 70.
        int radB_x = (int)(length * Math.Cos(directionAngleRad + spreadRad));
        int radB_y = (int)(length * Math.Sin(directionAngleRad + spreadRad));

        int radC_x = (int)(length * Math.Cos(directionAngleRad - spreadRad));
        int radC_y = (int)(length * Math.Sin(directionAngleRad - spreadRad));

        Points = new List<Vector2>
        {
            Vector2.Zero,
            new Vector2(radB_x, radB_y),
            new Vector2(radC_x, radC_y)
        };
        
        CenterX = originX;
        CenterY = originY;
        Length = length;
      
        DegreeSpread = degreeSpread;
        DrawThickness = 18;
    }

  
    public void Rotate180()
    {
        // The centroid is recorded before negating so the flipped triangle can be shifted back
        // onto the same centroid.
        Vector2 currentCenter = GetCentroid();

        // Negating every offset turns the triangle to face the opposite way about the origin.
        A = -A;
        B = -B;
        C = -C;

        Vector2 newCenter = GetCentroid();
        var delta = currentCenter - newCenter;

        // Moves the flipped points back so that GetCentroid returns the same value as before the
        // flip.
        A += delta;
        B += delta;
        C += delta;
    }

    /// <summary>
    ///     Check collision with the current position of the triangle.
    /// </summary>
    /// <param name="x">X-coordinate point to check collision.</param>
    /// <param name="y">Y-coordinate point to check collision.</param>
    /// <returns></returns>
    public bool IsCollision(int x, int y)
    {
        // The vertices are checked as offsets added to the origin at CenterX/CenterY.
        var cx = CenterX;
        var cy = CenterY;

        var ax = cx + (int)A.X;
        var ay = cy + (int)A.Y;

        var bx = cx + (int)B.X;
        var by = cy + (int)B.Y;

        var cx2 = cx + (int)C.X;
        var cy2 = cy + (int)C.Y;

        return pointInTriangle_BaryCentricCoordinateMethod(ax, ay, bx, by, cx2, cy2, x, y);
    }

    /// <inheritdoc />
    public void Draw(Color? drawColor, bool alwaysdraw = false)
    {
    }

    /// <summary>
    /// Update the position of the triangle.
    /// </summary>
    /// <param name="x">X-coordinate position for new origin.</param>
    /// <param name="y">Y-coordinate position for new origin.</param>
    public void UpdatePosition(int x, int y)
    {
        // Only the origin moves; A, B and C are offsets from it, so the triangle follows.
        CenterX = x;
        CenterY = y;
    }

    /// <summary>
    /// Update the direction vector of the triangle.
    /// </summary>
    public void UpdateDirection(Vector2 newDirection)
    {
        // A zero vector normalizes to NaN, and the rebuilt points would then be NaN.
        newDirection.Normalize();

        double directionAngleRad = Math.Atan2(newDirection.Y, newDirection.X);
        double spreadRad = Global.DegreesToRadians(DegreeSpread / 2);

        var radB_x = (int)(Length * Math.Cos(directionAngleRad + spreadRad));
        var radB_y = (int)(Length * Math.Sin(directionAngleRad + spreadRad));

        var radC_x = (int)(Length * Math.Cos(directionAngleRad - spreadRad));
        var radC_y = (int)(Length * Math.Sin(directionAngleRad - spreadRad));

        // The new list resets A to zero and drops any earlier Rotate180 offset.
        Points = new List<Vector2>
        {
            Vector2.Zero,
            new Vector2(radB_x, radB_y),
            new Vector2(radC_x, radC_y)
        };
    }

    public void UpdateLength(int newLength)
    {
        Length = newLength;
        // compute current avg direction vector

        if (B != Vector2.Zero || C != Vector2.Zero)
        {
            // D minus A gives the current facing, also after a Rotate180. The triangle is rebuilt
            // along it with the new Length.
            Vector2 newDirection = D - A;
            // If B and C cancel out, for example with a 360 degree spread, there is no direction
            // to keep, so only Length changes.
            if (newDirection != Vector2.Zero)
            {
                UpdateDirection(newDirection);
            }
        }
    }

    /// <summary>
    ///     Get the centroid point of the triangle.
    /// </summary>
    /// <remarks>
    ///     Centroid is simply the average of all positions of three vertices(A/B/C)
    /// </remarks>
    /// <returns></returns>
    /// <exception cref="InvalidOperationException"></exception>
    public Vector2 GetCentroid()
    {
        // A, B and C index Points directly, so this check is what stops an out-of-range access.
        if (Points == null || Points.Count != 3)
        {
            throw new InvalidOperationException("Malformed Triangle!");
        }

        // Each vertex sits at the origin plus its offset.
        float centroidX = ((CenterX + A.X) + (CenterX + B.X) + (CenterX + C.X)) / 3;
        float centroidY = ((CenterY + A.Y) + (CenterY + B.Y) + (CenterY + C.Y)) / 3;

        return new Vector2(centroidX, centroidY);
    }

    private bool pointInTriangle_BaryCentricCoordinateMethod(int ax, int ay, int bx, int by, int cx, int cy,
        int targetX, int targetY)
    {
        // Twice the signed area of the triangle. It is zero when the points are collinear, and
        // then u and v become infinite or NaN, so every test fails.
        double divisor = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);

        double numeratorA = (by - cy) * (targetX - cx) + (cx - bx) * (targetY - cy);

        double numeratorB = (cy - ay) * (targetX - cx) + (ax - cx) * (targetY - cy);
        double u = numeratorA / divisor;
        double v = numeratorB / divisor;
        // The three barycentric weights sum to 1. The point is inside, edges included, only when
        // all three are between 0 and 1.
        double w = 1 - u - v;

        return u is >= 0 and <= 1 && v is >= 0 and <= 1 && w is >= 0 and <= 1;
    }


    private bool pointInTriangle_ParametricMethod(int x1, int y1, int x2, int y2, int x3, int y3, int targetX,
        int targetY)
    {
        // Twice the signed area, the same role as the divisor in the barycentric method. The sign
        // is flipped for t so both parameters share one orientation.
        double planeSideParam = x1 * (y2 - y3) + y1 * (x3 - x2) + x2 * y3 - y2 * x3; // S parameter

        double sparam = (targetX * (y3 - y1) + targetY * (x1 - x3) - x1 * y3 + y1 * x3) / planeSideParam;

        double tparam = (targetX * (y2 - y1) + targetY * (x1 - x2) - x1 * y2 + y1 * x2) / -planeSideParam;

        double sum = sparam + tparam;

        // The point is inside when s and t are each at least 0 and their sum is at most 1.
        return sparam is >= 0 and <= 1 && tparam is >= 0 and <= 1 && sum <= 1;
    }
}
