/*
 * Runs a screensaver that loops through five phases, title drop, team pick, starting gun, combat
 * and victory, and then returns to the title drop with a new background. Update sends each frame
 * to the current phase object and switches phase once that object reports IsComplete. Combat is
 * run here by UpdateCombat, which rolls behaviors, moves projectiles, applies hits and knockback,
 * flies dead tanks off screen and picks the round winner. The static Players, Projectiles and
 * MuzzleFlashes lists are shared state; they are handed to phases and behaviors and cleared on
 * transitions. Draw follows the same phase switch and stacks the background, tanks in several
 * sprite batches, effects and overlays, while any key press or mouse movement after a short grace
 * period ends the program.
 */
namespace ObraDex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ObraDex.Admin;
    using ObraDex.Behaviors;
    using ObraDex.Entities;
    using ObraDex.Phases;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

    /// <summary>
    /// MonoGame Game subclass that owns the phase state machine, the per-round player roster and
    /// every combat and rendering step outside the phase objects themselves.
    /// </summary>
    public class ScreenSaver : Game
    {
        // Fonts
        public static Font SmallWhite = new(Color.White, Font.Type.arial, Font.Size.SIZE_S, false);
        public static Font MediumGold = new(Color.Gold, Font.Type.arial, Font.Size.SIZE_M, false);

        private KeyboardState _currentKeyboardState;
        private KeyboardState _previousKeyboardState;
        private MouseState _currentMouseState;
        private MouseState _previousMouseState;
        /// <summary>
        /// Counts every call to CheckInput from startup and is never reset, so the exit grace
        /// period applies only to the first frames of the whole run.
        /// </summary>
        private int loadFrames;
        /// <summary>
        /// Number of frames at the start during which input is ignored; see CheckInput.
        /// </summary>
        private const int LOAD_FRAMES_THRESH = 10;
        /// <summary>
        /// When true, LoadContent builds a fixed five-tank roster through DevSetup and goes
        /// straight to combat, skipping the title, team pick and starting gun phases.
        /// </summary>
        private const bool DevMode = false;

        /// <summary>
        /// Separate content manager used only for backgrounds, so Unload can free the previous
        /// background without dropping the fonts, tanks and other sprites loaded through the main
        /// Content manager.
        /// </summary>
        private ContentManager? _bgContent;
        private Texture2D? _backgroundTexture;
        /// <summary>
        /// When set, DrawBackground mirrors the background horizontally; LoadBackground sets it at
        /// random and LoadVictoryBackground always clears it.
        /// </summary>
        private bool _backgroundFlipped;
        private Effect? _circleCropEffect;
        private Texture2D? _circleTexture;
        private Texture2D? _pixelTexture;

        /// <summary>
        /// Roster for the current round. Setup and DevSetup fill it, TransitionToTitleDrop clears
        /// it, and both combat and drawing walk it every frame.
        /// </summary>
        public static List<Player> Players { get; set; } = new List<Player>();

        /// <summary>
        /// Live cannonballs. UpdateCombat moves them, tests them against tanks and removes them
        /// once they hit or leave the screen, and DrawProjectiles renders them.
        /// </summary>
        public static List<Projectile> Projectiles { get; set; } = new List<Projectile>();

        /// <summary>
        /// Active fire effects, advanced and pruned in UpdateCombat once each reports IsComplete.
        /// </summary>
        public static List<MuzzleFlash> MuzzleFlashes { get; set; } = new List<MuzzleFlash>();

        /// <summary>
        /// Layout chosen by Setup for the round; it decides spawn zones, whether teammates can hit
        /// each other, how the winner is found and whether borders and initials use team colors or
        /// white.
        /// </summary>
        public static SimulationType CurrentSimType { get; set; }

        /// <summary>
        /// Content paths for the combat backgrounds; LoadBackground picks one at random each round.
        /// </summary>
        private static readonly List<string> BackgroundPool = new()
        {
            "Sprites/Backgrounds/forest1",
            "Sprites/Backgrounds/miningsite",
            "Sprites/Backgrounds/miningsite2",
            "Sprites/Backgrounds/miningsite3",
            "Sprites/Backgrounds/miningsite4",
            "Sprites/Backgrounds/desert1",
            "Sprites/Backgrounds/desert2",
            "Sprites/Backgrounds/desert3",
            "Sprites/Backgrounds/desert4",
            "Sprites/Backgrounds/desert5",
            "Sprites/Backgrounds/lake1",
            "Sprites/Backgrounds/lake2",
            "Sprites/Backgrounds/lake3",
        };

        /// <summary>
        /// Backgrounds used only by LoadVictoryBackground when a round ends with a winner.
        /// </summary>
        private static readonly List<string> VictoryBackgroundPool = new()
        {
            "Sprites/Backgrounds/victory1",
            "Sprites/Backgrounds/victory2",
            "Sprites/Backgrounds/victory3",
            "Sprites/Backgrounds/victory4",
        };

        // All available characters: (CharacterName, SpriteFileWithoutExtension)
        private static readonly List<(string Name, string Sprite)> AvailableCharacters = new()
        {
            ("Zephyr",   "char_zephyr"),
            ("Quill",    "char_quill"),
            ("Orla",     "char_orla"),
            ("Tobin R.", "char_tobin_r"),
            ("Vesper", "char_vesper"),
            ("Wren", "char_wren"),
            ("Rook Harlow", "char_rookharlow"),
            ("Ilsa", "char_ilsa"),
            ("Bram X.", "char_bram_x"),
            ("Bram Y.", "char_bram_y"),
            ("Pim", "char_pim"),
            ("Cass", "char_cass"),
            ("Dario", "char_dario"),
            ("Tobin S.", "char_tobin_s"),
            ("Ezra", "char_ezra"),
            ("Fitz", "char_fitz"),
            ("Gemma", "char_gemma"),
            ("Hollis", "char_hollis"),
            ("Ines", "char_ines"),
            ("Juno", "char_juno"),
            ("Kira", "char_kira"),
            ("Lark", "char_lark"),
            ("Milo", "char_milo"),
            ("Nell", "char_nell"),
            ("Otto", "char_otto"),
            ("Perrin", "char_perrin"),
            ("Quinlan", "char_quinlan"),
            ("Rhett", "char_rhett"),
            ("Soren", "char_soren"),
            ("Tamsin", "char_tamsin"),
            ("Soren B.", "char_soren_b"),
            ("Ulric", "char_ulric"),
            ("Vida", "char_vida"),
            ("Wyatt", "char_wyatt"),
            ("Xavi", "char_xavi"),
            ("Yusuf K.", "char_yusuf_k"),
            ("Zara", "char_zara"),
            ("Alrik M.", "char_alrik_m"),
            ("Bexley", "char_bexley"),
            ("Corin", "char_corin"),
            ("Delphine", "char_delphine"),
            ("Emrys", "char_emrys"),
            ("Farrah", "char_farrah"),
            ("Gideon", "char_gideon"),
            ("Halle", "char_halle"),
            ("Idris", "char_idris"),
            ("Jorah", "char_jorah"),
            ("Kestrel", "char_kestrel"),
            ("Linnea", "char_linnea"),
            ("Magnus", "char_magnus"),
            ("Nadira", "char_nadira"),
            ("Oswin", "char_oswin"),
            ("Petra", "char_petra"),
            ("Rosalind", "char_rosalind"),
            ("Sabine", "char_sabine"),
            ("Thane", "char_thane"),
            ("Umber", "char_umber"),
            ("Valka", "char_valka"),
            ("Wilder", "char_wilder"),
            ("Yvaine", "char_yvaine"),
            ("Zeno", "char_zeno"),
            ("Anselm", "char_anselm"),
            ("Briar", "char_briar"),
            ("Calix", "char_calix"),
            ("Dorian", "char_dorian"),
        };

        /// <summary>
        /// Color variant numbers built into the tank and turret sprite names in LoadContent; each
        /// tank and turret type has one sprite per entry.
        /// </summary>
        private static readonly int[] ColorIndices = { 1, 3, 4 };

        /// <summary>
        /// Tank types are numbered from 1 up to this count in the sprite keys and in the random
        /// tank choice in Setup and DevSetup.
        /// </summary>
        private static readonly int TankTypeCount = 5;
        private static readonly int TurretTypeCount = 5;

        // Angles for three stars along the gold border circle (top, top-left, top-right)
        private static readonly float[] CaptainStarAngles = new float[]
        {
            -MathF.PI / 2f,        // top (-90°)
            -MathF.PI / 2f - MathF.PI / 4f, // top-left (-135°)
            -MathF.PI / 2f + MathF.PI / 4f, // top-right (-45°)
        };

        // Milestone timing
        private double _simTimeSeconds = 0.0;
        /// <summary>
        /// Combat time in seconds at which the next round of aggression bonuses is given; it starts
        /// one interval in and moves forward by MilestoneIntervalSeconds each time a milestone
        /// fires.
        /// </summary>
        private double _nextMilestoneSeconds = MilestoneIntervalSeconds;
        private const double MilestoneIntervalSeconds = 60.0;

        // Phase management
        private SimPhase _currentPhase = SimPhase.TitleDrop;
        /// <summary>
        /// Phase objects are created fresh by each transition method, and only the one that matches
        /// _currentPhase is updated or drawn.
        /// </summary>
        private Phases.TitleDropPhase? _titleDrop;
        private Phases.TeamPickPhase? _teamPick;
        private Phases.StartingGunPhase? _startingGun;
        private Phases.VictoryPhase? _victoryPhase;
        /// <summary>
        /// Winning team recorded when the team-mode round-end countdown starts; null means no team
        /// survived.
        /// </summary>
        private TeamColor? _roundWinner;
        /// <summary>
        /// Last tank standing recorded when the free-for-all countdown starts; null means nobody
        /// survived.
        /// </summary>
        private Player? _ffaWinnerPlayer;
        /// <summary>
        /// Frames left before the round result is acted on; a negative value means the countdown
        /// has not started, so the round-end check in UpdateCombat runs again.
        /// </summary>
        private float _roundEndTimer = -1;
        /// <summary>
        /// Length of the round-end countdown, counted in Update calls rather than seconds, so its
        /// length in real time depends on the frame rate.
        /// </summary>
        private const float RoundEndHoldFrames = 210f;

        // Minimum combat duration: allow some elimination scoreboards before phase transition
        private float _minCombatFrames = 180f;
        // Elimination scoreboard
        private readonly List<EliminationMessage> _eliminationMessages = new();
        /// <summary>
        /// Slot numbers (screen rows) held by messages still on screen, so a new message takes the
        /// lowest free row instead of overlapping one.
        /// </summary>
        private readonly HashSet<int> _usedEliminationSlots = new();
        private const float EliminationHoldFrames = 180f;   // 3 sec at full opacity
        private const float EliminationFadeFrames = 90f;    // 1.5 sec fade out
        /// <summary>
        /// Starting value of each message's Timer; with 270 frames in total, alpha stays at 1 until
        /// the timer falls to 90 and then drops in a straight line to 0.
        /// </summary>
        private const float EliminationTotalFrames = EliminationHoldFrames + EliminationFadeFrames; // 4.5 sec
        /// <summary>
        /// One on-screen elimination notice: its text, the row it occupies and how many frames it
        /// has left.
        /// </summary>
        private sealed class EliminationMessage
        {
            public string Text;
            public int Slot;   // first free slot
            public float Timer;
        }

        /// <summary>
        /// The graphics device manager has to be created in the constructor so MonoGame can make
        /// the device before Initialize runs.
        /// </summary>
        public ScreenSaver()
        {
            Admin.Graphics.Current.GraphicsDM = new GraphicsDeviceManager(this);
            this.Content.RootDirectory = "Content";
            this.IsMouseVisible = false;
            // Turning off the fixed time step makes Update run once per drawn frame with a
            // variable ElapsedGameTime; the frame-count timers in this class therefore run faster
            // on faster machines, while the milestone timer uses real seconds.
            this.IsFixedTimeStep = false;
        }

        /// <summary>
        /// Hands the created graphics device and window to the shared graphics holder before
        /// base.Initialize, which leads MonoGame to call LoadContent.
        /// </summary>
        protected override void Initialize()
        {
            Admin.Graphics.Current.Init(this.GraphicsDevice, this.Window, true);

            base.Initialize();
        }

        /// <summary>
        /// Loads every asset that lasts the whole run into the shared graphics holder, builds the
        /// generated circle and pixel textures, sets up the background content manager and starts
        /// the title drop phase. The sprite keys added here are looked up later by exact name in
        /// the draw methods, and because Dictionary.Add throws on a duplicate key, each key has to
        /// be unique.
        /// </summary>
        protected override void LoadContent()
        {
            // The single SpriteBatch shared by every draw method here; each method wraps its own
            // Begin and End around its draws.
            Admin.Graphics.Current.SpriteB =
                new SpriteBatch(Admin.Graphics.Current.GraphicsDM!.GraphicsDevice);

            // Load fonts
            Admin.Graphics.Current.Fonts = new Dictionary<string, SpriteFont>();
            // Font keys such as "trebuchet-32" and "trebuchet-72" are looked up by exact string in
            // DrawPlayers and DrawEliminationMessages.
            Admin.Graphics.Current.Fonts.Add("arial-48", this.Content.Load<SpriteFont>("Fonts/arial_48"));
            Admin.Graphics.Current.Fonts.Add("arial-72", this.Content.Load<SpriteFont>("Fonts/arial_72"));
            Admin.Graphics.Current.Fonts.Add("arial-96", this.Content.Load<SpriteFont>("Fonts/arial_96"));
            Admin.Graphics.Current.Fonts.Add("arial-144", this.Content.Load<SpriteFont>("Fonts/arial_144"));
            Admin.Graphics.Current.Fonts.Add("trebuchet-10", this.Content.Load<SpriteFont>("Fonts/Trebuchet_10"));
            Admin.Graphics.Current.Fonts.Add("trebuchet-12", this.Content.Load<SpriteFont>("Fonts/Trebuchet_12"));
            Admin.Graphics.Current.Fonts.Add("trebuchet-16", this.Content.Load<SpriteFont>("Fonts/Trebuchet_16"));
            Admin.Graphics.Current.Fonts.Add("trebuchet-24", this.Content.Load<SpriteFont>("Fonts/Trebuchet_24"));
            Admin.Graphics.Current.Fonts.Add("trebuchet-32", this.Content.Load<SpriteFont>("Fonts/Trebuchet_32"));
            Admin.Graphics.Current.Fonts.Add("trebuchet-72", this.Content.Load<SpriteFont>("Fonts/Trebuchet_72"));

            // Load character circle-crop shader
            _circleCropEffect = this.Content.Load<Effect>("Shaders/circlecrop");

            // Load tank sprites — 5 tank types × 3 colors = 15 base sprites
            for (int type = 1; type <= TankTypeCount; type++)
            {
                // Builds keys in the form tankN_colorM, for example "tank3_color4" for type 3 in
                // color 4; DrawPlayers finds them through player.TankBaseSpriteName.
                foreach (int color in ColorIndices)
                {
                    string key = $"tank{type}_color{color}";
                    Admin.Graphics.Current.SpritesByName.Add(key,
                        this.Content.Load<Texture2D>($"Sprites/Tanks/tank{type}_color{color}"));
                }
            }

            // Load turret sprites — 5 turret types × 3 colors = 15 turret sprites
            for (int tType = 1; tType <= TurretTypeCount; tType++)
            {
                foreach (int color in ColorIndices)
                {
                    // Turret keys use the form cannonN_1_colorM, for example "cannon2_1_color1",
                    // and are looked up through player.TurretSpriteName.
                    string key = $"cannon{tType}_1_color{color}";
                    Admin.Graphics.Current.SpritesByName.Add(key,
                        this.Content.Load<Texture2D>($"Sprites/Tanks/cannon{tType}_1_color{color}"));
                }
            }

            // Load character sprites
            foreach ((_, string spriteName) in AvailableCharacters)
            {
                // Each character sprite is stored under its bare file name, which is the same
                // string the roster carries as Sprite and later reads as CharacterSpriteName.
                Admin.Graphics.Current.SpritesByName.Add(spriteName,
                    this.Content.Load<Texture2D>($"Sprites/Characters/{spriteName}"));
            }

            // Load fire animation frames
            for (int i = 1; i <= 3; i++)
            {
                // Stores the three flame frames as fire1_1 to fire1_3; DrawMuzzleFlashes builds
                // the same key from flash.CurrentFrame.
                Admin.Graphics.Current.SpritesByName.Add($"fire1_{i}",
                    this.Content.Load<Texture2D>($"Sprites/Effects/Fire1_{i}"));
            }

            // Load cannonball sprite
            Admin.Graphics.Current.SpritesByName.Add("cannonball",
                this.Content.Load<Texture2D>("Sprites/Effects/cannonball"));

            // Generate circle texture (solid white disc on transparent background)
            _circleTexture = new Texture2D(this.GraphicsDevice, 256, 256);
            Color[] circleData = new Color[256 * 256];
            float cr = 255f / 2f; // 127.5
            float cr2 = cr * cr;
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    float dx = x - cr;
                    float dy = y - cr;
                    // A pixel is inside when its squared distance from the center is within the
                    // squared radius. For example, corner (0,0) gives 127.5²·2 = 32512.5, which is
                    // more than 16256.25, so it is transparent, while (128,128) gives 0.5 and is
                    // white.
                    circleData[y * 256 + x] = (dx * dx + dy * dy <= cr2) ? Color.White : Color.Transparent;
                }
            }
            // The white disc can be tinted to any color and scaled to any radius at draw time; it
            // is used for the head border rings and is also passed to the team pick and victory
            // phases.
            _circleTexture.SetData(circleData);

            // 1x1 white pixel texture for HP bar drawing
            _pixelTexture = new Texture2D(this.GraphicsDevice, 1, 1);
            // Stretching this single white pixel over a Rectangle and tinting it is how the HP
            // bars are filled.
            _pixelTexture.SetData(new[] { Color.White });

            // Load eliminated tank overlay sprite
            Admin.Graphics.Current.SpritesByName.Add("defeated",
                this.Content.Load<Texture2D>("Sprites/Effects/defeated"));

            // Load star sprite for captain visual indicator
            Admin.Graphics.Current.SpritesByName.Add("star",
                this.Content.Load<Texture2D>("Sprites/Effects/star"));

            // Setup content manager for background textures (allows unloading to free memory)
            _bgContent = new ContentManager(this.Content.ServiceProvider, this.Content.RootDirectory);

            // Load initial background
            LoadBackground();

            // Start with title drop phase
            _currentPhase = SimPhase.TitleDrop;
            // Only the title drop object exists at this point; the others stay null until their
            // transition runs, which is why Update and Draw use the null-forgiving operator only
            // on the branch for the active phase.
            _titleDrop = new Phases.TitleDropPhase();

            // DevSetup fills Players directly, and TransitionToCombat resets the combat counters
            // before the first combat frame.
            if (DevMode)
            {
                DevSetup();
                TransitionToCombat();
            }
        }

        /// <summary>
        /// Input is checked first in every frame whatever the phase. Each non-combat phase advances
        /// itself and, once it reports complete, the matching transition builds the next phase,
        /// which starts updating on the following frame.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            CheckInput();

            switch (_currentPhase)
            {
                case SimPhase.TitleDrop:
                {
                    _titleDrop!.Update();
                    if (_titleDrop.IsComplete)
                    {
                        // TransitionToTeamPick calls Setup, so the roster for the new round is
                        // rolled here, at the moment the title drop finishes.
                        TransitionToTeamPick();
                    }
                    break;
                }

                case SimPhase.TeamPick:
                {
                    _teamPick!.Update();
                    if (_teamPick.IsComplete)
                    {
                        TransitionToStartingGun();
                    }
                    break;
                }

                case SimPhase.StartingGun:
                {
                    _startingGun!.Update();
                    if (_startingGun.IsComplete)
                    {
                        TransitionToCombat();
                    }
                    break;
                }

                case SimPhase.Combat:
                {
                    // Combat has no phase object; all of its logic runs in UpdateCombat, which
                    // also starts the transition to victory or back to the title.
                    UpdateCombat(gameTime);
                    break;
                }

                case SimPhase.Victory:
                {
                    _victoryPhase!.Update();
                    if (_victoryPhase.IsComplete)
                    {
                        TransitionToTitleDrop();
                    }
                    break;
                }
            }

            // Lets MonoGame update any registered game components after the phase work.
            base.Update(gameTime);
        }

        /// <summary>
        /// Advances one combat frame in a fixed order: milestones, colliders, behaviors,
        /// projectiles and hits, muzzle flashes, death detection, death flight, knockback, message
        /// timers, and last the round-end check. Colliders are refreshed before projectiles are
        /// tested so hits use this frame's positions, and death is detected after damage so a
        /// lethal hit starts the death flight in the same frame.
        /// </summary>
        private void UpdateCombat(GameTime gameTime)
        {
            // Only combat time accumulates here; the counter is reset to zero in
            // TransitionToCombat, so milestones are measured from the start of each round.
            _simTimeSeconds += gameTime.ElapsedGameTime.TotalSeconds;

            // Milestone check — catch up if framerate drop caused multiple thresholds
            while (_simTimeSeconds >= _nextMilestoneSeconds)
            {
                // Each milestone permanently adds aggression weight to every active tank. If a
                // slow frame moves the time from 59.9 s to 121 s, the while loop runs twice,
                // applies the bonuses twice and leaves the next milestone at 180 s.
                foreach (Player player in Players)
                {
                    if (player.IsActive)
                    {
                        player.WeightTable.AddBonus(BehaviorType.RotateHullTowardEnemy, 5f);
                        player.WeightTable.AddBonus(BehaviorType.MoveForward, 5f);
                        player.WeightTable.AddBonus(BehaviorType.RotateTurretTowardEnemy, 3f);
                        player.WeightTable.AddBonus(BehaviorType.FireCannon, 8f);
                        player.WeightTable.AddBonus(BehaviorType.BurstFire, 5f);
                    }
                }
                // Advancing by the interval instead of from the current time keeps milestones on
                // exact multiples of 60 seconds.
                _nextMilestoneSeconds += MilestoneIntervalSeconds;
            }

            // Update hull colliders from current positions
            foreach (Player player in Players)
            {
                if (player.IsActive)
                {
                    // Dying and inactive tanks keep their old collider; the hit test below also
                    // skips them.
                    player.UpdateHullCollider();
                }
            }

            // Update each player via behavior (skip dying tanks)
            foreach (Player player in Players)
            {
                if (player.IsActive && player.IsReady && !player.IsDying)
                {
                    // A new behavior is rolled only when there is none or the current one has
                    // finished; the finished one gets OnComplete first so it can clean up on the
                    // player before it is replaced.
                    if (player.CurrentBehavior == null || player.CurrentBehavior.IsComplete)
                    {
                        player.CurrentBehavior?.OnComplete(player);
                        // The roll receives the elapsed combat seconds, so the factory can weigh
                        // choices by how long the round has run.
                        player.CurrentBehavior = BehaviorFactory.Roll(player, Players, _simTimeSeconds);
                    }

                    // The behavior is updated in the same frame it was rolled, so a tank never
                    // spends a frame idle between behaviors.
                    player.CurrentBehavior.Update(player, Players);
                }
            }

            // Get screen bounds for culling
            int screenWidth = Admin.Graphics.Current.ScreenWidth;
            int screenHeight = Admin.Graphics.Current.ScreenHeight;

            // Update projectiles and check collisions
            List<Projectile> toDestroy = new List<Projectile>();
            // Projectiles are only marked and collected here because removing from a List while
            // enumerating it with foreach throws InvalidOperationException; removal happens after
            // the loop.
            foreach (Projectile proj in Projectiles)
            {
                // The projectile moves before the culling and hit tests, so both use its position
                // after this frame's step.
                proj.Update();

                // Off-screen culling
                if (proj.IsOffScreen(screenWidth, screenHeight))
                {
                    proj.IsDestroyed = true;
                    // Culled projectiles skip the hit test entirely, so a ball that leaves the
                    // screen in this frame cannot hit anything.
                    toDestroy.Add(proj);
                    continue;
                }

                // Check collision with all tanks except the owner
                foreach (Player player in Players)
                {
                    // A tank never hits itself with its own shot.
                    if (player == proj.Owner)
                    {
                        continue;
                    }

                    // In FFA, all players are enemies; in team modes, skip teammates
                    if (CurrentSimType != SimulationType.FreeForAll
                        && player.Team == proj.OwnerTeam)
                    {
                        continue;
                    }

                    // HullCollider is null until the first collider update, and dying tanks are
                    // passed over so shots fly through wreckage.
                    if (player.IsActive && player.HullCollider != null && !player.IsDying && player.HullCollider.IsCollision(proj.Collider))
                    {
                        player.TakeDamage(proj.Damage);
                        // Knockback — scales with damage dealt
                        float pushForce = proj.Damage * 0.36f;
                        // The push goes along the ball's direction of travel. Damage 25 gives a
                        // push of 9 px per frame, which the knockback step then scales down by 0.7
                        // each frame; a ball with zero velocity pushes nothing, which also avoids
                        // normalizing a zero vector.
                        Vector2 pushDir = proj.Velocity.LengthSquared() > 0
                            ? Vector2.Normalize(proj.Velocity) : Vector2.Zero;
                        player.PushVelocity += pushDir * pushForce;
                        // A hit makes the tank's next behavior roll lean toward aggression, so
                        // tanks tend to strike back.
                        player.WeightTable.AddAggressiveNextTurnBonus(20f);
                        // Interrupt current behavior with a brief reaction pause
                        int reactionFrames = Admin.Ran.Current.Next(18, 35);
                        // The reaction pause lasts a random 18 to 35 frame range taken from Ran
                        // and replaces any behavior that is not marked uninterruptable, so a hit
                        // breaks off ordinary moves but leaves protected ones to finish.
                        if (player.CurrentBehavior == null || !player.CurrentBehavior.IsUninterruptable)
                        {
                            player.CurrentBehavior = new WaitTask(reactionFrames, reactionFrames);
                        }
                        proj.IsDestroyed = true;
                        toDestroy.Add(proj);
                        // Leaving the player loop after the first hit means one ball damages at
                        // most one tank.
                        break;
                    }
                }
            }

            // Destroy marked projectiles
            foreach (Projectile proj in toDestroy)
            {
                // Runs after enumeration of Projectiles has finished, so the list can now be
                // changed.
                Projectiles.Remove(proj);
            }

            // Update and remove finished muzzle flashes
            for (int i = MuzzleFlashes.Count - 1; i >= 0; i--)
            {
                MuzzleFlashes[i].Update();
                if (MuzzleFlashes[i].IsComplete)
                {
                    // Walking backward keeps RemoveAt from shifting an entry that has not been
                    // visited yet.
                    MuzzleFlashes.RemoveAt(i);
                }
            }

            // Detect dead tanks and start death animation
            foreach (Player player in Players)
            {
                // A tank is caught here only once: setting IsDying keeps this branch from running
                // again, and it also drops the tank from behaviors, collisions and knockback.
                if (player.IsActive && !player.IsDying && player.Health <= 0)
                {
                    player.IsDying = true;
                    // Clearing the behavior stops any half-finished action and the behavior loop
                    // will not roll another while the tank is dying.
                    player.CurrentBehavior = null;
                    // Death velocity: direction from nearest enemy, away from them
                    Player? nearestEnemy = BehaviorHelpers.FindNearestEnemy(player, Players);
                    // Atan2 of the vector from the nearest enemy to this tank sends the wreck
                    // straight away from that enemy; with no enemy left, a random angle in the
                    // full circle is used.
                    float deathAngle = nearestEnemy != null
                        ? MathF.Atan2(player.Ypos - nearestEnemy.Ypos, player.Xpos - nearestEnemy.Xpos)
                        : (float)(Admin.Ran.Current.NextDouble() * Math.PI * 2);
                    float deathSpeed = Admin.Ran.Current.Next(6f, 12f);
                    // The unit direction times a random speed gives the per-frame drift that the
                    // death-flight step adds to the position.
                    player.DeathVelocity = new Vector2(MathF.Cos(deathAngle), MathF.Sin(deathAngle)) * deathSpeed;
                    // The spin rate gets a random size and a random sign, so wrecks turn either
                    // way.
                    player.DeathSpinRate = Admin.Ran.Current.Next(0.08f, 0.18f)
                        * (Admin.Ran.Current.Next(0, 1) == 0 ? 1 : -1);
                }
            }

            // Update dying tanks: fly + spin, remove when off-screen
            foreach (Player player in Players)
            {
                if (player.IsActive && player.IsDying)
                {
                    // Death flight adds the stored velocity with no drag and no screen clamp, so
                    // the wreck keeps moving until it leaves the screen.
                    player.Xpos += player.DeathVelocity.X;
                    player.Ypos += player.DeathVelocity.Y;
                    // Hull and turret spin by the same amount, so the turret keeps its angle to
                    // the hull while the wreck tumbles; WrapAngle holds both in the range −π to π.
                    player.BaseRotation = MathHelper.WrapAngle(player.BaseRotation + player.DeathSpinRate);
                    player.TurretRotation = MathHelper.WrapAngle(player.TurretRotation + player.DeathSpinRate);
                    // Check if tank has flown off-screen (with buffer for full tank size)
                    float buffer = screenWidth * 0.2f;
                    float bufferV = screenHeight * 0.2f;
                    // The 20 percent buffer lets the whole sprite clear the edge before it
                    // disappears. On a 1920×1080 screen the tank must pass x < −384, x > 2304, y <
                    // −216 or y > 1296.
                    if (player.Xpos < -buffer || player.Xpos > screenWidth + buffer
                        || player.Ypos < -bufferV || player.Ypos > screenHeight + bufferV)
                    {
                        // The elimination message appears only when the wreck leaves the screen,
                        // not at the moment of death, and IsActive then takes the tank out of
                        // drawing and of every later step.
                        AddEliminationMessage(player.CharacterName + " was eliminated!");
                        player.IsActive = false;
                    }
                }
            }

            // Advance push knockback and clamp to screen
            const float margin = 145f;
            // Knockback is applied after behaviors have moved the tank, and the clamp keeps tanks
            // within margin of the screen edges.
            int maxX = Admin.Graphics.Current.ScreenWidth;
            int maxY = Admin.Graphics.Current.ScreenHeight;
            foreach (Player player in Players)
            {
                if (player.IsActive && !player.IsDying)
                {
                    // Tanks whose push is below the threshold are skipped entirely, so an ordinary
                    // tank that was never hit is not clamped here.
                    if (player.PushVelocity.LengthSquared() >= 0.01f)
                    {
                        player.Xpos = Math.Clamp(player.Xpos + player.PushVelocity.X, margin, maxX - margin);
                        player.Ypos = Math.Clamp(player.Ypos + player.PushVelocity.Y, margin, maxY - margin);
                        // Each frame keeps 70 percent of the push: 9, 6.3, 4.41 and so on, until
                        // its squared length drops below 0.01 (a length of 0.1) and it is set to
                        // exactly zero.
                        player.PushVelocity *= 0.7f;
                        if (player.PushVelocity.LengthSquared() < 0.01f)
                        {
                            player.PushVelocity = Vector2.Zero;
                        }
                    }
                }
            }

            // Update and remove expired elimination messages
            for (int i = _eliminationMessages.Count - 1; i >= 0; i--)
            {
                // Message timers count frames; when one reaches zero its row is released so
                // AddEliminationMessage can give it out again.
                _eliminationMessages[i].Timer -= 1f;
                if (_eliminationMessages[i].Timer <= 0f)
                {
                    // The slot must be released before the message is removed, because the index i
                    // would point at a different message after RemoveAt.
                    _usedEliminationSlots.Remove(_eliminationMessages[i].Slot);
                    _eliminationMessages.RemoveAt(i);
                }
            }

            // Hold off round-end checks until the minimum combat duration has passed
            if (_minCombatFrames > 0)
            {
                // Counts down frames after combat starts; TransitionToCombat resets it to 180, and
                // every step above still runs during this window.
                _minCombatFrames -= 1f;
                // Returning here skips only the round-end logic, so even if every tank dies in the
                // opening frames the round cannot end until the minimum has passed.
                return;
            }

            // Check elimination conditions
            if (_roundEndTimer < 0)
            {
                // The winner is fixed at the moment the countdown starts and is not checked again,
                // although combat keeps running during the 210-frame hold.
                if (CurrentSimType == SimulationType.FreeForAll)
                {
                    // FFA: single winner
                    int alive = Players.Count(p => p.IsActive && !p.IsDying);
                    // Zero survivors also starts the countdown; FirstOrDefault then returns null,
                    // and the round goes back to the title without a victory.
                    if (alive <= 1)
                    {
                        // Wrecks still flying off screen are excluded, so only a tank that is
                        // alive and not dying can win.
                        _ffaWinnerPlayer = Players.FirstOrDefault(p => p.IsActive && !p.IsDying);
                        _roundEndTimer = RoundEndHoldFrames;
                    }
                }
                else
                {
                    // Team modes
                    int aliveTeams = Players
                        .Where(p => p.IsActive && !p.IsDying)
                        .Select(p => p.Team)
                        .Distinct()
                        .Count();
                    // Counts distinct teams among living tanks. For example, with two green and
                    // one steelblue tank left the count is 2 and play goes on; once only green
                    // remains it is 1.
                    if (aliveTeams <= 1)
                    {
                        // Casting to TeamColor? lets FirstOrDefault return null when no one
                        // survived, rather than the enum's default value.
                        _roundWinner = Players
                            .Where(p => p.IsActive && !p.IsDying)
                            .Select(p => (TeamColor?)p.Team)
                            .FirstOrDefault();
                        _roundEndTimer = RoundEndHoldFrames;
                    }
                }
            }
            else
            {
                // While the countdown runs, no further winner checks are made; when it reaches
                // zero the transition chosen for the mode fires once and the phase changes.
                _roundEndTimer -= 1f;
                if (_roundEndTimer <= 0)
                {
                    if (CurrentSimType == SimulationType.FreeForAll)
                    {
                        if (_ffaWinnerPlayer != null)
                            TransitionToVictoryFFA(_ffaWinnerPlayer);
                        else
                            TransitionToTitleDrop();
                    }
                    else
                    {
                        if (_roundWinner != null)
                            TransitionToVictory(_roundWinner.Value);
                        else
                            TransitionToTitleDrop();
                    }
                }
            }
        }

        /// <summary>
        /// Clears to black, then draws the layers for the current phase. Title drop and team pick
        /// draw only their own content, while starting gun and combat draw the full scene.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            this.GraphicsDevice.Clear(Color.Black);

            switch (_currentPhase)
            {
                case SimPhase.TitleDrop:
                {
                    _titleDrop!.Draw();
                    break;
                }

                case SimPhase.TeamPick:
                {
                    _teamPick!.Draw();
                    break;
                }

                case SimPhase.StartingGun:
                {
                    // Background, tanks, flames, then cannonballs; each helper opens its own
                    // sprite batch, so this call order is the order in which the layers stack.
                    DrawBackground();
                    DrawPlayers();
                    DrawMuzzleFlashes();
                    DrawProjectiles();
                    // The starting gun overlay is drawn last so it sits on top of the lined-up
                    // tanks.
                    _startingGun!.Draw();
                    break;
                }

                case SimPhase.Combat:
                {
                    DrawBackground();
                    DrawPlayers();
                    DrawMuzzleFlashes();
                    DrawProjectiles();
                    DrawEliminationMessages();
                    break;
                }

                case SimPhase.Victory:
                {
                    // Background first so it renders behind all players/projectiles
                    DrawBackground();
                    // Crowd drawn after background but before victory tanks
                    _victoryPhase!.DrawCrowd();
                    // Winning players, without initials
                    DrawPlayers(showInitials: false);
                    // Header Sign + Winner name drawn on top of tanks
                    _victoryPhase.DrawOverlay();
                    break;
                }
            }

            base.Draw(gameTime);
        }

        /// <summary>
        /// Rolls a new round: layout, team colors, characters, tank and turret types and player
        /// counts, then sets spawn positions. Team modes also get the team-size handicap;
        /// free-for-all does not.
        /// </summary>
        protected void Setup()
        {
            // Any roster left from the previous round is dropped before the new players are added.
            Players.Clear();

            // Pick a random simulation type
            var types = new[]
            {
                SimulationType.TwoTeamHorizontal, SimulationType.TwoTeamVertical,
                SimulationType.ThreeTeamPos1, SimulationType.ThreeTeamPos2,
                SimulationType.FreeForAll,
            };
            // Draws a random index into types with Admin.Ran.Current.Next, which sets
            // CurrentSimType for the whole round.
            CurrentSimType = types[Admin.Ran.Current.Next(0, types.Length - 1)];

            // Pick unique team colors
            var teamPool = new List<TeamColor>
            {
                TeamColor.green, TeamColor.steelblue, TeamColor.steelred
            };
            // The shuffled order decides which color goes to which team index, since team t takes
            // teamPool[t] below.
            Shuffle(teamPool);

            // Pick unique character names
            var namePool = new List<(string Name, string Sprite)>(AvailableCharacters);
            // The shuffled copy leaves AvailableCharacters in its order; taking names from the
            // front of this copy means no character appears twice in a round.
            Shuffle(namePool);

            if (CurrentSimType == SimulationType.FreeForAll)
            {
                // FFA: 5-12 players, all same team color, no weight handicaps
                TeamColor ffaTeam = teamPool[0];
                // Player count comes from Ran with an upper bound capped by the character pool, so
                // the roster cannot ask for more unique characters than exist.
                int ffaPlayerCount = Admin.Ran.Current.Next(5, Math.Min(12, namePool.Count));
                for (int pi = 0; pi < ffaPlayerCount; pi++)
                {
                    int tank = Admin.Ran.Current.Next(1, TankTypeCount);
                    int turret = Admin.Ran.Current.Next(1, TurretTypeCount);
                    // Each free-for-all player gets a random tank and turret type, and all share
                    // the first shuffled color.
                    Players.Add(new Player(namePool[pi].Name, namePool[pi].Sprite, ffaTeam, tank, turret));
                }
                // Returns before the handicap, since every player in free-for-all is on the same
                // single team.
                AssignSpawnPositions();
                return;
            }

            // Determine team count
            int numTeams = CurrentSimType == SimulationType.ThreeTeamPos1
                        || CurrentSimType == SimulationType.ThreeTeamPos2
                ? 3 : 2;

            // Distribute 5-12 players across teams (base 1 per team, extra random)
            int totalPlayers = Admin.Ran.Current.Next(5, Math.Min(12, namePool.Count));
            // Every team starts with one player, so none is empty; the remaining totalPlayers −
            // numTeams players go one by one to random teams.
            int[] teamCounts = new int[numTeams];
            for (int t = 0; t < numTeams; t++)
            {
                teamCounts[t] = 1;
            }
            // Example: 8 players over 3 teams leaves 5 extras, which might end up as counts 3, 2
            // and 3.
            int extra = totalPlayers - numTeams;
            for (int e = 0; e < extra; e++)
            {
                // The team index is drawn with Admin.Ran.Current.Next(0, numTeams − 1), which
                // decides which teams can receive the extra players.
                teamCounts[Admin.Ran.Current.Next(0, numTeams - 1)]++;
            }

            // Build player list
            var playerConfigs = new List<(string Name, string Sprite, TeamColor Team)>();
            int nameIndex = 0;
            for (int t = 0; t < numTeams; t++)
            {
                for (int p = 0; p < teamCounts[t]; p++)
                {
                    // Name is read at the current index and Sprite at the same index before the
                    // postfix increment, so each player's name and sprite come from the same
                    // character entry.
                    playerConfigs.Add((namePool[nameIndex].Name, namePool[nameIndex++].Sprite, teamPool[t]));
                }
            }

            // Create players with random tank/turret
            foreach (var (name, sprite, team) in playerConfigs)
            {
                int tank = Admin.Ran.Current.Next(1, TankTypeCount);
                int turret = Admin.Ran.Current.Next(1, TurretTypeCount);
                Players.Add(new Player(name, sprite, team, tank, turret));
            }

            AssignSpawnPositions();
            // Runs after every player exists, because each team's size is needed to work out the
            // deficit.
            ApplyTeamSizeHandicap();
        }

        /// <summary>
        /// Gives each captain full bonus health, refills health to the new effective maximum and
        /// adds weight to aggressive behaviors. It reads IsCaptain, so it is only called from
        /// TransitionToStartingGun, after team pick.
        /// </summary>
        private static void ApplyCaptainBonuses()
        {
            foreach (Player player in Players)
            {
                if (player.IsCaptain)
                {
                    // Health is set after BonusHealthPct because EffectiveMaxHealth depends on the
                    // bonus; reversing the two lines would leave the captain below its new
                    // maximum.
                    player.BonusHealthPct = 1.0f;
                    player.Health = player.EffectiveMaxHealth;
                    player.WeightTable.AddBonus(BehaviorType.FireCannon, 8f);
                    player.WeightTable.AddBonus(BehaviorType.BurstFire, 8f);
                    player.WeightTable.AddBonus(BehaviorType.KillShot, 8f);
                    player.WeightTable.AddBonus(BehaviorType.RotateTurretTowardEnemy, 8f);
                    player.WeightTable.AddBonus(BehaviorType.RotateHullTowardEnemy, 8f);
                }
            }
        }

        /// <summary>
        /// Helps smaller teams against the largest one: each player missing from a team's size
        /// gives every member of that team 5 percent speed and damage and 4 weight on each
        /// aggressive behavior.
        /// </summary>
        private static void ApplyTeamSizeHandicap()
        {
            var teamCounts = new Dictionary<TeamColor, int>();
            foreach (Player player in Players)
            {
                if (!teamCounts.ContainsKey(player.Team))
                {
                    teamCounts[player.Team] = 0;
                }
                teamCounts[player.Team]++;
            }

            // Starts at 0, so with an empty roster the foreach loops do nothing and no bonus is
            // given.
            int maxSize = 0;
            foreach (int count in teamCounts.Values)
            {
                if (count > maxSize)
                {
                    maxSize = count;
                }
            }

            foreach (Player player in Players)
            {
                // Example: teams of 5 and 3 give the smaller team a deficit of 2, so 10 percent
                // speed and damage and 8 weight on each listed behavior; the larger team gets
                // deficit 0 and a bonus of zero.
                int deficit = maxSize - teamCounts[player.Team];
                // Speed and damage bonuses are set to the value for this round rather than added,
                // unlike the weight bonuses below, which go through AddBonus.
                float bonusPct = deficit * 0.05f;
                player.BonusSpeedPct = bonusPct;
                player.BonusDamagePct = bonusPct;

                if (deficit > 0)
                {
                    // The weight bonus grows in a straight line with the deficit: 1 missing player
                    // gives 4, 3 missing players give 12.
                    float urgencyBonus = deficit * 4f;
                    player.WeightTable.AddBonus(BehaviorType.RotateHullTowardEnemy, urgencyBonus);
                    player.WeightTable.AddBonus(BehaviorType.RotateTurretTowardEnemy, urgencyBonus);
                    player.WeightTable.AddBonus(BehaviorType.MoveForward, urgencyBonus);
                    player.WeightTable.AddBonus(BehaviorType.FireCannon, urgencyBonus);
                    player.WeightTable.AddBonus(BehaviorType.BurstFire, urgencyBonus);
                }
            }
        }

        /// <summary>
        /// Builds the dev-mode roster: one tank of each type spread in a row across the middle of
        /// the screen with mixed team colors, already visible and ready, because the phases that
        /// normally do this are skipped.
        /// </summary>
        private void DevSetup()
        {
            int screenW = Admin.Graphics.Current.ScreenWidth;
            int screenH = Admin.Graphics.Current.ScreenHeight;

            // 5 tank types, one of each type with different turrets
            TeamColor[] teamColors = { TeamColor.green, TeamColor.steelblue, TeamColor.steelred,
                                       TeamColor.green, TeamColor.steelblue };

            for (int tankType = 1; tankType <= TankTypeCount; tankType++)
            {
                int turretType = Admin.Ran.Current.Next(1, TurretTypeCount);
                // The modulo keeps the index inside the character list even if there were more
                // tank types than characters.
                var character = AvailableCharacters[(tankType - 1) % AvailableCharacters.Count];
                TeamColor team = teamColors[tankType - 1];
                var player = new Player(character.Name, character.Sprite, team, tankType, turretType);
                // Evenly spaces the tanks. On a 1920-wide screen with 5 types they stand at x =
                // 320, 640, 960, 1280 and 1600.
                player.Xpos = screenW * tankType / (TankTypeCount + 1);
                player.Ypos = screenH / 2;
                // Each type is turned a further eighth of a turn, so the five tanks face different
                // directions from 0 to π.
                player.BaseRotation = (float)((tankType - 1) * Math.PI / 4.0);
                player.TurretRotation = player.BaseRotation;
                Players.Add(player);
            }

            // Dev mode: skip phases, start right away
            foreach (Player player in Players)
            {
                // Combat updates behaviors only for tanks that are active and ready, and
                // SpawnAlpha 1 draws them fully opaque.
                player.IsActive = true;
                player.IsReady = true;
                player.SpawnAlpha = 1f;
            }
        }

        /// <summary>
        /// Places every player for the round start and then turns them all toward the screen
        /// center. Free-for-all uses evenly spaced points on an ellipse; team modes give each team
        /// a zone and scatter its members there with a minimum spacing.
        /// </summary>
        private void AssignSpawnPositions()
        {
            int screenW = Admin.Graphics.Current.ScreenWidth;
            int screenH = Admin.Graphics.Current.ScreenHeight;
            // Spacing between tank centers that PlaceWithSeparation tries to keep; with many
            // players in one zone it may fall back to the best spacing it found.
            float minSep = 348f;   // minimum spacing between tanks
            int margin = 145;

            // FFA: scatter all players in a ring around screen center
            if (CurrentSimType == SimulationType.FreeForAll)
            {
                float cx = screenW / 2f, cy = screenH / 2f;
                // The ellipse's half-axes keep the margin from each edge. On 1920×1080 they are
                // 815 and 395, so tanks sit on an 815×395 ellipse around (960, 540).
                float rw = screenW / 2f - margin;
                float rh = screenH / 2f - margin;
                float startAngle = Admin.Ran.Current.Next(0f, MathF.PI * 2f);
                int n = Players.Count;
                for (int fi = 0; fi < n; fi++)
                {
                    // Players are spread evenly by angle, so n players are 2π/n apart, starting
                    // from a random offset that changes the layout each round.
                    float angle = startAngle + MathF.PI * 2f * fi / n;
                    Players[fi].SetAbsolutePosition(cx + rw * MathF.Cos(angle), cy + rh * MathF.Sin(angle));
                }
                FaceCenter();
                return;
            }

            // Define zone centers based on simulation type
            List<Vector2> zoneCenters;
            switch (CurrentSimType)
            {
                case SimulationType.TwoTeamHorizontal:
                    // Integer division gives pixel centers. On 1920×1080 the two zones are (240,
                    // 540) and (1680, 540), at the left and right eighths.
                    zoneCenters = new List<Vector2>
                    {
                        new Vector2(screenW / 8, screenH / 2),
                        new Vector2(screenW * 7 / 8, screenH / 2),
                    };
                    break;
                case SimulationType.TwoTeamVertical:
                    zoneCenters = new List<Vector2>
                    {
                        new Vector2(screenW / 2, screenH / 8),
                        new Vector2(screenW / 2, screenH * 7 / 8),
                    };
                    break;
                case SimulationType.ThreeTeamPos1:
                    zoneCenters = new List<Vector2>
                    {
                        new Vector2(screenW / 6, screenH / 6),
                        new Vector2(screenW * 5 / 6, screenH / 6),
                        new Vector2(screenW / 2, screenH * 5 / 6),
                    };
                    break;
                default: // ThreeTeamPos2
                    zoneCenters = new List<Vector2>
                    {
                        new Vector2(screenW / 2, screenH / 6),
                        new Vector2(screenW / 6, screenH * 5 / 6),
                        new Vector2(screenW * 5 / 6, screenH * 5 / 6),
                    };
                    break;
            }

            // Offset range: place tanks anywhere within the zone box
            int maxOffsetX = screenW / 10;
            int maxOffsetY = screenH / 10;

            // randomize which team is at which center
            Shuffle(zoneCenters);
            // Teams are matched to the shuffled centers in the order they first appear in Players,
            // so the number of distinct teams must not be more than the number of zone centers for
            // this layout.
            var teamToCenter = new Dictionary<TeamColor, Vector2>();

            // Collect unique teams present in this player list (may be < numTeams in dev mode)
            var playerTeams = Players.Select(p => p.Team).Distinct().ToList();
            for (int i = 0; i < playerTeams.Count; i++)
            {
                // Each team gets one zone, so all its members gather around the same center.
                teamToCenter[playerTeams[i]] = zoneCenters[i];
            }

            foreach (Player player in Players)
            {
                Vector2 zoneCenter = teamToCenter[player.Team];
                // Players are placed one after another, and each placement measures distance only
                // to players that already have a position.
                PlaceWithSeparation(player, (int)zoneCenter.X, (int)zoneCenter.Y, maxOffsetX, maxOffsetY, minSep, margin, screenW, screenH);
            }

            // Turning every tank toward the center happens after all positions are final.
            FaceCenter();
        }

        /// <summary>
        /// Try up to 100 random positions within the zone; pick the first that clears
        /// all already-placed players by minSep. If none qualify after 100 attempts,
        /// use the position that maximized the minimum distance to other players.
        /// </summary>
        private static void PlaceWithSeparation(Player p, int cx, int cy, int halfW, int halfH,
            float minSep, int margin, int screenW, int screenH)
        {
            // Falls back to the zone center only if no attempt sets a better best; in practice the
            // first attempt always replaces it, because bestMinDist starts at −1.
            Vector2 bestPos = new Vector2(cx, cy);
            // Starts below any real distance so the first attempt is always stored as the best so
            // far.
            float bestMinDist = -1f;

            for (int attempt = 0; attempt < 100; attempt++)
            {
                float x = cx + Admin.Ran.Current.Next(-halfW, halfW);
                float y = cy + Admin.Ran.Current.Next(-halfH, halfH);
                // Clamping after the random offset can push several attempts onto the same edge
                // point when a zone lies near the margin.
                x = Math.Clamp(x, margin, screenW - margin);
                y = Math.Clamp(y, margin, screenH - margin);

                float minDist = float.MaxValue;
                foreach (Player other in Players)
                {
                    if (other == p) continue;
                    // A player still at the origin is treated as not yet placed and does not count
                    // for spacing.
                    if (other.Xpos == 0 && other.Ypos == 0) continue;
                    float dx = other.Xpos - x;
                    float dy = other.Ypos - y;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (dist < minDist) minDist = dist;
                }
                if (minDist == float.MaxValue) minDist = minSep; // no placed players yet

                if (minDist >= minSep)
                {
                    p.SetAbsolutePosition(x, y);
                    return;
                }

                // Keeps the attempt with the most room so far. For example, if the best clearance
                // over 100 attempts is 290 px, below the 348 minimum, the tank goes to that 290-px
                // spot.
                if (minDist > bestMinDist)
                {
                    bestMinDist = minDist;
                    bestPos = new Vector2(x, y);
                }
            }

            // Fallback: use best position found during attempts
            p.SetAbsolutePosition(bestPos.X, bestPos.Y);
        }

        /// <summary>
        /// Sets hull and turret to face the screen center. Atan2 gives the angle from the tank to
        /// the center, and subtracting π/2 is the quarter-turn offset between that angle and the
        /// rotation the sprites are drawn with.
        /// </summary>
        private void FaceCenter()
        {
            float cx = Admin.Graphics.Current.ScreenWidth / 2f;
            float cy = Admin.Graphics.Current.ScreenHeight / 2f;
            foreach (Player player in Players)
            {
                // Example: a tank straight left of center gets Atan2 = 0 and so a rotation of
                // −π/2.
                float angle = (float)(Math.Atan2(cy - player.Ypos, cx - player.Xpos) - Math.PI / 2.0);
                player.BaseRotation = angle;
                player.TurretRotation = angle;
            }
        }

        /// <summary>
        /// Draws all active tanks in seven sprite batches, one layer each: hull, turret, border
        /// ring, cropped head, captain stars, initials and HP bar. Each layer finishes for every
        /// tank before the next begins, so one tank's turret is never hidden under another tank's
        /// hull. The mount point is worked out again in each pass with GetMountWorldPos.
        /// </summary>
        private void DrawPlayers(bool showInitials = true)
        {
            // Pass 1: Tank hull sprites (behind everything)
            Admin.Graphics.Current.SpriteB.Begin();
            foreach (Player player in Players)
            {
                if (player.IsActive)
                {
                    // A key missing from SpritesByName throws KeyNotFoundException here, so every
                    // tank and color a player can get must have been loaded in LoadContent.
                    Texture2D tankSprite = Admin.Graphics.Current.SpritesByName[player.TankBaseSpriteName];
                    // Scales the hull so its width becomes TANK_SIZE whatever the texture's pixel
                    // width.
                    float tankScale = (float)Player.TANK_SIZE / tankSprite.Width;
                    Vector2 tankOrigin = new Vector2(tankSprite.Width / 2f, tankSprite.Height / 2f);
                    // The override tint, or white if there is none, is multiplied by SpawnAlpha,
                    // so tanks fade in as the starting gun phase raises it.
                    Color tankDrawColor = (player.HullColorOverride ?? Color.White) * player.SpawnAlpha;
                    Admin.Graphics.Current.SpriteB.Draw(
                        tankSprite,
                        new Vector2(player.Xpos, player.Ypos),
                        null,
                        tankDrawColor,
                        player.BaseRotation,
                        tankOrigin,
                        tankScale,
                        SpriteEffects.None,
                        0f);
                }
            }
            Admin.Graphics.Current.SpriteB.End();

            // Pass 2: Turret sprites (on top of hulls)
            Admin.Graphics.Current.SpriteB.Begin();
            foreach (Player player in Players)
            {
                if (player.IsActive)
                {
                    // Recompute tank sprite properties for this scope
                    Texture2D tankSprite = Admin.Graphics.Current.SpritesByName[player.TankBaseSpriteName];
                    float tankScale = (float)Player.TANK_SIZE / tankSprite.Width;
                    // The turret is placed on the hull's mount point after the hull rotation, not
                    // at the hull center.
                    Vector2 mountWorld = GetMountWorldPos(player, tankSprite, tankScale);

                    Texture2D turretSprite = Admin.Graphics.Current.SpritesByName[player.TurretSpriteName];
                    float turretScale = (float)Player.TANK_SIZE / turretSprite.Width;
                    // The turret rotates about a pivot point in its own texture pixels, chosen per
                    // turret type.
                    Vector2 pivot = Player.TurretPivotPoints[player.TurretType];
                    Admin.Graphics.Current.SpriteB.Draw(
                        turretSprite,
                        mountWorld,
                        null,
                        Color.White * player.SpawnAlpha,
                        player.TurretRotation,
                        pivot,
                        turretScale,
                        SpriteEffects.None,
                        0f);
                }
            }
            Admin.Graphics.Current.SpriteB.End();

            // Pass 3: Team-colored border circle (behind character)
            Admin.Graphics.Current.SpriteB.Begin();
            foreach (Player player in Players)
            {
                if (player.IsActive)
                {
                    Texture2D tankSprite = Admin.Graphics.Current.SpritesByName[player.TankBaseSpriteName];
                    float tankScale = (float)Player.TANK_SIZE / tankSprite.Width;
                    Vector2 mountWorld = GetMountWorldPos(player, tankSprite, tankScale);

                    // The ring is the head radius for this turret type plus 6 px, so a 6-px band
                    // of color shows around the cropped head.
                    float borderRadius = Player.HEAD_SIZE / 2f * Player.HeadScales[player.TurretType] + 6f;
                    // The generated disc is 256 px wide, so a ring radius of 64 gives a scale of
                    // 0.5.
                    float borderScale = borderRadius * 2 / _circleTexture!.Width;
                    Vector2 circleOrigin = new Vector2(_circleTexture.Width / 2f, _circleTexture.Height / 2f);
                    // In free-for-all everyone shares one team, so the ring is white instead of a
                    // team color.
                    Color borderColor = CurrentSimType == SimulationType.FreeForAll
                        ? Color.White
                        : TeamColorToXnaColor(player.Team);

                    Admin.Graphics.Current.SpriteB.Draw(
                        _circleTexture,
                        mountWorld,
                        null,
                        borderColor * player.SpawnAlpha,
                        0f,
                        circleOrigin,
                        borderScale,
                        SpriteEffects.None,
                        0f);
                }
            }
            Admin.Graphics.Current.SpriteB.End();

            // Pass 4: Character sprites (clipped to circle via shader)
            Admin.Graphics.Current.SpriteB.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                null, null, null,
                _circleCropEffect);
            // This batch uses the circle-crop effect, so each head is drawn through the shader
            // that clips it to a circle over the ring.
            foreach (Player player in Players)
            {
                if (player.IsActive)
                {
                    Texture2D tankSprite = Admin.Graphics.Current.SpritesByName[player.TankBaseSpriteName];
                    float tankScale = (float)Player.TANK_SIZE / tankSprite.Width;
                    Vector2 mountWorld = GetMountWorldPos(player, tankSprite, tankScale);

                    Texture2D charSprite = Admin.Graphics.Current.SpritesByName[player.CharacterSpriteName];
                    // The head is scaled to HEAD_SIZE wide and then by the same per-turret factor
                    // used for the ring, so the ring stays 6 px outside the head.
                    float headScale = ((float)Player.HEAD_SIZE / charSprite.Width) * Player.HeadScales[player.TurretType];
                    Vector2 headOrigin = new Vector2(charSprite.Width / 2f, charSprite.Height / 2f);
                    Admin.Graphics.Current.SpriteB.Draw(
                        charSprite,
                        mountWorld,
                        null,
                        Color.White * player.SpawnAlpha,
                        0f,
                        headOrigin,
                        headScale,
                        SpriteEffects.None,
                        0f);
                }
            }
            Admin.Graphics.Current.SpriteB.End();

            // Pass 5: Captain star icons (on top of character crop)
            Admin.Graphics.Current.SpriteB.Begin();
            foreach (Player player in Players)
            {
                if (player.IsActive && player.IsCaptain)
                {
                    Texture2D captainTankSprite = Admin.Graphics.Current.SpritesByName[player.TankBaseSpriteName];
                    float captainTankScale = (float)Player.TANK_SIZE / captainTankSprite.Width;
                    Vector2 mountWorld = GetMountWorldPos(player, captainTankSprite, captainTankScale);
                    // Uses the same ring radius as pass 3 so the stars sit against the ring.
                    float borderRadius = Player.HEAD_SIZE / 2f * Player.HeadScales[player.TurretType] + 6f;
                    DrawCaptainStars(mountWorld, borderRadius, player.SpawnAlpha);
                }
            }
            Admin.Graphics.Current.SpriteB.End();

            // Pass 6: Character initials below each head circle (not shown during victory)
            if (showInitials)
            {
                SpriteFont initialsFont = Admin.Graphics.Current.Fonts["trebuchet-32"];
                Admin.Graphics.Current.SpriteB.Begin();
                foreach (Player player in Players)
                {
                    if (player.IsActive)
                    {
                        Texture2D tankSprite = Admin.Graphics.Current.SpritesByName[player.TankBaseSpriteName];
                        float tankScale = (float)Player.TANK_SIZE / tankSprite.Width;
                        Vector2 mountWorld = GetMountWorldPos(player, tankSprite, tankScale);
                        // Only the first character of the name is shown, in upper case; an empty
                        // CharacterName would make Substring throw.
                        string initial = player.CharacterName.Substring(0, 1).ToUpper();
                        Vector2 initialSize = initialsFont.MeasureString(initial);
                        float headRadius = Player.HEAD_SIZE / 2f * Player.HeadScales[player.TurretType];
                        Vector2 initialPos = new Vector2(
                            mountWorld.X - initialSize.X / 2f,
                            mountWorld.Y + headRadius - initialSize.Y / 2f);
                        // A black copy offset by 2 px is drawn first as a drop shadow under the
                        // colored letter.
                        Admin.Graphics.Current.SpriteB.DrawString(
                            initialsFont, initial,
                            initialPos + new Vector2(2, 2),
                            Color.Black * player.SpawnAlpha);
                        Color initialColor = CurrentSimType == SimulationType.FreeForAll
                            ? Color.White
                            : TeamColorToXnaColor(player.Team);
                        Admin.Graphics.Current.SpriteB.DrawString(
                            initialsFont, initial,
                            initialPos,
                            initialColor * player.SpawnAlpha);
                    }
                }
                Admin.Graphics.Current.SpriteB.End();
            }

            // Pass 7: HP bars (visible above each injured tank)
            Admin.Graphics.Current.SpriteB.Begin();
            foreach (Player player in Players)
            {
                if (player.IsActive && player.Health < player.EffectiveMaxHealth)
                {
                    // Bars grow a little with maximum health. Max 60 gives 0.9 and max 100 gives
                    // 0.9 + 0.4·0.2 = 0.98; anything from 160 up is clamped to 1.1.
                    float hpScale = MathHelper.Clamp(0.9f + (player.EffectiveMaxHealth - 60f) / 100f * 0.2f, 0.9f, 1.1f);
                    // At scale 0.98 the bar is (int)62.72 = 62 by (int)15.68 = 15 px.
                    int barW = (int)(64f * hpScale);
                    int barH = (int)(16f * hpScale);
                    Texture2D tankSprite = Admin.Graphics.Current.SpritesByName[player.TankBaseSpriteName];
                    float tankScale = (float)Player.TANK_SIZE / tankSprite.Width;
                    Vector2 mountWorld = GetMountWorldPos(player, tankSprite, tankScale);
                    float headRadius = Player.HEAD_SIZE / 2f * Player.HeadScales[player.TurretType];
                    int barX = (int)mountWorld.X - barW / 2;
                    // The bar sits above the head: above the ring edge (head radius + 6), then its
                    // own height, then a 4-px gap.
                    int barY = (int)mountWorld.Y - (int)(headRadius + 6f) - barH - 4;
                    // Green background (full HP)
                    Admin.Graphics.Current.SpriteB.Draw(_pixelTexture!,
                        new Rectangle(barX, barY, barW, barH),
                        Color.Lime);
                    // Dark red overlay for missing HP (shows truly lost health)
                    float healthPct = MathHelper.Clamp((float)player.Health / player.EffectiveMaxHealth, 0f, 1f);
                    // Example: a 62-px bar at 50 percent health has 31 px of green and a 31-px
                    // dark red overlay starting at barX + 31.
                    int greenW = (int)(barW * healthPct);
                    int lostW = barW - greenW;
                    if (lostW > 0)
                    {
                        Admin.Graphics.Current.SpriteB.Draw(_pixelTexture!,
                            new Rectangle(barX + greenW, barY, lostW, barH),
                            new Color(139, 0, 0)); // dark red
                    }
                }
            }
            Admin.Graphics.Current.SpriteB.End();
        }

        /// <summary>
        /// Draws the three gold captain stars just outside a head ring, at the angles in
        /// CaptainStarAngles, faded by the tank's spawn alpha.
        /// </summary>
        private void DrawCaptainStars(Vector2 center, float borderRadius, float alpha)
        {
            // Quietly draws nothing if the star sprite is missing instead of throwing.
            if (!Admin.Graphics.Current.SpritesByName.TryGetValue("star", out var starTex))
                return;
            // Stars sit just outside the border circle
            float starSize = Math.Max(16f, borderRadius * 0.4f);
            // Each star is centered half its size beyond the ring edge, so its inner edge just
            // touches the ring. With ring radius 50, each star is 20 px and sits 60 px from the
            // center.
            float distance = borderRadius + starSize * 0.5f;
            float starScale = starSize / starTex.Width;
            Vector2 starOrigin = new Vector2(starTex.Width / 2f, starTex.Height / 2f);

            foreach (float angle in CaptainStarAngles)
            {
                // Converts each angle to a point on a circle of radius distance around the head;
                // screen y grows downward, so −π/2 lands straight above.
                float sx = center.X + (float)Math.Cos(angle) * distance;
                float sy = center.Y + (float)Math.Sin(angle) * distance;
                Admin.Graphics.Current.SpriteB.Draw(
                    starTex,
                    new Vector2(sx, sy),
                    null,
                    Color.Gold * alpha,
                    0f,
                    starOrigin,
                    starScale,
                    SpriteEffects.None,
                    0f);
            }
        }

        /// <summary>
        /// Turns the hull's turret mount point from texture pixels into screen coordinates: it
        /// takes the offset from the texture center, rotates it by the hull rotation, scales it to
        /// screen size and adds the tank position.
        /// </summary>
        private static Vector2 GetMountWorldPos(Player p, Texture2D baseTex, float baseScale)
        {
            Vector2 tankCenterPixel = new Vector2(baseTex.Width / 2f, baseTex.Height / 2f);
            // The offset is measured from the texture center because the hull is drawn with its
            // origin at the center.
            Vector2 offsetFromCenter = Player.TankMountPoints[p.TankBaseType] - tankCenterPixel;
            float cos = (float)Math.Cos(p.BaseRotation);
            float sin = (float)Math.Sin(p.BaseRotation);
            // Standard 2D rotation followed by scaling. A mount 10 px right of center on a hull
            // rotated π/2 ends up 10·scale px below the tank center.
            Vector2 rotatedOffset = new Vector2(
                offsetFromCenter.X * cos - offsetFromCenter.Y * sin,
                offsetFromCenter.X * sin + offsetFromCenter.Y * cos) * baseScale;
            return new Vector2(p.Xpos, p.Ypos) + rotatedOffset;
        }

        /// <summary>
        /// Load a new random background, unloading the previous one.
        /// Call this before each round.
        /// </summary>
        private void LoadBackground()
        {
            // Frees the previous background before loading the next, so only one background
            // texture is held by this manager at a time.
            _bgContent!.Unload();
            // The index comes from Ran with an upper bound tied to the pool size, which decides
            // which paths can be picked.
            string bgPath = BackgroundPool[Admin.Ran.Current.Next(0, BackgroundPool.Count - 1)];
            // The texture belongs to _bgContent, so the next Unload call disposes it; nothing
            // should keep a reference to it after that.
            _backgroundTexture = _bgContent.Load<Texture2D>(bgPath);
            _backgroundFlipped = Admin.Ran.Current.Next(0, 10) < 3;  // 30% flip
        }

        /// <summary>
        /// Scale background uniformly to fill the screen, centered and optionally flipped.
        /// Maintains aspect ratio — crops to fill, never stretches.
        /// </summary>
        protected void DrawBackground()
        {
            // Skips drawing until a background has been loaded.
            if (_backgroundTexture == null) return;

            int screenW = Admin.Graphics.Current.ScreenWidth;
            int screenH = Admin.Graphics.Current.ScreenHeight;

            // Scale to fill screen while preserving aspect ratio (crop overflow)
            float scaleX = (float)screenW / _backgroundTexture.Width;
            float scaleY = (float)screenH / _backgroundTexture.Height;
            // Taking the larger scale fills the screen in both directions, so one side may spill
            // over and be cropped. Example: a 1600×1200 image on 1920×1080 gives scales 1.2 and
            // 0.9, so it is drawn at 1.2 as 1920×1440.
            float scale = Math.Max(scaleX, scaleY);

            int drawW = (int)(_backgroundTexture.Width * scale);
            int drawH = (int)(_backgroundTexture.Height * scale);
            // Centering makes the spill equal on both sides; in the example drawY = −180, so 180
            // px are cut off the top and the bottom.
            int drawX = (screenW - drawW) / 2;
            int drawY = (screenH - drawH) / 2;

            SpriteEffects fx = _backgroundFlipped
                ? SpriteEffects.FlipHorizontally
                : SpriteEffects.None;

            Admin.Graphics.Current.SpriteB.Begin();
            // Drawing into a destination rectangle does the scaling, and the flip effect mirrors
            // the image inside that rectangle.
            Admin.Graphics.Current.SpriteB.Draw(
                _backgroundTexture,
                new Rectangle(drawX, drawY, drawW, drawH),
                null,
                Color.White,
                0f,
                Vector2.Zero,
                fx,
                0f);
            Admin.Graphics.Current.SpriteB.End();
        }

        /// <summary>
        /// Draws every active flame frame at its position and rotation; a frame with no loaded
        /// sprite is skipped.
        /// </summary>
        private void DrawMuzzleFlashes()
        {
            // Returning early avoids an empty Begin/End pair when nothing is firing.
            if (MuzzleFlashes.Count == 0)
            {
                return;
            }

            Admin.Graphics.Current.SpriteB.Begin();
            foreach (MuzzleFlash flash in MuzzleFlashes)
            {
                // CurrentFrame must be 1, 2 or 3 to match the keys loaded in LoadContent; any
                // other value draws nothing for that flash.
                string spriteKey = $"fire1_{flash.CurrentFrame}";
                // TryGetValue is used so a missing frame sprite skips that flash instead of
                // throwing.
                if (Admin.Graphics.Current.SpritesByName.TryGetValue(spriteKey, out Texture2D flashTexture))
                {
                    // Rotation pivot: toward the bottom of the fire clip
                    float pivotY = flashTexture.Height / 2f + flashTexture.Height / 2f * MuzzleFlash.SpriteOriginYShift;
                    Vector2 flashOrigin = new Vector2(flashTexture.Width / 2f, pivotY);
                    // Every flame is drawn 192 px wide, whatever the texture width.
                    float flashScale = 192f / flashTexture.Width;

                    Admin.Graphics.Current.SpriteB.Draw(
                        flashTexture,
                        new Vector2(flash.Xpos, flash.Ypos),
                        null,
                        Color.White,
                        flash.Rotation,
                        flashOrigin,
                        flashScale,
                        SpriteEffects.None,
                        0f);
                }
            }
            Admin.Graphics.Current.SpriteB.End();
        }

        /// <summary>
        /// Draws every cannonball with the same texture, sized so its diameter is twice
        /// Projectile.DisplayRadius.
        /// </summary>
        private void DrawProjectiles()
        {
            if (Projectiles.Count == 0)
            {
                return;
            }

            // The texture, scale and origin are the same for all balls, so they are worked out
            // once outside the loop.
            Texture2D projTexture = Admin.Graphics.Current.SpritesByName["cannonball"];
            float projScale = Projectile.DisplayRadius * 2f / projTexture.Width;
            Vector2 projOrigin = new Vector2(projTexture.Width / 2f, projTexture.Height / 2f);

            Admin.Graphics.Current.SpriteB.Begin();
            foreach (Projectile proj in Projectiles)
            {
                Admin.Graphics.Current.SpriteB.Draw(
                    projTexture,
                    new Vector2(proj.Xpos, proj.Ypos),
                    null,
                    Color.White,
                    proj.Rotation,
                    projOrigin,
                    projScale,
                    SpriteEffects.None,
                    0f);
            }
            Admin.Graphics.Current.SpriteB.End();
        }

        // ── Helpers ─────────────────────────────────────────────

        private static Color TeamColorToXnaColor(TeamColor team)
        {
            // Maps team colors to the tints used for rings and initials; any value not listed
            // falls back to white.
            return team switch
            {
                TeamColor.green => new Color(40, 180, 60),
                TeamColor.steelblue => new Color(70, 130, 180),
                TeamColor.steelred => new Color(220, 50, 50),
                _ => Color.White,
            };
        }

        /// <summary>
        /// Shuffles the list in place, walking from the last index down to 1 and swapping each
        /// element with an index drawn by Admin.Ran.Current.Next(0, i).
        /// </summary>
        private static void Shuffle<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Lists with 0 or 1 elements skip the loop and stay as they are.
                int j = Admin.Ran.Current.Next(0, i);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// Draws each elimination notice centered across the screen in its row, with a black
        /// outline and a fade-out in its last 90 frames.
        /// </summary>
        private void DrawEliminationMessages()
        {
            if (_eliminationMessages.Count == 0)
                return;

            SpriteFont font = Admin.Graphics.Current.Fonts["trebuchet-72"];
            Admin.Graphics.Current.SpriteB.Begin();
            foreach (var msg in _eliminationMessages)
            {
                // Full opacity for the hold, then a straight fade. A timer at 45 frames gives an
                // alpha of 0.5.
                float alpha = msg.Timer <= EliminationFadeFrames
                    ? msg.Timer / EliminationFadeFrames
                    : 1f;

                Vector2 textSize = font.MeasureString(msg.Text);
                // Measuring the text each frame keeps it centered whatever the name's length.
                float textX = (Admin.Graphics.Current.ScreenWidth - textSize.X) / 2f;
                // Rows are 90 px apart, so slot 2 is drawn at y = 220.
                float textY = 40f + msg.Slot * 90f; // top, each +90

                // The outline fades together with the white text, so no black edges are left
                // during the fade.
                Color outlineColor = Color.Black * alpha;

                // Black shadow outline: four-corner copy offset 3px
                Admin.Graphics.Current.SpriteB.DrawString(
                    font, msg.Text, new Vector2(textX - 3, textY - 3), outlineColor);
                Admin.Graphics.Current.SpriteB.DrawString(
                    font, msg.Text, new Vector2(textX + 3, textY - 3), outlineColor);
                Admin.Graphics.Current.SpriteB.DrawString(
                    font, msg.Text, new Vector2(textX - 3, textY + 3), outlineColor);
                Admin.Graphics.Current.SpriteB.DrawString(
                    font, msg.Text, new Vector2(textX + 3, textY + 3), outlineColor);
                // Main text
                Admin.Graphics.Current.SpriteB.DrawString(
                    font, msg.Text, new Vector2(textX, textY), Color.White * alpha);
            }
            Admin.Graphics.Current.SpriteB.End();
        }

        /// <summary>
        /// Queues an elimination notice in the lowest free row and starts its timer at the full 270
        /// frames.
        /// </summary>
        private void AddEliminationMessage(string text)
        {
            // Find first unused slot
            int slot = 0;
            // Takes the lowest free slot. If slots 0 and 2 are in use, the new message gets slot
            // 1, and it gets 3 only when 0 to 2 are all taken.
            while (_usedEliminationSlots.Contains(slot))
                slot++;
            // The slot is marked in use at once, so two eliminations in the same frame land on
            // different rows.
            _usedEliminationSlots.Add(slot);
            _eliminationMessages.Add(new EliminationMessage
            {
                Text = text,
                Slot = slot,
                Timer = EliminationTotalFrames,
            });
        }

        // ── Phase Transitions ────────────────────────────────

        private void TransitionToTeamPick()
        {
            // Setup rolls the round here, so the team pick phase gets the finished roster and
            // layout to show.
            Setup();
            // A copy of the character list is passed, so the phase cannot change the static list
            // used by later rounds.
            _teamPick = new Phases.TeamPickPhase(
                new List<(string, string)>(AvailableCharacters),
                Players,
                CurrentSimType,
                _circleCropEffect!,
                _circleTexture!);
            _currentPhase = SimPhase.TeamPick;
        }

        /// <summary>
        /// Applies captain bonuses and then hides and disables every tank, so the starting gun
        /// phase can bring them in with its entrance animation.
        /// </summary>
        private void TransitionToStartingGun()
        {
            // Must run before the starting gun, since captains are known only after team pick and
            // the health refill has to be in place before combat.
            ApplyCaptainBonuses();
            // Reset players so StartingGun handles entrance animation (ride-in)
            foreach (Player player in Players)
            {
                player.IsActive = false;
                player.IsReady = false;
                player.SpawnAlpha = 0f;
            }
            // The phase gets the shared Players list itself, so changes it makes to the players
            // are what combat starts from.
            _startingGun = new Phases.StartingGunPhase(Players);
            _currentPhase = SimPhase.StartingGun;
        }

        /// <summary>
        /// Resets every per-round combat counter and the message rows, then enters combat. It is
        /// the only entry to combat, both from the starting gun and in dev mode.
        /// </summary>
        private void TransitionToCombat()
        {
            _simTimeSeconds = 0.0;
            _nextMilestoneSeconds = MilestoneIntervalSeconds;
            // The minimum combat length is set to the elimination hold time, 180 frames.
            _minCombatFrames = EliminationHoldFrames;
            _roundEndTimer = -1;
            _roundWinner = null;
            _ffaWinnerPlayer = null;
            _eliminationMessages.Clear();
            _usedEliminationSlots.Clear();
            _currentPhase = SimPhase.Combat;
        }

        /// <summary>
        /// Ends a team round: clears effects, switches to a victory background, stops all players
        /// and gives the winning team full health with no tint before starting the victory phase.
        /// </summary>
        private void TransitionToVictory(TeamColor winningTeam)
        {
            Projectiles.Clear();
            MuzzleFlashes.Clear();
            LoadVictoryBackground();

            // Winners are every player on the team, including those eliminated earlier, since the
            // filter checks only the team.
            var winners = Players.Where(p => p.Team == winningTeam).ToList();

            // Reset combat state for all players
            foreach (Player p in Players)
            {
                // Every player, winners included, is left inactive with no behavior; showing the
                // winners is up to the victory phase.
                p.IsActive = false;
                p.IsDying = false;
                p.PushVelocity = Vector2.Zero;
                p.CurrentBehavior = null;
            }

            // Restore the winners' health and hull color
            foreach (Player w in winners)
            {
                // Health is refilled to the effective maximum, so any captain health bonus still
                // applies, and the hull tint is removed.
                w.Health = w.EffectiveMaxHealth;
                w.HullColorOverride = null;
            }

            // Extras: characters not among the winners
            var usedSprites = new HashSet<string>(winners.Select(p => p.CharacterSpriteName));
            // Extras are all characters that are not winners, so the victory crowd never repeats a
            // winner's face.
            var extraChars = AvailableCharacters.Where(ch => !usedSprites.Contains(ch.Sprite)).ToList();

            // Gets the victory background just loaded; the null last argument is where the
            // free-for-all path passes the winner's name.
            _victoryPhase = new Phases.VictoryPhase(winners, winningTeam, extraChars, _backgroundTexture!, _circleCropEffect!, _circleTexture!, null);
            _currentPhase = SimPhase.Victory;
        }

        /// <summary>
        /// Swaps in a random victory background through the same unloading content manager, so the
        /// combat background is freed.
        /// </summary>
        private void LoadVictoryBackground()
        {
            _bgContent!.Unload();
            string bgPath = VictoryBackgroundPool[Admin.Ran.Current.Next(0, VictoryBackgroundPool.Count - 1)];
            _backgroundTexture = _bgContent.Load<Texture2D>(bgPath);
            // Victory backgrounds are never mirrored.
            _backgroundFlipped = false;
        }

        /// <summary>
        /// Ends a free-for-all round: resets all players like the team path, but leaves only the
        /// single winner active, and gives the victory phase the winner's name followed by an
        /// exclamation mark.
        /// </summary>
        private void TransitionToVictoryFFA(Player winner)
        {
            Projectiles.Clear();
            MuzzleFlashes.Clear();
            LoadVictoryBackground();

            foreach (Player p in Players)
            {
                p.IsActive = false;
                p.IsDying = false;
                p.PushVelocity = Vector2.Zero;
                p.CurrentBehavior = null;
            }

            // Only the FFA winner remains
            winner.IsActive = true;
            // The winner is restored to full effective health and drawn without tint.
            winner.Health = winner.EffectiveMaxHealth;
            winner.HullColorOverride = null;

            // Extras: characters other than the winner
            var usedSprites = new HashSet<string> { winner.CharacterSpriteName };
            var extraChars = AvailableCharacters.Where(ch => !usedSprites.Contains(ch.Sprite)).ToList();

            // The single winner's team color is passed in place of a winning team, since all
            // free-for-all players share one color.
            _victoryPhase = new Phases.VictoryPhase(
                new List<Player> { winner }, winner.Team, extraChars,
                _backgroundTexture!, _circleCropEffect!, _circleTexture!, winner.CharacterName + "!");
            _currentPhase = SimPhase.Victory;
        }

        /// <summary>
        /// Drops the roster and every effect, loads a new combat background and restarts the cycle
        /// with a new title drop.
        /// </summary>
        private void TransitionToTitleDrop()
        {
            Players.Clear();
            Projectiles.Clear();
            MuzzleFlashes.Clear();
            // LoadBackground frees the victory background through the shared content manager
            // before loading the next combat one.
            LoadBackground(); // Load new random background each round
            _titleDrop = new Phases.TitleDropPhase();
            _currentPhase = SimPhase.TitleDrop;
        }

        /// <summary>
        /// When user is given input, close the screensaver.
        /// </summary>
        protected void CheckInput()
        {
            // Counted before the threshold test, so input is ignored during the first nine calls
            // and checked from the tenth.
            loadFrames += 1;

            // Get current and previous keyboard states
            _previousKeyboardState = _currentKeyboardState;
            // The previous states are taken before the new readings so each check compares two
            // frames in a row. The states start at their defaults, so without the grace period the
            // first mouse reading would count as movement from the default position.
            _currentKeyboardState = Keyboard.GetState();
            _previousMouseState = _currentMouseState;
            _currentMouseState = Mouse.GetState();

            // Do not allow exiting during the first few frames
            if (loadFrames >= LOAD_FRAMES_THRESH)
            {
                // Exit on keyboard event
                if (_currentKeyboardState.GetPressedKeys().Length > 0
                    && _previousKeyboardState.GetPressedKeys().Length == 0)
                {
                    // Exits only when a key goes down after a frame with no keys held, so a key
                    // already held at startup does not count until it is released and pressed
                    // again.
                    this.Exit();
                }

                // Exit on mouse movement
                var mouseCurrent = new Vector2(
                    _currentMouseState.Position.X,
                    _currentMouseState.Position.Y);
                var mousePrevious = new Vector2(
                    _previousMouseState.Position.X,
                    _previousMouseState.Position.Y);
                // Any movement of one unit or more between two frames, as measured by
                // Global.ApproxDist, exits.
                if (Global.ApproxDist(mouseCurrent, mousePrevious) >= 1)
                {
                    this.Exit();
                }
            }
        }
    }
}
