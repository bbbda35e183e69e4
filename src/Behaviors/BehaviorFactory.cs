/*
 * Turns a player's weighted roll into a new behavior object. Roll asks the player's weight table
 * for a BehaviorType and applies the opening-time KillShot rule. Create then builds the task with
 * its random distances, angles or frame counts. Each call returns a fresh instance, so per-task
 * state starts over every time.
 */
using ObraDex.Entities;

namespace ObraDex.Behaviors;

/// <summary>
/// Rolls the player's personal weight table and instantiates the right IBehavior.
/// </summary>
public static class BehaviorFactory
{
    /// <summary>
    /// Rolls a behavior for the given player. Any player-level constraints (e.g. no KillShot
    /// in the first 30s) are enforced here so behaviors stay self-contained.
    /// </summary>
    public static IBehavior Roll(Player player, List<Player> allPlayers, double simTimeSeconds = 0)
    {
        // Rolling also uses up the table's one-turn bonuses, so this should run once per chosen
        // behavior.
        BehaviorType type = player.WeightTable.Roll();

        // Hard constraint: KillShot unavailable in opening seconds
        if (type == BehaviorType.KillShot && simTimeSeconds < 30)
            type = BehaviorType.FireCannon;

        // When simTimeSeconds is left at its default of 0, every rolled KillShot becomes
        // FireCannon, so callers must pass the elapsed time for KillShot to ever appear.
        return Create(type, player);
    }

    private static IBehavior Create(BehaviorType type, Player player)
    {
        switch (type)
        {
            case BehaviorType.MoveForward:
                return new MoveForwardTask(Admin.Ran.Current.Next(100f, 500f));

            case BehaviorType.MoveBackward:
                return new MoveBackwardTask(Admin.Ran.Current.Next(60f, 250f));

            case BehaviorType.ArcMove:
            {
                float dist = Admin.Ran.Current.Next(150f, 400f);
                // The total turn is rolled between 30 and 90 degrees, converted to radians below
                // and signed by dir. ArcMoveTask spreads it over dist.
                float min = 30f, max = 90f;
                float dir = Admin.Ran.Current.Next(0, 1) == 0 ? -1f : 1f;
                float rot = Microsoft.Xna.Framework.MathHelper.ToRadians(Admin.Ran.Current.Next(min, max)) * dir;
                return new ArcMoveTask(dist, rot);
            }

            case BehaviorType.RotateHullRandom:
                return new RotateHullRandomTask(30f, 120f);

            case BehaviorType.RotateHullTowardEnemy:
                return new RotateHullTowardEnemyTask();

            case BehaviorType.RotateTurretTowardEnemy:
                return new RotateTurretTowardEnemyTask();

            case BehaviorType.RotateTurretRandom:
                return new RotateTurretRandomTask(45f, 180f);

            case BehaviorType.RotateTurretFlip:
                return new RotateTurretFlipTask();

            case BehaviorType.FireCannon:
                // The reload range comes from the player's own fire-rate bounds.
                return new FireCannonTask(player.FireRateMin, player.FireRateMax);

            case BehaviorType.BurstFire:
                return new BurstFireTask(player.FireRateMin, player.FireRateMax);

            case BehaviorType.KillShot:
                return new KillShotTask();

            case BehaviorType.Wait:
            default:
                // Wait, and any type without its own case, falls back to a wait rolled between 60
                // and 240 frames.
                return new WaitTask(60, 240);
        }
    }
}
