namespace ObraDex
{
    /// <summary>
    /// The phases of one round, in the order they run.
    /// </summary>
    public enum SimPhase
    {
        TitleDrop,
        TeamPick,
        StartingGun,
        Combat,
        Victory
    }
}
