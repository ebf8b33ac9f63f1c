using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ShootAndDestroy;

namespace Engine;

/// <summary>
/// Properties missing from the JSON file keep their initializer values, because deserialization
/// starts from the parameterless constructor and only assigns the properties it finds.
/// </summary>
public sealed class GameSettings
{
    /// <summary>
    /// Camel-case naming stores ChR as chR and MapID as mapID. Load and Save both use this one
    /// instance, so names written are the names read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    /// <summary>
    /// Static initializers run in textual order, so JsonOptions above is already built when Load
    /// runs here. Moving this line above it would make Load deserialize without the camel-case
    /// policy.
    /// </summary>
    public static GameSettings Instance = Load();

    /// <summary>
    /// When true, Save returns before touching the disk. Load does not check it.
    /// </summary>
    [JsonIgnore]
    public static bool SaveDisabled;

    // ---- Video ----
    public int SettingsVersion { get; set; } = 1;
    public int Preset { get; set; } = 2;
    /// <summary>
    /// ClampAll keeps this in 0..2, and among the presets only PERFORMANCE sets it, to 0.
    /// </summary>
    public int FpsLimit { get; set; } = 0;
    /// <summary>
    /// Clamped to 0.50..1.0 on load, and a NaN or infinite value loads as 1.0.
    /// </summary>
    public double RenderScale { get; set; } = 1.0;
    public int Msaa { get; set; } = 1;
    public int ShadowQuality { get; set; } = 2;
    public bool Ssao { get; set; } = true;
    public double SsaoIntensity { get; set; } = 1.2;
    public bool Bloom { get; set; } = true;
    public double BloomIntensity { get; set; } = 0.55;
    public int TextureQuality { get; set; } = 1;
    public bool Vignette { get; set; } = true;
    public bool ShowFPS { get; set; } = true;

    // ---- Controls ----
    public double Fov { get; set; } = 95;
    public bool Fullscreen { get; set; } = true;
    public bool ViewBob { get; set; } = true;
    public double Sensitivity { get; set; } = 1.0;
    public double AdsSensitivity { get; set; } = 0.85;   // multiplier applied while aiming
    public double ScopeSensitivity { get; set; } = 0.55;
    public bool InvertY { get; set; } = false;
    public bool AdsToggle { get; set; } = false;        // hold vs toggle
    public bool SprintToggle { get; set; } = false;
    public bool CrouchToggle { get; set; } = false;
    /// <summary>
    /// Maps action names to key codes. Each instance gets its own dictionary because
    /// DefaultKeyBindings builds a new one on every call.
    /// </summary>
    public Dictionary<string, int> Keys { get; set; } = DefaultKeyBindings();

    // ---- Audio ----
    public double MasterVolume { get; set; } = 0.80;
    public double GunVolume { get; set; } = 0.90;
    public double HitVolume { get; set; } = 0.85;
    public double FootstepVolume { get; set; } = 0.50;
    public double BreathVolume { get; set; } = 0.85;
    public double AmbientVolume { get; set; } = 0.45;
    public double UiVolume { get; set; } = 0.60;
    public bool HitSound { get; set; } = true;

    // ---- Gameplay / HUD ----
    public double ChR { get; set; } = 0.10;
    public double ChG { get; set; } = 1.0;
    public double ChB { get; set; } = 0.35;
    public double ChLength { get; set; } = 7;
    public double ChThickness { get; set; } = 2;
    public double ChGap { get; set; } = 4;
    public double ChDotSize { get; set; } = 2;
    public bool ChOutline { get; set; } = true;
    public bool ChDynamic { get; set; } = true;
    public bool HitMarker { get; set; } = true;
    public double Brightness { get; set; } = 1.0;

    // ---- Gameplay rules ----
    public bool Stamina { get; set; } = true;          // 5s sprint, then forced stop
    public double SprintDuration { get; set; } = 5.0;
    public bool InfiniteAmmo { get; set; } = false;    // default false for realistic reload

    // ---- Visuals ----
    public int TimeOfDay { get; set; } = 1;            // 0=TWILIGHT 1=DAY 2=OVERCAST 3=DUSK
    public double Fog { get; set; } = 0.30;
    public double Contrast { get; set; } = 0.08;
    public double Saturation { get; set; } = 1.05;

    // ---- Cinematic effects ----
    public bool MotionBlur { get; set; } = false;
    public double MotionBlurAmount { get; set; } = 0.25;
    public bool AutoExposure { get; set; } = true;
    public bool DofADS { get; set; } = true;
    public bool FilmGrain { get; set; } = false;
    public bool TemporalAA { get; set; } = true;
    public bool ShowStats { get; set; } = true;
    public int BodyDetail { get; set; } = 1;       // 0 LOW, 1 MEDIUM, 2 HIGH

    // ---- Crosshair options ----
    public int ChStyle { get; set; } = 1;           // 0=CLASSIC 1=DOT 2=CIRCLE 3=T-SHAPE 4=SPLIT 5=CHEVRON
    public double ChCircleRadius { get; set; } = 11;
    public double ChOpacity { get; set; } = 1.0;
    public double ChOutlineThickness { get; set; } = 1.0;

    // ---- Gore / corpses ----
    public bool Blood { get; set; } = true;
    public int BloodAmount { get; set; } = 2;         // 0 LOW 1 MED 2 HIGH
    public double BloodDecalTime { get; set; } = 60;  // seconds
    public double CorpseTime { get; set; } = 4;       // seconds until sink

    // ---- Bot / training course ----
    public bool BotsEnabled { get; set; } = true;
    public int BotCount { get; set; } = 5;
    public int BotMovement { get; set; } = 1;      // 0 STATIC, 1 PATROL, 2 AGGRESSIVE
    public double BotSpeed { get; set; } = 1.0;
    public double BotHealth { get; set; } = 100;
    public double BotRespawn { get; set; } = 1.2;
    public int BotDistance { get; set; } = 3;      // 0 CLOSE, 1 MID, 2 FAR, 3 MIXED
    public bool HeadshotOnly { get; set; } = false;
    public int MapID { get; set; } = 1;
    public int BotDifficulty { get; set; } = 1;      // 0 EASY 1 NORMAL 2 HARD 3 ELITE
    public double PlayerDamage { get; set; } = 1.0;

    // ---- Player profile ----
    public bool TutorialDone { get; set; } = false;
    public string PlayerName { get; set; } = Loc.T("player_default_name");
    public bool NameChosen { get; set; } = false;
    public int Language { get; set; } = -1;          // -1 auto / OS locale
    public bool GuideShown { get; set; } = false;
    public int Outfit { get; set; } = 0;             // 0 STEALTH 1 TAN 2 SNOW 3 WOODLAND 4 GHILLIE 5 BLOCKADE 6 VAPOR
    public int Gloves { get; set; } = 1;             // 0 off / plain, 1 black, 2 tan
    public int Pants { get; set; } = 0;              // 0 STEALTH 1 TAN 2 SNOW 3 WOODLAND 4 GHILLIE 5 BLOCKADE
    public int VestStyle { get; set; } = 0;          // 0 chest rig, 1 crossing holsters, 2 tactical panels, 3 one-shoulder strap
    public int Headwear { get; set; } = 0;           // 0 NONE 1 CAP 2 BEANIE 3 HEADSET 4 BERET
    public bool AutoQuality { get; set; } = true;
    public bool Bodycam { get; set; } = true;
    public double BodycamDistortion { get; set; } = 0.55;
    public bool BodycamGrain { get; set; } = true;
    public bool BodycamOverlay { get; set; } = true;
    public bool ShowCrosshair { get; set; } = true;

    /// <summary>
    /// Built fresh on each read from the three channel doubles narrowed to float. The
    /// three-argument Godot Color constructor leaves alpha at 1, so ChOpacity is not part of this
    /// value.
    /// </summary>
    public Color CrosshairColor => new Color((float)ChR, (float)ChG, (float)ChB);

    /// <summary>0=PERFORMANCE  1=BALANCED  2=ULTRA  3=UNREAL</summary>
    public void ApplyPreset(int p)
    {
        Preset = p;
        // Preset keeps the raw argument, while the switch sends any value other than 0, 1 or 2,
        // including negatives and 4, to the default branch. No preset touches TextureQuality or
        // Vignette.
        switch (p)
        {
            case 0: // PERFORMANCE — floor of 0.6×FSR; depth-of-field off
                Msaa = 0; ShadowQuality = 1; Ssao = false; Bloom = false; MotionBlur = false;
                RenderScale = 0.60; AutoExposure = true; DofADS = false; FilmGrain = false;
                TemporalAA = false; BodyDetail = 0; FpsLimit = 0; // no frame cap
                break;
            case 1: // BALANCED — 0.75×FSR + TAA
                Msaa = 1; ShadowQuality = 2; Ssao = false; Bloom = true; MotionBlur = false;
                RenderScale = 0.75; AutoExposure = true; DofADS = false; FilmGrain = false;
                TemporalAA = true; BodyDetail = 1;
                break;
            case 2: // ULTRA — 0.85×FSR + TAA
                Msaa = 1; ShadowQuality = 2; Ssao = true; Bloom = true; MotionBlur = false;
                RenderScale = 0.85; AutoExposure = true; DofADS = true; FilmGrain = false;
                TemporalAA = true; BodyDetail = 1;
                break;
            default: // UNREAL — 1.0×FSR (identity) + TAA
                Msaa = 2; ShadowQuality = 3; Ssao = true; Bloom = true; MotionBlur = false;
                RenderScale = 1.0; AutoExposure = true; DofADS = true; FilmGrain = true;
                TemporalAA = true; BodyDetail = 2;
                break;
        }
    }

    public void ResetGameplayDefaults()
    {
        // A throwaway default instance supplies the initializer values, so changing a default
        // above also changes what this reset restores. BotsEnabled, HeadshotOnly, MapID and the
        // toggles are written as literals instead.
        var d = new GameSettings();
        BotsEnabled = true;
        BotCount = d.BotCount;
        BotDifficulty = d.BotDifficulty;
        BotHealth = d.BotHealth;
        BotSpeed = d.BotSpeed;
        BotMovement = d.BotMovement;
        BotRespawn = d.BotRespawn;
        BotDistance = d.BotDistance;
        PlayerDamage = d.PlayerDamage;
        HealthRegen = false;
        Stamina = true;
        SprintDuration = d.SprintDuration;
        InfiniteAmmo = false;
        HeadshotOnly = false;
        MapID = 1;
        BloodDecalTime = d.BloodDecalTime;
        CorpseTime = d.CorpseTime;
        // BloodAmount returns to 2 only while Blood is on. With Blood off it keeps whatever value
        // it had.
        if (Blood) BloodAmount = 2;
    }
    /// <summary>
    /// Serialized like the other properties even though it is declared after the methods. ClampAll
    /// and ResetGameplayDefaults both force it to false.
    /// </summary>
    public bool HealthRegen { get; set; } = false;

    /// <summary>
    /// Indexer-style initializers overwrite on a repeated key instead of throwing, so if two
    /// entries produce the same action name the later one wins. This dictionary also decides which
    /// action names ClampAll accepts from the file.
    /// </summary>
    public static Dictionary<string, int> DefaultKeyBindings() => new Dictionary<string, int>
    {
        ["Forward"] = (int)Key.W,         ["Back"] = (int)Key.S,
        ["Left"] = (int)Key.A,            ["Right"] = (int)Key.D,
        ["Sprint"] = (int)Key.Shift,      ["Crouch"] = (int)Key.C,
        ["Jump"] = (int)Key.Space,        [AppHost.StringTable.aam()] = (int)Key.Alt,
        ["Reload"] = (int)Key.R,          [AppHost.StringTable.jH()] = 1001,
        [AppHost.StringTable.aaN()] = 1002,
        [AppHost.StringTable.aan()] = (int)Key.Key1, [AppHost.StringTable.aaO()] = (int)Key.Key2,
        [AppHost.StringTable.aao()] = (int)Key.Key3, [AppHost.StringTable.aaP()] = (int)Key.Key4,
        ["Inspect"] = (int)Key.F,         [AppHost.StringTable.gX()] = (int)Key.G,
        ["Thermal"] = (int)Key.T,         [AppHost.StringTable.aaQ()] = (int)Key.L,
        [AppHost.StringTable.DE()] = (int)Key.V, [AppHost.StringTable.fI()] = (int)Key.F5,
        [AppHost.StringTable.jx()] = (int)Key.Z, [AppHost.StringTable.aaq()] = (int)Key.Y,
    };

    public int GetKeyBinding(GameAction action)
    {
        // Looks up the enum member's name, then falls back to the default table, and returns -1
        // when neither has it. For example, an action that is absent from both gives -1.
        if (Keys.TryGetValue(action.ToString(), out int k)) return k;
        return DefaultKeyBindings().TryGetValue(action.ToString(), out int d) ? d : -1;
    }

    static string FilePath =>
        ProjectSettings.GlobalizePath("user://settings.json");

    /// <summary>
    /// NaN and ±Infinity take the fallback, and finite values go through Mathf.Clamp. For example,
    /// Clamp(200, 60, 130, 95) gives 130 and Clamp(NaN, 60, 130, 95) gives 95.
    /// </summary>
    static double Clamp(double v, double lo, double hi, double fallback) =>
        double.IsFinite(v) ? Mathf.Clamp(v, lo, hi) : fallback;

    public void ClampAll()
    {
        // Fresh defaults serve as fallbacks for non-finite doubles. A few fields use literal
        // fallbacks instead, such as RenderScale, Brightness, ChOpacity, BotSpeed, BotHealth and
        // PlayerDamage.
        var def = new GameSettings();
        Preset = Mathf.Clamp(Preset, 0, 4);
        Msaa = Mathf.Clamp(Msaa, 0, 3);
        ShadowQuality = Mathf.Clamp(ShadowQuality, 0, 4);
        TextureQuality = Mathf.Clamp(TextureQuality, 0, 2);
        FpsLimit = Mathf.Clamp(FpsLimit, 0, 2);
        TimeOfDay = Mathf.Clamp(TimeOfDay, 0, 3);
        // A file value of 45 becomes 60, while 110 passes unchanged.
        Fov = Clamp(Fov, 60, 130, def.Fov);
        Sensitivity = Clamp(Sensitivity, 0.01, 10, def.Sensitivity);
        AdsSensitivity = Clamp(AdsSensitivity, 0.05, 3, def.AdsSensitivity);
        ScopeSensitivity = Clamp(ScopeSensitivity, 0.05, 3, def.ScopeSensitivity);
        RenderScale = Clamp(RenderScale, 0.50, 1.0, 1.0);
        MasterVolume = Clamp(MasterVolume, 0, 1, def.MasterVolume);
        GunVolume = Clamp(GunVolume, 0, 1, def.GunVolume);
        HitVolume = Clamp(HitVolume, 0, 1, def.HitVolume);
        FootstepVolume = Clamp(FootstepVolume, 0, 1, def.FootstepVolume);
        BreathVolume = Clamp(BreathVolume, 0, 1, def.BreathVolume);
        AmbientVolume = Clamp(AmbientVolume, 0, 1, def.AmbientVolume);
        UiVolume = Clamp(UiVolume, 0, 1, def.UiVolume);
        Fog = Clamp(Fog, 0, 1, def.Fog);
        ChR = Clamp(ChR, 0, 1, def.ChR); ChG = Clamp(ChG, 0, 1, def.ChG); ChB = Clamp(ChB, 0, 1, def.ChB);
        ChLength = Clamp(ChLength, 0, 25, def.ChLength);
        ChThickness = Clamp(ChThickness, 0.5, 8, def.ChThickness);
        ChGap = Clamp(ChGap, -3, 20, def.ChGap);
        ChDotSize = Clamp(ChDotSize, 1, 8, def.ChDotSize);
        Brightness = Clamp(Brightness, 0.30, 2, 1.0);
        Contrast = Clamp(Contrast, -0.30, 0.60, def.Contrast);
        Saturation = Clamp(Saturation, 0, 2, def.Saturation);
        SsaoIntensity = Clamp(SsaoIntensity, 0, 3, def.SsaoIntensity);
        BloomIntensity = Clamp(BloomIntensity, 0, 2, def.BloomIntensity);
        // Keybind migration/validation
        var cleanKeys = new Dictionary<string, int>();
        var defaultKeys = DefaultKeyBindings();
        // Keeps only entries whose action exists in the default table and whose code lies strictly
        // between 0 and 33554432. A null Keys from the file is treated as empty. For example,
        // {"Jump":0,"Foo":5} keeps neither entry.
        foreach (var (action, key) in Keys ?? new Dictionary<string, int>())
            if (defaultKeys.ContainsKey(action) && key > 0 && key < 33554432)
                cleanKeys[action] = key;
        // Refills every action the file lacked or that was rejected above, so the finished map
        // always has exactly the default action set. In the example, Jump comes back as Space.
        foreach (var (action, key) in defaultKeys)
            if (!cleanKeys.ContainsKey(action)) cleanKeys[action] = key;
        // Replacing the dictionary rather than editing it in place also drops any comparer or
        // extra entries that came from the loaded one.
        Keys = cleanKeys;
        BodyDetail = Mathf.Clamp(BodyDetail, 0, 2);
        ChStyle = Mathf.Clamp(ChStyle, 0, 5);
        ChCircleRadius = Clamp(ChCircleRadius, 2, 40, def.ChCircleRadius);
        ChOpacity = Clamp(ChOpacity, 0.1, 1, 1.0);
        ChOutlineThickness = Clamp(ChOutlineThickness, 0.5, 4, 1.0);
        MotionBlurAmount = Clamp(MotionBlurAmount, 0, 1, def.MotionBlurAmount);
        BloodAmount = Mathf.Clamp(BloodAmount, 0, 2);
        BloodDecalTime = Clamp(BloodDecalTime, 5, 600, def.BloodDecalTime);
        CorpseTime = Clamp(CorpseTime, 1, 60, def.CorpseTime);
        BotCount = Mathf.Clamp(BotCount, 1, 12);
        BotMovement = Mathf.Clamp(BotMovement, 0, 2);
        BotSpeed = Clamp(BotSpeed, 0.3, 2, 1.0);
        BotHealth = Clamp(BotHealth, 10, 500, 100);
        BotRespawn = Clamp(BotRespawn, 0.2, 10, def.BotRespawn);
        BotDistance = Mathf.Clamp(BotDistance, 0, 3);
        MapID = Mathf.Clamp(MapID, 0, 3);
        BotDifficulty = Mathf.Clamp(BotDifficulty, 0, 3);
        PlayerDamage = Clamp(PlayerDamage, 0.0, 3.0, 1.0);
        // A JSON null for playerName becomes the localized default, and the line below cuts names
        // over 16 characters down to their first 16.
        PlayerName ??= Loc.T("player_default_name");
        if (PlayerName.Length > 16) PlayerName = PlayerName.Substring(0, 16);
        // Range -1..2, where -1 means follow the OS locale as declared above.
        Language = Mathf.Clamp(Language, -1, 2);
        Outfit = Mathf.Clamp(Outfit, 0, 6);
        Gloves = Mathf.Clamp(Gloves, 0, 2);
        Pants = Mathf.Clamp(Pants, 0, 5);
        VestStyle = Mathf.Clamp(VestStyle, 0, 3);
        Headwear = Mathf.Clamp(Headwear, 0, 4);
        // These four are forced no matter what the file holds, so whatever value is stored on disk
        // for them has no effect after loading.
        Stamina = true; // ALWAYS enabled
        SprintDuration = def.SprintDuration;
        InfiniteAmmo = false; // ALWAYS disabled
        HealthRegen = false;
        BodycamDistortion = Clamp(BodycamDistortion, 0.0, 1.0, def.BodycamDistortion);

        // Runs last, so every bot, damage, map and gore-timing value clamped above ends at its
        // default after each Load.
        ResetGameplayDefaults();
    }

    public static GameSettings Load()
    {
        try
        {
            var fi = new System.IO.FileInfo(FilePath);
            // A missing file, or one of 256000 bytes or more, skips straight to defaults without
            // reading anything.
            if (fi.Exists && fi.Length < 256000) // Max file size
            {
                // Malformed JSON or a type mismatch throws. The catch below only prints it and
                // falls through to defaults.
                var loaded = JsonSerializer.Deserialize<GameSettings>(
                    System.IO.File.ReadAllText(FilePath), JsonOptions);
                // A file containing just the JSON literal null deserializes to null and also ends
                // in defaults.
                if (loaded != null)
                {
                    loaded.ClampAll();
                    return loaded;
                }
            }
        }
        catch (Exception e) { GD.Print("Settings load error: " + e.Message); }
        // Defaults still go through ClampAll so both exits of Load leave the object in the same
        // normalized shape.
        var s = new GameSettings();
        s.ClampAll();
        return s;
    }

    public void Save()
    {
        // Nothing is written and no temporary file is created while this flag is set.
        if (SaveDisabled) return;
        try
        {
            // Write-then-swap: serialize to a sibling file first, then
            // File.Move over the real one, so an interrupted write cannot
            // leave settings.json empty or partial.
            var tmp = FilePath + ".tmp";
            System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
            // The overwrite flag lets the move replace an existing settings.json. Any IO failure
            // is printed and swallowed, so callers get no signal that the save did not happen.
            System.IO.File.Move(tmp, FilePath, true);
        }
        catch (Exception e) { GD.Print("Settings save error: " + e.Message); }
    }
}
