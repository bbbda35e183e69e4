using ObraDex.Admin;

namespace ObraDex.Behaviors;

/// <summary>
/// Mutable weight table owned by one player. Supports per-behavior boosts that accumulate
/// between turns and can be consumed by the turn manager.
/// </summary>
public class BehaviorWeightTable
{
    /// <summary>
    /// One entry per behaviour. Roll walks this dictionary in enumeration order to pick a slot, so
    /// the order of insertion decides which slot each weight range maps to.
    /// </summary>
    private readonly Dictionary<BehaviorType, WeightEntry> _weights = new();

    /// <summary>
    /// The only way to build a table is CreateDefault, so every behaviour always has an entry.
    /// </summary>
    private BehaviorWeightTable() {}

    /// <summary>Creates a default weight table with baseline weights for all behaviors.</summary>
    public static BehaviorWeightTable CreateDefault()
    {
        // The base weights total 105. FireCannon's 14 is about a 13% chance before any bonuses.
        var table = new BehaviorWeightTable();
        table.Set(BehaviorType.MoveForward,          11f);
        table.Set(BehaviorType.MoveBackward,          5f);
        table.Set(BehaviorType.ArcMove,              11f);
        table.Set(BehaviorType.RotateHullRandom,      7f);
        table.Set(BehaviorType.RotateHullTowardEnemy, 11f);
        table.Set(BehaviorType.RotateTurretTowardEnemy, 9f);
        table.Set(BehaviorType.RotateTurretRandom,    8f);
        table.Set(BehaviorType.RotateTurretFlip,      6f);
        table.Set(BehaviorType.FireCannon,           14f);
        table.Set(BehaviorType.BurstFire,             8f);
        table.Set(BehaviorType.KillShot,              4f);
        table.Set(BehaviorType.Wait,                 12f);
        return table;
    }

    private void Set(BehaviorType type, float baseWeight)
    {
        // WeightEntry is a struct, so every change below copies it out, edits it and writes it
        // back. Editing only the local copy would have no effect.
        _weights[type] = new WeightEntry { Base = baseWeight, Bonus = 0f, NextTurnBonus = 0f };
    }

    /// <summary>Adds a session-wide bonus to a behavior type.</summary>
    public void AddBonus(BehaviorType type, float amount)
    {
        // Types with no entry are ignored without error.
        if (_weights.TryGetValue(type, out var entry))
        {
            entry.Bonus += amount;
            _weights[type] = entry;
        }
    }

    /// <summary>Resets a specific behavior bonus to zero.</summary>
    public void ResetBonus(BehaviorType type)
    {
        if (_weights.TryGetValue(type, out var entry))
        {
            entry.Bonus = 0f;
            _weights[type] = entry;
        }
    }

    /// <summary>Resets all behavior bonuses to zero.</summary>
    public void ResetAllBonuses()
    {
        // The keys are copied first because ResetBonus writes to the dictionary while the loop
        // runs over its keys.
        foreach (var type in new List<BehaviorType>(_weights.Keys))
            ResetBonus(type);
    }

    /// <summary>Adds a one-turn-only bonus for sequencing (e.g. MoveForward after rotating hull toward enemy).</summary>
    public void AddNextTurnBonus(BehaviorType type, float amount)
    {
        if (_weights.TryGetValue(type, out var entry))
        {
            entry.NextTurnBonus += amount;
            _weights[type] = entry;
        }
    }

    /// <summary>
    /// Adds next-turn bonuses to every aggressive behavior.
    /// Call this when a player deals damage to bias them toward staying aggressive.
    /// </summary>
    public void AddAggressiveNextTurnBonus(float amountPerBehavior)
    {
        foreach (var behavior in AggressiveBehaviors)
            AddNextTurnBonus(behavior, amountPerBehavior);
    }

    /// <summary>Rolls against the current weights (plus one-turn bonuses) and returns the selected BehaviorType.</summary>
    public BehaviorType Roll()
    {
        // Negative effective weights count as zero, so a negative bonus can switch a behaviour off
        // but never pulls down the others' share.
        float total = 0f;
        foreach (var entry in _weights.Values)
            total += Math.Max(0f, entry.Base + entry.Bonus + entry.NextTurnBonus);

        // The roll is spread over the whole total. If the total is 0 the roll is 0 and the first
        // entry still matches through the <= test.
        float roll = (float)(Ran.Current.NextDouble() * total);
        float cumulative = 0f;
        // Fallback for the case where float rounding leaves the roll just above the final
        // cumulative sum.
        BehaviorType chosen = BehaviorType.Wait;

        foreach (var kvp in _weights)
        {
            float w = Math.Max(0f, kvp.Value.Base + kvp.Value.Bonus + kvp.Value.NextTurnBonus);
            cumulative += w;
            // Zero-weight entries add nothing, so a roll can only land on one of them if it is
            // exactly 0.
            if (roll <= cumulative) { chosen = kvp.Key; break; }
        }

        // Clear next-turn bonuses after they've been consumed by the roll
        ClearNextTurnBonuses();
        return chosen;
    }

    /// <summary>Clears all one-turn bonuses after they've been used in a roll.</summary>
    private void ClearNextTurnBonuses()
    {
        // The keys are copied because the loop writes back to the dictionary.
        foreach (var type in new List<BehaviorType>(_weights.Keys))
        {
            if (_weights.TryGetValue(type, out var entry))
            {
                entry.NextTurnBonus = 0f;
                _weights[type] = entry;
            }
        }
    }

    /// <summary>Behaviors considered aggressive (toward enemies). Used for damage-reward biasing.</summary>
    public static readonly BehaviorType[] AggressiveBehaviors =
    {
        BehaviorType.RotateHullTowardEnemy,
        BehaviorType.RotateTurretTowardEnemy,
        BehaviorType.MoveForward,
        BehaviorType.FireCannon,
        BehaviorType.BurstFire,
        BehaviorType.KillShot
    };

    private struct WeightEntry
    {
        public float Base;
        public float Bonus;           // session-wide bonus, accumulates across turns
        public float NextTurnBonus;   // one-turn-only bonus, cleared after use
    }
}
