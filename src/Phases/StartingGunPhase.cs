using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ObraDex.Admin;
using ObraDex.Entities;

namespace ObraDex.Phases;

/// <summary>
/// Phase 2. Spawns players in semi-random order with randomised staggered delays,
/// fading each in from transparent. After all players are active, shows "Fight!" in a
/// colour-shifting, wiggling overlay that fades out before the phase completes.
/// </summary>
public class StartingGunPhase
{
    public bool IsComplete { get; private set; }

    private readonly List<SpawnEntry> _queue;
    private bool  _allSpawned;
    private float _postSpawnTimer;   // countdown before Fight! appears

    private float _fightTimer;
    private float _fightAlpha;
    private bool  _fightTriggered;

    // Wiggle — random positions within a radius of 15px, easing towards each target
    private Vector2 _wiggleOffset  = Vector2.Zero;
    private Vector2 _wiggleTarget  = Vector2.Zero;
    private float   _wiggleRefresh;   // frames until next wiggle target is chosen
    private const float WiggleRadius  = 15f;
    private const float WiggleEase    = 0.18f;  // 0–1, higher = snappier arrival at target
    private const float WiggleRefreshMin = 2f;
    private const float WiggleRefreshMax = 5f;  // frames

    private const float FadeInSpeed     = 0.07f;   // ~15 frames to full opacity
    private const float PostSpawnFrames = 90f;     // 1.5-second pause after last player is active
    private const float FightDisplayFrames = 90f;   // 1.5 seconds total on-screen

    // Text alpha starts fading once the timer drops below this
    private const float FightFadeStartAt = FightDisplayFrames - 40f;  // 50

    private struct SpawnEntry
    {
        public Player Player;
        public float  SpawnTimer;  // frames until this player becomes active
    }

    public StartingGunPhase(List<Player> players)
    {
        // Semi-random order
        var shuffled = new List<Player>(players);
        Shuffle(shuffled);

        // Stagger: start from 8 frames, each player spawns 12–48 frames after the previous one
        _queue = new List<SpawnEntry>(shuffled.Count);
        // Timers are cumulative, so each player's count is measured from phase start and the queue
        // stays in spawn order.
        float t = 8f;
        foreach (var p in shuffled)
        {
            // Each gap is added to the running total, so with three players the timers might read
            // 8+20=28, 28+35=63 and 63+12=75.
            t += Ran.Current.Next(12, 48);
            _queue.Add(new SpawnEntry { Player = p, SpawnTimer = t });
        }
    }

    public void Update()
    {
        if (IsComplete) return;

        bool anyLeft = false;

        for (int i = 0; i < _queue.Count; i++)
        {
            var entry = _queue[i];

            // A player counts as outstanding until active and fully faded in, so the post-spawn
            // pause only starts once the last fade reaches 1.
            if (!entry.Player.IsActive)
            {
                anyLeft = true;
                entry.SpawnTimer--;
                // SpawnEntry is a struct, so the decremented copy must be written back or the
                // timer would never go down.
                _queue[i] = entry;
                if (entry.SpawnTimer <= 0)
                {
                    entry.Player.IsActive   = true;
                    entry.Player.SpawnAlpha = 0f;
                }
            }
            else if (entry.Player.SpawnAlpha < 1f)
            {
                anyLeft = true;
                entry.Player.SpawnAlpha = Math.Min(1f, entry.Player.SpawnAlpha + FadeInSpeed);
            }
        }

        // _allSpawned latches, so the pause timer is set once and not reset on later frames.
        if (!anyLeft && !_allSpawned)
        {
            _allSpawned      = true;
            _postSpawnTimer  = PostSpawnFrames;
        }

        if (_allSpawned && !_fightTriggered)
        {
            _postSpawnTimer--;
            if (_postSpawnTimer <= 0f)
            {
                _fightTriggered = true;
                _fightTimer     = FightDisplayFrames;
                _fightAlpha     = 1f;
                // All players are ready now
                foreach (var entry in _queue)
                    entry.Player.IsReady = true;
            }
        }

        if (_fightTriggered)
        {
            _fightTimer--;
            // The fade starts once the timer drops below 50 and removes 1/50 of alpha per frame,
            // so the text reaches 0 by the time the timer reaches 0.
            if (_fightTimer < FightFadeStartAt)   // hold full opacity for the first 40 frames, then fade
                _fightAlpha = Math.Max(0f, _fightAlpha - (1.0f / FightFadeStartAt));
            if (_fightTimer <= 0f) IsComplete = true;

            // Wiggle: pick a new random target within radius when the timer expires
            _wiggleRefresh--;
            if (_wiggleRefresh <= 0f)
            {
                float angle = Ran.Current.Next(0f, MathF.PI * 2f);
                // The lower bound of 30% of the radius (4.5px) keeps each target a visible
                // distance from the centre.
                float dist  = Ran.Current.Next(WiggleRadius * 0.3f, WiggleRadius);
                _wiggleTarget  = new Vector2(MathF.Cos(angle) * dist, MathF.Sin(angle) * dist);
                _wiggleRefresh = Ran.Current.Next(WiggleRefreshMin, WiggleRefreshMax);
            }
            _wiggleOffset = Global.Ease(_wiggleOffset, _wiggleTarget, WiggleEase);
        }
    }

    public void Draw()
    {
        // Nothing is drawn before Fight! triggers or after it has fully faded.
        if (!_fightTriggered || _fightAlpha <= 0f) return;

        // Fight! shifts colour over the first 70% of its lifespan
        var g    = Graphics.Current;
        var font = g.Fonts["arial-144"];
        var size = font.MeasureString("Fight!");
        // Progress runs from 0 to 1 over the first 63 frames (70% of 90) and then stays at 1, so
        // the text is white for the rest of its time.
        float progress = Math.Clamp((FightDisplayFrames - _fightTimer) / (FightDisplayFrames * 0.7f), 0f, 1f);
        Color fightColor;
        if (progress < 0.5f)
        {
            float t = progress / 0.5f;
            fightColor = new Color(1f, t, 0f) * _fightAlpha;  // red → yellow
        }
        else
        {
            float t = (progress - 0.5f) / 0.5f;
            fightColor = new Color(1f, 1f, t) * _fightAlpha;  // yellow → white
        }
        var fightPos  = new Vector2(
            g.ScreenMidX - size.X / 2f + _wiggleOffset.X,
            g.ScreenMidY - size.Y / 2f + _wiggleOffset.Y);

        g.SpriteB.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
        g.SpriteB.DrawString(font, "Fight!", fightPos, fightColor);
        g.SpriteB.End();
    }

    private static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            // j is taken from Ran.Current.Next(0, i), so the range of positions each element can
            // swap with depends on whether that upper bound is inclusive.
            int j = Ran.Current.Next(0, i);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
