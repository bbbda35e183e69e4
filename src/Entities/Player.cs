/*
 * Models one tank: identity, team, per-type combat stats, bonus multipliers, lifecycle flags, and
 * a hull collider placed at the sprite position. The constructor copies stats out of static tables
 * keyed by tank base type and turret type (1 to 5), sets Health to the table maximum and builds
 * the hull polygon from the current Xpos, Ypos and BaseRotation. The collider is a snapshot:
 * UpdateHullCollider has to be called again after Xpos, Ypos or BaseRotation change for the
 * polygon to follow the tank.
 */
using ObraDex.Behaviors;
using ObraDex.Collisions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

namespace ObraDex.Entities
{
    public class Player : Sprite
    {
        /// <summary>
        /// The sprite occupies a 290 by 290 square, larger than the 160 by 210 hull, so the hull
        /// covers only the middle part of the drawn square.
        /// </summary>
        public const int TANK_SIZE = 290;
        public const int HEAD_SIZE = 105;

        // Local-space hull half-extents (centered on sprite center)
        // Width 160, height 210
        public const float HullHalfW = 80f;
        public const float HullHalfH = 105f;

        public override float SpriteWidth => TANK_SIZE;
        public override float SpriteHeight => TANK_SIZE;

        public string CharacterName { get; set; }
        public string CharacterSpriteName { get; set; }

        public TeamColor Team { get; set; }
        public int TankBaseType { get; set; }
        public int TurretType { get; set; }

        /// <summary>
        /// For TankBaseType 3 and TurretType 2, with team enum value k, these give "tank3_colork"
        /// and "cannon2_1_colork"; the team enters as its integer value, not its name.
        /// </summary>
        public string TankBaseSpriteName => $"tank{TankBaseType}_color{(int)Team}";
        public string TurretSpriteName => $"cannon{TurretType}_1_color{(int)Team}";

        public float BaseRotation { get; set; }
        public float TurretRotation { get; set; }

        public int MaxHealth { get; set; }
        public int Health { get; set; }
        public float Speed { get; set; }
        public int Damage { get; set; }
        public float TurretRotSpeed { get; set; }
        public int FireRateMin { get; set; }
        public int FireRateMax { get; set; }

        public float BonusSpeedPct { get; set; } = 0f;
        public float BonusDamagePct { get; set; } = 0f;

        /// <summary>
        /// Bonuses are fractions, not percents: Speed 2 with BonusSpeedPct 0.25 gives
        /// EffectiveSpeed 2.5, and a bonus of 0 leaves the base value.
        /// </summary>
        public float EffectiveSpeed => Speed * (1f + BonusSpeedPct);
        public float EffectiveDamage => Damage * (1f + BonusDamagePct);
        public float HullRotSpeed { get; set; }

        public IBehavior CurrentBehavior { get; set; }
        public BehaviorWeightTable WeightTable { get; set; }

        // Hull-only collider
        public PolygonCollision HullCollider { get; private set; }

        public Vector2 PushVelocity { get; set; }

        public float BonusHealthPct { get; set; } = 0f;
        /// <summary>
        /// The cast truncates toward zero: MaxHealth 130 with BonusHealthPct 0.15 gives 149.5,
        /// stored as 149. Health starts at MaxHealth, so a bonus set after construction does not
        /// raise current Health.
        /// </summary>
        public int EffectiveMaxHealth => (int)(MaxHealth * (1f + BonusHealthPct));
        public bool IsDying { get; set; } = false;
        public Vector2 DeathVelocity { get; set; }
        public float DeathSpinRate { get; set; }

        public bool IsActive { get; set; } = true;
        public bool IsReady { get; set; } = false;
        public float SpawnAlpha { get; set; } = 0f;
        public Color? HullColorOverride { get; set; } = null;
        public bool IsCaptain { get; set; } = false;

        public Player(string characterName, string characterSpriteName,
                      TeamColor team, int tankBaseType, int turretType)
        {
            CharacterName = characterName;
            CharacterSpriteName = characterSpriteName;
            Team = team;
            TankBaseType = tankBaseType;
            TurretType = turretType;

            BaseRotation = 0f;
            TurretRotation = 0f;

            // Derive stats from tank type and turret type
            MaxHealth = TankMaxHealthValues[tankBaseType];
            // Each stat is read with the Dictionary indexer, so a type outside the keys 1 to 5
            // throws KeyNotFoundException and the Player is never constructed.
            Health = MaxHealth;
            Speed = TankSpeeds[tankBaseType];
            Damage = TurretDamageValues[turretType];
            TurretRotSpeed = TurretRotationSpeeds[turretType];
            FireRateMin = TurretFireRateMins[turretType];
            FireRateMax = TurretFireRateMaxes[turretType];

            HullRotSpeed = HullRotationSpeeds[tankBaseType];

            WeightTable = BehaviorWeightTable.CreateDefault();
            // Runs after BaseRotation is set, since the hull corners are rotated by it; the
            // corners are placed around whatever Xpos and Ypos hold at this point.
            UpdateHullCollider();
        }

        public void TakeDamage(int amount)
        {
            // Health is clamped only below: Health 20 hit for 32 ends at 0, not -12.
            Health = Math.Max(0, Health - amount);
        }

        /// <summary>
        /// Rebuilds the collider from the four hull corners listed in order around the rectangle;
        /// cos and sin are computed once and shared by all corners.
        /// </summary>
        public void UpdateHullCollider()
        {
            float cos = (float)Math.Cos(BaseRotation);
            float sin = (float)Math.Sin(BaseRotation);

            // With BaseRotation π/2 (cos 0, sin 1), the local corner (-80, -105) maps to (Xpos +
            // 105, Ypos - 80), so the 160-wide hull then spans 210 along x.
            var corners = new List<Vector2>(4) {
                LocalToWorld(-HullHalfW, -HullHalfH, cos, sin),
                LocalToWorld( HullHalfW, -HullHalfH, cos, sin),
                LocalToWorld( HullHalfW,  HullHalfH, cos, sin),
                LocalToWorld(-HullHalfW,  HullHalfH, cos, sin)
            };
            // Each call creates a new collider object, so a caller still holding the previous
            // HullCollider reference keeps the old shape.
            HullCollider = new PolygonCollision(corners);
        }

        // Rotates a local-space offset by the hull rotation and moves it to the sprite position
        private Vector2 LocalToWorld(float lx, float ly, float cos, float sin) =>
            new Vector2(
                Xpos + lx * cos - ly * sin,
                Ypos + lx * sin + ly * cos);

        // ── Per-type tables ───────────────────────────────────────────────
        public static readonly Dictionary<int, Vector2> TankMountPoints = new()
        {
            { 1, new Vector2(64, 71) },
            { 2, new Vector2(64, 61) },
            { 3, new Vector2(64, 59) },
            { 4, new Vector2(64, 49) },
            { 5, new Vector2(64, 62) }
        };

        public static readonly Dictionary<int, Vector2> TurretPivotPoints = new()
        {
            { 1, new Vector2(64, 48) },
            { 2, new Vector2(64, 31) },
            { 3, new Vector2(64, 40) },
            { 4, new Vector2(64, 30) },
            { 5, new Vector2(64, 28) }
        };

        // Distance from turret pivot to barrel tip along the barrel direction (sprite coords)
        public static readonly Dictionary<int, float> BarrelTipOffsets = new()
        {
            { 1, 48f },
            { 2, 79f },
            { 3, 60f },
            { 4, 81f },
            { 5, 79f },
        };

        // Uniform scale applied to head sprite
        public static readonly Dictionary<int, float> HeadScales = new()
        {
            { 1, 1.2f },
            { 2, 1.1f },
            { 3, 1.3f },
            { 4, 0.95f },
            { 5, 0.75f }
        };

        /// <summary>
        /// The stat tables read in the constructor share the keys 1 to 5; a new tank or turret type
        /// must be added to every one of them or construction throws.
        /// </summary>
        public static readonly Dictionary<int, float> TankSpeeds = new()
        {
            { 1, 1.5f },
            { 2, 2f },
            { 3, 1.5f },
            { 4, 2.7f },
            { 5, 3.4f }
        };

        public static readonly Dictionary<int, float> HullRotationSpeeds = new()
        {
            { 1, 0.02f },
            { 2, 0.015f },
            { 3, 0.018f },
            { 4, 0.012f },
            { 5, 0.025f }
        };

        public static readonly Dictionary<int, int> TankMaxHealthValues = new()
        {
            { 1, 60 },
            { 2, 80 },
            { 3, 100 },
            { 4, 130 },
            { 5, 160 }
        };

        public static readonly Dictionary<int, int> TurretDamageValues = new()
        {
            { 1, 22 },
            { 2, 32 },
            { 3, 26 },
            { 4, 24 },
            { 5, 10 }
        };

        public static readonly Dictionary<int, float> TurretRotationSpeeds = new()
        {
            { 1, 0.04f },
            { 2, 0.03f },
            { 3, 0.035f },
            { 4, 0.025f },
            { 5, 0.05f }
        };

        /// <summary>
        /// Paired with TurretFireRateMaxes by key; for every turret type the minimum is below the
        /// maximum, from 40/70 for type 1 to 130/200 for type 5.
        /// </summary>
        public static readonly Dictionary<int, int> TurretFireRateMins = new()
        {
            { 1, 40 },
            { 2, 55 },
            { 3, 75 },
            { 4, 100 },
            { 5, 130 }
        };

        public static readonly Dictionary<int, int> TurretFireRateMaxes = new()
        {
            { 1, 70 },
            { 2, 90 },
            { 3, 120 },
            { 4, 160 },
            { 5, 200 }
        };
    }
}
