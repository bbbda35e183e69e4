/*
 * Drives each behaviour task against real Player objects inside the Game collection, so the screen
 * size and content come from the running screensaver. The constructor runs before every test,
 * putting the static simulation type back to two-team mode and emptying the static shell and flash
 * lists, so each test's counts start from zero.
 */
using Microsoft.Xna.Framework;
using ObraDex;
using ObraDex.Admin;
using ObraDex.Behaviors;
using ObraDex.Entities;
using Xunit;

namespace OfficeTanks.Tests;

/// <summary>
/// Each behaviour runs on a Player the way UpdateCombat drives it: Update every tick until
/// IsComplete, then OnComplete.
/// </summary>
[Collection("Game")]
public class BehaviorTests
{
    /// <summary>
    /// The position is set before UpdateHullCollider, so the hull collider sits where the tank now
    /// stands before any bump or shell test uses it.
    /// </summary>
    private static Player Tank(float x, float y, TeamColor team = TeamColor.green, int type = 2)
    {
        var p = new Player("Test", "char_pim", team, type, type) { IsReady = true };
        p.SetAbsolutePosition(x, y);
        p.UpdateHullCollider();
        return p;
    }

    /// <summary>
    /// Returns the number of Update calls made; the 10,000 cap keeps a task that never completes
    /// from hanging the run.
    /// </summary>
    private static int RunToEnd(IBehavior behavior, Player self, List<Player> all)
    {
        int ticks = 0;
        while (!behavior.IsComplete && ticks < 10_000)
        {
            behavior.Update(self, all);
            ticks++;
        }
        behavior.OnComplete(self);
        return ticks;
    }

    private static float MidX => Graphics.Current.ScreenMidX;
    private static float MidY => Graphics.Current.ScreenMidY;

    public BehaviorTests()
    {
        ScreenSaver.CurrentSimType = SimulationType.TwoTeamHorizontal;
        ScreenSaver.Projectiles.Clear();
        ScreenSaver.MuzzleFlashes.Clear();
    }

    [Fact]
    public void RollFollowsTheWeightsAndHoldsKillShotBackForThirtySeconds()
    {
        var tank = Tank(MidX, MidY);
        // A -1000 bonus leaves every kind except KillShot with no weight, so the roll can only
        // land on KillShot.
        foreach (BehaviorType type in Enum.GetValues<BehaviorType>())
            if (type != BehaviorType.KillShot) tank.WeightTable.AddBonus(type, -1000f);

        // At 29.9 seconds the factory gives a FireCannonTask instead; at exactly 30 the KillShot
        // task comes back, so the time gate includes 30.
        Assert.IsType<FireCannonTask>(BehaviorFactory.Roll(tank, new List<Player> { tank }, 29.9));
        Assert.IsType<KillShotTask>(BehaviorFactory.Roll(tank, new List<Player> { tank }, 30));
    }

    [Fact]
    public void MoveForwardDrivesTheDistanceAlongTheHeadingAndStopsAtTheScreenEdge()
    {
        var tank = Tank(MidX, MidY);   // heading 0 faces +Y
        RunToEnd(new MoveForwardTask(100f), tank, new List<Player> { tank });
        Assert.Equal(MidX, tank.Xpos, 3);
        Assert.Equal(MidY + 100f, tank.Ypos, 3);

        // This tank starts so close to the bottom edge that the whole 100 move must leave its Y
        // unchanged.
        var atEdge = Tank(MidX, Graphics.Current.ScreenHeight - 146f);
        RunToEnd(new MoveForwardTask(100f), atEdge, new List<Player> { atEdge });
        Assert.Equal(Graphics.Current.ScreenHeight - 146f, atEdge.Ypos, 3);
    }

    /// <summary>
    /// Hitting another team's tank costs each tank 8 health and a push of 24; hitting a teammate
    /// costs 1 and a push of 12.
    /// </summary>
    [Theory]
    [InlineData(TeamColor.steelblue, 8, 24f)]
    [InlineData(TeamColor.green, 1, 12f)]
    public void BumpingAnotherHullStopsTheMoveHurtsBothAndPushesThemApart(TeamColor otherTeam, int damage, float push)
    {
        // The tanks start 240 apart on one column and the move asks for 400, so the move has to
        // end on contact.
        var self = Tank(MidX, MidY - 120f);
        var other = Tank(MidX, MidY + 120f, otherTeam);
        other.CurrentBehavior = new WaitTask(100, 100);
        var all = new List<Player> { self, other };

        RunToEnd(new MoveForwardTask(400f), self, all);

        // The centres end at least a full hull height apart, allowing one pixel, so the hulls no
        // longer overlap.
        Assert.True(self.Ypos < other.Ypos - 2 * Player.HullHalfH + 1f);
        Assert.Equal(self.MaxHealth - damage, self.Health);
        Assert.Equal(other.MaxHealth - damage, other.Health);
        Assert.Equal(new Vector2(0, -push), self.PushVelocity);
        Assert.Equal(new Vector2(0, push), other.PushVelocity);
        Assert.Null(other.CurrentBehavior);
    }

    [Fact]
    public void ArcMoveTurnsTheHullByTheWholeArc()
    {
        var tank = Tank(MidX, MidY - 200f);
        RunToEnd(new ArcMoveTask(150f, 0.5f), tank, new List<Player> { tank });
        Assert.Equal(0.5f, tank.BaseRotation, 3);
    }

    [Fact]
    public void TurretTurnsToTheNearestEnemyAndSkipsTeammates()
    {
        var self = Tank(MidX, MidY);
        // The teammate is nearer (300) than the enemy (400), so aiming at −π/2, toward +X, shows
        // that teammates are skipped.
        var mate = Tank(MidX, MidY + 300f);
        var enemy = Tank(MidX + 400f, MidY, TeamColor.steelred);
        RunToEnd(new RotateTurretTowardEnemyTask(), self, new List<Player> { self, mate, enemy });
        Assert.Equal(-MathHelper.PiOver2, self.TurretRotation, 1);

        var hull = Tank(MidX, MidY);
        RunToEnd(new RotateHullTowardEnemyTask(), hull, new List<Player> { hull, enemy });
        Assert.Equal(-MathHelper.PiOver2, hull.BaseRotation, 1);
    }

    [Fact]
    public void FireCannonShootsOneShellFromTheBarrelTipThenReloads()
    {
        var tank = Tank(MidX, MidY, type: 3);
        var task = new FireCannonTask(tank.FireRateMin, tank.FireRateMax);
        task.Update(tank, new List<Player> { tank });

        // The expected tip is the mount point's Y minus 64 plus the barrel offset, scaled by
        // 290/128 (about 2.27), straight down from the tank's centre.
        float scale = 290f / 128f;
        var shell = Assert.Single(ScreenSaver.Projectiles);
        Assert.Equal(MidX, shell.Xpos, 2);
        Assert.Equal(MidY + (Player.TankMountPoints[3].Y - 64f + Player.BarrelTipOffsets[3]) * scale, shell.Ypos, 2);
        Assert.Equal(new Vector2(0, 9f), shell.Velocity);
        Assert.Equal(tank.Damage, shell.Damage);
        Assert.Single(ScreenSaver.MuzzleFlashes);
        Assert.True(tank.PushVelocity.Y < 0);   // recoil pushes back from the barrel

        // The first Update has already fired, so the rest of the run is reload time, which must
        // fall within the fire-rate range and add no second shell.
        int reload = RunToEnd(task, tank, new List<Player> { tank });
        Assert.InRange(reload, tank.FireRateMin, tank.FireRateMax);
        Assert.Single(ScreenSaver.Projectiles);
    }

    [Fact]
    public void BurstFireShootsThreeSpacedShellsThenReloads()
    {
        var tank = Tank(MidX, MidY);
        var task = new BurstFireTask(tank.FireRateMin, tank.FireRateMax);
        var shotAt = new List<int>();
        int tick = 0;
        while (!task.IsComplete)
        {
            int before = ScreenSaver.Projectiles.Count;
            task.Update(tank, new List<Player> { tank });
            if (ScreenSaver.Projectiles.Count > before) shotAt.Add(tick);
            tick++;
        }
        Assert.Equal(3, shotAt.Count);
        // Gaps longer than one tick and equal to each other mean the three shots are evenly
        // spaced, not back to back.
        Assert.True(shotAt[1] - shotAt[0] > 1 && shotAt[2] - shotAt[1] == shotAt[1] - shotAt[0]);
        // The ticks after the last shot, not counting that shot's own tick, are the reload.
        Assert.InRange(tick - shotAt[2] - 1, tank.FireRateMin, tank.FireRateMax);
    }

    [Fact]
    public void KillShotFiresOneFastHundredDamageShell()
    {
        var tank = Tank(MidX, MidY);
        // The kill shot finishes on its first Update and fires one shell at 18 per tick, twice the
        // cannon's 9.
        Assert.Equal(1, RunToEnd(new KillShotTask(), tank, new List<Player> { tank }));
        var shell = Assert.Single(ScreenSaver.Projectiles);
        Assert.Equal(100, shell.Damage);
        Assert.Equal(new Vector2(0, 18f), shell.Velocity);
    }

    [Fact]
    public void WaitLastsItsFramesAndAHitReactionExactlyItsOwn()
    {
        var tank = Tank(MidX, MidY);
        Assert.InRange(RunToEnd(new WaitTask(60, 240), tank, new List<Player> { tank }), 60, 240);
        // With both bounds at 25 the wait lasts exactly 25 frames, and the tank stays put
        // throughout.
        Assert.Equal(25, RunToEnd(new WaitTask(25, 25), tank, new List<Player> { tank }));
        Assert.Equal(new Vector2(MidX, MidY), new Vector2(tank.Xpos, tank.Ypos));
    }

    [Fact]
    public void AShellHitsTheEnemyHullItIsAimedAtAndMissesOneBeside()
    {
        var shooter = Tank(MidX, MidY - 250f);
        var target = Tank(MidX, MidY + 250f, TeamColor.steelblue);
        var beside = Tank(MidX + 400f, MidY + 250f, TeamColor.steelblue);
        new FireCannonTask(1, 1).Update(shooter, new List<Player> { shooter });
        var shell = Assert.Single(ScreenSaver.Projectiles);
        Assert.False(target.HullCollider.IsCollision(shell.Collider));

        int ticks = 0;
        // The flight is capped at 200 steps, and on each step the shell must still miss the tank
        // 400 to the side.
        while (!target.HullCollider.IsCollision(shell.Collider) && ticks++ < 200)
        {
            shell.Update();
            Assert.False(beside.HullCollider.IsCollision(shell.Collider));
        }
        Assert.True(ticks < 200);
        Assert.Equal(shooter.Team, shell.OwnerTeam);
    }
}
