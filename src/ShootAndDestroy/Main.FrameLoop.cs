/*
 * Drives the app's per-frame loop and a set of self-test routines that print their results through
 * GD.Print. _Process first polls a background load task, then either hands each frame to the
 * scripted bot run in UpdateGameplay or advances the current appState with a clamped time step.
 * The routines RunSaveRoundTrip, CheckLocalizedLayouts and RunStartupDiagnostics act on shared
 * state: the Settings2 static store, GameSettings.Instance and appState. They change that state
 * temporarily and set it back afterwards. Views are checked by adding them to hud2, removing them
 * and freeing them, so each one is built and enters the scene tree without staying on screen.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using App.Avatars;
using Connections;
using Engine;
using StringTable = AppHost.StringTable;

namespace ShootAndDestroy;

public partial class Main : Node3D
{
    /// <summary>
    /// Prints one line per check: signature checks, a disk round trip of the save, redeem codes, an
    /// edited save file, a save overwritten with fixed text, a catalog dump and, when an
    /// environment variable names an export directory, manifest checks. Each reload calls
    /// Settings2.ClearShared before reading Settings2.Shared, so the values printed come from a new
    /// instance and not from the one that was just changed.
    /// </summary>
    private void RunSaveRoundTrip()
    {
        // Both calls pass the same two hex-decoded StringTable values. Only the middle argument
        // differs: an empty array here and the single byte {1} on the next line. The printed pair
        // therefore shows how Verify treats the two inputs.
        bool emptyMessageValid = Ed25519Verifier.Verify(DecodeHex(StringTable.XL()), Array.Empty<byte>(), DecodeHex(StringTable.Xl()));
        bool alteredMessageValid = Ed25519Verifier.Verify(DecodeHex(StringTable.XL()), new byte[] { 1 }, DecodeHex(StringTable.Xl()));
        GD.Print(StringTable.XM(), emptyMessageValid, StringTable.Xm(), alteredMessageValid);

        string savePath = Settings2.FilePath;
        // Deletes the save file and a sibling file in the same directory, so the run starts with
        // neither on disk. The sibling's existence is printed again after the edited save is
        // loaded.
        foreach (string path in new[] { savePath, Path.Combine(Path.GetDirectoryName(savePath), StringTable.XN()) })
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        // InMemoryOnly is set to false so Save writes to disk, and the device store is replaced
        // with an empty MemoryPreferenceStore. It is set back to true once the save checks finish.
        Settings2.InMemoryOnly = false;
        Settings2.Device = new MemoryPreferenceStore();
        Settings2.ClearShared();
        Settings2 settings = Settings2.Shared;
        settings.AddCoins(1234);
        // Skin ids are the Level values of entry 5 in group 0 and entry 7 in group 1. This assumes
        // group 0 has at least six entries and group 1 at least eight.
        int firstSkin = CreatureCatalog.EntriesInGroup(0)[5].Level;
        int secondSkin = CreatureCatalog.EntriesInGroup(1)[7].Level;
        settings.AddSkin(firstSkin);
        settings.AddSkin(secondSkin);
        // 99999 does not come from the catalog. The Owned list printed after the reload shows what
        // AddSkin kept.
        settings.AddSkin(99999);
        settings.EquipSkin(firstSkin, 0);
        // Both skins are equipped to slot 0, so the second call targets the same slot as the
        // first.
        settings.EquipSkin(secondSkin, 0);
        settings.Save(true);

        Settings2.ClearShared();
        settings = Settings2.Shared;
        // C# evaluates arguments left to right. Both TrySpendCoins calls therefore run, 2000 first
        // and then 234, before the final Coins read, which shows the balance after both attempts.
        GD.Print(StringTable.Xn(), settings.Coins,
            StringTable.XO(), string.Join<int>(StringTable.dZ(), settings.Owned.OrderBy<int, int>(CallbackCache.bwl.A)),
            StringTable.Xo(), string.Join<int>(StringTable.dZ(), settings.Equipped),
            StringTable.XP(), settings.Suspended,
            StringTable.Xp(), settings.TrySpendCoins(2000),
            StringTable.XQ(), settings.TrySpendCoins(234),
            StringTable.wm(), settings.Coins);

        // The same code is redeemed twice on one instance. Printing both Item1 values compares a
        // first use with a repeat.
        var firstRedeem = settings.Redeem(StringTable.Xq());
        var secondRedeem = settings.Redeem(StringTable.Xq());
        GD.Print(StringTable.XR(), firstRedeem.Item1, StringTable.Xr(), secondRedeem.Item1);

        Settings2.ClearShared();
        settings = Settings2.Shared;
        int ownedBefore = settings.Owned.Count;
        int coinsBefore = settings.Coins;
        var choiceRedeem = settings.Redeem(StringTable.XS());
        var chosen = settings.ResolveChoice(true);
        Settings2.ClearShared();
        settings = Settings2.Shared;
        var repeatedRedeem = settings.Redeem(StringTable.Xs());
        GD.Print(StringTable.XT(), choiceRedeem.Item1,
            StringTable.Xt(), choiceRedeem.Item2,
            StringTable.XU(), chosen?.Item2?.PriceIndex ?? -1,
            StringTable.Xu(), settings.Owned.Count - ownedBefore,
            StringTable.XV(), settings.Coins == coinsBefore,
            StringTable.wj(), repeatedRedeem.Item1);

        // Rewrites the saved text by replacing one StringTable string with another, then reloads.
        // The print shows how the loader reacts to an edited file: Suspended, Coins, CaseId
        // length, the sibling file and a TryUnlock attempt.
        string alteredSave = File.ReadAllText(savePath).Replace(StringTable.Xv(), StringTable.XW());
        File.WriteAllText(savePath, alteredSave);
        Settings2.ClearShared();
        settings = Settings2.Shared;
        GD.Print(StringTable.Xw(), settings.Suspended,
            StringTable.wk(), settings.Coins,
            StringTable.XX(), settings.CaseId.Length,
            StringTable.Xx(), File.Exists(Path.Combine(Path.GetDirectoryName(savePath), StringTable.XN())),
            StringTable.XY(), settings.TryUnlock(StringTable.Xy()));

        // Built only to enter and leave hud2 once. Adding a node runs Godot's enter-tree and ready
        // callbacks, and QueueFree frees it at the end of the frame because it is no longer in the
        // tree.
        var suspendedView = new SuspendedView(CallbackCache.bwl.b, CallbackCache.bwl.C);
        hud2.AddChild(suspendedView);
        hud2.RemoveChild(suspendedView);
        suspendedView.QueueFree();

        string deviceValue = System.Environment.GetEnvironmentVariable(StringTable.XZ());
        string unlockCode = System.Environment.GetEnvironmentVariable(StringTable.Xz());
        // Runs only when both environment variables are non-empty. The device value is written
        // into the Device store before TryUnlock, and a reload afterwards prints whether the
        // result carried over.
        if (!string.IsNullOrEmpty(deviceValue) && !string.IsNullOrEmpty(unlockCode))
        {
            Settings2.Device.SetString(StringTable.xA(), deviceValue);
            GD.Print(StringTable.xa(), settings.TryUnlock(unlockCode), StringTable.XP(), settings.Suspended);
            Settings2.ClearShared();
            GD.Print(StringTable.xB(), Settings2.Shared.Suspended, StringTable.wk(), Settings2.Shared.Coins);
        }

        // Overwrites the save file with a fixed StringTable text and starts from a new empty
        // device store. The first load prints coins and Suspended, and also whether the file now
        // contains StringTable.xD.
        File.WriteAllText(savePath, StringTable.xb());
        Settings2.Device = new MemoryPreferenceStore();
        Settings2.ClearShared();
        GD.Print(StringTable.xC(), Settings2.Shared.Coins,
            StringTable.XP(), Settings2.Shared.Suspended,
            StringTable.xc(), File.ReadAllText(savePath).Contains(StringTable.xD()));
        // Loads a second time from whatever the first load left on disk, so the two lines can be
        // compared.
        Settings2.ClearShared();
        GD.Print(StringTable.xd(), Settings2.Shared.Coins, StringTable.XP(), Settings2.Shared.Suspended);
        Settings2.InMemoryOnly = true;

        IEnumerable<string> catalogLines = CreatureCatalog.All.Select<ShopItem2, string>(CallbackCache.bwl.a);
        // Writes one line per catalog entry, formatted by CallbackCache.bwl.a. Entries are joined
        // with StringTable.co and one more co is added at the end, so the last line is terminated
        // like the others.
        File.WriteAllText(ProjectSettings.GlobalizePath(StringTable.xE()), string.Join(StringTable.co(), catalogLines) + StringTable.co());
        GD.Print(StringTable.xe(), CreatureCatalog.All.Count,
            StringTable.xF(), CreatureCatalog.PickDailySelection(20000, 30).Count,
            StringTable.xf(), CreatureCatalog.All[0].Label,
            StringTable.XX(), CreatureCatalog.RollCreature().Level >= 0);

        string exportDir = System.Environment.GetEnvironmentVariable(StringTable.xG());
        // The manifest checks run only when the environment variable names an export directory.
        if (!string.IsNullOrEmpty(exportDir))
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The full manifest check is timed with a Stopwatch. Its bool and message are printed
            // with the elapsed milliseconds.
            var (valid, message) = IntegrityVerifier.VerifyManifest(exportDir);
            GD.Print(StringTable.xg(), valid, StringTable.xH(), message, StringTable.Wr(), watch.ElapsedMilliseconds);

            string tempDir = Path.Combine(Path.GetTempPath(), StringTable.xh());
            Directory.CreateDirectory(tempDir);
            string manifestPath = Path.Combine(tempDir, StringTable.EI());
            // Only the manifest is copied into the temp directory. The next check runs against a
            // directory that holds none of the files the manifest lists.
            File.Copy(Path.Combine(exportDir, StringTable.EI()), manifestPath, true);
            GD.Print(StringTable.xI(), IntegrityVerifier.VerifyManifest(tempDir).Item2);

            string manifest = File.ReadAllText(manifestPath);
            // The flipped character sits 23 characters after the first occurrence of
            // StringTable.xi. For example, a marker at index 10 gives flipAt 33, where a '0'
            // becomes '1' and any other character becomes '0'. When the marker is absent, IndexOf
            // returns -1 and index 22 is flipped. The manifest must be longer than flipAt, or the
            // indexing throws.
            int flipAt = manifest.IndexOf(StringTable.xi()) + 23;
            char flipped = manifest[flipAt] == '0' ? '1' : '0';
            File.WriteAllText(manifestPath, manifest.Substring(0, flipAt) + flipped + manifest.Substring(flipAt + 1));
            GD.Print(StringTable.xJ(), IntegrityVerifier.VerifyManifest(tempDir).Item2);

            File.Delete(manifestPath);
            // Directory.Delete without the recursive flag throws if the directory is not empty.
            // This relies on the manifest being the only file left in it.
            Directory.Delete(tempDir);
        }
    }

    /// <summary>
    /// Builds every listed view under languages 0, 1 and 2 and prints sample translations for each.
    /// Language and key bindings are put back afterwards.
    /// </summary>
    private void CheckLocalizedLayouts()
    {
        GameSettings settings = GameSettings.Instance;
        int previousLanguage = settings.Language;
        var previousKeys = new Dictionary<string, int>(settings.Keys);

        foreach (int language in new[] { 0, 1, 2 })
        {
            settings.Language = language;

            // The array is rebuilt inside the loop, so every view is constructed after Language
            // has been set for that pass.
            Control[] views =
            {
                new LanguagePickerView(CallbackCache.bwl.a),
                new WarningView(CallbackCache.bwl.A, CallbackCache.bwl.c),
                new NameSetupView(CallbackCache.bwl.A),
                new TitleView(CallbackCache.bwl.D, CallbackCache.bwl.d, CallbackCache.bwl.E, CallbackCache.bwl.e,
                    CallbackCache.bwl.F, CallbackCache.bwl.f, CallbackCache.bwl.G, CallbackCache.bwl.g),
                new MapSelectView(CallbackCache.bwl.B, CallbackCache.bwl.H),
                new PauseView(CallbackCache.bwl.h, CallbackCache.bwl.I, CallbackCache.bwl.i, CallbackCache.bwl.J, CallbackCache.bwl.j),
                new ControlsView(StringTable.sS(), CallbackCache.bwl.K),
                new ShopView(currentGame, CallbackCache.bwl.k, null),
                new StoreView(CallbackCache.bwl.L),
                new SkinsView(CallbackCache.bwl.l),
                new LockerView(CallbackCache.bwl.M),
                new CaseOpenView(new List<(ShopItem2, bool)>
                {
                    (CreatureCatalog.All[3], false),
                    (CreatureCatalog.All[200], true),
                }, CallbackCache.bwl.m),
            };
            foreach (Control view in views)
            {
                hud2.AddChild(view);
                hud2.RemoveChild(view);
                view.QueueFree();
            }

            var settingsView = new SettingsView(CallbackCache.bwl.A, CallbackCache.bwl.N);
            hud2.AddChild(settingsView);
            // The settings view stays in hud2 while tabs 0 to 6 are selected one after another.
            // Each tab is therefore built in the tree before the view is removed and freed.
            for (int tab = 0; tab < 7; tab++)
            {
                settingsView.SelectTab(tab);
            }
            hud2.RemoveChild(settingsView);
            settingsView.QueueFree();

            GD.Print(StringTable.xj(), language,
                StringTable.WX(), Translator.Translate(StringTable.mY()),
                StringTable.Wq(), Translator.Translate(StringTable.xK()),
                StringTable.xk(), Translator.TranslateWithArguments(StringTable.dG(), new object[] { 87.4f }),
                StringTable.xL(), Translator.TranslateWithArguments(StringTable.dg(), new object[] { 4, 1, 37.25, 50d }).Replace(StringTable.co(), StringTable.BU()));
        }

        settings.Language = previousLanguage;
        settings.Keys = previousKeys;
        GD.Print(StringTable.xl(), NameSetupView.SanitizeName(StringTable.xM()),
            StringTable.xm(), NameSetupView.SanitizeName(StringTable.xN()),
            StringTable.xn());
    }

    /// <summary>
    /// Runs the scripted bot fight, driven only by the frame counter and a fixed 1/60 step no
    /// matter how long the real frame took. At fixed frames it sends input, aims at enemies, hits
    /// the spawned Humanoid and prints its state. Frame 700 prints a summary and either quits or
    /// moves to the next stage. After that, only RunDiagnosticStep runs.
    /// </summary>
    private void UpdateGameplay()
    {
        counter++;
        float step = 1f / 60f;
        int fireKey = GameSettings.Instance.GetKeyBinding(GameAction.Fire);
        int forwardKey = GameSettings.Instance.GetKeyBinding(GameAction.Forward);
        int frame = counter;

        // Frame 1 spawns the test Humanoid 12 units along -Z and 0.008 below the level offset. It
        // calls its Build method, sets IsStunned and adds it to the scene and to Enemies, timing the
        // setup.
        if (frame == 1)
        {
            GD.Print(StringTable.xO(), currentGame.Targets.Count, StringTable.Wv(), currentGame.CameraRoot.GlobalPosition);
            Stopwatch watch = Stopwatch.StartNew();
            GD.Print(StringTable.xo(), currentGame.Level.IsActive,
                StringTable.xP(), currentGame.Level.StageName,
                StringTable.WS(), currentGame.Level.Boxes.Count,
                StringTable.WN(), currentGame.Level.Markers.Count,
                StringTable.Ws(), currentGame.Level.Blockers.Count,
                StringTable.Wt(), currentGame.Level.ItemSpawns.Count,
                StringTable.xp(), currentGame.Level.PathPoints.Count,
                StringTable.xQ(), currentGame.Level.Anchors.Count,
                StringTable.xq(), VehicleMeshBuilder.placedInstances.Count,
                StringTable.xR(), currentGame.Level.Bounds);
            configStore = new Humanoid(1, currentGame.Level.Offset + new Vector3(0f, -0.008f, -12f), currentGame.ElapsedTime, 100f, true);
            configStore.Build();
            configStore.IsStunned = true;
            currentGame.AddChild(configStore.Root);
            currentGame.Enemies.Add(configStore);
            GD.Print(StringTable.xr(), watch.ElapsedMilliseconds);
        }

        // Strictly after 700, so frame 700 still runs the summary below. From frame 701 on, no
        // scripted input is sent.
        if (frame > 700)
        {
            currentGame.ProcessFrame(step);
            RunDiagnosticStep(frame);
            return;
        }

        // configStore is advanced here only once currentGame.Enemies no longer contains it.
        if (configStore != null && !currentGame.Enemies.Contains(configStore))
        {
            configStore.Update(step, currentGame);
        }

        // Prints a status line every 100 frames. The counts come from predicates in CallbackCache,
        // whose logic is not part of this method.
        if (frame % 100 == 0)
        {
            GD.Print(StringTable.xS(), frame,
                StringTable.wb(), currentGame.Health,
                StringTable.Wu(), currentGame.IsAlive,
                StringTable.WT(), currentGame.EnemiesLeft,
                StringTable.xs(), currentGame.Enemies.Count(CallbackCache.bwl.e),
                StringTable.WV(), currentGame.BotShotCount,
                StringTable.xT(), string.Join(StringTable.dZ(), currentGame.Enemies.Where(CallbackCache.bwl.F).Select<Humanoid, string>(CallbackCache.bwl.f)));
        }

        // At frame 126, rays are cast from the camera toward the Humanoid's chest and head. Item5
        // is printed when a ray hits and StringTable.xU when it misses. A 150 torso hit is then
        // applied along -Z.
        if (frame == 126 && configStore != null)
        {
            Vector3 eye = currentGame.CameraPos;
            var chestHit = configStore.RaycastBody(eye, (configStore.ChestWorld - eye).Normalized(), 500f);
            var headHit = configStore.RaycastBody(eye, (configStore.HeadWorld - eye).Normalized(), 500f);
            GD.Print(StringTable.xt(), chestHit.HasValue ? chestHit.Value.Item5 : StringTable.xU(),
                StringTable.xu(), headHit.HasValue ? headHit.Value.Item5 : StringTable.xU(),
                StringTable.xV(), configStore.ChestWorld,
                StringTable.xv(), configStore.HeadWorld);
            configStore.TakeHit(150f, Zone.Torso, new Vector3(0f, 0f, -1f), currentGame.ElapsedTime, false);
        }

        if (frame == 300 && configStore != null)
        {
            Vector3 forward = new Vector3(0f, 0f, -1f);
            // Each of the four body parts receives three blood applications of strength 2, all
            // along -Z. Tags, Flags, the Debris2 count and head visibility are printed afterwards.
            for (int i = 0; i < 3; i++)
            {
                currentGame.ApplyBloodEffect(configStore, StringTable.aR(), configStore.Head, configStore.HeadWorld, forward, 2f);
                currentGame.ApplyBloodEffect(configStore, StringTable.aQ(), configStore.Torso, configStore.ChestWorld, forward, 2f);
                currentGame.ApplyBloodEffect(configStore, StringTable.aS(), configStore.UpperArmRight, configStore.ForearmRight.GlobalPosition, forward, 2f);
                currentGame.ApplyBloodEffect(configStore, StringTable.@as(), configStore.ShinLeft, configStore.ShinLeft.GlobalPosition + new Vector3(0f, -0.2f, 0f), forward, 2f);
            }
            GD.Print(StringTable.xW(), string.Join(StringTable.dZ(), configStore.Tags),
                StringTable.xw(), string.Join(StringTable.dZ(), configStore.Flags),
                StringTable.xX(), currentGame.Debris2.Count,
                StringTable.xx(), configStore.Pivot != null,
                StringTable.xY(), configStore.Head.Visible);
        }

        // Applies 999 damage to the first blocker only when the level has one. It then prints the
        // blocker's flip state, whether its Tier is in Ignored, and a GroundHeight sample near the
        // origin.
        if (frame == 350 && currentGame.Level.Blockers.Count > 0)
        {
            VehicleInfo blocker = currentGame.Level.Blockers[0];
            currentGame.DamageDestructible(blocker, 999f, blocker.Velocity, new Vector3(0f, 0f, -1f));
            GD.Print(StringTable.xy(), blocker.IsFlipped,
                StringTable.xZ(), currentGame.Level.Ignored.Contains(blocker.Tier),
                StringTable.wf(), currentGame.Level.GroundHeight(new Vector3(0f, 0.3f, 0f), 0.1f, 0.45f));
        }

        if (frame == 400 && configStore != null)
        {
            Vector3 eye = currentGame.CameraPos;
            var headHit = configStore.RaycastBody(eye, (configStore.HeadWorld - eye).Normalized(), 500f);
            // Uses the height of the last Debris2 node, or -1 when the list is empty.
            float lastDebrisHeight = currentGame.Debris2.Count > 0
                ? currentGame.Debris2[currentGame.Debris2.Count - 1].Node.GlobalPosition.Y
                : -1f;
            GD.Print(StringTable.xz(), lastDebrisHeight,
                StringTable.YA(), currentGame.Debris2.FindAll(CallbackCache.bwl.A).Count,
                StringTable.Ya(), headHit.HasValue ? headHit.Value.Item5 : StringTable.xU());
        }

        if (frame == 600 && configStore != null)
        {
            GD.Print(StringTable.YB(), !configStore.IsAlive,
                StringTable.Yb(), configStore.IsFinished,
                StringTable.YC(), configStore.Corpse != null,
                StringTable.Yc(), configStore.Pelvis.GlobalPosition);
        }

        // The forward key is passed to Input.Press on frames 1 to 119 and to Input.Release on every frame
        // from 120 on.
        if (frame < 120)
        {
            currentGame.Input.Press(forwardKey);
        }
        else
        {
            currentGame.Input.Release(forwardKey);
        }

        // At frame 125, the script runs two raycasts toward each target's chest. The first is the
        // target's own ray, with range 2000. The second is a level ray over a 1200-unit span,
        // whose Height is multiplied by 1200 before printing.
        if (frame == 125)
        {
            Vector3 eye = currentGame.CameraPos;
            foreach (Target target in currentGame.Targets)
            {
                Vector3 chest = target.Chest;
                Vector3 direction = (chest - eye).Normalized();
                var targetHit = target.RaycastHit(eye, direction, 2000f);
                var wallHit = currentGame.Level.Raycast(eye, eye + direction * 1200f, false);
                string targetHitText = targetHit.HasValue
                    ? targetHit.Value.Item1.ToString(StringTable.wR()) + StringTable.YE() + targetHit.Value.Item4.ToString()
                    : StringTable.xU();
                GD.Print(StringTable.YD(), chest,
                    StringTable.wt(), (chest - eye).Length(),
                    StringTable.Yd(), targetHitText,
                    StringTable.Ye(), wallHit.HasValue ? (wallHit.Value.Height * 1200f).ToString(StringTable.YF()) : StringTable.xU());
            }
        }

        // Between frames 131 and 399, the camera is pointed at the first enemy that matches
        // CanInteractWithChest.
        if (frame > 130 && frame < 400)
        {
            Humanoid enemy = currentGame.Enemies.Find(CanInteractWithChest);
            if (enemy != null)
            {
                Vector3 toEnemy = enemy.ChestWorld - currentGame.CameraPos;
                // Yaw is atan2(-x, -z) and the vertical angle is atan2(y, horizontal distance). An
                // enemy straight ahead at (0, 0, -10) gives yaw 0 and angle 0. One at (0, 10, -10)
                // gives yaw 0 and an angle of atan2(10, 10) = π/4.
                currentGame.Yaw = MathF.Atan2(-toEnemy.X, -toEnemy.Z);
                currentGame.ViewPitch = MathF.Atan2(toEnemy.Y, new Vector2(toEnemy.X, toEnemy.Z).Length());
            }
            // Fire goes to Input.Press on multiples of 30 (150, 180 … 390) and to Input.Release three frames
            // later (153 … 393). The last pair ends before frame 400.
            if (frame % 30 == 0)
            {
                currentGame.Input.Press(fireKey);
                if (enemy != null)
                {
                    // The printed error is the angle in degrees between the camera's -Z axis and
                    // the direction to the chest, shown next to CurrentSpread.
                    Vector3 aim = -currentGame.Camera.GlobalBasis.Z;
                    Vector3 toChest = (enemy.ChestWorld - currentGame.CameraPos).Normalized();
                    GD.Print(StringTable.Yf(), Mathf.RadToDeg(aim.AngleTo(toChest)).ToString(StringTable.wR()),
                        StringTable.YG(), currentGame.CurrentSpread.ToString(StringTable.wR()));
                }
            }
            else if (frame % 30 == 3)
            {
                currentGame.Input.Release(fireKey);
            }
        }

        // Each scripted key is sent to Input.Press on one frame and to Input.Release on a later frame: Aim
        // at 126 and 405, Weapon4 at 410 and 411, Reload at 450 and 451.
        if (frame == 126)
        {
            currentGame.Input.Press(GameSettings.Instance.GetKeyBinding(GameAction.Aim));
        }
        if (frame == 405)
        {
            currentGame.Input.Release(GameSettings.Instance.GetKeyBinding(GameAction.Aim));
        }
        if (frame == 410)
        {
            currentGame.Input.Press(GameSettings.Instance.GetKeyBinding(GameAction.Weapon4));
        }
        if (frame == 411)
        {
            currentGame.Input.Release(GameSettings.Instance.GetKeyBinding(GameAction.Weapon4));
        }
        if (frame == 450)
        {
            currentGame.Input.Press(GameSettings.Instance.GetKeyBinding(GameAction.Reload));
        }
        if (frame == 451)
        {
            currentGame.Input.Release(GameSettings.Instance.GetKeyBinding(GameAction.Reload));
        }

        // ProcessFrame runs after all of this frame's input calls, so they take effect in the same
        // step.
        currentGame.ProcessFrame(step);

        if (frame == 700)
        {
            GD.Print(StringTable.Yg(), currentGame.CameraRoot.GlobalPosition,
                StringTable.YH(), currentGame.Stats.Shots,
                StringTable.Yh(), currentGame.Stats.Hits,
                StringTable.YI(), currentGame.Stats.Kills,
                StringTable.WT(), currentGame.Enemies.Count,
                StringTable.Wu(), currentGame.EnemiesLeft,
                StringTable.wb(), currentGame.Health,
                StringTable.Yi(), currentGame.Stats.Deaths,
                StringTable.Wq(), currentGame.Stats.Sector,
                StringTable.YJ(), currentGame.Corpses.Count);
            // If the level is no longer active, the app quits with exit code 0. Otherwise the test
            // Humanoid reference is dropped, and the next stage is loaded, timed and summarized.
            if (!currentGame.Level.IsActive)
            {
                GetTree().Quit(0);
                return;
            }
            configStore = null;
            Stopwatch watch = Stopwatch.StartNew();
            NextStage();
            GD.Print(StringTable.Wp(), appState, StringTable.WQ(), shopView != null, StringTable.Wq(), currentGame.CurrentRound);
            CloseShop();
            GD.Print(StringTable.Yj(), currentGame.Level.StageName,
                StringTable.Wr(), watch.ElapsedMilliseconds,
                StringTable.WS(), currentGame.Level.Boxes.Count,
                StringTable.WN(), currentGame.Level.Markers.Count,
                StringTable.Ws(), currentGame.Level.Blockers.Count,
                StringTable.WT(), currentGame.EnemiesLeft,
                StringTable.Wq(), currentGame.Stats.Sector);
        }
    }

    /// <summary>
    /// True while Playing, Paused or in the Shop, or while in Settings when Settings was opened
    /// from Paused. Because &amp;&amp; binds tighter than ||, the Settings case needs both
    /// conditions.
    /// </summary>
    private bool BodycamState
    {
        get
        {
            bool inGame = appState == AppState.Playing || appState == AppState.Paused || appState == AppState.Shop;
            return inGame || appState == AppState.Settings && previousState == AppState.Paused;
        }
    }

    public override void _Process(double delta)
    {
        // While a load task exists, the frame only updates the loading view and returns, so the
        // game never advances during loading.
        if (loadTask != null)
        {
            float progress;
            string label;
            // Progress and label are read together under stateLock, so the pair shown comes from
            // the same update of the shared fields.
            lock (stateLock)
            {
                progress = loadProgress;
                label = languageCode;
            }
            warningView?.SetProgress(progress, label);
            if (loadTask.IsCompleted)
            {
                // When the load fails, the error is printed and shown on the warning view, and
                // loadTask is cleared without the deferred call. The app then stays on the warning
                // view.
                if (loadTask.IsFaulted)
                {
                    Exception error = loadTask.Exception?.GetBaseException();
                    GD.PrintErr(error?.ToString());
                    warningView?.SetProgress(progress, Translator.Translate(StringTable.vU()) + StringTable.YK() + error?.Message);
                    loadTask = null;
                    return;
                }
                loadTask = null;
                // The follow-up method is invoked with CallDeferred, so it runs later in the
                // frame.
                CallDeferred(MethodName.StartGame);
            }
            return;
        }

        NetworkHelpers.RunPending();
        if (currentGame == null)
        {
            return;
        }
        if (fadeRect != null)
        {
            BodycamOverlay.UpdateOverlay(fadeRect, currentGame, BodycamState);
        }
        // With controlsInverted set, the scripted run replaces the normal state handling,
        // including saving and HUD refresh.
        if (controlsInverted)
        {
            UpdateGameplay();
            return;
        }

        Settings2.Shared.SaveIfDue();
        // elapsedTime counts down real time, so UpdateHud runs roughly every 3 seconds and not
        // every frame.
        elapsedTime -= (float)delta;
        if (elapsedTime <= 0f)
        {
            elapsedTime = 3f;
            UpdateHud();
        }

        // The step is capped at 0.05. A 0.2-second stall therefore advances the simulation only
        // 0.05.
        float step = MathF.Min((float)delta, 0.05f);
        switch (appState)
        {
            case AppState.Playing:
                currentGame.ProcessFrame(step);
                return;
            case AppState.Boot:
            case AppState.Warning:
            case AppState.Title:
                currentGame.UpdateTitleScreen(step);
                return;
            // Guide and Settings animate the title scene only when reached from the title.
            // Otherwise they fall through to the shared tail below.
            case AppState.Guide:
                if (titleView != null)
                {
                    currentGame.UpdateTitleScreen(step);
                    return;
                }
                break;
            case AppState.Settings:
                if (previousState == AppState.Title)
                {
                    currentGame.UpdateTitleScreen(step);
                    return;
                }
                break;
            case AppState.Replay:
                if (replayPlayer != null)
                {
                    // In replay, the player drives currentGame.Input and the overlay, then
                    // Input.ResetFrame() runs. The return skips the camera copy at the end.
                    replayPlayer.Update(step, currentGame.Input);
                    replayOverlay?.SetReplay(replayPlayer);
                    currentGame.Input.ResetFrame();
                    return;
                }
                break;
        }

        // States that reach this point only run Input.ResetFrame() and copy the game camera's transform
        // onto ViewCamera.
        currentGame.Input.ResetFrame();
        currentGame.ViewCamera.GlobalTransform = currentGame.Camera.GlobalTransform;
    }

    /// <summary>
    /// Prints whether update URLs built from varied parts pass ComputeSignature, then checks
    /// archive extraction, update entry points, the update view and the telemetry state for several
    /// app states.
    /// </summary>
    private void RunStartupDiagnostics()
    {
        Endpoint endpoint = default;
        endpoint.Url = new Uri(StringTable.Yk());

        bool Accepted(string first, string second, string third, string fourth, string fifth)
            => ComputeSignature(BuildUpdateUrl(first, second, third, fourth, fifth), ref endpoint) != null;

        LicenseRecord license = ComputeSignature(BuildUpdateUrl(StringTable.YL(), StringTable.Yl(), null, StringTable.YM(), null), ref endpoint);
        // Arguments run left to right, so the Accepted checks run in the listed order, after
        // license has been computed.
        GD.Print(StringTable.Ym(), license != null,
            StringTable.YN(), license?.Verify(),
            StringTable.Yn(), Accepted(StringTable.YO(), StringTable.Yl(), null, StringTable.YM(), null),
            StringTable.Yo(), Accepted(StringTable.YL(), StringTable.YP(), null, StringTable.YM(), null),
            StringTable.Yp(), Accepted(StringTable.YL(), StringTable.YQ(), null, StringTable.YM(), null),
            StringTable.Yq(), Accepted(StringTable.YL(), StringTable.YR(), null, StringTable.YM(), null),
            StringTable.Yr(), Accepted(StringTable.YL(), StringTable.YS(), null, StringTable.YM(), null),
            StringTable.Ys(), Accepted(StringTable.YL(), StringTable.YT(), null, StringTable.YM(), null),
            StringTable.Yt(), Accepted(StringTable.YL(), StringTable.Yl(), StringTable.YU(), StringTable.YM(), null),
            StringTable.Yu(), Accepted(StringTable.YL(), StringTable.Yl(), null, StringTable.YV(), null),
            StringTable.Yv(), Accepted(StringTable.YL(), StringTable.Yl(), null, StringTable.YM(), StringTable.Xy()),
            StringTable.YW(), ComputeSignature(StringTable.Yw(), ref endpoint) != null);

        string updateDir = ProjectSettings.GlobalizePath(StringTable.YX());
        try
        {
            // Recreates the update directory from scratch so files from earlier runs cannot affect
            // the existence check below.
            if (Directory.Exists(updateDir))
            {
                Directory.Delete(updateDir, true);
            }
            Directory.CreateDirectory(updateDir);
            string archivePath = Path.Combine(updateDir, StringTable.Yx());
            // The writer is disposed before the archive, so the entry is fully written and the zip
            // is closed before ExtractArchive opens it.
            using (ZipArchive archive = ZipFile.Open(archivePath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(StringTable.YY()).Open()))
            {
                writer.Write(StringTable.az());
            }

            string outcome;
            // InvalidDataException from extraction is recorded as a separate outcome. Any other
            // exception reaches the outer catch, which prints its message and skips the directory
            // cleanup.
            try
            {
                UpdateManager.ExtractArchive(archivePath, Path.Combine(updateDir, StringTable.Yy()));
                outcome = StringTable.YZ();
            }
            catch (InvalidDataException)
            {
                outcome = StringTable.Yz();
            }
            // Also prints whether a file named by StringTable.yB exists directly in the update
            // directory after extraction.
            GD.Print(StringTable.yA(), outcome, StringTable.ya(), File.Exists(Path.Combine(updateDir, StringTable.yB())));
            Directory.Delete(updateDir, true);
        }
        catch (Exception e)
        {
            GD.Print(StringTable.yb(), e.Message);
        }

        // ApplyUpdateFiles receives the same string for both path arguments, 0 and false.
        GD.Print(StringTable.yC(), UpdateManager.ApplyFromArguments(new[] { StringTable.yc() }, false),
            StringTable.yD(), UpdateManager.ApplyUpdateFiles(StringTable.yd(), StringTable.yd(), 0, false),
            StringTable.yE(), UpdateManager.Enabled);

        var updateView = new UpdateView(StringTable.ye());
        hud2.AddChild(updateView);
        updateView.SetProgress(Translator.Translate(StringTable.kV()), 0.5);
        hud2.RemoveChild(updateView);
        updateView.QueueFree();

        // Each state is set in turn and UpdateHud is called, then the telemetry client's
        // LastRequested and Enabled values are printed. The original appState is put back
        // afterwards.
        AppState savedState = appState;
        foreach (AppState state in new[] { AppState.Title, AppState.Shop, AppState.Guide, AppState.Playing })
        {
            appState = state;
            UpdateHud();
            GD.Print(StringTable.yF(), state,
                StringTable.yf(), TelemetryPipeClient.Instance.LastRequested,
                StringTable.yE(), TelemetryPipeClient.Instance.Enabled);
        }
        appState = savedState;
    }

    /// <summary>
    /// Decodes the serialized bytes as UTF-8. Byte sequences that are not valid UTF-8 become
    /// replacement characters, not an exception.
    /// </summary>
    private static string SerializeToText(RoomState state) => System.Text.Encoding.UTF8.GetString(state.Serialize());
}
