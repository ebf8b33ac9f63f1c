/*
 * Draws the player's crosshair onto any CanvasItem from the current GameSettings, so several views
 * can share one look. Each call rereads the settings, scales every size and combines bars, a
 * circle and a dot by style number.
 */
using Godot;

namespace Engine;

public static class CrosshairDrawer
{
    public static void DrawCrosshair(CanvasItem canvas, Vector2 center, float spread, float scale = 1)
    {
        GameSettings settings = GameSettings.Instance;
        Color color = new(settings.CrosshairColor, (float)settings.ChOpacity);
        Color outlineColor = new(0, 0, 0, (float)settings.ChOpacity * 0.9f);
        float length = (float)settings.ChLength * scale;
        float thickness = (float)settings.ChThickness * scale;
        // spread widens the gap before scaling: a gap of 4 with spread 2 at scale 2 puts each bar
        // 12 pixels from the centre.
        float gap = ((float)settings.ChGap + spread) * scale;
        float outlineWidth = (float)settings.ChOutlineThickness * scale;
        int style = settings.ChStyle;
        // Styles 0, 1 and 5 draw bars, 3 and 4 a circle, 1, 2 and 4 a centre dot; style 5 omits
        // the bar above the centre, as Godot's y axis points down.
        if (style is 0 or 1 or 5)
        {
            if (length > 0)
            {
                DrawBar(new Rect2(center.X + gap, center.Y - thickness / 2, length, thickness), settings, canvas, outlineColor, color, outlineWidth);
                DrawBar(new Rect2(center.X - gap - length, center.Y - thickness / 2, length, thickness), settings, canvas, outlineColor, color, outlineWidth);
                DrawBar(new Rect2(center.X - thickness / 2, center.Y + gap, thickness, length), settings, canvas, outlineColor, color, outlineWidth);
                if (style != 5)
                    DrawBar(new Rect2(center.X - thickness / 2, center.Y - gap - length, thickness, length), settings, canvas, outlineColor, color, outlineWidth);
            }
        }
        if (style is 3 or 4)
        {
            float radius = ((float)settings.ChCircleRadius + spread) * scale;
            if (settings.ChOutline)
                canvas.DrawArc(center, radius, 0, Mathf.Tau, 64, outlineColor, thickness + outlineWidth * 2, true);
            canvas.DrawArc(center, radius, 0, Mathf.Tau, 64, color, thickness, true);
        }
        if (style is 1 or 2 or 4)
        {
            float dotSize = (float)settings.ChDotSize * scale;
            DrawBar(new Rect2(center.X - dotSize / 2, center.Y - dotSize / 2, dotSize, dotSize), settings, canvas, outlineColor, color, outlineWidth);
        }
    }
    /// <summary>
    /// The outline is the rectangle grown by outlineWidth on every side, drawn first so the fill
    /// covers its middle.
    /// </summary>
    static void DrawBar(Rect2 rect, GameSettings settings, CanvasItem canvas, Color outlineColor, Color color, float outlineWidth)
    {
        if (settings.ChOutline)
            canvas.DrawRect(rect.Grow(outlineWidth), outlineColor);
        canvas.DrawRect(rect, color);
    }
}
