using ObraDex.Entities;

namespace ObraDex.Behaviors;

/// <summary>
/// A behaviour runs for several ticks. Update is called until IsComplete becomes true, then
/// OnComplete is called once.
/// </summary>
public interface IBehavior
{
    /// <summary>True once the behavior has finished executing.</summary>
    bool IsComplete { get; }

    /// <summary>Called every game tick while the behavior is active.</summary>
    void Update(Player self, List<Player> allPlayers);

    /// <summary>Called once when the behavior finishes, allowing the player to react (weight bonuses, etc.).</summary>
    void OnComplete(Player self);

    /// <summary>
    /// If true the player cannot be interrupted by a hit while this behavior runs.
    /// Defaults to false.
    /// </summary>
    bool IsUninterruptable => false;
}
