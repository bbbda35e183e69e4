using System.Diagnostics;
using Microsoft.Xna.Framework.Graphics;
using ObraDex;
using ObraDex.Admin;
using ObraDex.Entities;
using Xunit;

namespace OfficeTanks.Tests;

[Collection("Game")]
public class ScreenSaverTests
{
    private readonly GameFixture _fixture;

    public ScreenSaverTests(GameFixture fixture) => _fixture = fixture;

    [Fact]
    public void StartsFullScreenAtTheDisplaySizeWithEveryAssetLoaded()
    {
        var display = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
        var g = Graphics.Current;
        Assert.True(g.GraphicsDM!.IsFullScreen);
        Assert.Equal((display.Width, display.Height), (g.ScreenWidth, g.ScreenHeight));
        Assert.Equal(10, g.Fonts.Count);
        // 15 hulls, 15 turrets, 65 characters, 3 fire frames, cannonball, defeated, star.
        Assert.Equal(101, g.SpritesByName.Count);
    }

    /// <summary>
    /// Steps the screensaver's own Update (drawing every 20th frame) from the title drop through
    /// team pick, starting gun, combat with shots and eliminations and the victory parade, until
    /// the next title drop clears the players.
    /// </summary>
    [Fact]
    public void PlaysARoundFromTitleDropToTheNextTitleDrop()
    {
        var game = _fixture.Game;
        int frame = 0;
        void StepUntil(Func<bool> done, string what)
        {
            while (!done())
            {
                Assert.True(frame++ < 400_000, $"no {what} after {frame} frames");
                game.Step();
                if (frame % 20 == 0) game.Render();
            }
        }
        var players = ScreenSaver.Players;

        StepUntil(() => players.Count > 0, "team pick");
        Assert.InRange(players.Count, 5, 12);
        var roster = players.ToList();
        StepUntil(() => roster.All(p => p.IsReady), "fight");
        int teams = roster.Select(p => p.Team).Distinct().Count();
        Assert.Equal(ScreenSaver.CurrentSimType == SimulationType.FreeForAll ? 0 : teams, roster.Count(p => p.IsCaptain));

        StepUntil(() => ScreenSaver.Projectiles.Count > 0, "shot");
        StepUntil(() => roster.Any(p => p.Health < p.EffectiveMaxHealth), "hit");
        StepUntil(() => roster.Any(p => p.IsDying), "elimination");

        bool paraded = false;
        StepUntil(() =>
        {
            paraded |= roster.Any(p => p.IsActive && !p.IsDying && p.Xpos < 0);
            return players.Count == 0;
        }, "next title drop");
        Assert.True(paraded || roster.All(p => p.Health <= 0), "neither a victory nor a double knockout");
    }

    [Theory]
    [InlineData("keydown space sleep 0.3 keyup space")]   // held as long as a finger would
    [InlineData("mousemove_relative 5 5")]
    public void AKeyPressOrAMouseMoveClosesTheProgram(string input)
    {
        using var program = Process.Start(new ProcessStartInfo("dotnet", "OfficeTanks.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
        })!;
        Thread.Sleep(6000);   // past loading and the first 10 frames, which ignore input
        Assert.False(program.HasExited);
        Process.Start("xdotool", input)!.WaitForExit();
        bool closed = program.WaitForExit(10_000);
        if (!closed) program.Kill();
        Assert.True(closed);
    }
}
