/*
 * Builds a modal settings window whose left column of tab buttons selects which group of settings
 * is rebuilt into a scrolling list on the right. Each control reads its starting value from the
 * shared settings singleton and writes changes straight back into it, mostly through reflection on
 * a property name. After each write, the settings are saved and the host callback is told which
 * topic changed. Key rebinding waits on a one-shot key callback and swaps keys when they conflict.
 * The footer resets the visible tab from a fresh default settings object, or saves and closes the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Engine;
using Godot;

namespace ShootAndDestroy;

/// <summary>
/// Settings window with a tab list on the left. Settings are applied live and the host is told about
/// each change through a <see cref="SettingsChange"/>.
/// </summary>
public partial class SettingsView : ColorRect
{
    /// <summary>
    /// Host callback that receives a topic for every applied change; it is also called directly by
    /// the language, preset, rebind and reset handlers, which skip Changed.
    /// </summary>
    private readonly Action<SettingsChange> _onChanged;
    /// <summary>
    /// Called once by DoneAndClose after saving; closing the window is left to the host.
    /// </summary>
    private readonly Action _close;
    private readonly string[] _tabs;
    private readonly List<Button> _tabButtons = new();
    private readonly VBoxContainer _content;
    private readonly ScrollContainer _scroll;
    private readonly Label _title;
    /// <summary>
    /// Index of the visible tab, which BuildContent and ResetCurrent use to pick the builder and
    /// the property list; 0 is General, 3 is Keys and 6 is Vehicles.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Non-null only while the Crosshair tab is built, so Changed redraws the preview only when it
    /// is on screen.
    /// </summary>
    private CrosshairPreview _crosshairPreview;
    /// <summary>
    /// Non-null only while the General tab is built, so Changed can move the tier dropdown to
    /// "Custom" without touching a freed control.
    /// </summary>
    private OptionButton _presetDropdown;

    /// <summary>
    /// Width of every row: labels occupy x 4 to 292 and controls start at x 300, so anything added
    /// to a row must fit within this width.
    /// </summary>
    private const float Col = 720f;

    /// <summary>
    /// All reads and writes, including reflective ones, go to this one shared instance, so a change
    /// is global as soon as it is applied.
    /// </summary>
    private static GameSettings S => GameSettings.Instance;

    public SettingsView(Action<SettingsChange> onChanged, Action close)
    {
        _onChanged = onChanged;
        _close = close;
        // The order of these titles must match the case numbers in BuildContent and the indexes of
        // TabProperties.
        _tabs = new[]
        {
            Translator.Translate(LocKeys.SettingsTabGeneral), Translator.Translate(LocKeys.SettingsTabMap), Translator.Translate(LocKeys.SettingsTabControls),
            Translator.Translate(LocKeys.SettingsTabKeys), Translator.Translate(LocKeys.SettingsTabAudio), Translator.Translate(LocKeys.SettingsTabCrosshair), Translator.Translate(LocKeys.MenuVehicles),
        };
        Color = new Color(0f, 0f, 0f, 0.55f);
        SetAnchorsPreset(LayoutPreset.FullRect);

        var wrap = UiFactory.CreateCenteredContainer(this);
        var panel = UiFactory.CreateCardPanel(28);
        wrap.AddChild(panel);
        var root = UiFactory.CreateHBox(30);
        panel.AddChild(root);

        var nav = UiFactory.CreateVBox(8, BoxContainer.AlignmentMode.Begin);
        nav.AddChild(UiFactory.CreateLabel(Translator.Translate(LocKeys.SettingsTitle), 30, true, null));
        nav.AddChild(UiFactory.CreateSpacer(14));
        for (var i = 0; i < _tabs.Length; i++)
        {
            // A per-iteration copy is needed because the for loop variable is shared across
            // iterations; without it every button would select index 7.
            var tabIndex = i;
            var button = UiFactory.CreateButton(_tabs[i], () => SelectTab(tabIndex), 14, false, 190, 40, true);
            _tabButtons.Add(button);
            nav.AddChild(button);
        }
        root.AddChild(nav);

        var main = UiFactory.CreateVBox(10, BoxContainer.AlignmentMode.Begin);
        main.AddChild(_title = UiFactory.CreateLabel(string.Empty, 22, true, null));
        _scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        // Starting size only; _Process recomputes the height every frame.
        _scroll.CustomMinimumSize = new Vector2(Col + 30, 560);
        _scroll.SizeFlagsVertical = SizeFlags.ExpandFill;
        _content = UiFactory.CreateVBox(6, BoxContainer.AlignmentMode.Begin);
        _scroll.AddChild(_content);
        main.AddChild(_scroll);

        var footer = UiFactory.CreateHBox(12);
        footer.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        footer.AddChild(UiFactory.CreateButton(Translator.Translate(LocKeys.SettingsResetTab), ResetCurrent, 13, false, 250, 38, false));
        footer.AddChild(UiFactory.CreateButton(Translator.Translate(LocKeys.SettingsDone), DoneAndClose, 14, true, 180, 38, false));
        main.AddChild(footer);
        root.AddChild(main);

        // Runs last because SelectTab writes to _title and fills _content, and both must already
        // exist.
        SelectTab(0);
    }

    // Keep the panel comfortable across window sizes.
    public override void _Process(double delta)
    {
        // Height is 86% of the viewport minus 150, clamped to 240–680: a 1080-high window gives
        // 778.8, which is clamped to 680, and a 600-high window gives 366.
        var screen = GetViewportRect().Size;
        _scroll.CustomMinimumSize = new Vector2(Col + 30, Mathf.Clamp(screen.Y * 0.86f - 150, 240, 680));
    }

    public void SelectTab(int i)
    {
        // The index must be within the seven tabs, or indexing _tabs throws.
        _tab = i;
        // SetPressedNoSignal updates the highlight without emitting the button's signals, so only
        // the chosen tab appears pressed.
        for (var t = 0; t < _tabButtons.Count; t++) _tabButtons[t].SetPressedNoSignal(t == i);
        _title.Text = _tabs[i];
        BuildContent();
        // Returns to the top because the new tab's content replaces the old list.
        _scroll.ScrollVertical = 0;
    }

    private void BuildContent()
    {
        // RemoveChild detaches the old rows at once so they stop taking layout space, while
        // QueueFree frees them at the end of the frame.
        foreach (var child in _content.GetChildren(false))
        {
            _content.RemoveChild(child);
            child.QueueFree();
        }
        // Cleared before building so that Changed never refers to a preview or dropdown from a
        // previous tab; the Crosshair and General builders set them again.
        _crosshairPreview = null;
        _presetDropdown = null;
        switch (_tab)
        {
            case 0: BuildGeneral(); break;
            case 1: BuildMap(); break;
            case 2: BuildControls(); break;
            case 3: BuildKeys(); break;
            case 4: BuildAudio(); break;
            case 5: BuildCrosshair(); break;
            // Tab 6, and any higher index, builds the Vehicles tab.
            default: BuildVehicles(); break;
        }
    }

    private void DoneAndClose()
    {
        // Drops any pending rebind so a key pressed after the window closes does not rebind an
        // action.
        ActionBindings.OnKey = null;
        S.Save();
        _close();
    }

    // ---- binding helpers ---------------------------------------------------

    private static PropertyInfo Prop(string property) =>
        typeof(GameSettings).GetProperty(property) ?? throw new ArgumentException(property);
    /// <summary>
    /// Prop finds a public GameSettings property by name and throws ArgumentException naming it if
    /// none exists. Get unboxes the value, so the property's type must be exactly T: double for
    /// sliders, bool for toggles and int for dropdowns.
    /// </summary>
    private static T Get<T>(string p) => (T)Prop(p).GetValue(S);
    /// <summary>
    /// Writes through reflection; the boxed value must be assignable to the property's type.
    /// </summary>
    private static void Put(string p, object v) => Prop(p).SetValue(S, v);

    /// <summary>
    /// Common tail for every per-control edit: adjusts the preset, redraws the preview if it is
    /// shown, saves, then notifies the host with the topic.
    /// </summary>
    private void Changed(SettingsChange topic)
    {
        // Any individual visual tweak moves the rig off every preset.
        if (topic == SettingsChange.Graphics && S.Preset != 4)
        {
            // Index 4 is "Custom" in the tier dropdown, so the stored tier and the visible
            // dropdown (when the General tab is shown) switch to it together.
            S.Preset = 4;
            _presetDropdown?.Select(4);
        }
        _crosshairPreview?.QueueRedraw();
        S.Save();
        _onChanged(topic);
    }

    /// <summary>
    /// Lays out one fixed-height row: the label on the left, the control (plus an optional trailing
    /// readout) at x 300, an optional small note under the label, and a faint divider on the bottom
    /// pixel.
    /// </summary>
    private void Row(string label, Control control, Control trail = null, string note = null)
    {
        // A note makes the row 58 high instead of 42 so the hint at y 32 fits, and the label and
        // controls move up slightly.
        var row = new Control { CustomMinimumSize = new Vector2(Col, note == null ? 42 : 58) };
        var text = UiFactory.CreateLabel(label, 14, true, null);
        text.Position = new Vector2(4, note == null ? 10 : 6);
        text.Size = new Vector2(288, 22);
        // Long labels are clipped at 288 px, and the tooltip keeps the full text readable.
        text.ClipText = true;
        text.TooltipText = label;
        row.AddChild(text);

        var holder = UiFactory.CreateHBox(14);
        holder.Position = new Vector2(300, note == null ? 5 : 4);
        holder.AddChild(control);
        if (trail != null)
        {
            trail.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            holder.AddChild(trail);
        }
        row.AddChild(holder);

        if (note != null)
        {
            var hint = UiFactory.CreateLabel(note, 11, false, UiFactory.FaintColor);
            hint.Position = new Vector2(4, 32);
            row.AddChild(hint);
        }

        var divider = new ColorRect { Color = new Color(1, 1, 1, 0.07f), Position = new Vector2(0, row.CustomMinimumSize.Y - 1), Size = new Vector2(Col, 1) };
        row.AddChild(divider);
        _content.AddChild(row);
    }

    /// <summary>
    /// Section caption in the accent colour, added as a 34-high spacer row so it lines up with
    /// Row's left margin.
    /// </summary>
    private void Header(string text)
    {
        var row = new Control { CustomMinimumSize = new Vector2(Col, 34) };
        var label = UiFactory.CreateLabel(text, 13, true, UiFactory.AccentColor);
        label.Position = new Vector2(4, 12);
        row.AddChild(label);
        _content.AddChild(row);
    }

    private void Paragraph(string text)
    {
        // Wraps at 10 px less than the row width so the text stays within the rows above it.
        _content.AddChild(UiFactory.CreateWrappedLabel(text, 11, Col - 10, UiFactory.FaintColor));
    }

    /// <summary>
    /// Binds an HSlider to a double property; the readout beside it shows format(value) and is
    /// refreshed on every change.
    /// </summary>
    private void Slider(string label, string property, double min, double max, double step, Func<double, string> format, SettingsChange topic, string note = null)
    {
        var value0 = Get<double>(property);
        var slider = new HSlider
        {
            MinValue = min, MaxValue = max, Step = step > 0 ? step : 0.001, Value = value0, CustomMinimumSize = new Vector2(300, 30),
            FocusMode = Control.FocusModeEnum.None,
        };
        var readout = UiFactory.CreateLabel(format(value0), 13, true, UiFactory.AccentColor);
        readout.CustomMinimumSize = new Vector2(70, 0);
        slider.ValueChanged += value =>
        {
            // Snaps to the step before storing: with step 0.05, a value of 0.37 gives Round(7.4) =
            // 7, so 0.35 is written.
            if (step > 0) value = Math.Round(value / step) * step;
            Put(property, value);
            readout.Text = format(value);
            Changed(topic);
        };
        Row(label, slider, readout, note);
    }

    /// <summary>
    /// Binds a CheckButton to a bool property; each toggle writes the property and goes through
    /// Changed.
    /// </summary>
    private void Toggle(string label, string property, SettingsChange topic, string note = null)
    {
        var toggle = new CheckButton { ButtonPressed = Get<bool>(property), FocusMode = Control.FocusModeEnum.None };
        toggle.Toggled += on =>
        {
            Put(property, on);
            Changed(topic);
        };
        Row(label, toggle, null, note);
    }

    /// <summary>
    /// Binds an OptionButton to an int property that holds the chosen index; it returns the control
    /// so a caller can keep it, and onChange runs after the host is notified.
    /// </summary>
    private OptionButton Dropdown(string label, string property, string[] choices, SettingsChange topic, string note = null, Action onChange = null)
    {
        var dd = new OptionButton { CustomMinimumSize = new Vector2(300, 32), FocusMode = Control.FocusModeEnum.None };
        dd.AddThemeFontSizeOverride("font_size", 14);
        foreach (var choice in choices) dd.AddItem(choice);
        // An out-of-range stored index is only clamped for display: with four choices, a stored 7
        // shows the last item, but the property keeps 7 until the user picks.
        dd.Select(Math.Clamp(Get<int>(property), 0, choices.Length - 1));
        dd.ItemSelected += index =>
        {
            // ItemSelected delivers a long, which is narrowed to int to match the property type.
            Put(property, (int)index);
            Changed(topic);
            onChange?.Invoke();
        };
        Row(label, dd, null, note);
        return dd;
    }

    /// <summary>
    /// Shows a 0–1 fraction as a whole percentage, e.g. 0.35 gives "35%".
    /// </summary>
    private static string Pct(double v) => (v * 100).ToString("0") + "%";
    private static string Num1(double v) => v.ToString("0.0");
    /// <summary>
    /// Rounds to whole numbers, so sliders with 0.5 steps show values such as 7.5 without the half.
    /// </summary>
    private static string Millis(double v) => v.ToString("0") + " ms";

    // ---- tabs ---------------------------------------------------------------

    private void BuildGeneral()
    {
        // Builds the General tab, including the quality tier and every rendering, effect and
        // display knob that TabProperties[0] resets.
        Header(LocKeys.SettingsLanguage);
        // Built manually because the language switch also notifies the host once more after this frame.
        var langField = new OptionButton { CustomMinimumSize = new Vector2(300, 32), FocusMode = Control.FocusModeEnum.None };
        foreach (var choice in Translator.Tokens) langField.AddItem(choice);
        // The stored index is clamped to 0–2 before selection.
        langField.Select(Math.Clamp(S.Language, 0, 2));
        langField.ItemSelected += index =>
        {
            // Sets the property directly instead of through Changed, so choosing a language never
            // moves the graphics tier to "Custom".
            S.Language = (int)index;
            S.Save();
            _onChanged(SettingsChange.Gameplay);
            CallDeferred(MethodName.RefreshLanguage);
        };
        Row(LocKeys.SettingsLanguage, langField, null, Translator.Translate(LocKeys.SettingsLanguageNote));

        Header(Translator.Translate(LocKeys.SettingsSectionCamera));
        Toggle(Translator.Translate(LocKeys.SettingsFirstPerson), "Bodycam", SettingsChange.Gameplay, Translator.Translate(LocKeys.SettingsFirstPersonNote));
        Slider(Translator.Translate(LocKeys.SettingsMouseSensitivity), "BodycamDistortion", 0, 1, 0.05, Pct, SettingsChange.Gameplay);
        Toggle(Translator.Translate(LocKeys.SettingsInvertY), "InvertY", SettingsChange.Gameplay);
        Toggle(Translator.Translate(LocKeys.SettingsDetachedView), "BodycamOverlay", SettingsChange.Gameplay);

        Header(Translator.Translate(LocKeys.MenuInterface));
        Toggle(Translator.Translate(LocKeys.SettingsDite), "BodycamGrain", SettingsChange.Graphics, Translator.Translate(LocKeys.SettingsDiteNote));

        Header(Translator.Translate(LocKeys.SettingsSectionDisplay));
        Toggle(Translator.Translate(LocKeys.SettingsRemoteCleanup), "Blood", SettingsChange.Gameplay, Translator.Translate(LocKeys.SettingsRemoteCleanupNote));

        Header(Translator.Translate(LocKeys.SettingsSectionGraphics));

        var tierChoices = new[] { Translator.Translate(LocKeys.SettingsTierLow), Translator.Translate(LocKeys.SettingsTierMedium), Translator.Translate(LocKeys.SettingsTierHigh), Translator.Translate(LocKeys.SettingsTierUltra), Translator.Translate(LocKeys.SettingsTierCustom) };
        _presetDropdown = new OptionButton { CustomMinimumSize = new Vector2(300, 32), FocusMode = Control.FocusModeEnum.None };
        foreach (var choice in tierChoices) _presetDropdown.AddItem(choice);
        _presetDropdown.Select(Math.Clamp(S.Preset, 0, 4));
        _presetDropdown.ItemSelected += index =>
        {
            // Tiers 0–3 apply a preset through ApplyPreset; only index 4 is stored as-is.
            if (index < 4) S.ApplyPreset((int)index);
            else S.Preset = 4; // "Custom" stops auto-applying from now on
            S.Save();
            // Goes straight to the host rather than Changed, because Changed would reset the tier
            // just chosen to "Custom".
            _onChanged(SettingsChange.Graphics);
            // The tab is rebuilt so every control shows the preset's values; deferring it lets
            // this handler return before the rebuild frees the dropdown that raised the signal.
            CallDeferred(MethodName.BuildContent);
        };
        Row(Translator.Translate(LocKeys.SettingsQualityTier), _presetDropdown, null, Translator.Translate(LocKeys.SettingsQualityTierNote));

        Header(Translator.Translate(LocKeys.SettingsSectionRendering));
        Dropdown(Translator.Translate(LocKeys.SettingsTextureQuality), "TextureQuality", new[] { Translator.Translate(LocKeys.SettingsTierLow), Translator.Translate(LocKeys.SettingsTextureQualityMedium), Translator.Translate(LocKeys.SettingsTextureQualityHigh) }, SettingsChange.Graphics, Translator.Translate(LocKeys.SettingsTextureQualityNote));
        Dropdown(Translator.Translate(LocKeys.SettingsAntialiasing), "Msaa", new[] { Translator.Translate(LocKeys.SettingsAAOff), LocKeys.SettingsAAFXAA, LocKeys.SettingsAA2x, LocKeys.SettingsAA4x }, SettingsChange.Graphics);
        Toggle(Translator.Translate(LocKeys.SettingsSsao), "Ssao", SettingsChange.Graphics);
        Dropdown(Translator.Translate(LocKeys.SettingsEffectQuality), "ShadowQuality", new[] { Translator.Translate(LocKeys.SettingsAAOff), Translator.Translate(LocKeys.SettingsEffectQualityLow), Translator.Translate(LocKeys.SettingsEffectQualityMedium), Translator.Translate(LocKeys.SettingsEffectQualityHigh), Translator.Translate(LocKeys.SettingsEffectQualityUltra) }, SettingsChange.Graphics);
        Toggle(Translator.Translate(LocKeys.SettingsBloom), "Bloom", SettingsChange.Graphics);
        Slider(Translator.Translate(LocKeys.SettingsShadowRange), "SsaoIntensity", 0.2, 3.0, 0.05, Num1, SettingsChange.Graphics);
        Dropdown(Translator.Translate(LocKeys.SettingsShadowSharpness), "BodyDetail", new[] { Translator.Translate(LocKeys.SettingsShadowCrisp), Translator.Translate(LocKeys.SettingsShadowNormal), Translator.Translate(LocKeys.SettingsShadowSoft) }, SettingsChange.Graphics, Translator.Translate(LocKeys.SettingsShadowSharpnessNote));

        Header(Translator.Translate(LocKeys.SettingsSectionEffects));
        Toggle(Translator.Translate(LocKeys.SettingsShellEffects), "AutoExposure", SettingsChange.Graphics);
        Toggle(Translator.Translate(LocKeys.SettingsSceneLights), "DofADS", SettingsChange.Graphics);
        Slider(Translator.Translate(LocKeys.SettingsDebrisAmount), "BloomIntensity", 0, 2, 0.05, Num1, SettingsChange.Graphics);
        Toggle(Translator.Translate(LocKeys.SettingsAmbientWreckage), "MotionBlur", SettingsChange.Graphics);
        Slider(Translator.Translate(LocKeys.SettingsWreckageAmount), "MotionBlurAmount", 0, 1, 0.05, Num1, SettingsChange.Graphics);
        Toggle(Translator.Translate(LocKeys.SettingsShadowOpacity), "FilmGrain", SettingsChange.Graphics);
        Toggle(Translator.Translate(LocKeys.SettingsReflections), "TemporalAA", SettingsChange.Graphics);
        Toggle(Translator.Translate(LocKeys.SettingsGradedSky), "AutoQuality", SettingsChange.Graphics);

        Header(Translator.Translate(LocKeys.SettingsSectionDisplay));
        // These display knobs report Controls rather than Graphics, so changing them leaves the
        // quality tier as it is, while FpsCap below reports Graphics and does switch it to
        // "Custom".
        Slider(Translator.Translate(LocKeys.SettingsFieldOfView), "Fov", 70, 120, 1, v => v.ToString("0") + "°", SettingsChange.Controls);
        Toggle(Translator.Translate(LocKeys.SettingsVignette), "Vignette", SettingsChange.Controls);
        Dropdown(Translator.Translate(LocKeys.SettingsFramerateLimit), "FpsLimit", new[] { LocKeys.SettingsFps60, LocKeys.SettingsFps120, Translator.Translate(LocKeys.SettingsFpsUncapped) }, SettingsChange.Graphics, Translator.Translate(LocKeys.SettingsFramerateLimitNote));
        Toggle(Translator.Translate(LocKeys.SettingsReducedMotion), "ViewBob", SettingsChange.Controls);
        Toggle(Translator.Translate(LocKeys.SettingsNetStatsOverlay), "ShowFPS", SettingsChange.Controls);
        Toggle(Translator.Translate(LocKeys.SettingsFullscreen), "Fullscreen", SettingsChange.Fullscreen);
    }

    /// <summary>
    /// Deferred target of the language handler; it sends a second Gameplay notice one frame after
    /// the first.
    /// </summary>
    private void RefreshLanguage()
    {
        _onChanged(SettingsChange.Gameplay);
    }

    /// <summary>
    /// Map tab: every control reports Map, and the same five properties make up TabProperties[1].
    /// </summary>
    private void BuildMap()
    {
        Header(Translator.Translate(LocKeys.SettingsSectionSystem));
        Dropdown(Translator.Translate(LocKeys.SettingsUnitKit), "TimeOfDay", new[] { Translator.Translate(LocKeys.SettingsUnitKit14m), Translator.Translate(LocKeys.SettingsUnitKit16m), Translator.Translate(LocKeys.SettingsUnitKit18m), Translator.Translate(LocKeys.SettingsUnitKit20m) }, SettingsChange.Map, Translator.Translate(LocKeys.SettingsUnitKitNote));
        Slider(Translator.Translate(LocKeys.SettingsWorldSize), "Brightness", 0.3, 2.0, 0.05, Pct, SettingsChange.Map);
        Slider(Translator.Translate(LocKeys.SettingsMapBrightness), "Fog", 0, 1, 0.05, Pct, SettingsChange.Map);
        // Shows an explicit sign: 0.2 gives "+0.2", -0.1 gives "-0.1" and 0 gives "+0.0".
        Slider(Translator.Translate(LocKeys.SettingsSunAngle), "Contrast", -0.3, 0.6, 0.02, v => (v >= 0 ? "+" : string.Empty) + v.ToString("0.0"), SettingsChange.Map);
        Slider(Translator.Translate(LocKeys.SettingsSunBrightness), "Saturation", 0, 2.0, 0.05, Num1, SettingsChange.Map);
    }

    /// <summary>
    /// Controls tab: look and firing options, all reported as Controls and matching
    /// TabProperties[2].
    /// </summary>
    private void BuildControls()
    {
        Header(Translator.Translate(LocKeys.SettingsSectionFeel));
        Slider(Translator.Translate(LocKeys.SettingsAiming), "Sensitivity", 0.05, 5, 0.01, Num1, SettingsChange.Controls);
        Slider(Translator.Translate(LocKeys.SettingsLookSpeedX), "AdsSensitivity", 0.1, 2, 0.01, v => "×" + v.ToString("0.0"), SettingsChange.Controls, Translator.Translate(LocKeys.SettingsLookSpeedXNote));
        Slider(Translator.Translate(LocKeys.SettingsLookSpeedY), "ScopeSensitivity", 0.1, 2, 0.01, v => "×" + v.ToString("0.0"), SettingsChange.Controls, Translator.Translate(LocKeys.SettingsLookSpeedYNote));
        Toggle(Translator.Translate(LocKeys.SettingsHoldToAim), "AdsToggle", SettingsChange.Controls);

        Header(Translator.Translate(LocKeys.SettingsSectionFiring));
        Toggle(Translator.Translate(LocKeys.SettingsInstantShot), "SprintToggle", SettingsChange.Controls, Translator.Translate(LocKeys.SettingsInstantShotNote));
        Toggle(Translator.Translate(LocKeys.SettingsTriggerContinuousFire), "CrouchToggle", SettingsChange.Controls);
        Toggle(Translator.Translate(LocKeys.MultiMicGate), "ShowStats", SettingsChange.Controls);
    }

    /// <summary>
    /// One row per GameAction value, each button labelled with the key currently bound to that
    /// action.
    /// </summary>
    private void BuildKeys()
    {
        Header(Translator.Translate(LocKeys.SettingsBodyHeader));
        foreach (GameAction action in Enum.GetValues(typeof(GameAction)))
        {
            var actionRef = action; // closure
            // Declared before assignment so the lambda can pass its own button to Rebind.
            Button button = null;
            button = UiFactory.CreateButton(KeyLabels.KeyName(S.GetKeyBinding(actionRef)), () => Rebind(actionRef, button), 14, false, 220, 34, false);
            Row(ActionLabels.ActionName(actionRef), button);
        }
        Paragraph(Translator.Translate(LocKeys.SettingsFixedKeys));
    }

    /// <summary>
    /// Puts the button into a waiting state and installs a callback that handles the next key
    /// reported through ActionBindings.OnKey.
    /// </summary>
    private void Rebind(GameAction action, Button button)
    {
        button.Text = Translator.Translate(LocKeys.SettingsRebindWaiting);
        button.AddThemeColorOverride("font_color", UiFactory.AccentColor);
        button.AddThemeFontSizeOverride("font_size", 12);
        // Only one rebind can be pending, since a new assignment replaces any earlier callback.
        ActionBindings.OnKey = keycode =>
        {
            // Cleared first so the callback runs for one key only.
            ActionBindings.OnKey = null;
            // A negative keycode stores nothing, and the tab is only rebuilt to restore the
            // button.
            if (keycode >= 0)
            {
                var current = S.GetKeyBinding(action);
                foreach (GameAction other in Enum.GetValues(typeof(GameAction)))
                {
                    if (other == action || S.GetKeyBinding(other) != keycode) continue;
                    // Example: if Fire is on A and Jump is on B, rebinding Fire to B moves Jump to
                    // A before Fire takes B.
                    S.Keys[other.ToString()] = current; // swap rather than leaving two actions on one key
                }
                // Bindings are keyed by the action's enum name, the same key used by the swap
                // above.
                S.Keys[action.ToString()] = keycode;
                S.Save();
                _onChanged(SettingsChange.Controls);
            }
            // The rebuild clears the waiting text and the colour and size overrides by creating
            // fresh buttons; it runs deferred, outside the key callback.
            CallDeferred(MethodName.BuildContent);
        };
    }

    /// <summary>
    /// Audio tab: seven volume sliders from 0 to 1 in 0.01 steps, plus the voice toggle, all
    /// reported as Audio and matching TabProperties[4].
    /// </summary>
    private void BuildAudio()
    {
        Header(Translator.Translate(LocKeys.SettingsSectionVolume));
        Slider(Translator.Translate(LocKeys.MenuMusic), "MasterVolume", 0, 1, 0.01, Pct, SettingsChange.Audio);
        Slider(Translator.Translate(LocKeys.SettingsSoundEffects), "FootstepVolume", 0, 1, 0.01, Pct, SettingsChange.Audio);
        Slider(Translator.Translate(LocKeys.SettingsWeaponVolume), "GunVolume", 0, 1, 0.01, Pct, SettingsChange.Audio);
        Slider(Translator.Translate(LocKeys.SettingsImpactVolume), "HitVolume", 0, 1, 0.01, Pct, SettingsChange.Audio);
        Slider(Translator.Translate(LocKeys.SettingsUiVolume), "UiVolume", 0, 1, 0.01, Pct, SettingsChange.Audio);
        Slider(Translator.Translate(LocKeys.SettingsVehicleVolume), "BreathVolume", 0, 1, 0.01, Pct, SettingsChange.Audio);
        Slider(Translator.Translate(LocKeys.SettingsLobbyVolume), "AmbientVolume", 0, 1, 0.01, Pct, SettingsChange.Audio);
        Header(Translator.Translate(LocKeys.MenuOnline));
        Toggle(Translator.Translate(LocKeys.SettingsVoiceChat), "HitSound", SettingsChange.Audio);
    }

    private void BuildCrosshair()
    {
        // Added before the rows so it sits at the top; storing it in the field lets Changed redraw
        // it after each crosshair edit.
        _crosshairPreview = new CrosshairPreview { CustomMinimumSize = new Vector2(Col, 170), ClipContents = true };
        _content.AddChild(_crosshairPreview);

        Header(Translator.Translate(LocKeys.SettingsSectionDisplay));
        Toggle(Translator.Translate(LocKeys.SettingsInterface), "ShowCrosshair", SettingsChange.Crosshair, Translator.Translate(LocKeys.SettingsInterfaceNote));

        Header(Translator.Translate(LocKeys.SettingsReticle));
        Dropdown(Translator.Translate(LocKeys.SettingsReticleStyle), "ChStyle", new[] { Translator.Translate(LocKeys.ReticleClassic), Translator.Translate(LocKeys.ReticleDot), Translator.Translate(LocKeys.ReticleCross), Translator.Translate(LocKeys.ReticleRing), Translator.Translate(LocKeys.ReticleChevron), Translator.Translate(LocKeys.ReticleKillzone) }, SettingsChange.Crosshair);
        Slider(Translator.Translate(LocKeys.SettingsGap), "ChGap", -3, 20, 0.5, Millis, SettingsChange.Crosshair);
        Slider(Translator.Translate(LocKeys.SettingsArmLength), "ChLength", 0, 25, 0.5, Millis, SettingsChange.Crosshair);
        Slider(Translator.Translate(LocKeys.SettingsVerticalShift), "ChCircleRadius", 4, 40, 0.5, Millis, SettingsChange.Crosshair);
        Slider(Translator.Translate(LocKeys.SettingsLineWidth), "ChThickness", 0.5, 8, 0.5, Millis, SettingsChange.Crosshair);
        Slider(Translator.Translate(LocKeys.SettingsDotSize), "ChDotSize", 1, 8, 0.5, Millis, SettingsChange.Crosshair);

        Header(Translator.Translate(LocKeys.SettingsColor));
        // Alpha editing is off because opacity is set by the separate ChOpacity slider, so the
        // picker only writes the red, green and blue channels.
        var colorWell = new ColorPickerButton { Color = S.CrosshairColor, CustomMinimumSize = new Vector2(60, 28), EditAlpha = false, FocusMode = Control.FocusModeEnum.None };
        colorWell.ColorChanged += value =>
        {
            S.ChR = value.R; S.ChG = value.G; S.ChB = value.B;
            Changed(SettingsChange.Crosshair);
        };
        var swatches = UiFactory.CreateHBox(6);
        swatches.AddChild(colorWell);
        foreach (var (name, r, g, b) in new[]
        {
            (Translator.Translate(LocKeys.ColorGreen), 0.10, 1.0, 0.35), (Translator.Translate(LocKeys.ColorYellow), 1.0, 0.92, 0.10), (Translator.Translate(LocKeys.ColorCyan), 0.0, 0.95, 1.0),
            (Translator.Translate(LocKeys.ColorRed), 1.0, 0.15, 0.15), (Translator.Translate(LocKeys.ColorWhite), 1.0, 1.0, 1.0), (Translator.Translate(LocKeys.ColorMagenta), 1.0, 0.35, 0.8),
        })
        {
            var rr = r; var gg = g; var bb = b;
            // A preset swatch writes its RGB values, moves the picker to the new colour, and
            // reports through Changed like a manual edit.
            var swatch = UiFactory.CreateButton(name, () =>
            {
                S.ChR = rr; S.ChG = gg; S.ChB = bb;
                colorWell.Color = S.CrosshairColor;
                Changed(SettingsChange.Crosshair);
            }, 11, false, 52, 28, false);
            var fill = new StyleBoxFlat { BgColor = new Color((float)rr, (float)gg, (float)bb, 0.85f) };
            fill.SetCornerRadiusAll(7);
            // The same fill is used for all four states so the swatch keeps its colour on hover,
            // press and focus, and the black text stays readable on it.
            foreach (var box in new[] { "normal", "hover", "pressed", "focus" }) swatch.AddThemeStyleboxOverride(box, fill);
            foreach (var role in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" }) swatch.AddThemeColorOverride(role, Colors.Black);
            swatches.AddChild(swatch);
        }
        Row(Translator.Translate(LocKeys.SettingsCustom), swatches);

        Slider(Translator.Translate(LocKeys.SettingsOpacity), "ChOpacity", 0.1, 1, 0.05, Pct, SettingsChange.Crosshair);
        Toggle(Translator.Translate(LocKeys.SettingsCenterDot), "ChOutline", SettingsChange.Crosshair);
        Slider(Translator.Translate(LocKeys.SettingsDotRadius), "ChOutlineThickness", 0.5, 3, 0.5, Millis, SettingsChange.Crosshair);

        Header(Translator.Translate(LocKeys.MenuHitConfirm));
        Toggle(Translator.Translate(LocKeys.SettingsHitConfirm), "HitMarker", SettingsChange.Crosshair);
        Toggle(Translator.Translate(LocKeys.SettingsAirToAir), "ChDynamic", SettingsChange.Crosshair);
    }

    /// <summary>
    /// Vehicles tab: two index dropdowns reported as Skin, matching TabProperties[6].
    /// </summary>
    private void BuildVehicles()
    {
        Header(Translator.Translate(LocKeys.SettingsSectionVehicles));
        Dropdown(Translator.Translate(LocKeys.SettingsVehicleStyle), "Outfit", new[] { Translator.Translate(LocKeys.InterfaceStyleHud), Translator.Translate(LocKeys.InterfaceStyleModern), Translator.Translate(LocKeys.InterfaceStyleStealth), Translator.Translate(LocKeys.InterfaceStyleClassic), Translator.Translate(LocKeys.InterfaceStyleArcade), Translator.Translate(LocKeys.InterfaceStyleComsat), Translator.Translate(LocKeys.InterfaceStyleCinematic) }, SettingsChange.Skin, Translator.Translate(LocKeys.SettingsVehicleStyleNote));
        Dropdown(Translator.Translate(LocKeys.SettingsContrailStyle), "Gloves", new[] { Translator.Translate(LocKeys.ContrailStyleSubtle), Translator.Translate(LocKeys.ContrailStyleClassic), Translator.Translate(LocKeys.ContrailStyleBold) }, SettingsChange.Skin);
        Paragraph(Translator.Translate(LocKeys.SettingsVehiclesNote));
    }

    private void ResetCurrent()
    {
        // A newly constructed instance supplies the default values.
        var defaults = new GameSettings();
        // The Keys tab replaces the whole binding map, since its entry in TabProperties is empty.
        if (_tab == 3) S.Keys = GameSettings.DefaultKeyBindings();
        else
        {
            // Each listed property is copied from the defaults by name; any tab index past the end
            // of the table uses the last list.
            foreach (var p in TabProperties[Math.Min(_tab, TabProperties.Length - 1)])
            {
                Put(p, Prop(p).GetValue(defaults));
            }
        }
        S.Save();
        // Every topic except Fullscreen is reported, so the host refreshes all systems whichever
        // tab was reset.
        foreach (var topic in new[] { SettingsChange.Graphics, SettingsChange.Map, SettingsChange.Audio, SettingsChange.Crosshair, SettingsChange.Gameplay, SettingsChange.Controls, SettingsChange.Skin })
            _onChanged(topic);
        // Rebuilt at once so the controls show the reset values; the reset button is in the
        // footer, outside _content, so it is not freed by the rebuild.
        BuildContent();
    }

    /// <summary>
    /// Property names reset per tab, indexed by _tab; each name must match a public GameSettings
    /// property or Prop throws during the reset.
    /// </summary>
    private static readonly string[][] TabProperties = new[]
    {
        // General includes camera + display knobs.
        new[] { "Preset", "Msaa", "ShadowQuality", "Bloom", "SsaoIntensity", "DofADS", "BloomIntensity", "MotionBlur", "MotionBlurAmount", "AutoExposure", "BodyDetail", "FilmGrain", "TemporalAA", "AutoQuality", "Ssao", "FpsLimit", "ViewBob", "Fov", "Vignette", "ShowFPS", "Brightness", "TextureQuality", "Bodycam", "BodycamDistortion", "InvertY", "BodycamOverlay", "BodycamGrain", "Blood" },
        new[] { "Brightness", "TimeOfDay", "Fog", "Contrast", "Saturation" },
        new[] { "Sensitivity", "AdsSensitivity", "ScopeSensitivity", "AdsToggle", "SprintToggle", "CrouchToggle", "ShowStats" },
        Array.Empty<string>(),
        new[] { "MasterVolume", "FootstepVolume", "GunVolume", "HitVolume", "UiVolume", "BreathVolume", "AmbientVolume", "HitSound" },
        new[] { "ChStyle", "ChR", "ChG", "ChB", "ChGap", "ChLength", "ChCircleRadius", "ChThickness", "ChDotSize", "ChOpacity", "ChOutline", "ChOutlineThickness", "HitMarker", "ChDynamic" },
        new[] { "Outfit", "Gloves" },
    };
}
