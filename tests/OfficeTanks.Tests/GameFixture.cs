using Microsoft.Xna.Framework;
using ObraDex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfficeTanks.Tests;

/// <summary>
/// The real screensaver, started once for every test that needs a display, loaded content or the
/// screen size. Its first frame runs Initialize and LoadContent. Needs a display (Xvfb in CI).
/// </summary>
public sealed class GameFixture : IDisposable
{
    public static readonly GameTime Frame = new(TimeSpan.Zero, TimeSpan.FromSeconds(1.0 / 60.0));

    public SteppedScreenSaver Game { get; } = new();

    public GameFixture() => Game.RunOneFrame();

    public void Dispose() => Game.Dispose();
}

/// <summary>Lets a test step the screensaver's own Update and Draw.</summary>
public class SteppedScreenSaver : ScreenSaver
{
    public void Step() => Update(GameFixture.Frame);

    public void Render() => Draw(GameFixture.Frame);
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<GameFixture> { }
