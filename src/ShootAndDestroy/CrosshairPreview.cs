/*
 * Previews the configured crosshair at double size over a two-band vertical gradient, with a small
 * translated caption in the bottom-left corner.
 */
using Engine;
using Godot;

namespace ShootAndDestroy;
public partial class CrosshairPreview : Control
{
    public override void _Draw()
    {
        Vector2 size = Size;
        Color[] colors = [new Color(0.42f, 0.55f, 0.68f, 1f),
        new Color(0.55f, 0.52f, 0.46f, 1f),
        new Color(0.2f, 0.19f, 0.18f, 1f)];
        for (int band = 0; band < 2; band++)
        {
            float top = size.Y * band / 2f;
            float bottom = size.Y * (band + 1) / 2f;
            // Each band blends from colors[band] at its top to colors[band + 1] at its bottom, so
            // the three colours meet without a seam.
            DrawPolygon([new(0, top), new(size.X, top), new(size.X, bottom), new(0, bottom)], [colors[band], colors[band], colors[band + 1], colors[band + 1]]);
        }
        CrosshairDrawer.DrawCrosshair(this, size / 2, 0f, 2f);
        DrawString(UiFonts.Regular, new Vector2(10, size.Y - 10), Translator.Translate(AppHost.StringTable.NQ()), HorizontalAlignment.Left, -1f, 11, new Color(1, 1, 1, 0.6f));
    }
}
