/*
 * Implements each tank behavior as a small per-tick state machine behind IBehavior. A task is
 * updated every tick until IsComplete turns true, and its OnComplete may then add one-turn weight
 * bonuses that the player's next roll uses up. Movement tasks step at most EffectiveSpeed pixels
 * per tick and stop early at the screen margin or on a predicted hull overlap, which bumps both
 * tanks. Rotation tasks ease an angle along the shorter arc until it is within a small threshold.
 * Fire tasks spawn shells at the barrel tip through BehaviorHelpers, which also holds the shared
 * geometry and the enemy search.
 */
using ObraDex.Admin;
using ObraDex.Entities;
using Microsoft.Xna.Framework;

namespace ObraDex.Behaviors;

// ──────────────────────────────────────────────────────────────────────────────
// Shared helpers
// ──────────────────────────────────────────────────────────────────────────────

internal static class BehaviorHelpers
{
    /// <summary>Returns the unit vector pointing forward from the player's current BaseRotation.</summary>
    public static Vector2 ForwardVector(float baseRotation) =>
        new Vector2(-(float)Math.Sin(baseRotation), (float)Math.Cos(baseRotation));

    /// <summary>Returns true if the point is within the screen bounds (with barrier padding).</summary>
    public static bool IsInsideScreen(float x, float y)
    {
        // Points closer than 145 pixels to any edge count as outside, so on a 1920-wide screen x
        // must lie in 145..1775. Movement tasks end when their next step would leave this box.
        const float barrier = 145f;
        return x >= barrier
            && x <= Graphics.Current.ScreenWidth - barrier
            && y >= barrier
            && y <= Graphics.Current.ScreenHeight - barrier;
    }

    /// <summary>Returns the target rotation (radians) to face from (fromX, fromY) to (toX, toY).</summary>
    public static float AngleTo(float fromX, float fromY, float toX, float toY) =>
        (float)(Math.Atan2(toY - fromY, toX - fromX) - (Math.PI / 2.0));

    /// <summary>
    /// Finds the nearest active, non-dying player sitting on a different team.
    /// Returns null if no such player exists.
    /// </summary>
    public static Player? FindNearestEnemy(Player self, List<Player> all)
    {
        // In free-for-all every other player is a candidate. Otherwise teammates are skipped.
        bool isFFA = ScreenSaver.CurrentSimType == SimulationType.FreeForAll;
        Player? nearest = null;
        // Squared distances are compared, so no square root is needed. The strict < keeps the
        // earlier list entry when two distances tie.
        float nearestDistSq = float.MaxValue;
        foreach (var p in all)
        {
            if (p == self) continue;
            if (!isFFA && p.Team == self.Team) continue;
            if (!p.IsActive || p.IsDying) continue;
            float dx = p.Xpos - self.Xpos;
            float dy = p.Ypos - self.Ypos;
            float distSq = dx * dx + dy * dy;
            if (distSq < nearestDistSq)
            {
                nearestDistSq = distSq;
                nearest = p;
            }
        }
        // This is null when every other player is a teammate, inactive or dying.
        return nearest;
    }

    /// <summary>Eases current angle toward target by `speed` fraction (0-1) using shortest arc.</summary>
    public static float EaseAngle(float current, float target, float speed)
    {
        // WrapAngle brings the difference into (-π, π], so the turn goes the shorter way: from 0.1
        // toward 6.0 the delta is about -0.38, not 5.9. Each call closes only that fraction of the
        // gap, so the angle approaches the target without landing on it exactly, which is why
        // callers stop at a threshold. The returned angle is not wrapped.
        float delta = MathHelper.WrapAngle(target - current);
        return current + (delta * speed);
    }

    /// <summary>Returns the player whose hull collider we'd overlap if we moved to the new position, or null.</summary>
    public static Player? CheckHullCollision(Player self, float nextX, float nextY, List<Player> allPlayers)
    {
        // The box uses the current BaseRotation at the proposed position, so ArcMoveTask tests its
        // step before applying that step's turn.
        float cos = (float)Math.Cos(self.BaseRotation);
        float sin = (float)Math.Sin(self.BaseRotation);

        // These are the four corners of the rotated hull rectangle, in order around the box.
        var verts = new List<Vector2>(4)
        {
            HullVert(-Player.HullHalfW, -Player.HullHalfH, nextX, nextY, cos, sin),
            HullVert( Player.HullHalfW, -Player.HullHalfH, nextX, nextY, cos, sin),
            HullVert( Player.HullHalfW,  Player.HullHalfH, nextX, nextY, cos, sin),
            HullVert(-Player.HullHalfW,  Player.HullHalfH, nextX, nextY, cos, sin),
        };

        var hypothetical = new Collisions.PolygonCollision { Vertices = verts };

        foreach (var p in allPlayers)
        {
            if (p == self) continue;
            // Players with no collider, and inactive or dying players, are never reported. The
            // first overlapping player in list order is returned.
            if (p.HullCollider == null || !p.IsActive || p.IsDying) continue;
            if (hypothetical.IsCollision(p.HullCollider)) return p;
        }
        return null;
    }

    /// <summary>
    /// Applies a bump knockback between self and the struck player.
    /// Called whenever a movement behavior detects an upcoming collision.
    /// </summary>
    public static void ApplyMovementCollision(Player self, Player hit)
    {
        // The struck player loses its current behavior at once.
        hit.CurrentBehavior = null;

        // toHit points from the struck player toward self and is normalized. If both centers
        // coincide it stays zero, so no push is applied, but damage still is.
        var toHit = new Vector2(self.Xpos - hit.Xpos, self.Ypos - hit.Ypos);
        float len = toHit.Length();
        if (len > 0) toHit /= len;

        bool isEnemy = ScreenSaver.CurrentSimType == SimulationType.FreeForAll || hit.Team != self.Team;
        // Enemies, which means any player in free-for-all, bump by 24 and deal 8 damage each way.
        // Teammates bump by 12 and deal 1.
        float kb = isEnemy ? 24f : 12f;

        // Equal and opposite pushes drive the tanks apart: self moves along toHit and the struck
        // player moves against it.
        self.PushVelocity += toHit * kb;
        hit.PushVelocity  -= toHit * kb;

        int dmg = isEnemy ? 8 : 1;
        self.TakeDamage(dmg);
        hit.TakeDamage(dmg);
    }

    // ─── Private ──────────────────────────────────────────────────────────────

    private static Vector2 HullVert(float lx, float ly, float cx, float cy, float cos, float sin) =>
        new Vector2(cx + lx * cos - ly * sin, cy + lx * sin + ly * cos);

    /// <summary>
    /// Places a shell at the barrel tip and fires it along the turret heading. If the hull sprite
    /// is not found, nothing is spawned.
    /// </summary>
    internal static void SpawnProjectile(Player self)
    {
        // Derive hull texture scale using the same formula as the renderer
        if (!Graphics.Current.SpritesByName.TryGetValue(self.TankBaseSpriteName, out var hullTex)) return;
        const float hullWidthPx = Player.TANK_SIZE;
        // Sprite pixels become screen pixels by TANK_SIZE over texture width. For example, a
        // 128-pixel texture with TANK_SIZE 64 gives 0.5.
        float hullScale = hullWidthPx / hullTex.Width;

        // Mount offset from tank base CENTER (sprite-pixel space, same origin as MuzzleFlash math)
        var texCenter = new Vector2(hullTex.Width / 2f, hullTex.Height / 2f);
        // The mount point is in texture pixels. Subtracting the texture center turns it into an
        // offset from the tank's position.
        var hullMountOffset = Player.TankMountPoints[self.TankBaseType] - texCenter;

        // Rotate mount by base rotation and convert to screen space
        float baseCos = (float)Math.Cos(self.BaseRotation);
        float baseSin = (float)Math.Sin(self.BaseRotation);
        // The offset is rotated by the hull angle and then scaled, so the turret mount follows the
        // hull as it turns.
        var barrelBase = new Vector2(self.Xpos, self.Ypos)
            + new Vector2(
                hullMountOffset.X * baseCos - hullMountOffset.Y * baseSin,
                hullMountOffset.X * baseSin + hullMountOffset.Y * baseCos) * hullScale; // scale included

        // Barrel tip along turret barrel axis
        float tipOffset = Player.BarrelTipOffsets[self.TurretType] * hullScale;
        float rotCos = (float)Math.Cos(self.TurretRotation);
        float rotSin = (float)Math.Sin(self.TurretRotation);
        // This rotates the local offset (0, tipOffset) by the turret angle, which equals
        // ForwardVector(TurretRotation) times tipOffset.
        var tipOffsetVec = new Vector2(0f * rotCos - tipOffset * rotSin, 0f * rotSin + tipOffset * rotCos);
        var spawnPos = barrelBase + tipOffsetVec;

        // The shell velocity is the turret's forward vector at length 9.
        var dir = new Vector2(-rotSin, rotCos) * 9f;

        // EffectiveDamage is truncated, so 12.9 becomes 12.
        int dmg = (int)self.EffectiveDamage;
        ScreenSaver.Projectiles.Add(new Projectile(spawnPos.X, spawnPos.Y, dir, dmg, self));
        ScreenSaver.MuzzleFlashes.Add(new MuzzleFlash(spawnPos.X, spawnPos.Y, self.TurretRotation));
        // Recoil pushes the tank opposite the turret heading by half the damage, so a 20-damage
        // shell adds a push of 10.
        self.PushVelocity += -new Vector2(-rotSin, rotCos) * (dmg * 0.5f);
    }

    /// <summary>
    /// Uses the same barrel-tip placement as SpawnProjectile. The shell moves at 18 and always
    /// carries 100 damage. Recoil uses the untruncated EffectiveDamage times 2.5, so 20 gives a
    /// push of 50.
    /// </summary>
    internal static void SpawnProjectileKillShot(Player self)
    {
        // Derive hull texture scale using the same formula as the renderer
        if (!Graphics.Current.SpritesByName.TryGetValue(self.TankBaseSpriteName, out var hullTex)) return;
        const float hullWidthPx = Player.TANK_SIZE;
        float hullScale = hullWidthPx / hullTex.Width;

        // Mount offset from tank base CENTER (sprite-pixel space, same origin as MuzzleFlash math)
        var texCenter = new Vector2(hullTex.Width / 2f, hullTex.Height / 2f);
        var hullMountOffset = Player.TankMountPoints[self.TankBaseType] - texCenter;

        // Rotate mount by base rotation and convert to screen space
        float baseCos = (float)Math.Cos(self.BaseRotation);
        float baseSin = (float)Math.Sin(self.BaseRotation);
        var barrelBase = new Vector2(self.Xpos, self.Ypos)
            + new Vector2(
                hullMountOffset.X * baseCos - hullMountOffset.Y * baseSin,
                hullMountOffset.X * baseSin + hullMountOffset.Y * baseCos) * hullScale; // scale included

        // Barrel tip along turret barrel axis
        float tipOffset = Player.BarrelTipOffsets[self.TurretType] * hullScale;
        float rotCos = (float)Math.Cos(self.TurretRotation);
        float rotSin = (float)Math.Sin(self.TurretRotation);
        var tipOffsetVec = new Vector2(0f * rotCos - tipOffset * rotSin, 0f * rotSin + tipOffset * rotCos);
        var spawnPos = barrelBase + tipOffsetVec;

        var dir = new Vector2(-rotSin, rotCos) * 18f;

        ScreenSaver.Projectiles.Add(new Projectile(spawnPos.X, spawnPos.Y, dir, 100, self));
        ScreenSaver.MuzzleFlashes.Add(new MuzzleFlash(spawnPos.X, spawnPos.Y, self.TurretRotation));
        self.PushVelocity += -new Vector2(-rotSin, rotCos) * (self.EffectiveDamage * 0.5f * 5f);
    }
}

// ──────────────────────────────────────────────────────────────────────────────
// MoveForward   – drive straight forward N pixels
// ──────────────────────────────────────────────────────────────────────────────

public class MoveForwardTask : IBehavior
{
    /// <summary>
    /// Pixels still to drive. Each tick uses at most EffectiveSpeed of them.
    /// </summary>
    private float _remaining;
    public bool IsComplete { get; private set; }

    public MoveForwardTask(float pixels) { _remaining = pixels; }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        // The last step shrinks to what is left, so the total comes out exact. 300 pixels at speed
        // 4 take 75 ticks, and 302 pixels take 76 ticks with a final 2-pixel step.
        float step  = Math.Min(_remaining, self.EffectiveSpeed);
        var   fwd   = BehaviorHelpers.ForwardVector(self.BaseRotation);
        float nextX = self.Xpos + fwd.X * step;
        float nextY = self.Ypos + fwd.Y * step;

        // A step into the 145-pixel margin ends the task without moving, and the rest of the
        // distance is dropped.
        if (!BehaviorHelpers.IsInsideScreen(nextX, nextY)) { IsComplete = true; return; }

        // Collision is tested at the proposed position before moving. On a hit the tank stays put
        // this tick, the task ends and both tanks are bumped.
        var hit = BehaviorHelpers.CheckHullCollision(self, nextX, nextY, allPlayers);
        if (hit != null)
        {
            IsComplete = true; // stop driving
            BehaviorHelpers.ApplyMovementCollision(self, hit);
            return;
        }

        self.Xpos = nextX;
        self.Ypos = nextY;
        _remaining -= step;
        if (_remaining <= 0f) IsComplete = true;
    }

    public void OnComplete(Player self) { }
}

// ──────────────────────────────────────────────────────────────────────────────
// MoveBackward  – reverse N pixels
// ──────────────────────────────────────────────────────────────────────────────

public class MoveBackwardTask : IBehavior
{
    private float _remaining;
    public bool IsComplete { get; private set; }

    public MoveBackwardTask(float pixels) { _remaining = pixels; }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        float step  = Math.Min(_remaining, self.EffectiveSpeed);
        var   fwd   = BehaviorHelpers.ForwardVector(self.BaseRotation);
        // This mirrors MoveForwardTask but steps against the forward vector. The hull check keeps
        // the current facing.
        float nextX = self.Xpos - fwd.X * step;   // intentionally -fwd
        float nextY = self.Ypos - fwd.Y * step;

        if (!BehaviorHelpers.IsInsideScreen(nextX, nextY)) { IsComplete = true; return; }

        var hit = BehaviorHelpers.CheckHullCollision(self, nextX, nextY, allPlayers);
        if (hit != null)
        {
            IsComplete = true;
            BehaviorHelpers.ApplyMovementCollision(self, hit);
            return;
        }

        self.Xpos = nextX;
        self.Ypos = nextY;
        _remaining -= step;
        if (_remaining <= 0f) IsComplete = true;
    }

    public void OnComplete(Player self) { }
}

// ──────────────────────────────────────────────────────────────────────────────
// ArcMove  – slight curve while driving forward
// ──────────────────────────────────────────────────────────────────────────────

public class ArcMoveTask : IBehavior
{
    private readonly float _totalPixels;
    private readonly float _totalRotation;
    /// <summary>
    /// Distance covered so far. The share of the total turn already applied follows from it.
    /// </summary>
    private float _traveled;

    public bool IsComplete { get; private set; }

    // Cannot be cut short – the player should commit to the arc.
    public bool IsUninterruptable => true;

    public ArcMoveTask(float pixels, float totalRotationRad)
    {
        _totalPixels   = pixels;
        _totalRotation = totalRotationRad;
    }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        // rotStep is the share of the total turn that matches this step. For 300 pixels and 60
        // degrees at speed 5, the hull turns 1 degree per tick for 60 ticks, and the steps add up
        // to the full turn.
        float step    = Math.Min(_totalPixels - _traveled, self.EffectiveSpeed);
        // Rotate in proportion to distance traveled so the arc is smooth
        float rotStep = _totalPixels > 0 ? _totalRotation * (step / _totalPixels) : 0f;

        float nextBaseRot = MathHelper.WrapAngle(self.BaseRotation + rotStep);
        var   fwd         = BehaviorHelpers.ForwardVector(self.BaseRotation); // move along CURRENT heading first

        float nextX = self.Xpos + fwd.X * step;
        float nextY = self.Ypos + fwd.Y * step;

        // Ending early at the margin or on a collision leaves the rest of the arc's turn
        // unapplied.
        if (!BehaviorHelpers.IsInsideScreen(nextX, nextY)) { IsComplete = true; return; }

        var hit = BehaviorHelpers.CheckHullCollision(self, nextX, nextY, allPlayers);
        if (hit != null)
        {
            IsComplete = true;
            BehaviorHelpers.ApplyMovementCollision(self, hit);
            return;
        }

        self.Xpos        = nextX;
        self.Ypos        = nextY;
        // The heading changes only after the position, so each step moves along the previous
        // heading.
        self.BaseRotation = nextBaseRot;

        _traveled += step;
        if (_traveled >= _totalPixels) IsComplete = true;
    }

    public void OnComplete(Player self) { }
}

// ──────────────────────────────────────────────────────────────────────────────
// RotateHullRandom  – spin the tank base to a random angle
// ──────────────────────────────────────────────────────────────────────────────

public class RotateHullRandomTask : IBehavior
{
    /// <summary>
    /// The signed turn is rolled once, at construction. It becomes an absolute target only on the
    /// first Update.
    /// </summary>
    private readonly float _deltaRad;
    private float _target;
    private bool  _initialized;
    /// <summary>
    /// About 0.86 degrees.
    /// </summary>
    private const float CompleteThreshold = 0.015f;

    public bool IsComplete { get; private set; }

    public RotateHullRandomTask(float minDeg, float maxDeg)
    {
        float deg   = Ran.Current.Next(minDeg, maxDeg);
        float dir   = Ran.Current.Next(0, 1) == 0 ? -1f : 1f;
        _deltaRad   = MathHelper.ToRadians(deg) * dir;
    }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        // The target is measured from the hull angle when the task first runs, not when it was
        // created.
        if (!_initialized)
        {
            _target      = MathHelper.WrapAngle(self.BaseRotation + _deltaRad);
            _initialized = true;
        }

        self.BaseRotation = BehaviorHelpers.EaseAngle(self.BaseRotation, _target, self.HullRotSpeed);

        // The remaining error shrinks by a factor of (1 - HullRotSpeed) each tick. With speed 0.1,
        // a 90-degree turn takes 45 ticks to get under 0.015 rad.
        if (Math.Abs(MathHelper.WrapAngle(_target - self.BaseRotation)) < CompleteThreshold)
            IsComplete = true;
    }

    public void OnComplete(Player self) { }
}

// ──────────────────────────────────────────────────────────────────────────────
// RotateHullTowardEnemy  – aim tank base at nearest enemy
// ──────────────────────────────────────────────────────────────────────────────

public class RotateHullTowardEnemyTask : IBehavior
{
    private const float CompleteThreshold = 0.015f;

    // Next-turn bonus to MoveForward once the hull faces the enemy.
    private const float FollowThroughBonus = 20f;

    public bool IsComplete { get; private set; }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        // The nearest enemy is searched every tick, so the aim follows a moving target and may
        // switch to a closer one.
        var target = BehaviorHelpers.FindNearestEnemy(self, allPlayers);
        // With no enemy left, the task ends at once.
        if (target == null) { IsComplete = true; return; }

        // AngleTo subtracts π/2 to match ForwardVector. An enemy straight below (dx 0, dy > 0)
        // gives atan2 π/2, so desired is 0, and the forward vector at 0 is (0, 1).
        float desired = BehaviorHelpers.AngleTo(self.Xpos, self.Ypos, target.Xpos, target.Ypos);
        self.BaseRotation = BehaviorHelpers.EaseAngle(self.BaseRotation, desired, self.HullRotSpeed);

        if (Math.Abs(MathHelper.WrapAngle(desired - self.BaseRotation)) < CompleteThreshold)
            IsComplete = true;
    }

    public void OnComplete(Player self)
    {
        // The bonus lasts until the next WeightTable.Roll, which clears all one-turn bonuses. On
        // default weights with no other bonuses, MoveForward goes from 11 of 106 to 31 of 126,
        // about 10% to 25%.
        self.WeightTable.AddNextTurnBonus(BehaviorType.MoveForward, FollowThroughBonus);
    }
}

// ──────────────────────────────────────────────────────────────────────────────
// RotateTurretTowardEnemy  – aim turret at nearest enemy
// ──────────────────────────────────────────────────────────────────────────────

public class RotateTurretTowardEnemyTask : IBehavior
{
    private const float CompleteThreshold = 0.015f;

    public bool IsComplete { get; private set; }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        var target = BehaviorHelpers.FindNearestEnemy(self, allPlayers);
        if (target == null) { IsComplete = true; return; }

        float desired = BehaviorHelpers.AngleTo(self.Xpos, self.Ypos, target.Xpos, target.Ypos);
        // Only the turret turns, at TurretRotSpeed, and the hull heading is left as it is.
        self.TurretRotation = BehaviorHelpers.EaseAngle(self.TurretRotation, desired, self.TurretRotSpeed);

        if (Math.Abs(MathHelper.WrapAngle(desired - self.TurretRotation)) < CompleteThreshold)
            IsComplete = true;
    }

    public void OnComplete(Player self)
    {
        // On default weights with no other bonuses, FireCannon rises from 14 of 106 to 49 of 141
        // for the next roll, about 13% to 35%.
        self.WeightTable.AddNextTurnBonus(BehaviorType.FireCannon, 35f);
    }
}

// ──────────────────────────────────────────────────────────────────────────────
// RotateTurretRandom  – spin the turret to a random angle
// ──────────────────────────────────────────────────────────────────────────────

public class RotateTurretRandomTask : IBehavior
{
    private readonly float _deltaRad;
    private float _target;
    private bool  _initialized;
    private const float CompleteThreshold = 0.015f;

    public bool IsComplete { get; private set; }

    public RotateTurretRandomTask(float minDeg, float maxDeg)
    {
        float deg  = Ran.Current.Next(minDeg, maxDeg);
        float dir  = Ran.Current.Next(0, 1) == 0 ? -1f : 1f;
        _deltaRad  = MathHelper.ToRadians(deg) * dir;
    }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        if (!_initialized)
        {
            // As in RotateHullRandomTask, the target is taken from the turret angle at the first
            // tick.
            _target      = MathHelper.WrapAngle(self.TurretRotation + _deltaRad);
            _initialized = true;
        }

        self.TurretRotation = BehaviorHelpers.EaseAngle(self.TurretRotation, _target, self.TurretRotSpeed);

        if (Math.Abs(MathHelper.WrapAngle(_target - self.TurretRotation)) < CompleteThreshold)
            IsComplete = true;
    }

    public void OnComplete(Player self) { }
}

// ──────────────────────────────────────────────────────────────────────────────
// RotateTurretFlip  – rotate turret 180° from current heading
// ──────────────────────────────────────────────────────────────────────────────

public class RotateTurretFlipTask : IBehavior
{
    private float _target;
    private bool  _initialized;
    private const float CompleteThreshold = 0.015f;

    public bool IsComplete { get; private set; }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        if (!_initialized)
        {
            // Half a turn from the angle at the first tick. EaseAngle then closes the gap at
            // TurretRotSpeed until it is within the threshold.
            _target      = MathHelper.WrapAngle(self.TurretRotation + MathF.PI);
            _initialized = true;
        }

        self.TurretRotation = BehaviorHelpers.EaseAngle(self.TurretRotation, _target, self.TurretRotSpeed);

        if (Math.Abs(MathHelper.WrapAngle(_target - self.TurretRotation)) < CompleteThreshold)
            IsComplete = true;
    }

    public void OnComplete(Player self) { }
}

// ──────────────────────────────────────────────────────────────────────────────
// Wait  – sit still for a random number of frames
// ──────────────────────────────────────────────────────────────────────────────

public class WaitTask : IBehavior
{
    private int _remaining;

    public bool IsComplete { get; private set; }

    public WaitTask(int minFrames, int maxFrames)
    {
        _remaining = Ran.Current.Next(minFrames, maxFrames);
    }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        // Counts ticks down. A start value of 1 or less ends the task on the first Update.
        _remaining--;
        if (_remaining <= 0) IsComplete = true;
    }

    public void OnComplete(Player self) { }
}

// ──────────────────────────────────────────────────────────────────────────────
// FireCannon  – one shell, then reload
// ──────────────────────────────────────────────────────────────────────────────

public class FireCannonTask : BurstFireTask
{
    /// <summary>
    /// One shot, then a reload rolled the same way as for a burst.
    /// </summary>
    public FireCannonTask(int fireRateMin, int fireRateMax) : base(fireRateMin, fireRateMax, 1) { }
}

// ──────────────────────────────────────────────────────────────────────────────
// BurstFire  – a few shells a few frames apart, then reload
// ──────────────────────────────────────────────────────────────────────────────

public class BurstFireTask : IBehavior
{
    private const int BurstShots     = 3;
    private const int BurstGapFrames = 8;

    private readonly int _shots;
    private readonly int _reloadFrames;
    private int _shotsFired;
    private int _gapTimer;
    /// <summary>
    /// Ticks spent reloading after the last shot.
    /// </summary>
    private int _reloaded;

    public bool IsComplete { get; private set; }

    public BurstFireTask(int fireRateMin, int fireRateMax) : this(fireRateMin, fireRateMax, BurstShots) { }

    // The reload is rolled from the turret's fire rate, so it paces that turret's shots.
    protected BurstFireTask(int fireRateMin, int fireRateMax, int shots)
    {
        _shots        = shots;
        // Reload length in ticks, rolled from the player's fire-rate bounds.
        _reloadFrames = Ran.Current.Next(fireRateMin, fireRateMax);
    }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        if (_shotsFired < _shots)
        {
            // The first shell goes on the first tick, each next one BurstGapFrames later.
            if (_gapTimer > 0) { _gapTimer--; return; }
            // The shot is counted even when SpawnProjectile returned without firing because the
            // hull sprite was missing.
            BehaviorHelpers.SpawnProjectile(self);
            _shotsFired++;
            // After the last shot this timer stays set but goes unused, since reloading starts on
            // the next tick. Three shots leave on ticks 1, 10 and 19, and the task ends on tick 19
            // plus the reload length.
            _gapTimer = BurstGapFrames;
            return;
        }

        _reloaded++;
        if (_reloaded >= _reloadFrames) IsComplete = true;
    }

    public void OnComplete(Player self) { }
}

// ──────────────────────────────────────────────────────────────────────────────
// KillShot  – one fast, heavy shell
// ──────────────────────────────────────────────────────────────────────────────

public class KillShotTask : IBehavior
{
    public bool IsComplete { get; private set; }

    public void Update(Player self, List<Player> allPlayers)
    {
        if (IsComplete) return;

        // Fires on the first Update and ends on that same tick, with no reload.
        BehaviorHelpers.SpawnProjectileKillShot(self);
        IsComplete = true;
    }

    public void OnComplete(Player self) { }
}
