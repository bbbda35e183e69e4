namespace ObraDex.Admin;

/// <summary>
/// The program's one random source. Both bounds of the int Next are inclusive, so Next(0, 1) is a
/// coin flip and Next(0, Count - 1) can pick any item of a list.
/// </summary>
public class Ran
{
    public static Ran Current { get; } = new Ran();

    private readonly Random _random = new();

    public int Next(int min, int max) => _random.Next(min, max + 1);

    public float Next(float min, float max) => min + (float)_random.NextDouble() * (max - min);

    public double NextDouble() => _random.NextDouble();
}
