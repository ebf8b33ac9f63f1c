/*
 * Draws a rounded, see-through panel along the bottom of the screen. It shows a replay camera's
 * status text, a progress bar of elapsed time over total time, and a translated hint. SetReplay
 * stores the camera and asks for a redraw, and _Draw draws nothing until a camera is set.
 */
using Godot;
using App.Avatars;
using Engine;
namespace ShootAndDestroy;

public partial class ReplayOverlay : Control
{
    private static readonly string HintKey = AppHost.StringTable.Dt();

    private ReplayCamera _replay;

    public ReplayOverlay()
    {
        // Ignoring the mouse lets clicks pass through this full-screen overlay to the controls
        // beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    public void SetReplay(ReplayCamera replay)
    {
        _replay = replay;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_replay == null)
            return;

        float w = Size.X;
        float h = Size.Y;
        // The panel is 92 pixels tall, inset 30 pixels at the sides and 24 from the bottom; on a
        // 1280x720 view it spans x 30 to 1250 and y 604 to 696.
        var panel = new Rect2(30, h - 24 - 92, w - 60, 92);

        var bg = new StyleBoxFlat();
        bg.BgColor = new Color(0, 0, 0, 0.55f);
        bg.SetCornerRadiusAll(10);
        DrawStyleBox(bg, panel);

        DrawString(UiFonts.Bold, new Vector2(panel.Position.X + 20, panel.Position.Y + 30), _replay.Status,
            HorizontalAlignment.Left, -1, 16, Colors.White);

        var bar = new Rect2(panel.Position.X + 20, panel.Position.Y + 44, panel.Size.X - 40, 4);
        DrawRect(bar, new Color(1, 1, 1, 0.18f));
        // A zero duration gives an empty bar instead of dividing by zero, and the clamp keeps the
        // fill inside the bar when elapsed runs past duration.
        float t = _replay.Duration > 0 ? _replay.Elapsed / _replay.Duration : 0;
        DrawRect(new Rect2(bar.Position, new Vector2(bar.Size.X * MathHelper.Clamp(t, 0, 1), bar.Size.Y)), UiFactory.AccentColor);

        DrawString(UiFonts.Regular, new Vector2(panel.Position.X + 20, panel.Position.Y + 74), Translator.Translate(HintKey),
            HorizontalAlignment.Left, panel.Size.X - 40, 12, new Color(1, 1, 1, 0.7f));
    }
}
