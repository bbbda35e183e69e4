/*
 * The twelve behaviour kinds that a BehaviorWeightTable chooses between when it rolls.
 */
namespace ObraDex.Behaviors;

public enum BehaviorType
{
    MoveForward,
    MoveBackward,
    ArcMove,
    RotateHullRandom,
    RotateHullTowardEnemy,
    RotateTurretTowardEnemy,
    RotateTurretRandom,
    RotateTurretFlip,
    FireCannon,
    BurstFire,
    KillShot,
    Wait
}
