/*
 * Builds styled Godot controls in code and paints small icon textures pixel by pixel. Labels and
 * buttons get font, size and colour theme overrides keyed by names from AppHost.StringTable, and
 * buttons and panels get StyleBoxFlat backgrounds, with the accent colour marking primary and
 * pressed states. Container helpers set spacing or centring and leave placing content to the
 * caller; only CreateCenteredContainer attaches itself to a parent. Both icons come from
 * CreateTextureFromPixels, which calls a per-pixel function with normalised coordinates, and both
 * are clipped to the same rounded square by RoundedRectDistance.
 */
using System;
using Godot;
using ShootAndDestroy;

namespace Engine;

public static class UiFactory
{
    public static readonly Color AccentColor = new(0.93f, 0.3f, 0.18f, 1f);
    public static readonly Color FaintColor = new(1, 1, 1, 0.55f);

    public static Label CreateLabel(string text, int fontSize, bool bold = false, Color? color = null)
    {
        Label label = new() { Text = text };
        label.AddThemeFontOverride(AppHost.StringTable.aCQ(), bold ? UiFonts.Bold : UiFonts.Regular);
        label.AddThemeFontSizeOverride(AppHost.StringTable.vv(), fontSize);
        label.AddThemeColorOverride(AppHost.StringTable.aBN(), color ?? Colors.White);
        return label;
    }
    /// <summary>
    /// Width is only a minimum, so the label wraps at word boundaries once constrained and takes
    /// whatever height its text needs.
    /// </summary>
    public static Label CreateWrappedLabel(string text, int fontSize, float width, Color? color = null)
    {
        Label label = CreateLabel(text, fontSize, false, color);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        label.CustomMinimumSize = new Vector2(width, 0);
        return label;
    }
    /// <summary>
    /// Every state shares the same 12 by 4 pixel content margins, so the text does not shift when
    /// the state changes; only colours, radius and border vary.
    /// </summary>
    static StyleBoxFlat CreateButtonStyle(Color background, Color border, int cornerRadius = 7, int borderWidth = 1)
    {
        StyleBoxFlat style = new() {
        BgColor = background, BorderColor = border };
        style.SetBorderWidthAll(borderWidth);
        style.SetCornerRadiusAll(cornerRadius);
        style.ContentMarginLeft = 12;
        style.ContentMarginRight = 12;
        style.ContentMarginTop = 4;
        style.ContentMarginBottom = 4;
        return style;
    }
    /// <summary>
    /// When height is 0 or less it is derived from the font size: the default 17 gives 17 × 2.7 =
    /// 45.9 pixels. Buttons never take keyboard focus and shrink to the start of their row instead
    /// of stretching.
    /// </summary>
    public static Button CreateButton(string text, Action onClick, int fontSize = 17, bool primary = false, float width = 300, float height = 0, bool toggle = false)
    {
        Button created = new()
        {
        Text = text, CustomMinimumSize = new Vector2(width, height > 0 ? height : fontSize * 2.7f), FocusMode = Control.FocusModeEnum.None,
        ClipText = true, ToggleMode = toggle, SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        Button button = created;
        button.AddThemeFontOverride(AppHost.StringTable.aCQ(), UiFonts.Bold);
        button.AddThemeFontSizeOverride(AppHost.StringTable.vv(), fontSize);
        // The same white goes to all six colour items, so the text colour never changes with the
        // button's state.
        foreach (string colorName in new[] { AppHost.StringTable.aBN(), AppHost.StringTable.aBX(), AppHost.StringTable.aBx(), AppHost.StringTable.aBY(), AppHost.StringTable.aCq(), AppHost.StringTable.aCR() })
        {
            button.AddThemeColorOverride(colorName, Colors.White);
        }
        StyleBoxFlat normal = primary ? CreateButtonStyle(new Color(AccentColor, 0.85f), new Color(1, 1, 1, 0.1f)) : CreateButtonStyle(new Color(1, 1, 1, 0.06f), new Color(1, 1, 1, 0.1f));
        StyleBoxFlat hover = primary ? CreateButtonStyle(AccentColor, new Color(1, 1, 1, 0.35f)) : CreateButtonStyle(new Color(1, 1, 1, 0.17f), new Color(1, 1, 1, 0.35f));
        StyleBoxFlat pressed = CreateButtonStyle(new Color(AccentColor, 0.75f), new Color(1, 1, 1, 0.2f));
        button.AddThemeStyleboxOverride(AppHost.StringTable.aBV(), normal);
        button.AddThemeStyleboxOverride(AppHost.StringTable.aBv(), hover);
        // Only toggle buttons get the accent-tinted pressed look; plain buttons reuse the hover
        // style while held.
        button.AddThemeStyleboxOverride(AppHost.StringTable.aBW(), toggle ? pressed : hover);
        button.AddThemeStyleboxOverride(AppHost.StringTable.aBw(), toggle ? pressed : hover);
        button.AddThemeStyleboxOverride(AppHost.StringTable.aCr(), normal);
        button.AddThemeStyleboxOverride(AppHost.StringTable.aCS(), new StyleBoxEmpty());
        // With a null onClick no handler is attached, so the button is silent as well as inert.
        // Otherwise the click sound plays first, only when an AudioSystem instance exists, and
        // then the callback runs.
        if (onClick != null) {
        button.Pressed += () =>
        {
        AudioSystem.Instance?.PlayClip(AppHost.StringTable.x(), Bus.UI, 1f); onClick();
        }; }
        return button;
    }
    public static void SetButtonEnabled(Button button, bool enabled)
    {
        button.Disabled = !enabled;
        // Modulate also dims the button's children.
        button.Modulate = new Color(1, 1, 1, enabled ? 1 : 0.35f);
    }
    public static PanelContainer CreateCardPanel(int margin = 36)
    {
        PanelContainer panel = new();
        StyleBoxFlat style = new()
        {
        BgColor = new Color(0.09f, 0.09f, 0.1f, 0.9f), BorderColor = new Color(1, 1, 1, 0.12f) };
        style.SetBorderWidthAll(1);
        style.SetCornerRadiusAll(14);
        style.ContentMarginLeft = margin;
        style.ContentMarginRight = margin;
        // Top and bottom padding are 80 percent of the side margin, so the default 36 gives 28.8
        // pixels.
        style.ContentMarginTop = margin * 0.8f;
        style.ContentMarginBottom = margin * 0.8f;
        panel.AddThemeStyleboxOverride(AppHost.StringTable.aCG(), style);
        return panel;
    }
    public static PanelContainer CreateColorPanel(Color color, int cornerRadius = 10, int margin = 18)
    {
        PanelContainer panel = new();
        StyleBoxFlat style = new() { BgColor = color };
        style.SetCornerRadiusAll(cornerRadius);
        style.ContentMarginLeft = margin;
        style.ContentMarginRight = margin;
        // Only the top is reduced here: the default 18 gives 14.4 on top and 18 below.
        style.ContentMarginTop = margin * 0.8f;
        style.ContentMarginBottom = margin;
        panel.AddThemeStyleboxOverride(AppHost.StringTable.aCG(), style);
        return panel;
    }
    public static VBoxContainer CreateVBox(int separation, BoxContainer.AlignmentMode alignment = BoxContainer.AlignmentMode.Begin)
    {
        VBoxContainer box = new() { Alignment = alignment };
        box.AddThemeConstantOverride(AppHost.StringTable.aCs(), separation);
        return box;
    }
    public static HBoxContainer CreateHBox(int separation)
    {
        HBoxContainer box = new();
        box.AddThemeConstantOverride(AppHost.StringTable.aCs(), separation);
        return box;
    }
    public static Control CreateSpacer(float height) => new() { CustomMinimumSize = new Vector2(0, height) };
    public static Control CreateColorRect(Color color)
    {
        // Stop makes the rectangle swallow mouse input, blocking controls beneath it; it is
        // returned unparented and fills its parent only once added.
        ColorRect rect = new() { Color = color, MouseFilter = Control.MouseFilterEnum.Stop };
        rect.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        return rect;
    }
    /// <summary>
    /// Callers add their content to the returned container, which is already a child of parent.
    /// </summary>
    public static CenterContainer CreateCenteredContainer(Control parent)
    {
        CenterContainer center = new();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        parent.AddChild(center);
        return center;
    }
    public static Control CreateCenterWrapper(Control content)
    {
        CenterContainer center = new() { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        center.AddChild(content);
        return center;
    }
    public static void OpenUrl(string url)
    {
        // The URL is opened only when it parses as absolute and its scheme equals the one from
        // AppHost.StringTable.vy(); anything else is ignored.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Scheme == AppHost.StringTable.vy())
        {
            OS.ShellOpen(uri.ToString());
        }
    }
    /// <summary>
    /// pixel receives coordinates in 0..1 sampled at pixel centres: with size 44, column 0 maps to
    /// 0.5 / 44 ≈ 0.011. Images are square RGBA8 without mipmaps.
    /// </summary>
    public static ImageTexture CreateTextureFromPixels(int size, Func<float, float, Color> pixel)
    {
        Image image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        for (int row = 0; row < size; row++)
        {
            for (int column = 0; column < size; column++)
            {
                image.SetPixel(column, row, pixel((column + 0.5f) / size, (row + 0.5f) / size));
            }
        }
        return ImageTexture.CreateFromImage(image);
    }
    /// <summary>
    /// Signed distance from (u, v) to a rounded square filling the unit square, negative inside.
    /// With radius 0.28 the centre gives −0.28; the corner pixel (0.011, 0.011) has offsets 0.489 −
    /// 0.22 ≈ 0.269 each, giving 0.380 − 0.28 ≈ 0.10, so it lies outside and turns transparent.
    /// </summary>
    static float RoundedRectDistance(float u, float v, float radius)
    {
        float dx = MathF.Max(MathF.Abs(u - 0.5f) - (0.5f - radius), 0);
        float dy = MathF.Max(MathF.Abs(v - 0.5f) - (0.5f - radius), 0);
        return MathF.Sqrt(dx * dx + dy * dy) - radius;
    }
    public static ImageTexture CreateLogoTexture() => CreateTextureFromPixels(44, (u, v) =>
                                                {
                                                    if (RoundedRectDistance(u, v, 0.28f) > 0)
                                                        return new Color(0, 0, 0, 0);
                                                    Color background = new(0.345f, 0.396f, 0.949f, 1f);
                                                    float flipped = 1 - v;
                                                    // A white ellipse of radii 0.29 by 0.24 fills the
                                                    // middle, measured with v flipped; the two small
                                                    // ellipses at x 0.39 and 0.61 are painted back in
                                                    // the background colour as holes.
                                                    if (MathF.Pow((u - 0.5f) / 0.29f, 2) + MathF.Pow((flipped - 0.5f) / 0.24f, 2) < 1)
                                                    {
                                                        foreach (float eyeX in new[] { 0.39f, 0.61f })
                                                        {
                                                            if (MathF.Pow((u - eyeX) / 0.065f, 2) + MathF.Pow((flipped - 0.495f) / 0.075f, 2) < 1)
                                                                return background;
                                                        }
                                                        return Colors.White;
                                                    }
                                                    return background;
                                                });
    public static ImageTexture CreateRingTexture() => CreateTextureFromPixels(44, (u, v) =>
                                                {
                                                    if (RoundedRectDistance(u, v, 0.28f) > 0)
                                                        return new Color(0, 0, 0, 0);
                                                    float dx = u - 0.5f, dy = v - 0.5f;
                                                    float distance = MathF.Sqrt(dx * dx + dy * dy);
                                                    // A circle band of radius 0.3 ± 0.035, a narrow
                                                    // ellipse outline and a horizontal line are white
                                                    // over the accent colour; the 0.31 limit keeps the
                                                    // ellipse and line inside the circle.
                                                    bool onRing = MathF.Abs(distance - 0.3f) < 0.035f;
                                                    bool onEllipse = MathF.Abs(MathF.Sqrt(MathF.Pow(dx / 0.12f, 2) + MathF.Pow(dy / 0.3f, 2)) - 1) < 0.12f && distance < 0.31f;
                                                    bool onLine = MathF.Abs(dy) < 0.03f && distance < 0.31f;
                                                    return onRing || onEllipse || onLine ? Colors.White : AccentColor;
                                                });
}
