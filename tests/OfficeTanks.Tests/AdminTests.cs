/*
 * Checks Ran and Global with plain numbers and no game. 400 draws of Next(0, 2) must reach 0, 1
 * and 2, float draws must stay inside their bounds, and Ease and DegreesToRadians give fixed
 * values.
 */
using Microsoft.Xna.Framework;
using ObraDex.Admin;
using Xunit;

namespace OfficeTanks.Tests;

public class AdminTests
{
    [Fact]
    public void RanIncludesBothIntBoundsAndStaysInsideFloatBounds()
    {
        var ints = Enumerable.Range(0, 400).Select(_ => Ran.Current.Next(0, 2)).ToHashSet();
        Assert.Equal(new HashSet<int> { 0, 1, 2 }, ints);
        Assert.All(Enumerable.Range(0, 400), _ => Assert.InRange(Ran.Current.Next(-14f, -9f), -14f, -9f));
    }

    [Fact]
    public void EaseClosesItsFractionOfTheGapAndApproxDistIsNeverShort()
    {
        Assert.Equal(91f, Global.Ease(100f, 0f, 0.09f), 3);
        Assert.Equal(new Vector2(5, -5), Global.Ease(Vector2.Zero, new Vector2(10, -10), 0.5f));
        Assert.Equal(1f, Global.ApproxDist(new Vector2(3, 3), new Vector2(4, 3)));
        // For 30 by 40 the estimate is 40 + 30/2 = 55, between the true 50 and the 56 bound.
        Assert.InRange(Global.ApproxDist(0, 0, 30, 40), 50f, 56f);
        Assert.Equal(Math.PI, Global.DegreesToRadians(180), 6);
    }
}
