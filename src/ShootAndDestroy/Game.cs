/*
 * Runs the player's side of an arena round: it builds the camera rig, the hand viewport and the
 * four weapons, spawns and restarts bot waves, resolves bot gunfire against the player, and plays
 * out the player's physical collapse on death. Each frame, Tick moves the rig, animates the body,
 * updates bots, corpses, debris, network and round state, then copies the main camera onto the
 * hand camera and clears input. Damage flows from FireShot into TakeDamage, which on death zeroes
 * TimeSinceDeath and seeds ResetRagdoll. AnimateBody replays that state, and Tick restarts play once
 * TimeSinceDeath passes 4.2 s. Dead bots and corpses share the push-back and bleeding logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Avatars;
using Engine;
using Godot;

namespace ShootAndDestroy
{
    /// <summary>
    /// Core gameplay controller. Owns the world, the player, weapons, bots, effects and the round loop.
    /// </summary>
    public sealed partial class Game : Node3D
    {
        /// <summary>
        /// Built in the constructor from the mode and bot count. It supplies the arena bounds, the
        /// spawn offset, ray casts, line-of-sight tests and ground heights used throughout.
        /// </summary>
        public readonly World Level;
        public readonly Effects VisualEffects;
        public Godot.SubViewport MainViewport;
        public int WeaponIndex;
        public HUD Hud;
        public bool IsFrozen;
        public float ElapsedTime;
        /// <summary>
        /// Root of the rig. Tick moves it to PlayerPosition and yaws it by Yaw + ViewKick.X, so
        /// every node below it works in the player's turned frame.
        /// </summary>
        public readonly Node3D CameraRoot = new Node3D { Name = "PlayerBody" };
        /// <summary>
        /// Parent of the main camera. AnimateBody moves and rotates it to tip the view over during
        /// the death fall, and EyePos reads its global position.
        /// </summary>
        public readonly Node3D BodyRoot = new Node3D { Name = "Pitch" };
        public readonly Camera3D Camera = new Camera3D { Name = "Camera" };
        /// <summary>
        /// Copies Camera's transform and FOV at the end of each Tick. Only the hands and weapon
        /// draw through it inside the viewport given to SetupViewport.
        /// </summary>
        public readonly Camera3D ViewCamera = new Camera3D { Name = "HandCamera" };
        public readonly Node3D WeaponRoot = new Node3D { Name = "Hand" };
        public readonly InputState Input = new InputState();
        public readonly List<Weapon> Weapons = new List<Weapon>();
        public readonly List<Target> Targets = new List<Target>();
        private readonly SpotLight3D Flashlight = new SpotLight3D();
        public Bounds Stats = new Bounds();
        public bool HasCustomOrigin;
        public bool IsPlaying;
        public bool IsAlive = true;
        public float RoundTimer;
        public (float, float, float, float) ArenaBounds = (-30f, 30f, -86f, 38f);
        public readonly List<Humanoid> Enemies = new List<Humanoid>();
        public RoundState CurrentRound = RoundState.Intermission;

        /// <summary>
        /// Seconds since it was last zeroed, which happens on death and on the in-place reset. Tick
        /// adds dt to it, AnimateBody uses it to time the sink, roll and camera jitter, and after
        /// 4.2 s the round restarts.
        /// </summary>
        public float TimeSinceDeath;
        public float DamageFlash;
        /// <summary>
        /// Set to ElapsedTime by every hit in TakeDamage, so it records when the player was last
        /// damaged.
        /// </summary>
        public float RoundTime = -100f;
        /// <summary>
        /// BeginRound sets this to the number of bots actually spawned, not to a kill tally.
        /// UpdateRound treats zero as a failed spawn when bots are enabled.
        /// </summary>
        public int Kills;
        public int BotIdCounter;
        public readonly List<Humanoid> Corpses = new List<Humanoid>();
        /// <summary>
        /// TakeDamage appends one entry per hit: an angle built from the horizontal hit direction,
        /// paired with 1.4. BeginRound clears the list.
        /// </summary>
        public readonly List<(float, float)> BotSightings = new List<(float, float)>();
        /// <summary>
        /// Caps both the corpse list in TrimCorpses and the bot count that BeginRound tries to
        /// spawn.
        /// </summary>
        public const int MaxCorpses = 16;
        private float LowHealthBreathTimer;
        private float ShakeDuration;
        private float ShakeTimer;
        /// <summary>
        /// Counts bot shots: FireShot increments it once per shot that isn't skipped for a stunned
        /// bot.
        /// </summary>
        public int BotShotCount;

        public Godot.Vector3 PlayerPosition, PlayerVelocity;
        public float Yaw;
        public bool IsCrouched;
        private float Crouch;
        private float SlideTimer;
        private float SlideCooldown;
        private float SlideStartSpeed;
        private float SlideBlend;
        private Godot.Vector3 SlideDirection;
        public bool IsExhausted;
        public float BreathIntensity;
        private float StaminaRegenDelay;
        public bool IsSprinting;

        private bool IsSprintRequested, IsAimToggled, IsCrouchToggled;
        public float AimAmount;
        private Godot.Vector2 ViewKick;
        private float FireIntervalTimer;
        public float ReloadTimer;
        private float WeaponDrawTimer;
        private float BoltCycleTimer;
        private float SpreadBloom;
        private float FootstepDistance;
        private float BobPhase3;
        private float BobAmount;
        private Godot.Vector2 LookSway;
        private float KickBack;
        private float RecoilZSpeed;
        private float RecoilPitch;
        private float RecoilPitchSpeed;
        private float SprintBlend;
        private float BreathSoundTimer;
        private float LastShotTime = -10f;
        private float PistolSlideOffset;
        private float LandingDip;
        public float CurrentSpread;
        private float StrafeTilt;
        /// <summary>
        /// Raised by hits, near misses and hard landings of the collapsing body, each time up to
        /// its own ceiling (1.2, 1.6 or 1.8). BeginRound zeroes it.
        /// </summary>
        private float CameraShake;
        private bool IsFlashlightOn;
        private float TargetRespawnTimer;
        private Godot.Vector3 LastClearPosition;
        private float StuckTime;
        /// <summary>
        /// TakeDamage clamps it to 0 when it drops to or below 0 and marks the player dead.
        /// BeginRound and the tutorial reset restore it to 100.
        /// </summary>
        public float Health = 100f;
        /// <summary>
        /// Raised to at least 120 when a round restarts after death; left untouched on a normal
        /// round start.
        /// </summary>
        public int Ammo2 = 999;
        public const int RoundsPerStage = 3;
        public bool IsStageCleared;
        private readonly List<(float, System.Action)> DelayedActions = new List<(float, System.Action)>();
        public System.Action OnRoundWon;
        private float IdleTimer;
        public int BonusBots;
        private readonly List<Godot.OmniLight3D> FlickerLights = new List<Godot.OmniLight3D>();
        private int[] FlickerLightSpawnIndices = new int[4];
        public float ReinforcementTimer;
        private float LightTimer;
        private Godot.SubViewport ScopeViewport;
        private Godot.Camera3D DroneCamera;
        private readonly Godot.Node3D DroneModel = new Godot.Node3D { Name = "MeshDecoyParts" };
        private Godot.Node3D DroneNode;
        private readonly List<Godot.Node3D> DroneParts = new List<Godot.Node3D>();
        private bool IsDroneActive;
        private float DroneYaw;
        private float DroneBatteryCharge = 1f;
        private readonly Dictionary<int, float> SpottedTimeBySeed = new Dictionary<int, float>();
        private float ActionProgress = -1f, Pitch, DroneScanTimer;
        private Godot.Vector3 DroneVelocity;
        private int DroneFrameCount;
        private bool thirdPerson;
        private float ActionDuration;
        private int InspectCuesPlayed;
        private float FireCooldown = -1f;
        private Godot.Quaternion? SavedRotation;
        private bool ReceiverCopyDropped;
        public Tool ActiveTool;
        private readonly Godot.Node3D HolsteredTool = new Godot.Node3D();
        private Tool HolsteredToolKind;
        private float ShootDelay;
        private float KnifeTimer = -1f;
        private bool GrenadeThrown, KnifeStrikeResolved;
        public bool IsInventoryOpen;
        private int GrenadesThrown;
        public int GrenadeCount;
        public bool HasThermal, DroneReady;
        public readonly List<PickupItem> Pickups = new List<PickupItem>();
        public readonly List<Bullet> Debris = new List<Bullet>();
        private readonly Godot.Node3D DroneModelParent = new Godot.Node3D { Name = "HandDecoyParts" };
        private readonly Godot.Node3D KnifeModel = new Godot.Node3D(), GrenadeModel = new Godot.Node3D(), ThermalModel = new Godot.Node3D();
        public string HintText = "";

        public readonly List<Keyframe> Hazards = new List<Keyframe>();
        private Godot.Vector3 LastAimPoint = new Godot.Vector3(0, 0, -1);
        private int LastWeaponIndex = -1;
        private WeaponID CurrentWeapon = (WeaponID)(-1);

        private Godot.Node3D EffectsRoot;
        public readonly List<NodeRecord> Debris2 = new List<NodeRecord>();
        public readonly Dictionary<int, NetworkPeer> Players = new Dictionary<int, NetworkPeer>();
        private Godot.SubViewport ThermalViewport;
        private ThermalScreen Thermal;
        public System.Action OnRoundCleared;
        public bool IsSpectating;
        private int TutorialStep;
        private float TutorialStepTimer;
        private Godot.Vector3 SpawnPoint;
        private float RecordingTime, RecordInterval, SkinFirePulse;
        public Humanoid PlayerActor;
        public bool IsTutorial;
        private float TrainingSpawnTimer, TitleOrbitAngle;
        private Godot.Camera3D Scope;
        public Session Match;
        private float NetworkSendTimer;

        public Game(MaterialTextures mode, int botCount = 1)
        {
            Name = "Game";
            // The world must exist before Effects, which takes it, and before ArenaBounds and
            // PlayerPosition are read from it below.
            Level = new World(mode, botCount);
            AddChild(Level);
            VisualEffects = new Effects(Level, mode);
            AddChild(VisualEffects);

            ArenaBounds = Level.Bounds;
            PlayerPosition = Level.Offset;
            LastClearPosition = PlayerPosition;   // avoid a lerp streak from the origin on the first frame
            // Builds the chain CameraRoot → BodyRoot → Camera. The death animation moves BodyRoot,
            // so the camera follows the falling body without changing the yaw held by CameraRoot.
            AddChild(CameraRoot);
            CameraRoot.AddChild(BodyRoot);
            BodyRoot.AddChild(Camera);
            Camera.Near = 0.03f;
            Camera.Far = 3000f;
            Camera.KeepAspect = Camera3D.KeepAspectEnum.Width;
            Camera.CullMask = 0xFFFFDu;   // everything except the hand layer
            Camera.Current = true;
            // The flashlight hangs off the camera slightly right and below the eye and starts dark
            // and hidden (energy 0, not visible).
            Flashlight.SpotAngle = 24f;
            Flashlight.SpotRange = 45f;
            Flashlight.LightEnergy = 0f;
            Flashlight.Visible = false;
            Flashlight.ShadowEnabled = true;
            Flashlight.Position = Vec3(0.15f, -0.1f, 0f);
            Camera.AddChild(Flashlight);

            // One weapon per preset index 0–3, all parented under WeaponRoot. Only index 0 starts
            // visible; WeaponRoot itself is attached to the hand camera later in SetupViewport.
            for (int i = 0; i < 4; i++)
            {
                Weapon w = new Weapon(WeaponStats.Presets[i], true) { Visible = i == 0 };
                WeaponRoot.AddChild(w);
                Weapons.Add(w);
            }
            BuildViewModel();

            AvatarAppearance.ApplyAppearance();
            SpawnViewModel();
            ApplySkins();
        }

        /// <summary>Renders the hands and the weapon through their own camera inside the given viewport.</summary>
        public void SetupViewport(Godot.SubViewport viewport)
        {
            MainViewport = viewport;
            ViewCamera.Near = 0.01f;
            ViewCamera.Far = 20f;
            ViewCamera.KeepAspect = Camera3D.KeepAspectEnum.Width;
            // Only render layer bit 1, which is the bit the main camera's mask leaves out, so the
            // hands never appear in the world view and the world never appears here.
            ViewCamera.CullMask = 1u << 1;
            // A shallow duplicate, so the overrides below change only the hand camera's copy and
            // not the world's environment.
            Godot.Environment env = (Godot.Environment)Level.Environment.Environment.Duplicate(false);
            // A transparent clear colour with fog, SSAO, glow and SSR off leaves only the hands
            // and weapon drawn, over an empty background.
            env.BackgroundMode = Godot.Environment.BGMode.ClearColor;
            env.BackgroundColor = new Godot.Color(0f, 0f, 0f, 0f);
            env.FogEnabled = false;
            env.SsaoEnabled = false;
            env.GlowEnabled = false;
            env.SsrEnabled = false;
            ViewCamera.Environment = env;
            viewport.AddChild(ViewCamera);
            ViewCamera.Current = true;
            // Parenting WeaponRoot to the hand camera keeps the weapon fixed in view space, while
            // Tick copies the main camera's transform onto this camera each frame.
            ViewCamera.AddChild(WeaponRoot);
        }

        /// <summary>
        /// Copies sky, ambient energy, exposure, contrast and saturation from the world environment
        /// onto the hand camera's copy, so lighting changes made after SetupViewport reach the
        /// hands as well.
        /// </summary>
        public void SyncEnvironment()
        {
            if (MainViewport == null) return;
            Godot.Environment src = Level.Environment.Environment;
            Godot.Environment dst = ViewCamera.Environment;
            dst.Sky = src.Sky;
            dst.AmbientLightEnergy = src.AmbientLightEnergy;
            dst.TonemapExposure = src.TonemapExposure;
            dst.AdjustmentContrast = src.AdjustmentContrast;
            dst.AdjustmentSaturation = src.AdjustmentSaturation;
        }

        /// <summary>
        /// During the death fall this follows BodyRoot, so it reports the tipped-over eye and not a
        /// standing eye height.
        /// </summary>
        public Godot.Vector3 EyePos => BodyRoot.GlobalPosition;
        public int EnemiesLeft => Enemies.Count(agent => agent.IsAlive);

    }

    public sealed partial class Game
    {
        /// <summary>
        /// Sets HasCustomOrigin, without which UpdateRound never advances rounds. A fresh Stats
        /// resets the stage counter before a normal round start.
        /// </summary>
        public void Restart()
        {
            HasCustomOrigin = true;
            Stats = new Bounds();
            BeginRound(false);
        }

        /// <summary>
        /// afterDeath keeps the recording and tops Ammo2 up to 120. A normal start clears the
        /// recording instead. Living bots are destroyed, while dead ones move to Corpses so their
        /// ragdolls and blood stay.
        /// </summary>
        public void BeginRound(bool afterDeath = false)
        {
            RecallDrone();
            ResetEnemies();
            if (!afterDeath) ClearRecording();
            foreach (var agent in Enemies)
            {
                if (agent.IsAlive)
                    agent.Destroy();
                else
                    Corpses.Add(agent);
            }
            Enemies.Clear();
            TrimCorpses();

            PlayerPosition = Level.Offset;
            PlayerVelocity = Godot.Vector3.Zero;
            Yaw = 0f;
            ViewPitch = -0.02f;
            Health = 100f;
            IsAlive = true;
            TimeSinceDeath = 0f;
            DamageFlash = 0f;
            CameraShake = 0f;
            BotSightings.Clear();
            WeaponRoot.Visible = true;
            // Every weapon gets a full magazine and an empty reserve at each round start.
            foreach (var w in Weapons) { w.AmmoLoaded = w.Data.MagazineSize; w.ReserveAmmo = 0; }
            CurrentRound = RoundState.Active;
            ArenaBounds = Level.Bounds;
            ReloadTimer = 0f;
            BoltCycleTimer = 0f;
            StaminaLevel = 1f;
            IsExhausted = false;
            ActiveTool = Tool.Gun;
            FireCooldown = -1f;
            if (afterDeath) Ammo2 = Math.Max(Ammo2, 120);

            if (Level.IsActive)
                SpawnPickups();

            var settings = GameSettings.Instance;
            // With bots disabled the method returns here, so BonusBots, ReinforcementTimer and the banner are
            // only set when bots are enabled.
            if (!settings.BotsEnabled)
            {
                Kills = 0;
                return;
            }
            else
            {
                // The target grows by two bots per stage and is kept between 1 and MaxCorpses.
                // Example: BotCount 3 at Scale 4 gives 3 + 3·2 = 9 attempts. A failed TrySpawnBot
                // only lowers the spawned count.
                int botTarget = Math.Min(MaxCorpses, Math.Max(1, settings.BotCount + (Stats.Sector - 1) * 2));
                int spawned = 0;
                for (int i = 0; i < botTarget; i++) if (TrySpawnBot()) spawned++;
                Kills = spawned;
            }
            BonusBots = Level.IsActive ? 1 + Stats.Sector : 0;
            ReinforcementTimer = MathHelper.RandomRange(30f, 45f);
            // The banner text depends on whether the round restarted after a death.
            Hud?.ShowBanner(afterDeath ? AppHost.StringTable.bs() + Stats.Sector.ToString() : AppHost.StringTable.bS() + Stats.Sector.ToString(),
                   AppHost.StringTable.bT() + Kills.ToString() + AppHost.StringTable.bt());
        }

        /// <summary>
        /// Removes the oldest corpses first until at most MaxCorpses remain, destroying their
        /// nodes.
        /// </summary>
        private void TrimCorpses()
        {
            while (Corpses.Count > MaxCorpses) { Corpses[0].Destroy(); Corpses.RemoveAt(0); }
        }

        /// <summary>
        /// Rejection sampling with up to 120 tries. A spot is rejected if it is within 28 m of the
        /// spawn offset horizontally, overlaps a blocking box, or is within 2.2 m of another bot.
        /// For the first 70 tries it is also rejected if it is visible from 1.5 m above the spawn,
        /// so hidden spots are preferred but not required. Returns false only after every try
        /// fails.
        /// </summary>
        public bool TrySpawnBot()
        {
            // In an active level, placement is left to TrySpawnEnemy and the sampling below is
            // skipped.
            if (Level.IsActive) return TrySpawnEnemy(false);
            var st = GameSettings.Instance;
            Godot.Vector3 pc = Level.Offset + Vec3(0f, 1.5f, 0f);
            for (int i = 0; i < 120; i++)
            {
                float x = MathHelper.RandomRange(-29f, 29f), z = MathHelper.RandomRange(-84f, 36f);
                var p = Vec3(x, 0.012f, z);
                if ((Vec3(x, 0f, z) - Vec3(Level.Offset.X, 0f, Level.Offset.Z)).Length() < 28f) continue;
                if (Level.FirstBlockingBox(Vec3(x, 0f, z), 0.6f, 1.8f, 0.45f, 0f) != null) continue;
                if (Enemies.Any(o => MathHelper.Hypot(o.GroundPosition.X - p.X, o.GroundPosition.Z - p.Z) < 2.2f)) continue;
                if (i < 70 && Level.IsClearLineOfSight(pc, p + Vec3(0f, 1.4f, 0f))) continue;
                var bot = new Humanoid(BotIdCounter++, p, ElapsedTime, (float)st.BotHealth, true);
                bot.Build();
                bot.Heading = MathHelper.RandomRange(0f, 6.28f);
                bot.Root.Rotation = Vec3(0f, bot.Heading, 0f);
                AddChild(bot.Root);
                Enemies.Add(bot);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Prunes removed bots first, then steps the round state. Tutorial mode only runs training
        /// spawns while alive, a running Match or the step-by-step tutorial skips round logic
        /// entirely, and nothing advances before Restart or while the player is dead.
        /// </summary>
        private void UpdateRound(float dt)
        {
            var setting = GameSettings.Instance;
            Enemies.RemoveAll(agent => agent.IsDisposed);

            if (IsTutorial)
            {
                if (IsAlive) UpdateTrainingSpawns(dt);
                return;
            }
            if (Match != null || IsSpectating) return;

            if (!HasCustomOrigin || !IsAlive) return;

            switch (CurrentRound)
            {
                case RoundState.Active:
                    // The round is cleared only when at least one bot was spawned, none is alive,
                    // and TickReinforcements does not ask to keep the round open.
                    bool keepActive = TickReinforcements(dt);
                    if (Kills > 0 && !Enemies.Any(u => u.IsAlive) && !keepActive)
                    {
                        Stats.Sector++;
                        CurrentRound = RoundState.Cleared;
                        RoundTimer = 4.5f;
                        // Tested after the increment, so a Scale that becomes 4, 7, 10 … gives
                        // (Scale − 1) % 3 == 0 and a boss round, but only in an active level. Boss
                        // rounds also hold the banner for 6 s instead of 4.5 s.
                        IsStageCleared = Level.IsActive && (Stats.Sector - 1) % 3 == 0;
                        if (IsStageCleared)
                        {
                            RoundTimer = 6f;
                            Hud?.ShowBanner(AppHost.StringTable.bU() + Level.Stage.ToString() + AppHost.StringTable.bu(),
                                   AppHost.StringTable.bV() + World.DefaultNames[Level.Stage % 3]);
                        }
                        else
                        {
                            Hud?.ShowBanner(AppHost.StringTable.bS() + (Stats.Sector - 1).ToString() + AppHost.StringTable.bv(),
                                   OnRoundCleared != null ? AppHost.StringTable.bw() : AppHost.StringTable.bW());
                        }
                    }
                    if (Kills == 0 && setting.BotsEnabled) BeginRound(false);
                    break;
                // After the countdown, a boss round with an OnRoundWon handler hands off to it,
                // otherwise an OnRoundCleared handler takes over. Both park the state in
                // Intermission; with neither handler the next round starts at once.
                case RoundState.Cleared:
                    RoundTimer -= dt;
                    if (RoundTimer <= 0f)
                    {
                        if (IsStageCleared && OnRoundWon != null)
                        {
                            IsStageCleared = false;
                            CurrentRound = RoundState.Intermission;
                            OnRoundWon();
                        }
                        else if (OnRoundCleared != null)
                        {
                            CurrentRound = RoundState.Intermission;
                            OnRoundCleared();
                        }
                        else
                            BeginRound(false);
                    }
                    break;
            }
        }
    }

    public sealed partial class Game
    {
        /// <summary>
        /// Resolves one bot shot against the player analytically instead of with a physics ray. It
        /// aims, adds cone spread, tests the closest approach to a vertical segment standing in for
        /// the player's body, and only falls back to a level raycast for impact effects and the
        /// near-miss whiz.
        /// </summary>
        public void FireShot(Humanoid bot, Weapon weapon)
        {
            if (bot.IsStunned) return;
            BotShotCount++;
            var setting = GameSettings.Instance;
            // The difficulty is clamped to 0–3 because it indexes the four-entry tables below.
            int difficulty = Math.Clamp(setting.BotDifficulty, 0, 3);
            Godot.Vector3 muzzle = weapon.MuzzleWorld;
            float aimHeight = IsCrouched ? 1.05f : 1.6f;
            bool aimAtBody = MathHelper.Chance(new float[] { 0.04f, 0.09f, 0.16f, 0.24f }[difficulty]);
            // With a small chance that rises with difficulty, the shot aims at aimHeight.
            // Otherwise it aims 0.3–0.55 m lower.
            Godot.Vector3 aimAt = PlayerPosition + Vec3(0f, aimAtBody ? aimHeight : aimHeight - MathHelper.RandomRange(0.3f, 0.55f), 0f);
            Godot.Vector3 dir = (aimAt - muzzle).Normalized();

            float moveSpeed = MathHelper.Hypot(PlayerVelocity.X, PlayerVelocity.Z);
            // The cone half-angle is in degrees. Example: difficulty 2 (1.7°), an unlocked bot, a
            // standing player and Alertness 2 give 1.7 · 1 · 1 · max(0.45, 1.0) = 1.7°. Moving at
            // 3.5 m/s doubles it.
            float spread = new float[] { 4.2f, 2.8f, 1.7f, 1.0f }[difficulty]
                         * (bot.IsLocked ? 1.7f : 1f) * (1f + moveSpeed / 3.5f)
                         * Math.Max(0.45f, 1.7f - bot.Alertness * 0.35f)
                         * (IsCrouched ? 1.15f : 1f);
            // The helper axis switches to X when the shot is almost vertical, so the cross product
            // never collapses to zero.
            Godot.Vector3 side = Math.Abs(dir.Y) < 0.95f ? Vec3(0, 1, 0) : Vec3(1, 0, 0);
            Godot.Vector3 right = dir.Cross(side).Normalized();
            Godot.Vector3 upv = right.Cross(dir);
            // The square root of a uniform sample spreads hits evenly over the cone's disc instead
            // of bunching them at the centre.
            float angle = spread * MathF.Sqrt(MathHelper.RandomUnit()) * (float)Math.PI / 180f;
            float phi = MathHelper.RandomRange(0f, (float)(Math.PI * 2));
            dir = (dir + right * MathF.Tan(angle * MathF.Cos(phi)) + upv * MathF.Tan(angle * MathF.Sin(phi))).Normalized();

            weapon.ShowMuzzleFlash();
            float dist = (muzzle - CameraPos).Length();
            // Volume falls off as 16/distance within 0.12–0.85. Example: a bot 32 m away plays at
            // 0.5.
            AudioSystem.Instance?.PlayClip(weapon.Data.ModelPath, Bus.Gun, MathHelper.Clamp(16f / MathF.Max(dist, 1f), 0.12f, 0.85f));

            // The player is modelled as a segment from 0.1 m above the feet, 1.72 m tall (1.15 m
            // while jumping). The lines below solve for the segment parameter t closest to the
            // shot ray, clamped to the segment's ends.
            Godot.Vector3 origin = PlayerPosition + Vec3(0f, 0.1f, 0f);
            Godot.Vector3 ep = Vec3(0f, IsCrouched ? 1.15f : 1.72f, 0f);
            float a_dd = dir.Dot(ep), dd = ep.Dot(ep);
            Godot.Vector3 ao = muzzle - origin;
            float dao = dir.Dot(ao), doo = ep.Dot(ao);
            float denom = dd - a_dd * a_dd;
            float t = denom > 1e-6f ? (doo - a_dd * dao) / denom : 0f;
            t = MathHelper.Clamp(t, 0f, 1f);
            // The distance along the ray to the closest approach, floored at 0 so points behind
            // the muzzle are not used.
            float wallDist = MathF.Max(0f, (origin + ep * t - muzzle).Dot(dir));
            Godot.Vector3 hitPoint = muzzle + dir * wallDist;
            Godot.Vector3 closest = origin + ep * t;

            // A hit needs the ray to pass within 0.26 m of the body segment with no level geometry
            // in between.
            if ((hitPoint - closest).Length() < 0.26f && Level.IsClearLineOfSight(muzzle, hitPoint))
            {
                // The point counts as a headshot if it lies above 1.48 m (0.98 m while jumping).
                // Example: a headshot at difficulty 3 with PlayerDamage 1 deals 72 · 1.3 = 93.6,
                // and a locked bot deals a quarter of that.
                bool head = (closest.Y - PlayerPosition.Y) > (IsCrouched ? 0.98f : 1.48f);
                float dmg = (head ? 72f : MathHelper.RandomRange(17f, 27f)) * new float[] { 0.45f, 0.65f, 0.9f, 1.3f }[difficulty]
                          * (float)setting.PlayerDamage * (bot.IsLocked ? 0.25f : 1f);
                TakeDamage(dmg, muzzle, head);
                return;
            }

            var hit = Level.Raycast(muzzle, muzzle + dir * 160f, false);
            if (hit != null)
            {
                var h = hit.Value;
                float hd = (h.Position - PlayerPosition).Length();
                // Surface impacts are only shown and heard within 14 m of the player.
                if (hd < 14f)
                {
                    VisualEffects.SpawnSurfaceImpact(h.Position, h.Direction, h.Kind, dir);
                    AudioSystem.Instance?.PlayClip(AppHost.StringTable.O(), Bus.Hit, MathHelper.Clamp(5f / MathF.Max(hd, 0.5f), 0.15f, 0.8f));
                }
                // If the wall is closer than the near-pass point, the bullet stops there and no
                // whiz is played.
                if (wallDist > (h.Position - muzzle).Length()) return;
            }

            float d = (hitPoint - (PlayerPosition + Vec3(0f, aimHeight, 0f))).Length();
            // A near miss within 3 m of the aim point that has travelled more than 2 m plays the
            // whiz, louder the closer it passes, and adds 0.12 to CameraShake.
            if (d < 3f && wallDist > 2f)
            {
                AudioSystem.Instance?.PlayClip(AppHost.StringTable.Q(), Bus.Hit, MathHelper.Clamp(1.2f - d / 3f, 0.25f, 1f) * 0.6f);
                CameraShake = MathF.Min(1.2f, CameraShake + 0.12f);
            }
        }

        /// <summary>
        /// Ignored once dead. Each hit stamps RoundTime, raises DamageFlash by amount/45 + 0.25
        /// (capped at 1; 20 damage adds about 0.69), raises CameraShake, and kicks ViewKick as a
        /// view punch.
        /// </summary>
        public void TakeDamage(float amount, Godot.Vector3 source, bool headshot)
        {
            if (!IsAlive) return;
            Health -= amount;
            RoundTime = ElapsedTime;
            DamageFlash = MathF.Min(1f, DamageFlash + amount / 45f + 0.25f);
            CameraShake = MathF.Min(1.6f, CameraShake + amount / 28f);
            ViewKick.Y += MathHelper.RandomRange(0.004f, 0.018f);
            ViewKick.X += MathHelper.RandomRange(-0.015f, 0.015f);
            Godot.Vector3 from = source - PlayerPosition;
            // Skipped when the source is almost directly above or below, because normalising a
            // near-zero horizontal vector is not meaningful.
            if (MathHelper.Hypot(from.X, from.Z) > 0.01f) LastAimPoint = Vec3(-from.X, 0f, -from.Z).Normalized();
            BotSightings.Add((MathF.Atan2(-from.X, -from.Z), 1.4f));
            AudioSystem.Instance?.PlayClip(AppHost.StringTable.l(), Bus.Hit, 1f);
            if (Health <= 0f)
            {
                Health = 0f;
                IsAlive = false;
                TimeSinceDeath = 0f;   // restart the crumple timer: 4.2 s of "drop" pose before the round resets
                RecallDrone();
                // Randomly ±1 on each death.
                ShakeDuration = MathHelper.Chance(0.5f) ? 1 : -1;
                // Incremented once per death.
                Stats.Deaths++;
                ResetRagdoll(source);
                AimAmount = 0f;
                AudioSystem.Instance?.PlayClip(AppHost.StringTable.n(), Bus.Hit, 0.9f);
                Hud?.ShowBanner(AppHost.StringTable.bX(), Match != null ? AppHost.StringTable.bY() : AppHost.StringTable.bx());
            }
        }

    }

    public sealed partial class Game
    {
        /// <summary>
        /// Seeds the death fall. The fall axis points horizontally away from the damage source,
        /// with a fallback along the yaw when the source coincides with the player. It is then
        /// rotated by −(Yaw + ViewKick.X) into CameraRoot's local frame, since Tick yaws that
        /// node by the same amount, and jittered by up to ±0.45 rad.
        /// </summary>
        private void ResetRagdoll(Godot.Vector3 source)
        {
            Godot.Vector3 d = PlayerPosition - source;
            d.Y = 0;
            if (d.Length() < 0.01f) d = Vec3(MathF.Sin(Yaw), 0f, MathF.Cos(Yaw));
            d = d.Normalized();

            Godot.Vector3 fallDir = new Godot.Quaternion(Godot.Vector3.Up, -(Yaw + ViewKick.X)) * d;
            RagdollAxis = (new Godot.Quaternion(Godot.Vector3.Up, MathHelper.RandomRange(-0.45f, 0.45f)) * fallDir).Normalized();
            // A small non-zero start angle is needed because the pendulum acceleration in
            // AnimateBody scales with sin(angle); starting at 0 the body would never begin to tip.
            RagdollAngle = 0.04f;
            RagdollAngularVelocity = MathHelper.RandomRange(0.6f, 1.6f);
            RagdollSinkFraction = MathHelper.Chance(0.5f) ? MathHelper.RandomRange(0.25f, 0.45f) : 0f;
            IsRagdollSettled = false;
            RagdollRoll = MathHelper.RandomRange(-0.9f, 0.9f);

            // Captures the current eye height as the fall radius, and the combined ViewPitch and
            // ViewKick.Y as the pitch the head keeps while falling.
            RagdollEyeHeight = BodyRoot.Position.Y;
            RagdollHeadPitch = ViewPitch + ViewKick.Y;
        }

        private bool IsRagdollSettled;              // torso has reached the ground
        private float RagdollAngle;         // current fall angle (rad from standing)
        private float RagdollAngularVelocity;        // angular velocity while falling
        private float RagdollSinkFraction;            // how far the body sinks while collapsing
        private float RagdollRoll;         // how much the body rolls onto its side
        private Godot.Vector3 RagdollAxis = new Godot.Vector3(0, 0, 1);   // horizontal fall direction
        private float RagdollHeadPitch;       // residual pitch (for head look)

        private float RagdollEyeHeight = 1.45f;     // body height captured at fall start

        public float ViewPitch = -0.03f;
        public bool IsGrounded = true;
        public float StaminaLevel = 1f;

        /// <summary>
        /// Simulates the body as a pendulum pivoting at the feet with radius r0. The angle
        /// accelerates by 9.8/(0.7·r0)·sin(angle) until the eye reaches the ground limit, where it
        /// bounces or settles. The result is then applied to BodyRoot's position and a composite of
        /// fall, roll, turn and pitch rotations.
        /// </summary>
        private void AnimateBody(float dt)
        {
            Camera.Position = Godot.Vector3.Zero;

            Godot.Vector3 up = Godot.Vector3.Up;
            // The sink is eased in over the first 0.35 s of TimeSinceDeath.
            float dropT = RagdollSinkFraction * MathHelper.SmoothStep(0f, 0.35f, TimeSinceDeath);
            float r0 = RagdollEyeHeight * (1f - dropT);
            // The angle at which the eye sits 0.17 m above the feet. Example: r0 = 1.45 gives
            // acos(0.117) ≈ 1.45 rad, about 83°. r0 is floored at 0.3 here so the ratio stays
            // below 1.
            float limit = MathF.Acos(MathHelper.Clamp(0.17f / MathF.Max(r0, 0.3f), -1f, 1f));

            if (!IsRagdollSettled)
            {
                RagdollAngularVelocity += (9.8f / MathF.Max(r0 * 0.7f, 0.4f)) * MathF.Sin(RagdollAngle) * dt;
                RagdollAngle += RagdollAngularVelocity * dt;
                Godot.Vector3 tip = PlayerPosition + (new Godot.Quaternion(up, Yaw + ViewKick.X))
                    * (up * (r0 * MathF.Cos(RagdollAngle)) + RagdollAxis * (r0 * MathF.Sin(RagdollAngle)));
                // If the eye point would pass through level geometry once past 0.3 rad, the step
                // is undone and the angular velocity reverses at 20 % strength, so the body rests
                // against walls.
                if (!Level.IsClearLineOfSight(PlayerPosition + up * 0.5f, tip) && RagdollAngle > 0.3f) { RagdollAngle -= RagdollAngularVelocity * dt; RagdollAngularVelocity = -RagdollAngularVelocity * 0.2f; }
                if (RagdollAngle >= limit)
                {
                    RagdollAngle = limit;
                    // Arriving faster than 0.6 rad/s bounces back at 28 % with a thump and a
                    // CameraShake jolt. Slower arrivals stop and set IsRagdollSettled, which ends the
                    // simulation for later frames.
                    if (MathF.Abs(RagdollAngularVelocity) > 0.6f) { RagdollAngularVelocity = -RagdollAngularVelocity * 0.28f; CameraShake = MathF.Min(1.8f, CameraShake + 0.9f);
                        AudioSystem.Instance?.PlayClip(AppHost.StringTable.n(), Bus.Hit, 0.8f); }
                    else { RagdollAngularVelocity = 0f; IsRagdollSettled = true; }
                }
            }

            float r = RagdollAngle;
            float dist = r0 * MathF.Cos(r);
            float height = r0 * MathF.Sin(r);
            // The eye sits r0·cos above the feet and r0·sin along the fall axis, matching qFall
            // below, which tips the up axis toward RagdollAxis by the same angle.
            BodyRoot.Position = up * dist + RagdollAxis * height;

            Godot.Vector3 fwd = up.Cross(RagdollAxis).Normalized();
            Godot.Quaternion qFall = new Godot.Quaternion(fwd, r);

            // Roll and turn ease in between 0.9 s and 2.1 s of TimeSinceDeath, after the fall has
            // normally landed.
            float rollT = MathHelper.SmoothStep(0f, 1f, (TimeSinceDeath - 0.9f) / 1.2f);
            Godot.Quaternion qRoll = new Godot.Quaternion((RagdollAxis + up * 0.2f).Normalized(), RagdollRoll * rollT);
            // The extra yaw turn of up to 0.9 rad, signed like the roll, is added only when the
            // fall axis is within about 72° of local −Z.
            bool fall_onto_spine = RagdollAxis.Dot(Vec3(0,0,-1)) > 0.3f;
            Godot.Quaternion qTurn = new Godot.Quaternion(up, fall_onto_spine ? 0.9f * rollT * (RagdollRoll >= 0 ? 1 : -1) : 0f);

            BodyRoot.Quaternion = qRoll * qFall * qTurn * new Godot.Quaternion(Vec3(1,0,0), RagdollHeadPitch * (1f - rollT * 0.5f));
            // Camera jitter fades linearly to zero over the first 1.5 s after death.
            float weaponPivotSpread = MathF.Max(0f, 1f - TimeSinceDeath / 1.5f);
            Camera.Rotation = Vec3(MathF.Sin(ElapsedTime * 23f) * 0.012f * weaponPivotSpread, 0f,
                             MathF.Sin(ElapsedTime * 17f) * 0.01f * weaponPivotSpread);
        }

        /// <summary>
        /// Order matters here. The rig is placed and the body animated before the bots, corpses,
        /// network and round update. The hand camera copies Camera only after every update has
        /// moved it, and input is reset last so this frame's input is seen by everything above.
        /// </summary>
        private void Tick(float dt)
        {
            TimeSinceDeath += dt;
            CameraRoot.Position = PlayerPosition;
            CameraRoot.Rotation = Vec3(0f, Yaw + ViewKick.X, 0f);
            AnimateBody(dt);
            // The weapon is shown only during the first 0.18 s of TimeSinceDeath.
            WeaponRoot.Visible = TimeSinceDeath < 0.18f;
            DamageFlash = Math.Max(DamageFlash, 0.55f);

            foreach (var agent in Enemies) agent.Update(dt, this);
            UpdateCorpses(dt);
            UpdateDebris(dt);
            SyncNetwork(dt);
            UpdateRound(dt);
            VisualEffects.Process(dt);
            ViewCamera.GlobalTransform = Camera.GlobalTransform;
            ViewCamera.Fov = Camera.Fov;
            Input.ResetFrame();

            // Once the collapse has played for 4.2 s: a Match respawns the player, tutorial and
            // spectating reset in place, and otherwise the round restarts with afterDeath set.
            if (TimeSinceDeath > 4.2f)
            {
                if (Match != null)
                {
                    Respawn();
                    return;
                }
                if (IsTutorial || IsSpectating) { PlayerPosition = Level.SpawnPoint; Health = 100f; IsAlive = true; TimeSinceDeath = 0f; WeaponRoot.Visible = true; }
                else BeginRound(true);
            }
        }
        /// <summary>
        /// Snaps the print to ground sampled from 0.25 m above. Standing in a blood pool refills
        /// strength to 1 without leaving a print. Otherwise each print decays strength by 0.84
        /// until it reaches 0.04. Example: from 1 this leaves 19 prints (0.84¹⁸ ≈ 0.044 is the last
        /// above the cut-off).
        /// </summary>
        private void PlaceDecal(Godot.Vector3 position, Godot.Vector3 direction, bool left, ref float strength)
        {
            float groundY = Level.GroundHeight(Vec3(position.X, position.Y + 0.25f, position.Z), 0.05f, 0.3f);
            Godot.Vector3 footprint = Vec3(position.X, groundY, position.Z);
            if (VisualEffects.HasBloodPoolAt(footprint)) { strength = 1f; return; }
            if (strength > 0.04f)
            {
                VisualEffects.SpawnBloodSmear(footprint, direction, left, strength);
                strength *= 0.84f;
            }
        }

        /// <summary>
        /// The forward vector is local −Z turned by Yaw. The walking direction is used only above
        /// 0.3 m/s, and IsLeftFootstep flips each call to alternate the feet 0.11 m either side of
        /// the centre.
        /// </summary>
        private void StepFootsteps()
        {
            Godot.Vector3 fwd = Vec3(-MathF.Sin(Yaw), 0, -MathF.Cos(Yaw));
            Godot.Vector3 right = Vec3(MathF.Cos(Yaw), 0, -MathF.Sin(Yaw));
            Godot.Vector3 velDir = MathHelper.Hypot(PlayerVelocity.X, PlayerVelocity.Z) > 0.3f ? Vec3(PlayerVelocity.X, 0, PlayerVelocity.Z).Normalized() : fwd;
            IsLeftFootstep = !IsLeftFootstep;
            PlaceDecal(PlayerPosition + right * (IsLeftFootstep ? -0.11f : 0.11f), velDir, IsLeftFootstep, ref FootprintBloodStrength);
        }

        private bool IsLeftFootstep;
        private float FootprintBloodStrength;

        /// <summary>
        /// Bob accumulates the distance walked above 0.25 m/s. Every 0.78 m a print is placed,
        /// IsFrozen alternates the foot side 0.1 m off the path, and Sway carries that bot's print
        /// strength.
        /// </summary>
        private void UpdateWalkers(float dt)
        {
            foreach (var agent in Enemies)
            {
                if (!agent.IsAlive) continue;
                float speed = MathHelper.Hypot(agent.Velocity.X, agent.Velocity.Z);
                if (speed <= 0.25f) continue;
                agent.Bob += speed * dt;
                if (agent.Bob > 0.78f)
                {
                    agent.Bob = 0f;
                    agent.IsFrozen = !agent.IsFrozen;
                    Godot.Vector3 vdir = Vec3(agent.Velocity.X, 0f, agent.Velocity.Z).Normalized();
                    Godot.Vector3 perp = Vec3(vdir.Z, 0, -vdir.X);
                    PlaceDecal(agent.GroundPosition + perp * (agent.IsFrozen ? 0.1f : -0.1f), vdir, agent.IsFrozen, ref agent.Sway);
                }
            }
        }
    }

    public sealed partial class Game
    {
        /// <summary>
        /// Collects everyone who can shove a ragdoll: the player (only while alive and IsGrounded)
        /// and every living bot. Then it runs bleeding and push-back for dead bots still in Enemies
        /// and for retained corpses alike.
        /// </summary>
        private void UpdateCorpses(float dt)
        {
            foreach (var agent in Corpses) agent.Update(dt, this);
            var walkers = new List<(Godot.Vector3, Godot.Vector3)>();
            if (IsAlive && IsGrounded) walkers.Add((PlayerPosition, PlayerVelocity));
            foreach (var agent in Enemies) if (agent.IsAlive) walkers.Add((agent.GroundPosition, agent.Velocity));
            foreach (var agent in Enemies) if (!agent.IsAlive) UpdateBotSight(agent, dt, walkers);
            foreach (var agent in Corpses) UpdateBotSight(agent, dt, walkers);
        }

        /// <summary>
        /// Bleeding runs even without a ragdoll. Walkers within 1.6 m horizontally of the ragdoll's
        /// first point push it. A push above 0.012 sprays blood at the nearest ragdoll point,
        /// scaled by push·18 up to 1.2, and restores DeathWeight to at least 0.5. Fatigue limits
        /// this to once every 0.3 s.
        /// </summary>
        private void UpdateBotSight(Humanoid bot, float dt, List<(Godot.Vector3, Godot.Vector3)> walkers)
        {
            UpdateBlood(bot, dt);
            Ragdoll ragdoll = bot.Corpse;
            if (ragdoll == null) return;
            Godot.Vector3 hi = ragdoll.Positions[0];
            bot.Fatigue -= dt;
            foreach (var (pos, vel) in walkers)
            {
                if (MathHelper.Hypot(pos.X - hi.X, pos.Z - hi.Z) >= 1.6f) continue;
                float push = ragdoll.ApplyPushBack(pos, 0.26f, 0.75f, vel);
                if (push > 0.012f && bot.Fatigue <= 0f)
                {
                    bot.Fatigue = 0.3f;
                    Godot.Vector3 spray = ragdoll.FindNearest(pos + Vec3(0f, 0.2f, 0f)).Item1;
                    VisualEffects.SpawnBloodSpray(spray, MathF.Min(1.2f, push * 18f));
                    bot.DeathWeight = MathF.Max(bot.DeathWeight, 0.5f);
                    float dist = (spray - CameraPos).Length();
                    AudioSystem.Instance?.PlayClip(AppHost.StringTable.l(), Bus.Hit, MathHelper.Clamp(0.6f / MathF.Max(dist, 0.5f), 0.05f, 0.35f));
                }
            }
        }

        /// <summary>
        /// DeathWeight decays with a 30 s time constant, so from 1 it falls below 0.02 after about
        /// 30·ln 50 ≈ 117 s and bleeding stops. Every 0.2 s, spawn points within 0.35 m of the
        /// ground add pool volume, shared across all spawn points.
        /// </summary>
        private void UpdateBlood(Humanoid bot, float dt)
        {
            if (!GameSettings.Instance.Blood || bot.DeathWeight <= 0.02f || bot.BloodSpawns.Count == 0) return;
            bot.DeathWeight *= MathF.Exp(-dt / 30f);
            float bloodScale = Effects.BloodScale;

            bot.Recoil -= dt;
            if (bot.Recoil <= 0f)
            {
                bot.Recoil = 0.2f;
                foreach (var (limb, local) in bot.BloodSpawns)
                {
                    var cur = limb.GlobalTransform * local;
                    float gy = Level.GroundHeight(Vec3(cur.X, cur.Y + 0.05f, cur.Z), 0.02f, 0.1f);
                    if (cur.Y - gy < 0.35f) VisualEffects.AddBloodPool(Vec3(cur.X, gy, cur.Z), 0.010f * bot.DeathWeight * bloodScale / bot.BloodSpawns.Count);
                }
            }

            // Drip interval: points higher than 0.3 m above ground, or any point on a bot without
            // a ragdoll, drip at 9·weight·scale per second, lower ones at 3. The rate is floored
            // at 0.25, so the interval never exceeds 4 s before its ×0.6–1.4 jitter. Example:
            // weight 1 at a high point gives about 0.11 s.
            bot.Aggression -= dt;
            if (bot.Aggression <= 0f)
            {
                var (limb, local) = bot.BloodSpawns[MathHelper.RandomInt(bot.BloodSpawns.Count)];
                var pos = limb.GlobalTransform * local;
                float gy = Level.GroundHeight(Vec3(pos.X, pos.Y + 0.05f, pos.Z), 0.02f, 0.1f);
                bool head = pos.Y - gy > 0.3f || bot.Corpse == null;
                float rate = (head ? 9f : 3f) * bot.DeathWeight * bloodScale;
                bot.Aggression = 1f / MathF.Max(rate, 0.25f) * MathHelper.RandomRange(0.6f, 1.4f);
                // High drips start with no vertical speed, while low ones get a small upward push.
                VisualEffects.SpawnBlood(pos, Vec3(MathHelper.RandomRange(-0.12f, 0.12f), head ? 0f : MathHelper.RandomRange(0.05f, 0.35f), MathHelper.RandomRange(-0.12f, 0.12f)), MathHelper.RandomRange(0.0028f, 0.006f));
            }
        }

        /// <summary>
        /// Plays a death sound scaled by 10/distance within 0.15–0.9. It then casts from 1 m above
        /// the chest to 3 m below it and leaves a scorch mark only if ground is found.
        /// </summary>
        public void OnBotKilled(Humanoid bot)
        {
            Godot.Vector3 c = bot.ChestWorld;
            float dist = (c - CameraPos).Length();
            AudioSystem.Instance?.PlayClip(AppHost.StringTable.n(), Bus.Hit, MathHelper.Clamp(10f / MathF.Max(dist, 1f), 0.15f, 0.9f));
            var g = Level.Raycast(c + new Godot.Vector3(0f, 1f, 0f), c - new Godot.Vector3(0f, 3f, 0f), false);
            if (g != null) VisualEffects.SpawnScorchMark(g.Value.Position, MathHelper.RandomRange(0.9f, 1.5f));
        }

        private static Godot.Vector3 Vec3(float x, float y, float z) => new Godot.Vector3(x, y, z);
    }
}
