/*
 * Paints a warning triangle in the accent colour with a black bar and dot, centred in the control.
 */
using Engine;
using Godot;

namespace ShootAndDestroy;

public partial class WarningIcon : Control
{
    public WarningIcon()
    {
        CustomMinimumSize = new Vector2(80, 72);
    }

    public override void _Draw()
    {
        Vector2 size = Size;
        float width = 76, height = 66;
        // Centring the 76 by 66 triangle leaves 2 pixels at each side and 3 above and below at the
        // minimum 80 by 72 size.
        Vector2 origin = new((size.X - width) / 2, (size.Y - height) / 2);
        DrawColoredPolygon([origin + new Vector2(width / 2, 0), origin + new Vector2(width, height), origin + new Vector2(0, height)], UiFactory.AccentColor);
        DrawRect(new Rect2(origin.X + width / 2 - 4, origin.Y + 20, 8, 26), Colors.Black);
        DrawRect(new Rect2(origin.X + width / 2 - 4, origin.Y + 51, 8, 8), Colors.Black);
    }
}
