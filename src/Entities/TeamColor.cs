namespace ObraDex.Entities
{
    /// <summary>
    /// The values are the colour suffixes of the tank and turret textures (tank1_color3, ...).
    /// </summary>
    public enum TeamColor
    {
        green = 1,
        steelblue = 3,
        steelred = 4
    }
}
