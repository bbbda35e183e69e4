/*
 * Runs the post-match celebration screen. The constructor lays out a title and subtitle that slide
 * down from above, lines the winning players up off-screen left in a shuffled parade, and scatters
 * a random subset of non-player portraits over a region of the cover-scaled background. Update,
 * called once per frame, slides and fades the titles, drives each parade tank right until it
 * pauses to bounce at mid-screen, makes the crowd hop under a shared gravity, and ages and spawns
 * speech-bubble comments. DrawCrowd and DrawOverlay only read that state, and each opens and
 * closes its own batches on the shared SpriteB. IsComplete becomes true once every parade tank has
 * driven past the right edge, after which Update does nothing.
 */
using ObraDex.Admin;
using ObraDex.Entities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using System.Collections.Generic;

namespace ObraDex.Phases
{
    public class VictoryPhase
    {
        // -------------------------------------------------------
        // Public interface
        // -------------------------------------------------------

        public bool IsComplete { get; private set; }

        // -------------------------------------------------------
        // Timing constants (60 frames = 1 second)
        // -------------------------------------------------------

        private const float TitleEaseSpeed   = 0.09f;  // exponential ease factor
        /// <summary>
        /// Once the eased offset is closer than this to zero it is snapped to exactly 0, and the
        /// slide is treated as finished.
        /// </summary>
        private const float TitleLandThresh  = 4f;     // px from rest to count as landed
        /// <summary>
        /// Added to the title alpha every frame from the start, so the title reaches full opacity
        /// after about 29 frames while it is still sliding.
        /// </summary>
        private const float TitleFadeInSpeed = 0.035f;
        /// <summary>
        /// Applied only after the title has landed and the subtitle delay has run out.
        /// </summary>
        private const float SubFadeInSpeed   = 0.035f;

        // -------------------------------------------------------
        // Layout (pre-calculated in constructor)
        // -------------------------------------------------------

        private readonly float _titleY;
        /// <summary>
        /// Subtitle rest Y. Both rest positions get the same _titleYOffset added when drawn, so the
        /// two lines slide down as one block.
        /// </summary>
        private readonly float _subY;

        // -------------------------------------------------------
        // Title state
        // -------------------------------------------------------

        private float _titleYOffset;   // current Y offset above rest position
        private float _titleAlpha;
        private float _subAlpha;
        /// <summary>
        /// Frames to wait after the title lands before the subtitle starts to fade in; counted down
        /// in UpdateTitle.
        /// </summary>
        private float _subDelay = 50f;
        /// <summary>
        /// Once true, the title offset stays at 0 and the ease step no longer runs.
        /// </summary>
        private bool _titleLanded;

        /// <summary>
        /// Either the override subtitle or a label built from the winning team. It is fixed at
        /// construction and also used to measure the layout height.
        /// </summary>
        private readonly string       _teamLabel;
        private readonly Color        _teamColor;

        // -------------------------------------------------------
        // Parade
        // -------------------------------------------------------

        private class ParadeEntry
        {
            public Player Player;
            public float Speed;
            /// <summary>
            /// Lane Y chosen at construction. Bounce offsets are added to it, and player.Ypos is
            /// reset to it when a stop ends.
            /// </summary>
            public float BaseYpos;         // original Y (in case we need to stop)
            /// <summary>
            /// Set the first time the tank reaches the stop X, so each entry stops only once.
            /// </summary>
            public bool CenterReached;
            public bool IsStopped;
            /// <summary>
            /// Frames left in the bounce stop; set from a random draw when the stop starts.
            /// </summary>
            public float StopTimer;
            public float BounceOffsetY;    // 0 = ground, negative = up
            public float BounceVelY;       // positive = downward (gravity), reversed on ground contact
            public bool NameTriggered;     // set once when player crosses name threshold
            public float NameAlpha;        // current name overlay opacity
            public bool NameFading;        // true once post-display fade has started
            public float NameTimer;        // frames counted after fade-in completes
        }

        // Name overlay timing (frames at 60 fps)
        private const float NameFadeInFrames  = 25f;
        /// <summary>
        /// Full-opacity hold, counted only after the fade-in reaches 1. With 25 frames in and 40
        /// out, a name is visible for about 150 frames.
        /// </summary>
        private const float NameDisplayFrames = 85f;
        private const float NameFadeOutFrames = 40f;

        /// <summary>
        /// One entry per winner, in shuffled order; these entries drive both tank movement and the
        /// name overlays.
        /// </summary>
        private readonly List<ParadeEntry> _parade;

        // -------------------------------------------------------
        // Crowd (gravity-jump style)
        // -------------------------------------------------------

        private class CrowdEntry
        {
            public string SpriteName;
            public Vector2 RestPos;
            public float JumpY;       // current vertical jump offset (0 = ground)
            public float JumpVel;     // current velocity (negative = upward)
            public bool IsAirborne;
            public float Cooldown;    // frames to wait before next jump
        }

        /// <summary>
        /// One member per picked non-player character. Their rest positions never change; only
        /// JumpY does.
        /// </summary>
        private readonly List<CrowdEntry> _crowd;
        /// <summary>
        /// Added to vertical velocity each frame, for both crowd jumps and parade bounces. A jump
        /// starting at -12 rises for 20 frames, peaks about 126 px up and lands on frame 41.
        /// </summary>
        private const float CrowdGravity    = 0.6f;
        /// <summary>
        /// Each portrait is scaled so its width matches this, whatever the size of its texture.
        /// </summary>
        private const float CrowdPortSize   = 90f;  // display diameter in pixels
        /// <summary>
        /// Character names of the winners in parade order; the pool for {name} substitutions in
        /// crowd comments.
        /// </summary>
        private readonly List<string> _winnerNames;

        private class CrowdComment
        {
            public string Text;
            public Vector2 Pos;
            /// <summary>
            /// Horizontal shift of the bubble's tail circle from the bubble center.
            /// </summary>
            public float TailOffsetX;
            public float Alpha;
            /// <summary>
            /// Frames left. Counts down once per Update, and the comment is dropped at 0 or below.
            /// </summary>
            public float Life;
            /// <summary>
            /// Starting value of Life, kept so the age (TotalLife - Life) can drive the fade-in.
            /// </summary>
            public float TotalLife;
            /// <summary>
            /// Multiplier on the padded text size for the bubble, and on the tail circle size.
            /// </summary>
            public float BubbleScale;
        }

        private readonly List<CrowdComment> _activeComments = new();
        /// <summary>
        /// Frames until the next spawn attempt. It is reset to a fresh random gap after every
        /// attempt, whether or not a comment was added.
        /// </summary>
        private float _nextCommentIn;
        private const float CommentMinGapFrames = 48f;
        private const float CommentMaxGapFrames = 150f;
        private const float CommentFadeInFrames = 8f;
        private const float CommentFadeOutFrames = 14f;
        private const float CommentMinLifeFrames = 90f;
        private const float CommentMaxLifeFrames = 160f;
        /// <summary>
        /// Spawn attempts are skipped while this many bubbles are alive.
        /// </summary>
        private const int MaxActiveComments = 3;

        /// <summary>
        /// Shader applied to the whole portrait batch in DrawCrowd.
        /// </summary>
        private readonly Effect _circleCropEffect;
        /// <summary>
        /// Circle texture reused for crowd discs, speech bubbles and their tails, scaled per use.
        /// </summary>
        private readonly Texture2D _circleTexture;

        /// <summary>
        /// Templates containing {name} get a winner's name substituted; the rest are shown as they
        /// are.
        /// </summary>
        private static readonly string[] CrowdCommentTemplates = new[]
        {
            "Way to go, {name}!",
            "Did you see {name}? Absolute legend.",
            "I bet HUGE on {name}... now I'm rich!",
            "So glad {name} is okay.",
            "{name} for MVP!",
            "{name} understood the assignment.",
            "{name} just unlocked final boss mode.",
            "Someone call HR, {name} just lit the floor.",
            "{name} is going places!",
            "{name} cooked.",
            "{name} woke up and chose victory.",
            "I can't believe {name} pulled that off!",
            "{name} made it look easy.",
            "My spreadsheet predicted {name}.",
            "I clapped so hard my coffee moved.",
            "Hurray!",
            "No notes. Just applause.",
            "That was cinema.",
            "Give them a trophy AND a donut!",
            "What a turnaround!",
            "I screamed. In a professional way.",
            "This is the best day of Q2!",
            "Office history was made today.",
            "Will you marry me?",
            "I'm naming my next goldfish Champion after you.",
            "Do that again!",
            "Unstoppable!",
            "Somebody play the victory kazoo!",
            "I brought confetti for this.",
            "Never doubted them. Not once. Mostly.",
            "I need a replay immediately.",
            "Pop the sparkling cider!",
            "My voice is gone and worth it.",
            "Let's goooo!",
            "Someone print the highlight reel!",
            "Go, go, go!",
            "I called it!",
            "Tell my boss I'm emotionally celebrating.",
            "Best parade ever.",
            "The crowd goes wild!",
            "The vibes are immaculate.",
            "This win heals my inbox.",
            "I came for snacks and witnessed greatness.",
            "Frame this moment.",
            "10 out of 10. No further questions.",
            "Let's hear it for the champions!",
            "I get off at 4pm today!",
            "Where's my stapler?",
            "I don't like violence.",
            "Why am I here?",
            "Where's sales? I see opportunity in this.",
            "{name} is the real MVP.",
            "I will tell my kids I worked with {name} when he becomes famous.",
            "{name} is a national treasure.",
            "I'm getting a client call, gotta bounce.",
            "Time for the company walk, come on guys!",
            "In the end we're all on the same team.",
            "What happened guys?! I missed it!",
            "Bang!!",
            "Those tanks are so powerful.",
            "How can our company afford these events?",
            "We do these every day at this company...",
            "I heard Gus can bench one of those tank turrets.",
            "Take a selfie with me!"
        };

        // -------------------------------------------------------
        // Constructor
        // -------------------------------------------------------

        public VictoryPhase(
            List<Player> winners,
            TeamColor winningTeam,
            List<(string Name, string Sprite)> nonPlayerCharacters,
            Texture2D bgTexture,
            Effect circleCropEffect,
            Texture2D circleTexture,
            string overrideSubtitle = null)
        {
            // The override both replaces the team label and forces gold colouring. Without it,
            // both the label and the colour come from the winning team.
            _circleCropEffect = circleCropEffect;
            _circleTexture    = circleTexture;
            _teamLabel        = overrideSubtitle ?? BuildTeamLabel(winningTeam);
            _teamColor        = overrideSubtitle != null ? Color.Gold : TeamToColor(winningTeam);

            // ------------------------------------------------------------------
            // Pre-calculate title/subtitle layout
            // ------------------------------------------------------------------
            var graphics = Graphics.Current;
            // DrawOverlay uses the same font keys, so the heights measured here match what is
            // drawn.
            var titleFont = graphics.Fonts["arial-96"];      // re-use 96pt for title
            var subFont   = graphics.Fonts["arial-72"];

            float titleH = titleFont.MeasureString("Congratulations,").Y;
            _titleY = 70;
            // Team subtitle sits directly below the congratulations title
            const float linePitch = 14;
            // The subtitle's rest Y is the title's top, plus its measured height, plus a fixed 14
            // px gap.
            _subY = _titleY + titleH + linePitch;

            // Total content block height (from title top to bottom of subtitle)
            float subH   = subFont.MeasureString(_teamLabel).Y;
            // Because the title starts at Y 70, totalH is the Y of the subtitle's bottom edge at
            // rest. For example, a 110 px title and an 80 px subtitle give _subY 194 and totalH
            // 274. The starting offset is then -334, which puts the subtitle's bottom 60 px above
            // the screen top.
            float totalH = _subY + subH;

            // Start off top of screen, with the whole block above 0
            _titleYOffset = -(totalH + 60);

            // ------------------------------------------------------------------
            // Scale the background texture to fill the screen (cover / crop to fill)
            // ------------------------------------------------------------------
            int sw = graphics.ScreenWidth;
            int sh = graphics.ScreenHeight;
            float scaleX = (float)sw / bgTexture.Width;
            float scaleY = (float)sh / bgTexture.Height;
            // Taking the larger ratio makes the image cover the whole screen and overflow on one
            // axis. For example, a 1600x1200 image on 1920x1080 gives ratios of 1.2 and 0.9, so it
            // is scaled by 1.2 to 1920x1440.
            float scaleFactor = Math.Max(scaleX, scaleY);

            // Offset the background horizontally and vertically to that it's remains centered
            float bgOffsetX = (sw - bgTexture.Width * scaleFactor) / 2f;
            // Negative when the scaled image overflows. In that example bgOffsetY is (1080 - 1440)
            // / 2 = -180, splitting the 360 px overflow between top and bottom.
            float bgOffsetY = (sh - bgTexture.Height * scaleFactor) / 2f;

            // ------------------------------------------------------------------
            // Parade lane — Y center
            // ------------------------------------------------------------------
            var shuffled = new List<Player>(winners);
            // Shuffling a copy leaves the caller's list order untouched, while the Player objects
            // themselves are changed below.
            ShuffleList(shuffled);

            // The "center" of the parade for players is on the background because they are painted into the 
            //  finish line location on the image itself.
            float paradeCenterY = bgOffsetY + 818  * scaleFactor;
            // Image pixel rows are mapped to screen space with the same scale and offset as the
            // background. In the example above, row 818 lands at -180 + 818 * 1.2 = 801.6.
            float paradeCenterY2 = bgOffsetY + 997  * scaleFactor;
            // The jitter is also in image pixels, so it grows and shrinks with the background.
            float yJitter       = 55 * scaleFactor;  // scale jitter for background

            float[] paradeLaneY = new float[] { paradeCenterY, paradeCenterY2 };

            // Build full parade: winners lined up off-screen to the left
            _parade = new List<ParadeEntry>(shuffled.Count);
            // Names are taken after shuffling, so index 0 is the first tank in the parade.
            _winnerNames = shuffled.Select(p => p.CharacterName).ToList();
            // The first tank starts 225 px left of the screen, and each later one a further 1150
            // to 1450 px left, so they enter one at a time.
            float currentOffset = -225f;
            foreach (var p in shuffled)
            {
                int lane = Admin.Ran.Current.Next(0, 1);

                // Each tank gets a random Y within yJitter above or below its lane center.
                float yCenter = paradeLaneY[lane] + Admin.Ran.Current.Next(-yJitter, yJitter);
                p.Xpos           = currentOffset;  // far off-screen left
                p.Ypos           = yCenter;
                p.BaseRotation   = -MathHelper.PiOver2;
                p.TurretRotation = -MathHelper.PiOver2;
                // These flags are reset so each winner, whatever its state at the end of the
                // match, is active, fully opaque and not dying for the parade.
                p.IsActive       = true;
                p.SpawnAlpha     = 1f;
                p.IsDying        = false;

                // Horizontal pixels per frame. At 3.3 px a tank needs about 580 frames to cross a
                // 1920 px screen, not counting its stop.
                var speed = Admin.Ran.Current.Next(2.8f, 3.8f);
                _parade.Add(new ParadeEntry { Player = p, Speed = speed, BaseYpos = yCenter });
                currentOffset -= Admin.Ran.Current.Next(1150, 1450);
            }

            // ------------------------------------------------------------------
            // Crowd — non-player crew
            // ------------------------------------------------------------------
            int crowdCount = Admin.Ran.Current.Next(7, 30);
            var shuffledCrew = new List<(string Name, string Sprite)>(nonPlayerCharacters);
            ShuffleList(shuffledCrew);
            // The random count is capped by the number of available characters, so no character
            // appears twice; an empty list gives no crowd.
            crowdCount = Math.Min(crowdCount, shuffledCrew.Count);
            _crowd = new List<CrowdEntry>(crowdCount);

            // Crowd spawns within a fixed region of the background.
            float crowdMinX = bgOffsetX + 487  * scaleFactor;
            float crowdMaxX = bgOffsetX + 1250 * scaleFactor;
            float crowdMinY = bgOffsetY + 473  * scaleFactor;
            // The spawn rectangle is defined in image pixels and mapped to the screen like the
            // parade lanes.
            float crowdMaxY = bgOffsetY + 670 * scaleFactor;
            // Wanted minimum distance in screen pixels between crowd centers, a little more than
            // the 98 px disc drawn behind each portrait.
            float crowdMinSpacing = 99f;
            var crowdRestPositions = new List<Vector2>(crowdCount);

            for (int i = 0; i < crowdCount; i++)
            {
                Vector2 candidatePos = new((crowdMinX + crowdMaxX) / 2f, (crowdMinY + crowdMaxY) / 2f);
                // Largest nearest-neighbour distance seen so far among this member's attempts.
                float bestScore = -1f;

                // Up to 150 random tries. The first try at least crowdMinSpacing from every placed
                // member is taken at once. Otherwise the try with the largest nearest-neighbour
                // distance wins, so a crowded region still gets the best-spread spot found.
                for (int attempt = 0; attempt < 150; attempt++)
                {
                    float randomX = Admin.Ran.Current.Next(crowdMinX, crowdMaxX);
                    float randomY = Admin.Ran.Current.Next(crowdMinY, crowdMaxY);
                    float nearestSpacing = float.MaxValue;

                    // Finds the distance from this try to its closest already-placed member.
                    foreach (var existing in crowdRestPositions)
                    {
                        float dx = existing.X - randomX;
                        float dy = existing.Y - randomY;
                        float spacing = MathF.Sqrt(dx * dx + dy * dy);
                        if (spacing < nearestSpacing) nearestSpacing = spacing;
                    }

                    // The first member has nothing to keep away from, so its first try is
                    // accepted.
                    if (crowdRestPositions.Count == 0) nearestSpacing = float.MaxValue;

                    if (nearestSpacing >= crowdMinSpacing)
                    {
                        candidatePos = new(randomX, randomY);
                        break;
                    }

                    if (nearestSpacing > bestScore)
                    {
                        bestScore = nearestSpacing;
                        candidatePos = new(randomX, randomY);
                    }
                }

                // Placed positions feed the spacing checks of later members.
                crowdRestPositions.Add(candidatePos);
                // A random first cooldown of 0 to 30 frames keeps the crowd from all jumping on
                // the first frame.
                _crowd.Add(new CrowdEntry
                {
                    SpriteName = shuffledCrew[i].Sprite,
                    RestPos    = candidatePos,
                    JumpY      = 0f,
                    JumpVel    = 0f,
                    IsAirborne = false,
                    Cooldown   = Admin.Ran.Current.Next(0f, 30f)
                });
            }

            // ------------------------------------------------------------------
            // Crowd comments
            // ------------------------------------------------------------------
            _nextCommentIn = Admin.Ran.Current.Next(CommentMinGapFrames, CommentMaxGapFrames);
        }

        // -------------------------------------------------------
        // Update — called once per frame
        // -------------------------------------------------------

        public void Update()
        {
            // Once the parade is over, the title, crowd and comments stop animating too; the draw
            // methods keep showing the last state.
            if (IsComplete) return;

            UpdateTitle();
            UpdateParade();
            UpdateCrowd();
            UpdateCrowdComments();
        }

        private void UpdateTitle()
        {
            if (!_titleLanded)
            {
                // Each frame, Ease moves the negative start offset toward 0 with the
                // TitleEaseSpeed factor, until the landing snap below.
                _titleYOffset = Admin.Global.Ease(_titleYOffset, 0f, TitleEaseSpeed);
                if (Math.Abs(_titleYOffset) < TitleLandThresh)
                {
                    _titleYOffset = 0f;
                    _titleLanded  = true;
                }
            }
            else if (_subDelay > 0)
            {
                // Counts down the 50 frames after landing before the subtitle begins to fade.
                _subDelay--;
            }
            else
            {
                // Reaches 1 after about 29 frames at 0.035 per frame, then stays clamped.
                _subAlpha = Math.Min(1f, _subAlpha + SubFadeInSpeed);
            }

            // Runs every frame regardless of landing, so the title fades in while it slides.
            _titleAlpha = Math.Min(1f, _titleAlpha + TitleFadeInSpeed);
        }

        private void UpdateParade()
        {
            int width = Graphics.Current.ScreenWidth;
            bool all    = true;
            // A tank is dropped only after its X passes the right edge by one tank size, so it has
            // fully left view.
            float exitX = width + Player.TANK_SIZE;

            // Names appear at 35% width; players stop to bounce at 50% width.
            float nameTriggerX = width * 0.35f;
            float stopX        = width * 0.5f;
            
            foreach (var entry in _parade)
            {
                var player = entry.Player;

                if (entry.IsStopped)
                {
                    // Bouncing on the spot — physics update
                    entry.BounceOffsetY += entry.BounceVelY;
                    // Position moves by the old velocity before gravity is added. With a start of
                    // -12, the hop peaks about 126 px up and touches down on frame 41.
                    entry.BounceVelY    += CrowdGravity;
                    // Touching ground immediately launches a new hop with a fresh random upward
                    // speed, so the tank keeps bouncing for the whole stop.
                    if (entry.BounceOffsetY >= 0f)
                    {
                        entry.BounceOffsetY = 0f;
                        entry.BounceVelY    = Admin.Ran.Current.Next(-14f, -9f);
                    }
                    
                    // Only Y changes during the stop; X stays at stopX.
                    player.Ypos = entry.BaseYpos + entry.BounceOffsetY;

                    entry.StopTimer--;
                    if (entry.StopTimer <= 0)
                    {
                        // Ends the stop and puts the tank back on its lane Y before it starts
                        // driving again.
                        entry.IsStopped    = false;
                        entry.BounceOffsetY = 0f;
                        entry.BounceVelY    = 0f;
                        player.Ypos         = entry.BaseYpos;
                    }
                }
                else
                {
                    player.Xpos += entry.Speed;

                    // CenterReached makes the stop happen only once. After the stop ends, the tank
                    // is already past stopX and keeps driving to the exit.
                    if (!entry.CenterReached && player.Xpos >= stopX)
                    {
                        // Snapping to stopX makes every tank pause at exactly mid-screen, however
                        // far its last step overshot.
                        player.Xpos         = stopX;
                        entry.CenterReached = true;
                        entry.IsStopped     = true;
                        // Stop length in frames, from Next(90, 181): roughly one and a half to
                        // three seconds at 60 fps.
                        entry.StopTimer     = Admin.Ran.Current.Next(90, 181);
                        entry.BounceOffsetY = 0f;
                        entry.BounceVelY    = Admin.Ran.Current.Next(-14f, -9f);  // bounce upward immediately
                    }
                }

                // Trigger name overlay once player crosses 35% of screen width
                if (!entry.NameTriggered && player.Xpos >= nameTriggerX)
                {
                    // Checked for stopped and moving tanks alike. A tank at the 50% stop is
                    // already past 35%, so its name has been triggered by the time it pauses.
                    entry.NameTriggered = true;
                    entry.NameAlpha     = 0f;
                }

                // Once triggered, a name runs fade-in, hold and fade-out only once. After fading
                // out, its alpha stays 0 and DrawOverlay skips it.
                if (entry.NameTriggered)
                {
                    if (!entry.NameFading)
                    {
                        // Phase 1: fade in until fully opaque
                        if (entry.NameAlpha < 1f)
                            entry.NameAlpha = Math.Min(1f, entry.NameAlpha + (1f / NameFadeInFrames));
                        else
                        {
                            // Phase 2: display timer counts here
                            entry.NameTimer++;
                            // NameTimer advances only on frames after alpha has reached 1, so the
                            // 85-frame hold comes on top of the 25-frame fade-in.
                            if (entry.NameTimer >= NameDisplayFrames)
                                entry.NameFading = true;
                        }
                    }
                    else
                        // Phase 3: fade out
                        entry.NameAlpha = Math.Max(0f, entry.NameAlpha - (1f / NameFadeOutFrames));
                }

                // A false IsActive also marks the tank as finished for the completion check;
                // nothing here sets it true again.
                if (player.Xpos > exitX) player.IsActive = false;
                // Any tank that is still active keeps the phase running.
                if (player.IsActive)     all = false;
            }

            // Because of the count check, an empty parade never sets IsComplete.
            if (all && _parade.Count > 0) IsComplete = true;
        }

        private void UpdateCrowd()
        {
            foreach (var entry in _crowd)
            {
                // Airborne members add velocity and then gravity until JumpY returns to 0.
                // Grounded members count down Cooldown, then launch.
                if (entry.IsAirborne)
                {
                    entry.JumpY   += entry.JumpVel;
                    entry.JumpVel += CrowdGravity;
                    // Land when back at 0 (ground level)
                    if (entry.JumpY >= 0f)
                    {
                        entry.JumpY       = 0f;
                        entry.JumpVel     = 0f;
                        entry.IsAirborne  = false;
                        // Staggered landing after each jump so the crowd feels organic.
                        entry.Cooldown    = Admin.Ran.Current.Next(4f, 22f);
                    }
                }
                else
                {
                    // Cooldown drops by 1 per frame, and a launch happens on the first frame it is
                    // at or below 0.
                    if (entry.Cooldown > 0) entry.Cooldown--;
                    else
                    {
                        entry.JumpVel    = Admin.Ran.Current.Next(-12f, -7f);  // upward burst
                        entry.IsAirborne = true;
                    }
                }
            }
        }

        private void UpdateCrowdComments()
        {
            // Update and cull existing comments.
            for (int i = _activeComments.Count - 1; i >= 0; i--)
            {
                // Iterating from the end lets RemoveAt drop an item without skipping the next one.
                var c = _activeComments[i];
                c.Life--;

                float t = 1f;
                // Age in frames. For example, with TotalLife 100, after the first update Life is
                // 99, aged is 1 and alpha is 1/8.
                float aged = c.TotalLife - c.Life;
                if (aged < CommentFadeInFrames)
                    t = aged / CommentFadeInFrames;
                else if (c.Life < CommentFadeOutFrames)
                    t = c.Life / CommentFadeOutFrames;
                // Between the two fade windows t stays 1. Near the end, Life 7 gives 7/14 = 0.5.
                c.Alpha = MathHelper.Clamp(t, 0f, 1f);

                // Very subtle drift to avoid static look.
                c.Pos.Y -= 0.18f;

                // Removal happens after that frame's fade and drift, so a comment is never drawn
                // with Life at or below 0.
                if (c.Life <= 0f)
                    _activeComments.RemoveAt(i);
            }

            // Spawn new random comments in bursts with random gaps.
            _nextCommentIn--;
            // The gap resets even when SpawnCrowdComment adds nothing, so a full set of bubbles or
            // an empty crowd just waits for the next gap.
            if (_nextCommentIn <= 0f)
            {
                SpawnCrowdComment();
                _nextCommentIn = Admin.Ran.Current.Next(CommentMinGapFrames, CommentMaxGapFrames);
            }
        }

        private void SpawnCrowdComment()
        {
            // Caps the number of live bubbles at three, and needs at least one crowd member to
            // speak.
            if (_activeComments.Count >= MaxActiveComments || _crowd.Count == 0) return;

            var speaker = _crowd[Admin.Ran.Current.Next(0, _crowd.Count - 1)];
            string text = BuildCrowdCommentText();
            // Lifetime of 90 to 160 frames, also stored as TotalLife for the fade math.
            float life = Admin.Ran.Current.Next(CommentMinLifeFrames, CommentMaxLifeFrames);
            // Placed 92 to 136 px above the speaker's rest point and shifted up to 28 px sideways.
            // Adding JumpY raises it further if the speaker is mid-jump at spawn time; the bubble
            // does not follow later jumps.
            Vector2 pos = speaker.RestPos + new Vector2(
                Admin.Ran.Current.Next(-28f, 28f),
                speaker.JumpY - Admin.Ran.Current.Next(92f, 136f));
            // Because alpha starts at 0, DrawOverlay skips the new bubble until the next update
            // computes its fade.
            _activeComments.Add(new CrowdComment
            {
                Text = text,
                Pos = pos,
                TailOffsetX = Admin.Ran.Current.Next(-14f, 14f),
                Alpha = 0f,
                Life = life,
                TotalLife = life,
                BubbleScale = Admin.Ran.Current.Next(1.2f, 1.5f)
            });
        }

        private string BuildCrowdCommentText()
        {
            string template = CrowdCommentTemplates[Admin.Ran.Current.Next(0, CrowdCommentTemplates.Length - 1)];
            // Templates without the placeholder need no winner name.
            if (!template.Contains("{name}")) return template;

            // With no winners, the placeholder is replaced by the fallback phrase.
            string primary = _winnerNames.Count > 0 ? _winnerNames[0] : "our hero";
            string random = _winnerNames.Count > 0
                ? _winnerNames[Admin.Ran.Current.Next(0, _winnerNames.Count - 1)]
                : primary;

            // Replace swaps every {name} in the template for the same chosen name.
            return template.Replace("{name}", random);
        }

        // -------------------------------------------------------
        // Draw
        // -------------------------------------------------------

        public void DrawCrowd()
        {
            // With no crowd, neither batch is begun.
            if (_crowd.Count == 0) return;

            var graphics = Graphics.Current;
            // Scales the circle texture to a 98 px disc, 8 px wider than the 90 px portraits, so
            // it shows as a ring around each face.
            float crowdScale = 49f * 2f / _circleTexture.Width;
            Vector2 crowdOrigin = new(_circleTexture.Width / 2f, _circleTexture.Height / 2f);

            // ---- Shadow pass ----
            graphics.SpriteB.Begin();
            foreach (var entry in _crowd)
            {
                // Both passes use the same RestPos plus JumpY, so each disc moves with its
                // portrait.
                Vector2 pos = entry.RestPos + new Vector2(0f, entry.JumpY);
                graphics.SpriteB.Draw(_circleTexture, pos, null, Color.White * 0.75f,
                    0f, crowdOrigin, crowdScale, SpriteEffects.None, 0f);
            }
            // The portrait pass needs its own batch because the crop effect is set per Begin and
            // would otherwise also apply to the discs.
            graphics.SpriteB.End();

            // ---- Portrait pass (circle-cropped) ----
            graphics.SpriteB.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: null,
                samplerState: null,
                depthStencilState: null,
                rasterizerState: null,
                effect: _circleCropEffect,
                transformMatrix: null);
            foreach (var entry in _crowd)
            {
                // A character whose sprite name is missing from SpritesByName is left with only
                // its disc.
                if (!graphics.SpritesByName.TryGetValue(entry.SpriteName, out var tex)) continue;

                Vector2 pos  = entry.RestPos + new Vector2(0f, entry.JumpY);
                // The scale is based on width, and height uses the same factor, so non-square
                // sprites keep their proportions.
                float spriteScale = CrowdPortSize / tex.Width;
                Vector2 origin = new(tex.Width / 2f, tex.Height / 2f);

                graphics.SpriteB.Draw(tex, pos, null, Color.White,
                    0f, origin, spriteScale, SpriteEffects.None, 0f);
            }
            graphics.SpriteB.End();
        }

        public void DrawOverlay()
        {
            var graphics = Graphics.Current;
            var title  = graphics.Fonts["arial-96"];
            var sub    = graphics.Fonts["arial-72"];
            var namef  = graphics.Fonts["trebuchet-72"];  // player name overlay font
            var cmtf   = graphics.Fonts["trebuchet-16"];  // crowd comment font
            // A center origin lets the circle texture be stretched around a point for bubbles and
            // tails.
            Vector2 commentCircleOrigin = new(_circleTexture.Width / 2f, _circleTexture.Height / 2f);

            // All overlay text and bubbles share one default batch, so later draws in this method
            // land on top of earlier ones.
            graphics.SpriteB.Begin();

            // Title (white)
            if (_titleAlpha > 0f)
            {
                Vector2 tSize = title.MeasureString("Congratulations,");
                // Centered horizontally on the screen; Y is the rest position plus the shared
                // slide offset.
                float tx = graphics.ScreenMidX - tSize.X / 2f;
                float ty = _titleY + _titleYOffset;

                // Shadow
                graphics.SpriteB.DrawString(title, "Congratulations,",
                    new Vector2(tx + 3, ty + 3), Color.Black * (_titleAlpha * 0.7f));
                // Main
                graphics.SpriteB.DrawString(title, "Congratulations,",
                    new Vector2(tx, ty), Color.White * _titleAlpha);
            }

            // Team subtitle — team colour
            if (_subAlpha > 0f)
            {
                Vector2 sSize = sub.MeasureString(_teamLabel);
                float sx = graphics.ScreenMidX - sSize.X / 2f;
                // Uses the title's offset, so the subtitle moves with the title even though it
                // stays invisible until after landing.
                float sy = _subY + _titleYOffset;

                graphics.SpriteB.DrawString(sub, _teamLabel,
                    new Vector2(sx + 3, sy + 3), Color.Black * (_subAlpha * 0.7f));
                graphics.SpriteB.DrawString(sub, _teamLabel,
                    new Vector2(sx, sy), _teamColor * _subAlpha);
            }

            // Player name overlays — drawn above each character while visible
            foreach (var entry in _parade)
            {
                // Skips names that are not yet triggered and names that have finished fading out.
                if (!entry.NameTriggered || entry.NameAlpha <= 0f) continue;

                string name = entry.Player.CharacterName;
                Vector2 ns = namef.MeasureString(name);
                // Centered on the tank's X and 185 px above its Y. Since Ypos includes the bounce
                // offset, the name bounces with the tank.
                float nx = entry.Player.Xpos - ns.X / 2f;
                float ny = entry.Player.Ypos - 185f;

                graphics.SpriteB.DrawString(namef, name,
                    new Vector2(nx + 2, ny + 2), Color.Black * (entry.NameAlpha * 0.7f));
                graphics.SpriteB.DrawString(namef, name,
                    new Vector2(nx, ny), Color.White * entry.NameAlpha);
            }

            // Crowd speech-bubble comments.
            foreach (var c in _activeComments)
            {
                if (c.Alpha <= 0f) continue;

                var size = cmtf.MeasureString(c.Text);
                const float padX = 16f;
                const float padY = 10f;

                // The text's top-left is first centered on the comment position. It is then
                // clamped so the text stays at least 10 px from the side edges and 8 px from the
                // top and bottom.
                float x = c.Pos.X - size.X / 2f;
                float y = c.Pos.Y - size.Y / 2f;
                x = MathHelper.Clamp(x, 10f, graphics.ScreenWidth - size.X - 10f);
                y = MathHelper.Clamp(y, 8f, graphics.ScreenHeight - size.Y - 8f);

                // Bubble size is the text plus 16 px and 10 px padding per side, times
                // BubbleScale. For example, 200x20 text at 1.3 gives a 301.6x52 px ellipse.
                float bubbleWpx = (size.X + padX * 2f) * c.BubbleScale;
                float bubbleHpx = (size.Y + padY * 2f) * c.BubbleScale;
                // Separate X and Y scales stretch the circle texture into that ellipse.
                float bubbleScaleX = bubbleWpx / _circleTexture.Width;
                float bubbleScaleY = bubbleHpx / _circleTexture.Height;

                // Derived from the clamped text position, so the bubble stays behind the text
                // after clamping, nudged 1 px down.
                Vector2 mainCenter = new(
                    x + size.X / 2f,
                    y + size.Y / 2f + 1f
                );

                // Tail is a small extra circle behind the main bubble, jetting off toward the character.
                Vector2 tailCenter = mainCenter + new Vector2(c.TailOffsetX, bubbleHpx * 0.52f);
                // The tail center sits 52% of the bubble height below the bubble center, just past
                // the ellipse's bottom edge at 50%. Its size is a fixed fraction of the texture,
                // independent of the text length.
                float tailScale = 0.12f * c.BubbleScale;

                // Both shadows are drawn before both white shapes, so the white bubble and tail
                // cover the inner parts of each other's shadows.
                graphics.SpriteB.Draw(
                    _circleTexture,
                    mainCenter + new Vector2(2f, 2f),
                    null,
                    Color.Black * (0.2f * c.Alpha),
                    0f,
                    commentCircleOrigin,
                    new Vector2(bubbleScaleX, bubbleScaleY),
                    SpriteEffects.None,
                    0f);
                graphics.SpriteB.Draw(
                    _circleTexture,
                    tailCenter + new Vector2(2f, 2f),
                    null,
                    Color.Black * (0.2f * c.Alpha),
                    0f,
                    commentCircleOrigin,
                    tailScale,
                    SpriteEffects.None,
                    0f);
                graphics.SpriteB.Draw(
                    _circleTexture,
                    mainCenter,
                    null,
                    new Color(255, 255, 255, 235) * c.Alpha,
                    0f,
                    commentCircleOrigin,
                    new Vector2(bubbleScaleX, bubbleScaleY),
                    SpriteEffects.None,
                    0f);
                graphics.SpriteB.Draw(
                    _circleTexture,
                    tailCenter,
                    null,
                    new Color(255, 255, 255, 235) * c.Alpha,
                    0f,
                    commentCircleOrigin,
                    tailScale,
                    SpriteEffects.None,
                    0f);
                // The text is drawn after the bubble shapes so it sits on top, with a 1 px dark
                // offset copy under dark grey text.
                graphics.SpriteB.DrawString(
                    cmtf,
                    c.Text,
                    new Vector2(x + 1, y + 1),
                    Color.Black * (0.7f * c.Alpha));
                graphics.SpriteB.DrawString(
                    cmtf,
                    c.Text,
                    new Vector2(x, y),
                    new Color(30, 30, 30) * c.Alpha);
            }

            graphics.SpriteB.End();
        }

        // -------------------------------------------------------
        // Helpers
        // -------------------------------------------------------

        private static string BuildTeamLabel(TeamColor team) => team switch
        {
            TeamColor.green    => "Team Green!",
            TeamColor.steelblue => "Team Blue!",
            TeamColor.steelred  => "Team Red!",
            _                  => "Team Victory!"
        };

        /// <summary>
        /// Unknown team values fall back to white, paired with the generic label from
        /// BuildTeamLabel.
        /// </summary>
        private static Color TeamToColor(TeamColor team) => team switch
        {
            TeamColor.green    => new Color(40, 180, 60),
            TeamColor.steelblue => new Color(70, 130, 180),
            TeamColor.steelred  => new Color(220, 50, 50),
            _                  => Color.White
        };

        /// <summary>
        /// Walks from the last index down to 1, swapping each slot with an index drawn from Next(0,
        /// i). Index 0 only moves through those swaps.
        /// </summary>
        private static void ShuffleList<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Admin.Ran.Current.Next(0, i);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }
}
