/*
 * Runs each round phase on its own against the shared screensaver fixture, which supplies the
 * graphics device, the screen size and the loaded content. UpdateUntilComplete steps a phase until
 * its completion check passes or a frame limit runs out, then returns the frame count. The drawing
 * variant also renders every frame off screen on black and records the brightest red value, so
 * fades can be checked by their pixels.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObraDex;
using ObraDex.Admin;
using ObraDex.Entities;
using ObraDex.Phases;
using Xunit;

namespace OfficeTanks.Tests;

[Collection("Game")]
public class PhaseTests
{
    private readonly GameFixture _fixture;

    public PhaseTests(GameFixture fixture) => _fixture = fixture;

    private static List<Player> Roster(params TeamColor[] teams)
        => teams.Select((team, i) => new Player($"P{i}", $"char_p{i}", team, 1 + i % 5, 1 + i % 5)).ToList();

    private static int UpdateUntilComplete(Func<bool> isComplete, Action update, int limit)
    {
        int frames = 0;
        while (!isComplete() && frames < limit) { update(); frames++; }
        // The check runs once more after the loop, so a phase still running at the limit fails
        // with this message instead of returning a count.
        Assert.True(isComplete(), $"not complete after {limit} frames");
        return frames;
    }

    /// <summary>Draws every frame on black and records the brightest red on screen.</summary>
    private int UpdateAndDrawUntilComplete(Func<bool> isComplete, Action update, Action draw, List<int> brightestRed)
    {
        var device = _fixture.Game.GraphicsDevice;
        // The target matches the screen size, so phases lay themselves out as they would on
        // screen.
        using var target = new RenderTarget2D(device, Graphics.Current.ScreenWidth, Graphics.Current.ScreenHeight);
        var pixels = new Color[target.Width * target.Height];
        return UpdateUntilComplete(isComplete, () =>
        {
            update();
            device.SetRenderTarget(target);
            device.Clear(Color.Black);
            draw();
            device.SetRenderTarget(null);
            target.GetData(pixels);
            brightestRed.Add(pixels.Max(p => p.R));
        }, 1000);
    }

    [Fact]
    public void TitleDropSlidesInLandsAndFadesOut()
    {
        var title = new TitleDropPhase();
        var brightestRed = new List<int>();
        // The bound of 100 to 400 frames covers the whole slide, landing and fade.
        Assert.InRange(UpdateAndDrawUntilComplete(() => title.IsComplete, title.Update, title.Draw, brightestRed), 100, 400);
        // While fading, the gold words dim on black instead of staying full gold until they vanish.
        Assert.Contains(brightestRed, red => red is > 60 and < 200);
    }

    [Theory]
    [InlineData(SimulationType.ThreeTeamPos1, 3)]
    [InlineData(SimulationType.FreeForAll, 0)]
    public void TeamPickPicksEveryPlayerAndMakesTheFirstOfEachTeamCaptain(SimulationType mode, int captains)
    {
        // Free-for-all puts everyone in one colour and expects no captains; the team game spreads
        // five players over three colours and expects one captain per colour.
        var players = mode == SimulationType.FreeForAll
            ? Roster(TeamColor.green, TeamColor.green, TeamColor.green, TeamColor.green, TeamColor.green)
            : Roster(TeamColor.green, TeamColor.steelred, TeamColor.steelblue, TeamColor.steelred, TeamColor.green);
        var characters = players.Select(p => (p.CharacterName, p.CharacterSpriteName)).ToList();
        var pick = new TeamPickPhase(characters, players, mode, null!, null!);

        // The limit allows 180 frames for each of the five players, plus 500 spare.
        UpdateUntilComplete(() => pick.IsComplete, pick.Update, 5 * 180 + 500);
        Assert.Equal(captains, players.Count(p => p.IsCaptain));
        // The captains' distinct teams match their count, so no team has two captains.
        Assert.Equal(captains, players.Where(p => p.IsCaptain).Select(p => p.Team).Distinct().Count());
    }

    [Fact]
    public void StartingGunFadesEveryTankInThenReadiesThemAtFight()
    {
        var players = Roster(TeamColor.green, TeamColor.steelblue, TeamColor.green);
        // The players start inactive, so being active afterwards shows that the phase switched
        // them on.
        players.ForEach(p => p.IsActive = false);
        var gun = new StartingGunPhase(players);

        // Full SpawnAlpha marks the end of the fade-in; at that point the tanks must be active but
        // not yet ready.
        UpdateUntilComplete(() => players.All(p => p.SpawnAlpha >= 1f), gun.Update, 1000);
        Assert.All(players, p => Assert.True(p.IsActive && !p.IsReady));
        var brightestRed = new List<int>();
        UpdateAndDrawUntilComplete(() => gun.IsComplete, gun.Update, gun.Draw, brightestRed);
        Assert.All(players, p => Assert.True(p.IsReady));
        // "Fight!" dims on black as it fades out instead of staying at full brightness.
        Assert.Contains(brightestRed, red => red is > 0 and < 200);
    }

    [Fact]
    public void VictoryParadeDrivesEveryWinnerAcrossAndOffScreen()
    {
        var winners = Roster(TeamColor.steelblue, TeamColor.steelblue);
        var crowd = new List<(string, string)> { ("Crowd", "char_crowd") };
        using var background = new Texture2D(_fixture.Game.GraphicsDevice, 1920, 1080);
        var victory = new VictoryPhase(winners, TeamColor.steelblue, crowd, background, null!, null!);
        // The constructor already activates the winners and places them left of the screen.
        Assert.All(winners, w => Assert.True(w.IsActive && w.Xpos < 0));

        bool stoppedMidway = false;
        UpdateUntilComplete(() => victory.IsComplete, () =>
        {
            float before = winners[0].Xpos;
            victory.Update();
            // A frame in which the lead winner stays put at exactly half the screen width shows
            // that the parade pauses midway.
            stoppedMidway |= winners[0].Xpos == before && before == Graphics.Current.ScreenWidth * 0.5f;
        }, 20_000);
        Assert.True(stoppedMidway);
        // By the end every winner has passed the right edge and been deactivated.
        Assert.All(winners, w => Assert.True(!w.IsActive && w.Xpos > Graphics.Current.ScreenWidth));
    }
}
