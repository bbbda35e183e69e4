/*
 * The five ways the teams of a round can be arranged.
 */
namespace ObraDex
{
    public enum SimulationType
    {
        TwoTeamHorizontal,
        TwoTeamVertical,
        ThreeTeamPos1,
        ThreeTeamPos2,
        FreeForAll
    }
}
