/*
 * Drives the whole application from one Godot node. _Ready reads the command-line arguments and
 * applies display settings. It then starts background loading on a worker task and shows either a
 * language picker or the content warning. Every menu is a Control under the hud2 canvas layer,
 * held in a nullable field and replaced through FreeNode, so at most one of each exists. appState
 * records the active screen or mode and decides what Back, focus loss and telemetry do. Gameplay
 * runs in a Game node drawn into an off-screen SubViewport, and SetCurrentGame swaps it and
 * rewires the round callbacks that lead to NextStage and ShowShop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Avatars;
using Connections;
using Engine;
using Godot;

namespace ShootAndDestroy;

public partial class Main : Node3D {
    public const string Version = "0.13.2";
    public const int BuildNumber = 18;

    /// <summary>
    /// Null until StartGame builds the first Game and afterwards changed only through
    /// SetCurrentGame, so methods reached after startup dereference it with the null-forgiving
    /// operator.
    /// </summary>
    Game? currentGame;
    /// <summary>
    /// hud, gameLayer, hudLayer, fadeRect and gameViewport are assigned only in StartGame, so code
    /// touching them must run after it. hud2 is created earlier, in _Ready.
    /// </summary>
    HUD hud = null!;
    CanvasLayer gameLayer = null!;
    CanvasLayer hudLayer = null!;
    CanvasLayer hud2 = null!;
    ColorRect fadeRect = null!;
    SubViewport gameViewport = null!;
    /// <summary>
    /// Written together with the status string under stateLock by SetProgress, because loading runs
    /// on a thread-pool task rather than the main thread.
    /// </summary>
    float loadProgress;
    Task loadTask = null!;
    /// <summary>
    /// Set at the end of StartGame. ShowWarning reads it to decide whether the warning view can be
    /// reset at once.
    /// </summary>
    bool gameStarted;
    Theme theme = null!;
    /// <summary>
    /// Set in _Ready when a specific argument is on the command line and the build lacks a specific
    /// feature. In that mode settings live in memory, display settings are not applied, no picker,
    /// warning or title is shown, and StartGame goes straight into Playing.
    /// </summary>
    bool controlsInverted;
    int counter;
    Humanoid configStore = null!;
    /// <summary>
    /// Starts at Boot and is moved by every Show, Close, Pause, Resume and replay method.
    /// OnBackPressed, UpdateHud and _Notification branch on it.
    /// </summary>
    AppState appState = AppState.Boot;
    LanguagePickerView? languagePicker;
    WarningView? warningView;
    NameSetupView? nameSetup;
    TitleView? titleView;
    MapSelectView? mapSelect;
    PauseView? pauseView;
    ShopView? shopView;
    StoreView? storeView;
    CaseOpenView? caseOpenView;
    SkinsView? skinsView;
    LockerView? lockerView;
    SettingsView? settingsView;
    ControlsView? controlsView;
    Control? dialogOverlay;
    MultiplayerView? multiplayerView;
    Session? session;
    SuspendedView? suspendedView;
    /// <summary>
    /// Starts at -1 and is filled from saved settings in _Ready. OnSettingsChanged compares it with
    /// the saved language to spot a language switch.
    /// </summary>
    int languageIndex = -1;
    float elapsedTime;
    ReplayCamera? replayPlayer;
    ReplayOverlay? replayOverlay;
    int bestScore;
    int coins;
    int killCount;
    int deaths;
    Vector3 markerPosition;
    int phase;
    double lastTickTime;
    double lastTime;
    Session? host;
    Session? playerStateSync;
    Session? peerOne;
    Session? peerTwo;
    Session? CurrentMatch;
    Session? arenaPeer;
    Session? probePeer;
    Session? sessionSlot8;
    Session? sessionSlot9;
    int localPort;
    int minPlayers;
    string? ProfilePath;
    string? StatusText;
    string? lobbyCode;
    string? EventLog;
    string? RoomInfo;
    string? RoundInfo;
    int baselineScore;
    int baselineCount;
    MultiplayerView? lobbyView;
    Task<string>? nameTask;
    string? ResultText;

    bool Playing => appState == AppState.Playing;

    /// <summary>
    /// Both values are written inside one lock so that a reader holding stateLock never sees a new
    /// progress value paired with an old status.
    /// </summary>
    void SetProgress(float progress, string status) {
        lock (stateLock) {
            loadProgress = progress;
            languageCode = status;
        }
    }

    public override void _Ready() {
        // The startup object carries values shared with the callbacks created below: this node,
        // the settings instance, the audio system, texture quality and the Windows-export check.
        StartupSequence startup = new StartupSequence();
        startup.Owner = this;
        string[] args = OS.GetCmdlineUserArgs();
        // With an update argument present, the update is applied from the arguments, its result
        // printed, and the process quits before any UI, audio or loading is set up.
        if (UpdateManager.HasUpdateArgument(args)) {
            GD.Print(AppHost.StringTable.vx(), UpdateManager.ApplyFromArguments(args, true));
            GetTree().Quit();
            return;
        }
        // The value after the marker argument replaces the update URI only if it parses as an
        // absolute URI and either uses one specific scheme or is a loopback address. The uriIndex
        // + 1 < args.Length check keeps a trailing marker with no value from reading past the
        // array.
        int uriIndex = Array.IndexOf(args, AppHost.StringTable.vY());
        if (uriIndex >= 0 && uriIndex + 1 < args.Length && Uri.TryCreate(args[uriIndex + 1], UriKind.Absolute, out Uri? updateUri)) {
            if (updateUri.Scheme == AppHost.StringTable.vy() || updateUri.IsLoopback) UpdateManager.UpdateUri = updateUri;
        }
        startup.Settings = GameSettings.Instance;
        controlsInverted = !OS.HasFeature(AppHost.StringTable.EO()) && Array.IndexOf(args, AppHost.StringTable.vZ()) >= 0;
        SkinPreview.A(this);
        DisplayServer.WindowSetTitle(AppHost.StringTable.BX());
        if (!controlsInverted) ApplyDisplaySettings();
        // Preferences go to an in-memory store with saving disabled, and the settings file path
        // points at a project-relative location.
        if (controlsInverted) {
            Settings2.InMemoryOnly = true;
            GameSettings.SaveDisabled = true;
            Settings2.Device = new MemoryPreferenceStore();
            Settings2.FilePathOverride = ProjectSettings.GlobalizePath(AppHost.StringTable.vz());
        }
        // The value is read and discarded here, after the in-memory overrides above are in place
        // and before loading starts on the worker task.
        _ = Settings2.Shared;
        startup.IsWindowsExport = IntegrityVerifier.IsWindowsExport();
        theme = new Theme { DefaultFont = UiFonts.Regular, DefaultFontSize = 16 };
        hud2 = new CanvasLayer { Layer = 10 };
        AddChild(hud2);
        languageIndex = startup.Settings.Language;
        // The audio system is added to the tree and published as AudioSystem.Instance before
        // background loading starts.
        startup.Audio = new AudioSystem { Name = AppHost.StringTable.WA() };
        AddChild(startup.Audio);
        AudioSystem.Instance = startup.Audio;
        startup.TextureQuality = startup.Settings.TextureQuality;
        // The startup object's A method runs on the thread pool; _Ready returns without waiting
        // for it, and the task is kept in loadTask.
        loadTask = Task.Run(new Action(startup.LoadInBackground));
        if (controlsInverted) return;
        // A negative saved language means none has been chosen yet. The picker is shown and its
        // callback, also on the startup object, takes over from there; with a language already
        // saved the warning appears directly.
        if (startup.Settings.Language < 0) {
            languagePicker = new LanguagePickerView(new Action<int>(startup.OnLanguageChosen)) { Theme = theme };
            hud2.AddChild(languagePicker);
            return;
        }
        ShowWarning();
    }

    /// <summary>
    /// Queues the node for deletion only if it is still a live Godot object, and always clears the
    /// field. Calling it on a null or already freed field therefore only clears it, and the field
    /// is ready for a fresh view.
    /// </summary>
    void FreeNode<T>(ref T? node) where T : Node {
        if (node != null && GodotObject.IsInstanceValid(node)) node.QueueFree();
        node = null;
    }

    void ApplyDisplaySettings() {
        GameSettings settings = GameSettings.Instance;
        DisplayServer.WindowSetMode(settings.Fullscreen ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed);
        Viewport viewport = GetViewport();
        viewport.Scaling3DScale = (float)settings.RenderScale;
        // Setting 0 gives no MSAA, 1 gives 2x and 2 gives 4x. Any other value, including a
        // negative one, falls to 8x.
        viewport.Msaa3D = settings.Msaa switch {
            0 => Viewport.Msaa.Disabled,
            1 => Viewport.Msaa.Msaa2X,
            2 => Viewport.Msaa.Msaa4X,
            _ => Viewport.Msaa.Msaa8X
        };
        viewport.ScreenSpaceAA = Viewport.ScreenSpaceAAEnum.Fxaa;
        // 0 caps the frame rate at 60 and 1 at 120. Any other value gives 0, which Godot treats as
        // no cap.
        Godot.Engine.MaxFps = settings.FpsLimit switch { 0 => 60, 1 => 120, _ => 0 };
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Enabled);
        // gameViewport stays null until StartGame, so the game sub-viewport follows the MSAA
        // setting only once it exists.
        if (gameViewport != null) gameViewport.Msaa3D = viewport.Msaa3D;
    }

    /// <summary>
    /// If the game has already been built, the view is reset here; otherwise StartGame resets it
    /// once building finishes.
    /// </summary>
    void ShowWarning() {
        appState = AppState.Warning;
        warningView = new WarningView(SaveBloodAndContinue, QuitGame) { Theme = theme };
        hud2.AddChild(warningView);
        if (gameStarted) warningView.Reset();
    }

    /// <summary>
    /// Saves both settings stores and stops telemetry before quitting. _Notification repeats the
    /// same three steps when the window is closed.
    /// </summary>
    void QuitGame() {
        GameSettings.Instance.Save();
        Settings2.Shared.Save(false);
        TelemetryPipeClient.Instance.Stop();
        GetTree().Quit();
    }

    void StartGame() {
        // When the result tuple reports failure, its message is printed and the app shows an error
        // and quits without building any game layers.
        if (!connectionResult.Item1) {
            GD.Print(AppHost.StringTable.Wa() + connectionResult.Item2);
            IntegrityVerifier.ShowErrorAndQuit(GetTree());
            return;
        }
        AudioSystem.Instance.Initialize();
        // Canvas layers stack by number: gameLayer at 1 holds the rendered 3D view and overlay,
        // hudLayer at 2 the HUD, and hud2 at 10 the menus, so menus always draw above gameplay.
        gameLayer = new CanvasLayer { Layer = 1 };
        AddChild(gameLayer);
        SubViewportContainer container = new SubViewportContainer { Stretch = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        container.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        gameLayer.AddChild(container);
        // HandleInputLocally is false and the container ignores the mouse, so events are not
        // consumed on their way to the game. MSAA is copied from the main viewport to match it.
        gameViewport = new SubViewport { TransparentBg = true, HandleInputLocally = false, Msaa3D = GetViewport().Msaa3D };
        container.AddChild(gameViewport);
        fadeRect = BodycamOverlay.CreateOverlay();
        gameLayer.AddChild(fadeRect);
        hudLayer = new CanvasLayer { Layer = 2 };
        AddChild(hudLayer);
        hud = new HUD();
        hud.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        hudLayer.AddChild(hud);
        // The first Game always starts at level 1; ChangeDifficulty and NextStage create later
        // ones.
        SetCurrentGame(new Game(MaterialTextures.Instance, 1));
        gameStarted = true;
        // In this mode the gameplay camera is used and the round prepared at once, skipping the
        // title screen.
        if (controlsInverted) {
            currentGame!.Camera.MakeCurrent();
            currentGame.PrepareRound();
            appState = AppState.Playing;
            return;
        }
        warningView?.Reset();
        SetWorldVisible(false);
        // IsInMenu is handed to the update manager as its ShouldProceed check, and update UI is
        // parented to the menu layer.
        if (UpdateManager.Enabled) {
            UpdateManager.ShouldProceed = IsInMenu;
            UpdateManager.Initialize(hud2);
        }
    }

    /// <summary>
    /// Sends two translated strings describing the current activity to the telemetry client. Menus
    /// send fixed text, the shop sends the stage name and a stat, and play modes are checked in
    /// order: spectating, then an online match (player count and stats), then the tutorial, then a
    /// normal stage with enemies left. With no game it sends nothing.
    /// </summary>
    void UpdateHud() {
        Game? game = currentGame;
        if (game == null) return;
        TelemetryPipeClient telemetry = TelemetryPipeClient.Instance;
        string stageName = game.Level.StageName;
        switch (appState) {
            case AppState.Boot:
            case AppState.Warning:
            case AppState.Title:
                telemetry.Send(Translator.Translate(AppHost.StringTable.FQ()), Translator.Translate(AppHost.StringTable.Fr()));
                return;
            case AppState.Shop:
                telemetry.Send(stageName, Translator.Translate($"{AppHost.StringTable.WB()}{game.Stats.Sector}{AppHost.StringTable.Wb()}"));
                return;
            case AppState.Guide:
                telemetry.Send(Translator.Translate(AppHost.StringTable.Fu()), Translator.Translate(AppHost.StringTable.aV()));
                return;
            default:
                if (game.IsSpectating) {
                    telemetry.Send(Translator.Translate(AppHost.StringTable.aV()), Translator.Translate(AppHost.StringTable.FX()));
                    return;
                }
                Session? match = game.Match;
                if (match != null) {
                    telemetry.Send(Translator.Translate($"{AppHost.StringTable.WC()}{match.PlayerNames.Count}{AppHost.StringTable.Wc()}"),
                        Translator.Translate($"{AppHost.StringTable.WD()}{game.Stats.Kills}{AppHost.StringTable.Wd()}{game.Stats.Deaths}"));
                    return;
                }
                if (game.IsTutorial) {
                    telemetry.Send(Translator.Translate(AppHost.StringTable.aV()), Translator.Translate($"{AppHost.StringTable.WE()}{game.Stats.Kills}"));
                    return;
                }
                telemetry.Send(Translator.Translate($"{stageName}{AppHost.StringTable.We()}{game.Stats.Sector}"),
                    Translator.Translate($"{AppHost.StringTable.WF()}{game.EnemiesLeft}{AppHost.StringTable.Wf()}{game.Stats.Kills}"));
                return;
        }
    }

    /// <summary>
    /// The old game is taken out of the tree before being queued for deletion, and its view camera
    /// is freed. The new one is attached to the shared sub-viewport and HUD. Winning a round then
    /// leads to NextStage and clearing one to ShowShop.
    /// </summary>
    void SetCurrentGame(Game game) {
        Game? previous = currentGame;
        if (previous != null) {
            previous.FreeViewCamera();
            RemoveChild(previous);
            previous.QueueFree();
        }
        currentGame = game;
        AddChild(game);
        game.SetupViewport(gameViewport);
        game.SyncEnvironment();
        hud.GameSession = game;
        game.Hud = hud;
        game.OnRoundWon = NextStage;
        game.OnRoundCleared = ShowShop;
    }

    /// <summary>
    /// Hiding the world switches to the title camera after updating the title scene with 0; showing
    /// it makes the gameplay camera current. With no game nothing changes, not even the layers.
    /// </summary>
    void SetWorldVisible(bool visible) {
        if (currentGame == null) return;
        if (visible) currentGame.Camera.MakeCurrent();
        else {
            currentGame.UpdateTitleScreen(0f);
            currentGame.TitleCam.MakeCurrent();
        }
        gameLayer.Visible = visible;
        hudLayer.Visible = visible;
        hud.hudVisible = visible;
    }

    void SetMouseCaptured(bool captured) {
        currentGame?.Input.ClearAll();
        // Captured locks and hides the cursor for aiming; Visible frees it for menus.
        Input.MouseMode = captured ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
    }

    /// <summary>
    /// Any existing title view is freed first. A suspended account gets the suspended screen
    /// instead of the title, with quitting as its other option.
    /// </summary>
    void ShowTitle2() {
        appState = AppState.Title;
        SetMouseCaptured(false);
        SetWorldVisible(false);
        FreeNode(ref titleView);
        if (Settings2.Shared.Suspended) {
            FreeNode(ref suspendedView);
            suspendedView = new SuspendedView(DismissSuspended, QuitGame) { Theme = theme };
            hud2.AddChild(suspendedView);
            return;
        }
        // The skins entry receives a null action unless skins are owned.
        titleView = new TitleView(ShowMapSelect2, ShowMultiplayer, ShowStore, Settings2.Shared.HasSkins ? new Action(ShowSkins) : null,
            ShowSettings, QuitGame, ShowLoadingScreen, ShowLocker) { Theme = theme };
        hud2.AddChild(titleView);
    }

    void ShowStore() {
        if (titleView != null) titleView.Visible = false;
        FreeNode(ref storeView);
        storeView = new StoreView(CloseStore) { Theme = theme };
        // A completed purchase calls RestartGame, and bulk rolls send their results to
        // ShowCaseOpen.
        storeView.PurchaseCompleted = RestartGame;
        storeView.BulkRolled = ShowCaseOpen;
        hud2.AddChild(storeView);
    }

    void ShowCaseOpen(List<(ShopItem2 result, bool isNew)> results) {
        // A second case view or an empty result list is refused, and the store's bulk control is
        // released through UnlockBulk instead.
        if (caseOpenView != null || results.Count == 0) {
            storeView?.UnlockBulk();
            return;
        }
        caseOpenView = new CaseOpenView(results, CloseCaseOpen) { Theme = theme };
        hud2.AddChild(caseOpenView);
    }

    void ShowLocker() {
        if (titleView != null) titleView.Visible = false;
        // Guide state covers the locker and multiplayer screens and the controls guide; UpdateHud
        // reports the same fixed text for all of them.
        appState = AppState.Guide;
        FreeNode(ref lockerView);
        lockerView = new LockerView(CloseLocker) { Theme = theme };
        hud2.AddChild(lockerView);
    }

    void ShowSkins() {
        if (titleView != null) titleView.Visible = false;
        FreeNode(ref skinsView);
        skinsView = new SkinsView(CloseSkins) { Theme = theme };
        // Changing the weapon from the skins screen leads to ExitToMenu.
        skinsView.WeaponChanged = ExitToMenu;
        hud2.AddChild(skinsView);
    }

    /// <summary>
    /// Builds a modal card over a 62%-opaque black backdrop with a title, a wrapped message of at
    /// most 460 pixels and one button. Any earlier dialog is freed first, so only one is shown.
    /// </summary>
    void ShowMessage(string title, string message) {
        FreeNode(ref dialogOverlay);
        if (titleView != null) titleView.Visible = false;
        ColorRect backdrop = new ColorRect { Color = new Color(0f, 0f, 0f, 0.62f), Theme = theme };
        backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        CenterContainer center = UiFactory.CreateCenteredContainer(backdrop);
        PanelContainer panel = UiFactory.CreateCardPanel(40);
        center.AddChild(panel);
        VBoxContainer column = UiFactory.CreateVBox(16, BoxContainer.AlignmentMode.Begin);
        panel.AddChild(column);
        column.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(title, 24, true, null)));
        column.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateWrappedLabel(message, 14, 460f, UiFactory.FaintColor)));
        column.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateButton(AppHost.StringTable.sS(), CloseRootControl, 15, true, 200f, 38f, false)));
        dialogOverlay = backdrop;
        hud2.AddChild(backdrop);
    }

    /// <summary>
    /// A chosen, non-empty saved name is used after sanitising. Otherwise the fallback is
    /// sanitised, stored as the player name and saved only when it differs from the stored one,
    /// avoiding a write when nothing changed.
    /// </summary>
    string ResolveName(string fallback) {
        GameSettings settings = GameSettings.Instance;
        if (settings.NameChosen && !string.IsNullOrEmpty(settings.PlayerName)) return NetworkHelpers.SanitizeName(settings.PlayerName);
        string name = NetworkHelpers.SanitizeName(fallback);
        if (settings.PlayerName != name) {
            settings.PlayerName = name;
            settings.Save();
        }
        return name;
    }

    void ShowMultiplayer() {
        if (titleView != null) titleView.Visible = false;
        appState = AppState.Guide;
        FreeNode(ref multiplayerView);
        // ConnectToServer is passed twice: one overload takes a player count and name, the other a
        // discovered mDNS endpoint and name.
        multiplayerView = new MultiplayerView(new Action<int, string>(ConnectToServer), new Action<MdnsBrowser.ServiceEndpoint, string>(ConnectToServer),
            JoinLobby, CloseMultiplayer, JoinLobbyWithOptions) { Theme = theme };
        hud2.AddChild(multiplayerView);
    }

    void CloseMultiplayer() {
        // Stops and drops any session still being set up before freeing the view, so no session
        // outlives the screen.
        session?.Stop2();
        session = null;
        multiplayerView?.ReleaseResources();
        FreeNode(ref multiplayerView);
        if (titleView != null) titleView.Visible = true;
        appState = AppState.Title;
    }

    void ConnectToServer(int playerCount, string name) {
        SessionStart start = new SessionStart();
        start.Owner = this;
        string playerName = ResolveName(name);
        multiplayerView?.SetStatus(Translator.Translate(AppHost.StringTable.fP()));
        try {
            // Hosts on fixed port 47777. A failure to start is shown in the view's status line,
            // and the method stops there.
            start.Session = Session.StartHost(playerName, playerCount, false, 47777);
        } catch (Exception ex) {
            multiplayerView?.SetStatus(Translator.Translate(AppHost.StringTable.WG() + ex.Message));
            return;
        }
        GD.Print(AppHost.StringTable.Wg(), playerCount);
        // The next step runs on the start object 0.05 seconds later through a one-shot scene-tree
        // timer.
        GetTree().CreateTimer(0.05).Timeout += new Action(start.Start);
    }

    void BeginSession(Session newSession) {
        TimedAction pending = new TimedAction();
        pending.Owner = this;
        pending.Session = newSession;
        // Any earlier session is stopped before being replaced, so only one connection attempt is
        // live.
        session?.Stop2();
        session = pending.Session;
        multiplayerView?.SetStatus(Translator.Translate(AppHost.StringTable.fS()));
        pending.Session.ErrorRaised = new Action<string>(pending.OnError);
        pending.Session.StateReceived = new Action<RoomState>(pending.OnWelcome);
        // Errors and room state go to the pending object, and a second callback on it is scheduled
        // 10 seconds later.
        NetworkHelpers.ScheduleAfter(10d, new Action(pending.OnTimeout));
    }

    void ChangeDifficulty(int level) {
        // The level is kept within 1 to 3, so 5 becomes 3 and 0 becomes 1. If the current
        // Level.Stage already equals it, the game is kept; otherwise a new Game is built and the
        // time taken is logged.
        int clamped = Math.Clamp(level, 1, 3);
        if (currentGame!.Level.Stage == clamped) return;
        System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();
        SetCurrentGame(new Game(MaterialTextures.Instance, clamped));
        GD.Print(AppHost.StringTable.WH(), clamped, AppHost.StringTable.Wh(), timer.ElapsedMilliseconds, AppHost.StringTable.WI());
    }

    void StartOnlineGame(Session match) {
        MatchSetup setup = new MatchSetup();
        setup.Owner = this;
        setup.Match = match;
        // Every menu, the replay, the pause view and the shop are closed so that no overlay stays
        // over the match.
        multiplayerView?.ReleaseResources();
        FreeNode(ref multiplayerView);
        FreeNode(ref titleView);
        ClearReplay();
        FreeNode(ref pauseView);
        FreeNode(ref shopView);
        GD.Print(AppHost.StringTable.Wi(), setup.Match.IsHost ? AppHost.StringTable.Wj() : AppHost.StringTable.WJ(), AppHost.StringTable.WK());
        currentGame!.HasCustomOrigin = true;
        currentGame.IsFrozen = true;
        currentGame.ResetRound();
        SetWorldVisible(true);
        appState = AppState.Playing;
        hud.controlsHintTimer = 6f;
        // ErrorRaised is assigned after the game joins the session, replacing any earlier handler,
        // so errors during play reach OnNetworkError. Map changes go to the setup object.
        currentGame.BeginSession(setup.Match);
        setup.Match.ErrorRaised = OnNetworkError;
        setup.Match.MapChanged = new Action<int>(setup.OnMapChanged);
        SetMouseCaptured(true);
    }

    void OnRoundEnded(Session match, int level) {
        // Events from a session other than the current game's match are ignored, so a stale
        // session cannot restart play.
        if (!ReferenceEquals(currentGame?.Match, match)) return;
        GD.Print(AppHost.StringTable.Wk(), level);
        ClearReplay();
        currentGame!.DetachSession();
        // The session is detached before the game is rebuilt for the new level, then the same
        // match is started again on the new game.
        ChangeDifficulty(level);
        StartOnlineGame(match);
    }

    void OnNetworkError(string message) {
        GD.Print(AppHost.StringTable.WL(), message);
        // Errors arriving when no online match is running are only logged.
        if (currentGame?.Match == null) return;
        // An open settings view is closed with the same binding reset CloseSettings performs,
        // before returning to the title and showing the message on top.
        if (settingsView != null) {
            ActionBindings.OnKey = null;
            FreeNode(ref settingsView);
        }
        QuitToTitle();
        ShowMessage(Translator.Translate(AppHost.StringTable.fw()), message);
    }

    void ShowMapSelect2() {
        // Requires the title view to exist, since it is dereferenced without a check.
        titleView!.Visible = false;
        FreeNode(ref mapSelect);
        mapSelect = new MapSelectView(OnMapChosen, ShowMapSelect) { Theme = theme };
        hud2.AddChild(mapSelect);
    }

    void OnMapChosen(int index) {
        MapSelection selection = new MapSelection();
        selection.MapId = index;
        selection.Owner = this;
        // Index 0 is treated as 1, so picking 0 or 1 gives the same value; any other index passes
        // through unchanged.
        selection.Stage = selection.MapId == 0 ? 1 : selection.MapId;
        mapSelect!.SetHint(MapSelectView.Maps.First(new Func<MapSelectView.MapInfo, bool>(selection.IsChosen)).Name);
        // The chosen map's name is shown as a hint first, and the work on the selection object
        // runs 0.05 seconds later.
        GetTree().CreateTimer(0.05).Timeout += new Action(selection.Start);
    }

    /// <summary>
    /// Shared entry into play: the game is frozen and reset, the world shown, and the mouse
    /// captured with an 8-second controls hint.
    /// </summary>
    void StartPlaying() {
        FreeNode(ref titleView);
        currentGame!.HasCustomOrigin = true;
        currentGame.IsFrozen = true;
        currentGame.ResetRound();
        SetWorldVisible(true);
        appState = AppState.Playing;
        hud.controlsHintTimer = 8f;
        SetMouseCaptured(true);
    }

    void ResumeAndStart() {
        StartPlaying();
        currentGame!.StartTraining();
        // Overrides the 8-second hint StartPlaying set.
        hud.controlsHintTimer = 6f;
    }

    void StartTutorialOrPlay() {
        StartPlaying();
        // When Level.IsActive is set and the tutorial is not marked done, the round starts with no hint
        // and the controls guide leads to StartGuidedGame. Otherwise the player is placed at
        // Level.Offset and the shop opens.
        if (currentGame!.Level.IsActive && !GameSettings.Instance.TutorialDone) {
            currentGame.StartRound();
            hud.controlsHintTimer = 0f;
            ShowControls(Translator.Translate(AppHost.StringTable.fY()), StartGuidedGame);
            return;
        }
        currentGame.PlayerPosition = currentGame.Level.Offset;
        ShowShop();
    }

    void ShowShop() {
        // Does nothing without a game. The shop also offers the replay through StartReplay.
        if (currentGame == null) return;
        appState = AppState.Shop;
        SetMouseCaptured(false);
        FreeNode(ref shopView);
        shopView = new ShopView(currentGame, CloseShop, StartReplay) { Theme = theme };
        hud2.AddChild(shopView);
    }

    void CloseShop() {
        FreeNode(ref shopView);
        // Leaving the shop starts the round with false and restores play with an 8-second hint.
        currentGame!.BeginRound(false);
        appState = AppState.Playing;
        hud.controlsHintTimer = 8f;
        SetMouseCaptured(true);
    }

    void ShowControls(string text, Action onDone) {
        ControlsOpen open = new ControlsOpen();
        open.Owner = this;
        open.OnDone = onDone;
        appState = AppState.Guide;
        SetMouseCaptured(false);
        FreeNode(ref controlsView);
        // The view's callback goes through the open object, which holds onDone.
        controlsView = new ControlsView(text, new Action(open.Close)) { Theme = theme };
        hud2.AddChild(controlsView);
    }

    void NextStage() {
        Game previous = currentGame!;
        // The new stage is the current Level.Stage plus one; finishing stage 2 builds stage 3.
        int stage = previous.Level.Stage + 1;
        hud.ShowBanner(AppHost.StringTable.fz(), $"{AppHost.StringTable.bU()}{stage}{AppHost.StringTable.Wl()}");
        Game next = new Game(MaterialTextures.Instance, stage);
        SetCurrentGame(next);
        next.Camera.MakeCurrent();
        // The previous game has been queued for deletion in SetCurrentGame, but Godot frees queued
        // nodes only at the end of the frame, so its state can still be copied here.
        next.CopyStateFrom(previous);
        next.HasCustomOrigin = true;
        next.IsFrozen = true;
        next.CurrentRound = Game.RoundState.Intermission;
        next.PlayerPosition = next.Level.Offset;
        hud.ShowBanner($"{AppHost.StringTable.bU()}{stage}", next.Level.StageName);
        // Each new stage begins in intermission at the level's start point and opens the shop
        // before play resumes.
        ShowShop();
        GD.Print(AppHost.StringTable.WM(), stage, AppHost.StringTable.Wm(), next.Level.Boxes.Count, AppHost.StringTable.WN(), next.Level.Markers.Count);
    }

    void Pause() {
        // Only pauses from active play with a game present, which also covers focus loss in
        // _Notification.
        if (appState != AppState.Playing || currentGame == null) return;
        appState = AppState.Paused;
        SetMouseCaptured(false);
        FreeNode(ref pauseView);
        pauseView = new PauseView(Resume, StartReplay, ShowSettings, QuitToTitle, ToggleFullscreen) { Theme = theme };
        pauseView.RefreshStats(currentGame.Stats);
        hud2.AddChild(pauseView);
    }

    void Resume() {
        FreeNode(ref pauseView);
        appState = AppState.Playing;
        SetMouseCaptured(true);
    }

    void QuitToTitle() {
        // Order matters: the replay and overlays are cleared and the session ended before the
        // round is reset and the title rebuilt.
        ClearReplay();
        FreeNode(ref pauseView);
        FreeNode(ref shopView);
        currentGame!.EndSession();
        currentGame.HasCustomOrigin = false;
        currentGame.ResetRound();
        ShowTitle2();
    }

    void ToggleFullscreen() {
        GameSettings settings = GameSettings.Instance;
        settings.Fullscreen = !settings.Fullscreen;
        settings.Save();
        ApplyDisplaySettings();
    }

    void ShowSettings() {
        // Only Paused is remembered as the return state; any other caller returns to the title.
        previousState = appState == AppState.Paused ? AppState.Paused : AppState.Title;
        if (pauseView != null) pauseView.Visible = false;
        if (titleView != null) titleView.Visible = false;
        FreeNode(ref settingsView);
        settingsView = new SettingsView(OnSettingsChanged, CloseSettings) { Theme = theme };
        hud2.AddChild(settingsView);
        appState = AppState.Settings;
    }

    void CloseSettings() {
        // The bindings are reset and the settings saved before the view goes, then the remembered
        // state and any hidden views are restored.
        ActionBindings.OnKey = null;
        GameSettings.Instance.Save();
        FreeNode(ref settingsView);
        appState = previousState;
        if (pauseView != null) pauseView.Visible = true;
        if (titleView != null) titleView.Visible = true;
    }

    void OnSettingsChanged(SettingsChange change) {
        GameSettings settings = GameSettings.Instance;
        // Graphics rebuild level visuals and environment, Map rebuilds the map, Audio reapplies
        // bus volumes and Fullscreen reapplies display settings. Gameplay and Controls fall
        // through to the reset and language check below, and unknown values do nothing.
        switch (change) {
            case SettingsChange.Graphics:
                ApplyDisplaySettings();
                currentGame?.Level.ToggleDecor();
                currentGame?.Level.ApplyQualitySettings();
                currentGame?.SyncEnvironment();
                return;
            case SettingsChange.Map:
                currentGame?.Level.ApplyLighting();
                currentGame?.SyncEnvironment();
                return;
            case SettingsChange.Audio:
                AudioSystem.Instance?.ApplyBusVolumes();
                return;
            case SettingsChange.Fullscreen:
                ApplyDisplaySettings();
                return;
            case SettingsChange.Gameplay:
            case SettingsChange.Controls:
                break;
            default:
                return;
        }
        settings.ResetGameplayDefaults();
        if (settings.Language != languageIndex) {
            languageIndex = settings.Language;
            // The rebuild is deferred to idle time so the settings view that raised this callback
            // is not freed while its own code is still running.
            CallDeferred(MethodName.RefreshSettings);
        }
    }

    /// <summary>
    /// Rebuilds the open views, in effect in the newly chosen language. ShowTitle2 sets the Title
    /// state, so the state and title visibility are corrected afterwards. MoveChild with -1 keeps
    /// the settings view last, on top of the rebuilt title or pause view, and a rebuilt pause view
    /// keeps its visibility.
    /// </summary>
    void RefreshSettings() {
        bool onTitle = titleView != null;
        if (settingsView != null) {
            FreeNode(ref settingsView);
            settingsView = new SettingsView(OnSettingsChanged, CloseSettings) { Theme = theme };
            hud2.AddChild(settingsView);
        }
        if (onTitle) {
            ShowTitle2();
            appState = settingsView != null ? AppState.Settings : AppState.Title;
            titleView!.Visible = settingsView == null;
            if (settingsView != null) hud2.MoveChild(settingsView, -1);
        }
        if (pauseView != null && currentGame != null) {
            bool wasVisible = pauseView.Visible;
            FreeNode(ref pauseView);
            pauseView = new PauseView(Resume, StartReplay, ShowSettings, QuitToTitle, ToggleFullscreen) { Theme = theme, Visible = wasVisible };
            pauseView.RefreshStats(currentGame.Stats);
            hud2.AddChild(pauseView);
            if (settingsView != null) hud2.MoveChild(settingsView, -1);
        }
    }

    /// <summary>
    /// Back pauses play, resumes from pause, closes settings or stops a replay; in other states it
    /// does nothing.
    /// </summary>
    void OnBackPressed() {
        switch (appState) {
            case AppState.Playing: Pause(); break;
            case AppState.Paused: Resume(); break;
            case AppState.Settings: CloseSettings(); break;
            case AppState.Replay: StopReplay(); break;
            default: break;
        }
    }

    void StartReplay() {
        // Only one replay at a time. When none can be created from the game, a UI sound plays and
        // nothing changes.
        if (currentGame == null || replayPlayer != null) return;
        ReplayCamera? replay = ReplayCamera.Create(currentGame);
        if (replay == null) {
            AudioSystem.Instance?.PlayClip(AppHost.StringTable.K(), Bus.UI, 0.6f);
            return;
        }
        GD.Print(AppHost.StringTable.Wn(), currentGame.Hazards.Count, AppHost.StringTable.WO());
        // Only a start from the shop returns to the shop; every other start returns to the pause
        // menu.
        previousState2 = appState == AppState.Shop ? AppState.Shop : AppState.Paused;
        FreeNode(ref pauseView);
        FreeNode(ref shopView);
        replayPlayer = replay;
        appState = AppState.Replay;
        hud.hudVisible = false;
        gameLayer.Visible = false;
        replayOverlay = new ReplayOverlay();
        hud2.AddChild(replayOverlay);
        SetMouseCaptured(true);
    }

    void StopReplay() {
        if (currentGame == null || replayPlayer == null) return;
        GD.Print(AppHost.StringTable.Wo());
        ClearReplay();
        hud.hudVisible = true;
        gameLayer.Visible = true;
        if (previousState2 == AppState.Shop) {
            ShowShop();
            return;
        }
        // Pause only acts from Playing, so the state is set to Playing first for it to reopen the
        // pause menu.
        appState = AppState.Playing;
        Pause();
    }

    void ClearReplay() {
        // Returns early when no replay is active, so the many callers can use it freely. Otherwise
        // it releases the replay, restores the gameplay camera and shows the game layer.
        if (replayPlayer == null && replayOverlay == null) return;
        GD.Print(AppHost.StringTable.WP());
        replayPlayer?.Release();
        replayPlayer = null;
        FreeNode(ref replayOverlay);
        if (currentGame != null) {
            currentGame.Camera.MakeCurrent();
            currentGame.Input.ClearAll();
        }
        gameLayer.Visible = true;
    }

    public override void _Notification(int what) {
        // Losing window focus pauses only during active play; a close request saves both settings
        // stores and stops telemetry.
        if (what == NotificationApplicationFocusOut && appState == AppState.Playing) Pause();
        if (what == NotificationWMCloseRequest) {
            GameSettings.Instance.Save();
            Settings2.Shared.Save(false);
            TelemetryPipeClient.Instance.Stop();
        }
    }

    /// <summary>
    /// Values shared between _Ready and the two startup callbacks: the background load on the
    /// worker task and the language picker's choice.
    /// </summary>
    private sealed class StartupSequence {
        public Main Owner = null!;
        public GameSettings Settings = null!;
        public bool IsWindowsExport;
        public AudioSystem Audio = null!;
        public int TextureQuality;

        /// <summary>
        /// The background load: an exported Windows build checks its files against the signed
        /// manifest first, then the textures and the sounds are built, with progress reported
        /// through SetProgress.
        /// </summary>
        public void LoadInBackground() {
            if (IsWindowsExport) Owner.connectionResult = IntegrityVerifier.VerifyManifest(IntegrityVerifier.ExeDir);
            MaterialTextures.Instance = new MaterialTextures(TextureQuality, Owner.SetProgress);
            Audio.BuildSounds();
        }

        /// <summary>
        /// The language picked on first run is saved before the picker goes and the warning shows.
        /// </summary>
        public void OnLanguageChosen(int language) {
            Settings.Language = language;
            Settings.Save();
            Owner.languageIndex = language;
            Owner.FreeNode(ref Owner.languagePicker);
            Owner.ShowWarning();
        }
    }

    /// <summary>
    /// Receives the name typed on first run, stores it cleaned and marks the name as chosen, then
    /// moves on to the title.
    /// </summary>
    private sealed class NameSelection {
        public Main Owner = null!;
        public GameSettings Settings = null!;

        public void OnNameChosen(string name) {
            Settings.PlayerName = NameSetupView.SanitizeName(name);
            Settings.NameChosen = true;
            Settings.Save();
            Owner.FreeNode(ref Owner.nameSetup);
            Owner.ShowTitle2();
        }
    }

    /// <summary>
    /// The map picked in the map chooser (MapId) and the stage it starts on (Stage).
    /// </summary>
    private sealed class MapSelection {
        public int MapId;
        public Main Owner = null!;
        public int Stage;

        public bool IsChosen(MapSelectView.MapInfo map) => map.Id == MapId;

        /// <summary>
        /// Saves the map, builds the game for it when the map or stage differs from the current
        /// one (the world reads the map when it is built), and starts play: the training range
        /// when bots are off on a level that has it, otherwise the tutorial or the shop first.
        /// </summary>
        public void Start() {
            GameSettings settings = GameSettings.Instance;
            bool sameMap = Owner.currentGame!.Level.IsActive == (MapId == 1);
            settings.MapID = MapId;
            settings.Save();
            Owner.FreeNode(ref Owner.mapSelect);
            if (sameMap) Owner.ChangeDifficulty(Stage);
            else Owner.SetCurrentGame(new Game(MaterialTextures.Instance, Math.Clamp(Stage, 1, 3)));
            if (!settings.BotsEnabled && Owner.currentGame!.Level.IsActive) Owner.ResumeAndStart();
            else Owner.StartTutorialOrPlay();
        }
    }

    /// <summary>
    /// Runs the controls view's follow-up (OnDone) after closing the view.
    /// </summary>
    private sealed class ControlsOpen {
        public Main Owner = null!;
        public Action OnDone = null!;

        public void Close() {
            Owner.FreeNode(ref Owner.controlsView);
            OnDone();
        }
    }

    /// <summary>
    /// Starts the match on a session this program hosts, on the host's map.
    /// </summary>
    private sealed class SessionStart {
        public Main Owner = null!;
        public Session Session = null!;

        public void Start() {
            Owner.ChangeDifficulty(Session.MapNumber);
            Owner.StartOnlineGame(Session);
        }
    }

    /// <summary>
    /// Watches a session being joined: the welcome starts the match on its map, an error is shown
    /// in the multiplayer view, and after 10 seconds without a welcome the attempt is
    /// dropped. Each step acts only while this session is still the pending one.
    /// </summary>
    private sealed class TimedAction {
        public Main Owner = null!;
        public Session Session = null!;

        public void OnError(string error) {
            if (Owner.session != Session) return;
            Owner.session = null;
            Owner.multiplayerView?.SetStatus(error);
        }

        public void OnWelcome(RoomState welcome) {
            if (Owner.session != Session) return;
            Owner.session = null;
            Owner.ChangeDifficulty(Session.MapNumber);
            Owner.StartOnlineGame(Session);
        }

        public void OnTimeout() {
            if (Owner.session != Session) return;
            Session.Stop2();
            Owner.session = null;
            Owner.multiplayerView?.SetStatus(Translator.Translate(AppHost.StringTable.iy()));
        }
    }

    /// <summary>
    /// Carries a running match's map changes to OnRoundEnded.
    /// </summary>
    private sealed class MatchSetup {
        public Main Owner = null!;
        public Session Match = null!;

        public void OnMapChanged(int map) => Owner.OnRoundEnded(Match, map);
    }

    /// <summary>
    /// Callbacks handed to views and queries by the self-test: the views built only for the layout
    /// checks get do-nothing actions, and the samples printed get short describers.
    /// </summary>
    private sealed class CallbackCache {
        public static readonly CallbackCache bwl = new();
        static string Sep => AppHost.StringTable.Dn();

        public int A(int value) => value;
        public void A(bool _) { }
        public void A(string _) { }
        public void A(SettingsChange _) { }
        public bool A(NodeRecord piece) => piece.IsActive;
        public string a(ShopItem2 item) => $"{item.Level}{Sep}{item.WeaponName}{Sep}{item.ThemeKey}{Sep}{item.PriceIndex}{Sep}{item.Stock}{Sep}{item.Label}";
        public void a(int _) { }
        public void B(int _) { }
        public void b() { }
        public void C() { }
        public void c() { }
        public void D() { }
        public void d() { }
        public void E() { }
        public void e() { }
        public bool e(Humanoid enemy) => enemy.IsAlive;
        public void F() { }
        public bool F(Humanoid enemy) => enemy.IsAlive;
        public void f() { }
        public string f(Humanoid enemy) => enemy.GroundPosition.ToString();
        public void G() { }
        public void g() { }
        public void H() { }
        public void h() { }
        public void I() { }
        public void i() { }
        public void J() { }
        public void j() { }
        public void K() { }
        public void k() { }
        public void L() { }
        public void l() { }
        public void M() { }
        public void m() { }
        public void N() { }

        public static string DescribeNameSample(string name) => NetworkHelpers.ParseHostPort(name) is { } hostPort ? hostPort.host + Sep + hostPort.port : AppHost.StringTable.xU();
        public static string DescribeTextSample(string text) => NetworkHelpers.Sanitize(text);
        public static string DescribeAddressSample(string address) => NetworkHelpers.ParseAddress(address) is ServerAddress parsed ? NetworkHelpers.FormatAddress(parsed) : AppHost.StringTable.xU();
        public static string DescribeServer(ServerList.ServerEntry server) => server.Name + Sep + server.Address;
        public static string DescribeService(MdnsBrowser.ServiceEndpoint service) => service.Name + Sep + service.Host + Sep + service.Port;
        public static int PlayerKey(KeyValuePair<int, string> player) => player.Key;
        public static string PlayerEntryText(KeyValuePair<int, string> player) => player.Key + Sep + player.Value;
        public static string DescribePeer(NetworkPeer peer) => peer.Id + Sep + peer.Label;
        public static string DescribeMessage(RoomState message) => message.Kind;
        public static bool IsTrackedMessage(RoomState message) => message.Kind == AppHost.StringTable.ck();
        public static bool IsListedMessage(RoomState message) => message.Kind == AppHost.StringTable.ck();
        public static string DescribeListedMessage(RoomState message) => $"{message.killer}{Sep}{message.HeadShot}";
        public static bool AllowUpdate() => true;
        public static void OnTestServerChosen(int players, string name) { }
        public static void OnTestServiceChosen(MdnsBrowser.ServiceEndpoint service, string name) { }
        public static void OnTestLobbyJoin(string code, string name) { }
        public static void OnTestClose() { }
        public static void OnTestLobbyOptions(string code, string name, string options, int value) { }
    }
}
