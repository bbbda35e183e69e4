/*
 * Runs a timed reveal that sorts the game's players into on-screen team columns. The constructor
 * scatters every character portrait over the lower part of the screen and shuffles the game
 * players into a reveal order. Each Update call eases every portrait toward its current target
 * and, when a random frame countdown runs out, picks the next player. A pick finds that player's
 * portrait, makes the first pick of each team its captain (except in free-for-all), and claims the
 * next column slot from the per-team counts. Draw reads the same portrait list in layered batches,
 * and IsComplete turns true after a fixed hold that follows the last pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObraDex.Admin;
using ObraDex.Entities;

namespace ObraDex.Phases;

/// <summary>
/// Phase 1 of the game. Players are picked one at a time on a randomised timer.
/// Picked portraits animate from a scattered cluster into their team's column.
/// Random-order reveal (players chosen in shuffled sequence).
/// </summary>
public class TeamPickPhase
{
    // ----------------------------------------------------------------
    // Positional columns — each team has their own column; FFA has 5 per row
    // ----------------------------------------------------------------
    private static readonly Color ColGreen = new Color(40, 180, 60);
    private static readonly Color ColBlue  = new Color(70, 130, 180);
    private static readonly Color ColRed   = new Color(220, 50, 50);
    private static readonly Color ColGrey  = new Color(170, 170, 170);

    // Captain star orbital angles (radians): top, upper-left & upper-right
    private static readonly float[] CaptainStarAngles = new float[]
    {
        -MathF.PI / 2f,        // top
        -3f * MathF.PI / 4f,   // upper-left
         -MathF.PI / 4f,       // upper-right
    };

    /// <summary>
    /// A class rather than a struct, so Update can change CurrentPos and TriggerPick can change
    /// IsPicked through a loop variable or a lookup result.
    /// </summary>
    private class PortraitEntry
    {
        public string        SpriteName;
        public string        DisplayName;
        public Vector2       ClusterPos;  // scattered resting position
        public Vector2       CurrentPos;  // animated position (drives easing)
        public Vector2       ColumnPos;   // column slot target
        public Player        Player;      // game player — null if no matching game player
        public bool          IsPicked;
    }

    public bool IsComplete { get; private set; }

    private readonly List<PortraitEntry>    _all;       // all portraits, with picked state
    private readonly List<Player>           _gamePlayers;
    private readonly List<Player>           _pickOrder; // shuffled order to reveal gamePlayers
    private readonly List<TeamColor>        _distinctTeams;  // ordered left→right by first appearance
    /// <summary>
    /// Picks made so far per team. GetNextColumnSlot reads this value as a zero-based slot index
    /// and then increments it, so it must be called exactly once per pick.
    /// </summary>
    private readonly Dictionary<TeamColor, int> _teamPickCounts;
    private readonly SimulationType         _simType;
    private readonly Effect                 _circleCropEffect;
    private readonly Texture2D              _circleTexture;

    private int   _nextPickIndex;
    private float _pickTimer;
    private bool  _allPicked;
    private float _finishTimer;

    private const int   PortSize       = 110;
    private const int   ColPortSize    = 80;    // smaller portrait size in column slots
    private const float ColPortOffsetLeft = 36f; // shift column portrait left so its centre aligns with nameplate
    private const float TeamHeaderY       = 30f; // Y of the team header labels
    private const float ColPortGap        = 8f;  // horizontal gap between portrait and name
    private const float ColPortSlotH      = 118f; // vertical distance between column slot centres
    private const float ColPortStartY     = 145f; // first column slot Y (before +40 offset)
    private const float TweenSpeed = 0.07f;    // ~15 frames to settle
    private const float InitialDelayFrames = 70f;  // ~1.0s before first pick
    private const float FinishHoldFrames = 120f; // ~2s hold after last pick before IsComplete
    private const int FfaColumns = 5;          // FFA portraits per row

    public TeamPickPhase(
        List<(string DisplayName, string SpriteName)> allCharacters,   // all character sprites
        List<Player>                                  gamePlayers,     // players in this sim
        SimulationType                                simType,
        Effect                                        circleCropEffect,
        Texture2D                                     circleTexture)
    {
        _gamePlayers    = gamePlayers;
        _simType        = simType;
        _circleCropEffect = circleCropEffect;
        _circleTexture    = circleTexture;

        // Distinct keeps the order in which teams first appear in gamePlayers, and that order
        // fixes each team's column index from left to right.
        _distinctTeams  = gamePlayers.Select(p => p.Team).Distinct().ToList();
        _teamPickCounts = _distinctTeams.ToDictionary(t => t, _ => 0);

        int sw = Graphics.Current.ScreenWidth;
        int sh = Graphics.Current.ScreenHeight;
        int m  = PortSize;
        int minX = m;
        int maxX = sw - m;
        // The scatter area keeps a PortSize margin from the left, right and bottom edges and
        // starts at 55% of the screen height. For example, a 1080px screen gives a Y range of 594
        // to 970.
        int minY = (int)(sh * 0.55f);  // cluster in lower half
        int maxY = sh - m;

        _all = new List<PortraitEntry>(allCharacters.Count);
        var placed = new List<Vector2>(allCharacters.Count);

        for (int i = 0; i < allCharacters.Count; i++)
        {
            Vector2 best     = new Vector2(minX + (maxX - minX) / 2f, minY + (maxY - minY) / 2f);
            float   bestDist = -1f;

            // Best-candidate sampling tries up to 120 random points. The first point whose nearest
            // placed neighbour is at least 115.5px away (PortSize × 1.05) is taken at once.
            // Otherwise the point with the largest nearest-neighbour distance wins, so portraits
            // can overlap when the area is crowded.
            for (int attempt = 0; attempt < 120; attempt++)
            {
                float cx = Ran.Current.Next(minX, maxX);
                float cy = Ran.Current.Next(minY, maxY);

                float minPlaced = float.MaxValue;
                foreach (var p in placed)
                {
                    float dx = p.X - cx, dy = p.Y - cy;
                    float d  = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (d < minPlaced) minPlaced = d;
                }
                // The first portrait has no neighbours, so minPlaced is MaxValue and its first
                // candidate is accepted at once.
                if (placed.Count == 0) minPlaced = float.MaxValue;

                if (minPlaced >= PortSize * 1.05f)
                {
                    best = new Vector2(cx, cy);
                    break;
                }

                if (minPlaced > bestDist)
                {
                    bestDist = minPlaced;
                    best     = new Vector2(cx, cy);
                }
            }

            // Each chosen point is recorded, so every later portrait measures its distance against
            // it.
            placed.Add(best);

            var (displayName, spriteName) = allCharacters[i];
            // Portraits are matched to players by sprite name, and the first matching player wins.
            // A character with no player keeps a null Player, stays in the cluster and is drawn
            // dimmed.
            var gamePlayer = gamePlayers.FirstOrDefault(p => p.CharacterSpriteName == spriteName);
            _all.Add(new PortraitEntry
            {
                SpriteName  = spriteName,
                DisplayName = displayName,
                ClusterPos  = best,
                CurrentPos  = best,
                Player      = gamePlayer,
                IsPicked    = false,
            });
        }

        // Copying first means the shuffle never reorders the caller's player list.
        _pickOrder = new List<Player>(gamePlayers);
        Shuffle(_pickOrder);

        _pickTimer = InitialDelayFrames;
    }

    // ----------------------------------------------------------------
    // Column position helpers
    // ----------------------------------------------------------------

    /// Returns the horizontal centre of a team's column.
    private float GetColumnCenterX(TeamColor team)
    {
        int sw = Graphics.Current.ScreenWidth;
        int m  = ColPortSize;
        float usable = sw - m * 2f;
        bool isFfa = _simType == SimulationType.FreeForAll;
        // Free-for-all uses a single column that spans the whole width between the two ColPortSize
        // margins.
        int cols = isFfa ? 1 : _distinctTeams.Count;
        float colWidth = usable / cols;
        if (isFfa) return m + colWidth / 2f;
        int colIdx = _distinctTeams.IndexOf(team);
        // For a 1920px screen, the usable width is 1760. With two teams each column is 880 wide,
        // so the team at index 1 is centred at 80 + 880 + 440 = 1400.
        return m + colWidth * colIdx + colWidth / 2f;
    }

    /// Returns the next target position for a portrait in a team's column.
    /// Portrait's left edge is offset by ColPortOffsetLeft so its centre aligns with the nameplate.
    private Vector2 GetNextColumnSlot(TeamColor team)
    {
        // Slots are claimed in order, so portraits stack downward in the order their players were
        // picked.
        int pickCount = _teamPickCounts[team];
        _teamPickCounts[team]++;

        if (_simType == SimulationType.FreeForAll)
        {
            // Grid of FfaColumns per row, filled left to right, top to bottom
            int    sw    = Graphics.Current.ScreenWidth;
            int    m     = ColPortSize;
            float  usable = sw - m * 2f;
            float  colW  = usable / FfaColumns;
            // Slots fill row by row. For a 1920px screen, colW is 352. Pick 7 lands at col 2, row
            // 1, giving cx = 80 + 704 + 176 − 36 = 924 and py = 145 + 118 + 40 = 303.
            int    col   = pickCount % FfaColumns;
            int    row   = pickCount / FfaColumns;
            float  cx    = m + colW * col + colW / 2f - ColPortOffsetLeft;
            float  py    = ColPortStartY + row * ColPortSlotH + 40f;
            return new Vector2(cx, py);
        }

        float x = GetColumnCenterX(team) - ColPortOffsetLeft;
        // Continuing the two-team example, the third pick of the team at index 1 gets x = 1400 −
        // 36 = 1364 and y = 145 + 2 × 118 + 40 = 421.
        float y = ColPortStartY + pickCount * ColPortSlotH + 40f;
        return new Vector2(x, y);
    }

    /// Finds the PortraitEntry for a game player and moves it to the next column slot.
    /// First player per team becomes captain.
    private readonly HashSet<TeamColor> _captainedTeams = new();

    private void TriggerPick(Player player)
    {
        // If a player has no portrait, the method returns before the captain check and before a
        // slot is claimed. That team's count does not advance and the player is not made captain.
        var entry = _all.FirstOrDefault(e => e.Player == player);
        if (entry == null) return;
        // Captaincy goes to whichever player of a team comes first in the shuffled pick order. In
        // free-for-all, IsCaptain is never set here.
        if (_simType != SimulationType.FreeForAll && !_captainedTeams.Contains(player.Team))
        {
            _captainedTeams.Add(player.Team);
            player.IsCaptain = true;
        }
        entry.ColumnPos = GetNextColumnSlot(player.Team);
        entry.IsPicked  = true;
    }

    // ----------------------------------------------------------------
    // Update
    // ----------------------------------------------------------------

    public void Update()
    {
        if (IsComplete) return;

        // Always animate portraits toward their target
        foreach (var entry in _all)
        {
            Vector2 target  = entry.IsPicked ? entry.ColumnPos : entry.ClusterPos;
            Vector2 newPos  = Global.Ease(entry.CurrentPos, target, TweenSpeed);
            // Within 20px the portrait snaps exactly onto its target. This ends the easing tail
            // and makes the < 4px "settled" checks in Draw pass on the same frame.
            entry.CurrentPos = Vector2.Distance(newPos, target) < 20f ? target : newPos;
        }

        // Schedule picks
        if (!_allPicked)
        {
            // The timer counts frames. With no game players the pick condition never holds, so
            // _allPicked stays false and IsComplete never turns true.
            _pickTimer--;
            if (_pickTimer <= 0 && _nextPickIndex < _pickOrder.Count)
            {
                TriggerPick(_pickOrder[_nextPickIndex]);
                _nextPickIndex++;

                // After the final pick, the random gap is replaced by the fixed FinishHoldFrames
                // countdown, during which Draw shows "Ready!".
                if (_nextPickIndex >= _pickOrder.Count)
                {
                    _allPicked    = true;
                    _finishTimer  = FinishHoldFrames;
                }
                else
                {
                    // Each later pick waits a random gap drawn from Ran.Current.Next(30, 180)
                    // frames.
                    _pickTimer = Ran.Current.Next(30, 180);
                }
            }
        }
        else
        {
            _finishTimer--;
            if (_finishTimer <= 0) IsComplete = true;
        }
    }

    // ----------------------------------------------------------------
    // Draw
    // ----------------------------------------------------------------

    public void Draw()
    {
        var g    = Graphics.Current;
        int sw   = g.ScreenWidth;
        bool isFfa = _simType == SimulationType.FreeForAll;
        int teamCols = isFfa ? 1 : _distinctTeams.Count;
        // The header column width must match the formula in GetColumnCenterX, so that each label
        // sits over the portraits in its column.
        float overallColW = (sw - ColPortSize * 2f) / teamCols;

        // Pass 1: team header labels — always visible
        g.SpriteB.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
        if (isFfa)
        {
            string label = "Free For All";
            var sz = g.Fonts["arial-72"].MeasureString(label);
            g.SpriteB.DrawString(
                g.Fonts["arial-72"],
                label,
                new Vector2(sw / 2f - sz.X / 2f, TeamHeaderY),
                ColGrey);
        }
        else
        {
            for (int i = 0; i < _distinctTeams.Count; i++)
            {
                var team  = _distinctTeams[i];
                string label = TeamLabel(team);
                Color  col   = TeamToColor(team);
                float  colCentre = ColPortSize + overallColW * i + overallColW / 2f;
                var sz = g.Fonts["arial-72"].MeasureString(label);
                g.SpriteB.DrawString(
                    g.Fonts["arial-72"],
                    label,
                    new Vector2(colCentre - sz.X / 2f, TeamHeaderY),
                    col);
            }
        }
        g.SpriteB.End();

        // Rings get their own batch without the crop effect, so the circle shader does not clip
        // them. They are drawn before the portraits, so only a 5px band shows around each one.
        g.SpriteB.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);

        // Pass 2: team-coloured rings behind picked portraits, not cropped
        foreach (var entry in _all)
        {
            if (entry.IsPicked && entry.Player != null)
            {
                // A picked portrait keeps the 110px size while it travels and drops to 80px once
                // it is within 4px of its slot. The ring radius goes from 55 + 5 = 60 to 40 + 5 =
                // 45 at the same moment.
                bool  isSettled = Vector2.Distance(entry.CurrentPos, entry.ColumnPos) < 4f;
                int   px        = isSettled ? ColPortSize : PortSize;
                float ringRadius = px / 2f + 5f;
                // The ring texture is scaled so its width equals the ring's diameter, and drawn
                // around its own centre.
                float rScale    = (ringRadius * 2f) / _circleTexture.Width;
                var   rOrigin   = new Vector2(_circleTexture.Width / 2f, _circleTexture.Height / 2f);
                Color teamColor = isFfa ? Color.White : TeamToColor(entry.Player.Team);

                g.SpriteB.Draw(
                    _circleTexture,
                    entry.CurrentPos,
                    null,
                    teamColor,
                    0f,
                    rOrigin,
                    rScale,
                    SpriteEffects.None,
                    0f);
            }
        }

        g.SpriteB.End();

        // Pass 3: portraits (cropped by circle shader)
        g.SpriteB.Begin(SpriteSortMode.Deferred, null, null, null, null, _circleCropEffect, null);
        foreach (var entry in _all)
        {
            // A portrait whose sprite name is not in SpritesByName is skipped without any other
            // output.
            if (g.SpritesByName.TryGetValue(entry.SpriteName, out var tex))
            {
                // An unpicked portrait never counts as settled, so it always draws at PortSize.
                bool  isSettled = entry.IsPicked && Vector2.Distance(entry.CurrentPos, entry.ColumnPos) < 4f;
                int   port      = isSettled ? ColPortSize : PortSize;
                float scale     = port / (float)tex.Width;
                var   origin    = new Vector2(tex.Width / 2f, tex.Height / 2f);

                // Unpicked portraits, including characters with no matching player, are drawn at
                // 60% brightness.
                Color tint = entry.IsPicked
                    ? Color.White
                    : Color.White * 0.6f;

                g.SpriteB.Draw(
                    tex,
                    entry.CurrentPos,
                    null,
                    tint,
                    0f,
                    origin,
                    scale,
                    SpriteEffects.None,
                    0f);
            }
        }
        g.SpriteB.End();

        // Pass 4: name labels — drawn after the portraits so they're on top
        g.SpriteB.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
        foreach (var entry in _all)
        {
            if (!entry.IsPicked || entry.Player == null) continue;
            bool isSettled = Vector2.Distance(entry.CurrentPos, entry.ColumnPos) < 4f;
            // Names appear only once a portrait has settled, because their X offset assumes the
            // smaller column portrait.
            if (!isSettled) continue;
            Color nameColor = isFfa ? Color.White : TeamToColor(entry.Player.Team);
            float nameX     = entry.CurrentPos.X + ColPortSize / 2f + ColPortGap;
            string nameStr  = entry.Player.IsCaptain ? $"{entry.DisplayName} (Captain)" : entry.DisplayName;
            var nameSize    = g.Fonts["trebuchet-24"].MeasureString(nameStr);
            // The name starts 8px to the right of the settled portrait's edge and is vertically
            // centred on the portrait's centre.
            float nameY     = entry.CurrentPos.Y - nameSize.Y / 2f;
            g.SpriteB.DrawString(g.Fonts["trebuchet-24"], nameStr,
                new Vector2(nameX, nameY), nameColor);
        }

        // Captain stars — drawn on top of name labels
        foreach (var entry in _all)
        {
            if (!entry.IsPicked || entry.Player == null || !entry.Player.IsCaptain) continue;
            bool  isSettled  = Vector2.Distance(entry.CurrentPos, entry.ColumnPos) < 4f;
            // Stars follow the ring size. On a travelling portrait the radius is 60, so a star is
            // 24px wide and sits at distance 72.
            float borderRadius = (isSettled ? ColPortSize : PortSize) / 2f + 5f;
            DrawCaptainStars(g.SpriteB, entry.CurrentPos, borderRadius, 1.0f);
        }

        // Ready! — shown after all players have been picked; held until IsComplete
        if (_allPicked)
        {
            var readyFont = g.Fonts["arial-96"];
            var readyStr  = "Ready!";
            var readySize = readyFont.MeasureString(readyStr);
            var readyPos  = new Vector2(
                sw  / 2f - readySize.X / 2f,
                g.ScreenHeight / 2f - readySize.Y / 2f);
            // A black copy offset by 3px and drawn at 60% opacity first acts as a drop shadow
            // under the white text.
            g.SpriteB.DrawString(readyFont, readyStr, readyPos + new Vector2(3, 3),
                Color.Black * 0.6f);
            g.SpriteB.DrawString(readyFont, readyStr, readyPos, Color.White);
        }

        g.SpriteB.End();
    }

    private static void DrawCaptainStars(SpriteBatch sb, Vector2 center, float borderRadius, float alpha)
    {
        if (!Graphics.Current.SpritesByName.TryGetValue("star", out var tex)) return;
        // A star is at least 16px wide. For a settled portrait, radius 45 gives a star 18px
        // wide at star distance 54.
        float starSize  = Math.Max(16f, borderRadius * 0.4f);
        // Each star's centre sits half a star width outside the ring, so its inner edge touches
        // the ring.
        float starDist  = borderRadius + starSize * 0.5f;
        float starScale = starSize / tex.Width;
        var origin = new Vector2(tex.Width / 2f, tex.Height / 2f);
        foreach (float angle in CaptainStarAngles)
        {
            float x = center.X + (float)Math.Cos(angle) * starDist;
            float y = center.Y + (float)Math.Sin(angle) * starDist;
            sb.Draw(tex, new Vector2(x, y), null, Color.Gold * alpha,
                0f, origin, starScale, SpriteEffects.None, 0f);
        }
    }

    /// <summary>
    /// Any team not listed here is drawn white, and TeamLabel calls it "Unknown".
    /// </summary>
    private static Color TeamToColor(TeamColor team) => team switch
    {
        TeamColor.green     => ColGreen,
        TeamColor.steelblue => ColBlue,
        TeamColor.steelred  => ColRed,
        _                   => Color.White,
    };

    private static string TeamLabel(TeamColor team) => team switch
    {
        TeamColor.green     => "Team Green",
        TeamColor.steelblue => "Team Blue",
        TeamColor.steelred  => "Team Red",
        _                   => "Unknown",
    };

    /// <summary>
    /// Walks from the last index down to 1, swapping each element with one at the index returned by
    /// Ran.Current.Next(0, i). The list is reordered in place.
    /// </summary>
    private static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Ran.Current.Next(0, i);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
