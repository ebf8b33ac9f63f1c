/*
 * Builds three full-screen Godot controls in code, lays out their widgets through UiFactory
 * helpers and reports player choices through delegates passed to each constructor. WarningView
 * starts with its open and retry buttons disabled. The host calls SetProgress while loading and
 * Reset once loading ends, which fills the bar and enables those buttons. NameSetupView enables
 * its confirm button only while the trimmed input is non-empty, and the static SanitizeName helper
 * cleans and length-limits names on its own. TitleView stacks the menu in a left-hand panel over a
 * gradient overlay that is resized every frame.
 */
using System;
using System.Collections.Generic;
using Godot;
using Engine;
using StringTable = AppHost.StringTable;

namespace ShootAndDestroy;

public partial class WarningView : ColorRect
{
    private readonly ProgressBar _progressBar;
    private readonly Label _statusLabel;
    /// <summary>
    /// Holds only the open and retry buttons, so the checkout button stays usable during loading.
    /// </summary>
    private readonly List<Button> _loadedButtons = new();

    /// <summary>
    /// onConfirm gets true from the open-game button and false from the retry button, while
    /// onWebCheckout is wired straight to the purchase button.
    /// </summary>
    public WarningView(Action<bool> onConfirm, Action onWebCheckout)
    {
        Color = Colors.Black;
        SetAnchorsPreset(LayoutPreset.FullRect);

        var center = UiFactory.CreateCenteredContainer(this);
        var root = UiFactory.CreateVBox(16, BoxContainer.AlignmentMode.Center);
        center.AddChild(root);
        root.AddChild(UiFactory.CreateCenterWrapper(new WarningIcon()));
        root.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate(StringTable.TitleText), 40)));
        root.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(StringTable.WarningHeadline, 13, true, UiFactory.AccentColor)));
        root.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateWrappedLabel(Translator.Translate(StringTable.WarningBody), 15, 720, new Color(0.88f, 0.88f, 0.88f))));
        root.AddChild(UiFactory.CreateSpacer(18));
        // A Step of 0 stops the bar from snapping, so it can show any fraction between 0 and
        // MaxValue 1, and callers pass progress in that range.
        _progressBar = new ProgressBar
        {
            CustomMinimumSize = new Vector2(420, 8),
            MaxValue = 1,
            Step = 0,
            ShowPercentage = false
        };
        root.AddChild(UiFactory.CreateCenterWrapper(_progressBar));
        _statusLabel = UiFactory.CreateLabel(Translator.Translate(StringTable.WarningLoading), 12, false, UiFactory.FaintColor);
        root.AddChild(UiFactory.CreateCenterWrapper(_statusLabel));
        root.AddChild(UiFactory.CreateSpacer(14));

        var buttons = UiFactory.CreateHBox(14);
        var openGame = UiFactory.CreateButton(Translator.Translate(StringTable.OpenGame), () => onConfirm(true), 17, true, 240);
        var retryButton = UiFactory.CreateButton(Translator.Translate(StringTable.TryAgain), () => onConfirm(false), 17, false, 240);
        var buyAuthentic = UiFactory.CreateButton(Translator.Translate(StringTable.BuyAuthenticBundle), onWebCheckout, 17, false, 140);
        _loadedButtons.Add(openGame);
        _loadedButtons.Add(retryButton);
        // Both loaded buttons start disabled and only Reset enables them, so neither can be
        // pressed before loading finishes.
        foreach (var b in _loadedButtons) UiFactory.SetButtonEnabled(b, false);
        buttons.AddChild(openGame);
        buttons.AddChild(retryButton);
        buttons.AddChild(buyAuthentic);
        root.AddChild(UiFactory.CreateCenterWrapper(buttons));
    }

    /// <summary>
    /// Expects a 0 to 1 fraction. The label shows it as a truncated whole percent, so 0.456 becomes
    /// 45. The whole concatenated string, id included, goes to Translator.Translate.
    /// </summary>
    public void SetProgress(float progress, string id)
    {
        _progressBar.Value = progress;
        _statusLabel.Text = Translator.Translate(StringTable.WarningLoadingId + id + StringTable.WarningProgressOpen + (int)(progress * 100) + StringTable.WarningProgressClose);
    }

    /// <summary>
    /// Forces the bar to full whatever the last progress was, swaps the status text and enables the
    /// open and retry buttons. Calling it again leaves the same state.
    /// </summary>
    public void Reset()
    {
        _progressBar.Value = 1;
        _statusLabel.Text = Translator.Translate(StringTable.WarningReportSent);
        foreach (var button in _loadedButtons) UiFactory.SetButtonEnabled(button, true);
    }
}

public partial class NameSetupView : ColorRect
{
    private readonly LineEdit _input;
    private readonly Button _confirmButton;
    private readonly Action<string> _onConfirm;

    public NameSetupView(Action<string> onConfirm)
    {
        _onConfirm = onConfirm;
        Color = Colors.Black;
        SetAnchorsPreset(LayoutPreset.FullRect);

        var center = UiFactory.CreateCenteredContainer(this);
        var root = UiFactory.CreateVBox(16, BoxContainer.AlignmentMode.Center);
        center.AddChild(root);
        root.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(StringTable.TitleText, 48)));
        root.AddChild(UiFactory.CreateSpacer(34));
        root.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate(StringTable.NameSetupTitle), 22)));
        // A null saved name counts as empty. A name that begins with NamePrefix, which
        // SanitizeName returns for blank input, leaves the box empty so the player types a new
        // one.
        var currentName = GameSettings.Instance.PlayerName ?? string.Empty;
        // MaxLength 16 caps typed input at the same limit that SanitizeName applies.
        _input = new LineEdit
        {
            PlaceholderText = Translator.Translate(StringTable.NamePlaceholder),
            MaxLength = 16,
            CustomMinimumSize = new Vector2(360, 44),
            Alignment = HorizontalAlignment.Center,
            Text = currentName.StartsWith(StringTable.NamePrefix) ? string.Empty : currentName
        };
        _input.AddThemeFontSizeOverride(StringTable.FontSize, 20);
        // Every edit re-checks the confirm button, and pressing Enter goes through the same Submit
        // path as clicking it.
        _input.TextChanged += _ => UpdateSubmitState();
        _input.TextSubmitted += _ => Submit();
        root.AddChild(UiFactory.CreateCenterWrapper(_input));
        root.AddChild(UiFactory.CreateCenterWrapper(UiFactory.CreateLabel(Translator.Translate(StringTable.NameSetupNote), 12, false, UiFactory.FaintColor)));
        _confirmButton = UiFactory.CreateButton(Translator.Translate(StringTable.NameSetupOk), Submit, 18, true, 360, 0, false);
        root.AddChild(UiFactory.CreateCenterWrapper(_confirmButton));
        // Runs once at construction, so a prefilled saved name enables the button at once and an
        // empty box leaves it disabled.
        UpdateSubmitState();
    }

    public override void _Ready()
    {
        // Focus is requested deferred because the line edit must be inside the scene tree first.
        // FocusInput checks again in case the view was freed or removed before the call runs.
        Callable.From(FocusInput).CallDeferred();
    }

    private void UpdateSubmitState()
    {
        // Whitespace-only text counts as empty, so typing spaces alone keeps the button disabled.
        UiFactory.SetButtonEnabled(_confirmButton, _input.Text.Trim().Length > 0);
    }

    private void Submit()
    {
        var name = _input.Text.Trim();
        // This guard also covers the Enter key, because TextSubmitted is raised whether or not the
        // button is enabled.
        if (name.Length == 0) return;
        _input.ReleaseFocus();
        // The callback always receives the trimmed text, never the raw input.
        _onConfirm(name);
    }

    /// <summary>
    /// Drops every control character, trims the ends and returns NamePrefix when nothing is left,
    /// including for null input. Length is counted in text elements, so a combined character is
    /// never split. For example, a 20-element name keeps its first 16 elements and a 16-element
    /// name comes back unchanged.
    /// </summary>
    public static string SanitizeName(string name)
    {
        var value = name ?? string.Empty;
        var cleaned = new System.Text.StringBuilder();
        foreach (var character in value)
        {
            if (!char.IsControl(character))
            {
                cleaned.Append(character);
            }
        }

        var trimmed = cleaned.ToString().Trim();
        if (trimmed.Length == 0)
        {
            return StringTable.NamePrefix;
        }

        var graphemes = new System.Globalization.StringInfo(trimmed);
        return graphemes.LengthInTextElements <= 16
            ? trimmed
            : graphemes.SubstringByTextElements(0, 16);
    }

    private void FocusInput()
    {
        if (GodotObject.IsInstanceValid(_input) && _input.IsInsideTree())
        {
            _input.GrabFocus();
        }
    }
}

public partial class TitleView : Control
{
    public const string DiscordUrl = "https://discord.gg/example-invite";
    public const string WebsiteUrl = "https://studio.example";

    private readonly TextureRect _overlay;

    /// <summary>
    /// onExit may be null, and then no exit button is added. Every other callback is always wired
    /// to a button.
    /// </summary>
    public TitleView(Action onStart, Action onResume, Action onRankings, Action? onExit, Action onReplayTutorial, Action onSettings, Action onWeb, Action onHowTo)
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Stop makes this view consume mouse events, so clicks don't fall through to controls
        // beneath it.
        MouseFilter = MouseFilterEnum.Stop;

        // 左側のタイトル帯にだけ黒のグラデーションをかけ、右のポートレートは見えるままにする
        var gradient = new Gradient();
        // Alpha goes from 0.88 at the left edge through 0.55 at 45 percent to 0 at the right. The
        // 256 by 4 texture is stretched across the overlay.
        gradient.SetColor(0, new Color(0, 0, 0, 0.88f));
        gradient.SetColor(1, new Color(0, 0, 0, 0));
        gradient.AddPoint(0.45f, new Color(0, 0, 0, 0.55f));
        // MouseFilter Ignore keeps the decorative overlay from taking clicks.
        _overlay = new TextureRect
        {
            Texture = new GradientTexture2D { Gradient = gradient, Width = 256, Height = 4, FillFrom = new Vector2(0, 0.5f), FillTo = new Vector2(1, 0.5f) },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // Added before the button panel, so it is drawn underneath the menu.
        AddChild(_overlay);

        var buttons = UiFactory.CreateVBox(12, BoxContainer.AlignmentMode.Begin);
        buttons.AddChild(UiFactory.CreateLabel(StringTable.TitleText, 60));
        buttons.AddChild(UiFactory.CreateSpacer(28));
        buttons.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.TitleStart), onStart, 19, true, 320));
        buttons.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.TitleResume), onResume, 19, true, 320));
        buttons.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.TitleRanking), onRankings, 19, false, 320));
        if (onExit != null)
        {
            buttons.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.TitleExit), onExit, 19, false, 320));
        }
        buttons.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.TitleHowTo), onHowTo, 19, false, 320));
        buttons.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.TutorialReplay), onReplayTutorial, 19, false, 320));
        buttons.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.TitleSettings), onSettings, 19, false, 320));
        buttons.AddChild(UiFactory.CreateButton(Translator.Translate(StringTable.TitleWeb), onWeb, 13, false, 320, 34));

        var discordButton = UiFactory.CreateButton(StringTable.TitleDiscord, () => UiFactory.OpenUrl(StringTable.DiscordLink), 13, false, 320, 38);
        discordButton.Icon = UiFactory.CreateLogoTexture();
        discordButton.ExpandIcon = false;
        discordButton.AddThemeConstantOverride(StringTable.IconMaxWidth, 22);
        buttons.AddChild(discordButton);

        var siteButton = UiFactory.CreateButton(Translator.Translate(StringTable.TitleWebsite), () => UiFactory.OpenUrl(StringTable.WebsiteLink), 13, false, 320, 38);
        siteButton.Icon = UiFactory.CreateRingTexture();
        siteButton.AddThemeConstantOverride(StringTable.IconMaxWidth, 22);
        buttons.AddChild(siteButton);

        var panel = new Control();
        // Anchored to the left edge at full height and spanning offsets 80 to 480, which gives a
        // 400-pixel column for the 320-wide buttons.
        panel.SetAnchorsPreset(LayoutPreset.LeftWide);
        panel.OffsetLeft = 80;
        panel.OffsetRight = 480;
        AddChild(panel);
        // CenterLeft with vertical growth in both directions keeps the stack vertically centred in
        // the panel however many buttons it holds.
        buttons.SetAnchorsPreset(LayoutPreset.CenterLeft);
        buttons.GrowVertical = GrowDirection.Both;
        panel.AddChild(buttons);
    }

    public override void _Process(double delta)
    {
        _overlay.Position = Vector2.Zero;
        // Follows the view's size every frame: full height, but no wider than 820. In a 1920-wide
        // window that leaves the right 1100 pixels uncovered.
        _overlay.Size = new Vector2(MathF.Min(Size.X, 820), Size.Y);
    }
}
