/*
 * Rolls BehaviorWeightTable many times and compares the set of outcomes. The default table must
 * reach every kind, a -1000 bonus must remove a kind, and the next-turn, aggressive and session
 * bonuses must last as long as intended.
 */
using ObraDex.Behaviors;
using Xunit;

namespace OfficeTanks.Tests;

public class WeightTableTests
{
    /// <summary>A table where only the given behaviours keep a weight above zero.</summary>
    private static BehaviorWeightTable Only(params BehaviorType[] kept)
    {
        var table = BehaviorWeightTable.CreateDefault();
        foreach (BehaviorType type in Enum.GetValues<BehaviorType>())
            if (!kept.Contains(type)) table.AddBonus(type, -1000f);
        return table;
    }

    private static HashSet<BehaviorType> Rolls(BehaviorWeightTable table, int count = 300)
        => Enumerable.Range(0, count).Select(_ => table.Roll()).ToHashSet();

    [Fact]
    public void DefaultTableRollsEveryBehaviourAndNeverAZeroWeightOne()
    {
        Assert.Equal(Enum.GetValues<BehaviorType>().ToHashSet(), Rolls(BehaviorWeightTable.CreateDefault(), 3000));
        Assert.Equal(new HashSet<BehaviorType> { BehaviorType.ArcMove, BehaviorType.Wait },
            Rolls(Only(BehaviorType.ArcMove, BehaviorType.Wait)));
    }

    [Fact]
    public void NextTurnBonusLastsOneRollAndSessionBonusLastsUntilReset()
    {
        var table = Only(BehaviorType.Wait);
        // A bonus of a million makes FireCannon all but certain on the next roll; the second roll
        // falls back to Wait, the only weighted kind, so the bonus is used up after one roll.
        table.AddNextTurnBonus(BehaviorType.FireCannon, 1_000_000f);
        Assert.Equal(BehaviorType.FireCannon, table.Roll());
        Assert.Equal(BehaviorType.Wait, table.Roll());

        table.AddAggressiveNextTurnBonus(1_000_000f);
        Assert.Contains(table.Roll(), BehaviorWeightTable.AggressiveBehaviors);

        table.AddBonus(BehaviorType.KillShot, 1_000_000f);
        Assert.Equal(new HashSet<BehaviorType> { BehaviorType.KillShot }, Rolls(table, 50));
        // The reset also clears the -1000 penalties from Only, so MoveForward can come up again.
        table.ResetAllBonuses();
        Assert.Contains(BehaviorType.MoveForward, Rolls(table, 1000));
    }
}
