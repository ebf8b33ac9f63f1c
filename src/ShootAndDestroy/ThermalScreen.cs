/*
 * Draws a thermal-monitor overlay: a purple noise background picked from four prebuilt textures, a
 * three-ellipse heat figure for each of up to 16 samples, a centre crosshair and a count of hot
 * samples. Callers fill Samples with head and feet points in the -1..1 range plus a heat value and
 * set FrameIndex, and the next _Draw renders them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Avatars;
using Engine;
using Godot;

namespace ShootAndDestroy;

/// <summary>Thermal / FLIR monitor effect for the spectate replay: purple noise
/// with hot bright blobs drawn over each tracked target.</summary>
public partial class ThermalScreen : Control
{
    /// <summary>
    /// Head and feet use -1..1 on both axes with +Y up; heat 0 draws at alpha 0.35 and heat 1 at
    /// full opacity.
    /// </summary>
    public readonly List<(Godot.Vector2 head, Godot.Vector2 feet, float heat)> Samples = [];
    public int FrameIndex;
    private ImageTexture[] Frames;

    public ThermalScreen()
    {
        Size = new Godot.Vector2(512, 320);
        Frames = new ImageTexture[4];
        var noise = new NoiseField(77u);
        for (int c = 0; c < Frames.Length; c++)
        {
            int cam = c;
            // Each texture shifts the noise by cam*3.1 in u and the grain hash by cam*999, so the
            // four backgrounds differ and changing FrameIndex makes them flicker.
            Frames[c] = TextureFactory.BakeColorAlpha(128, 80, (u, v) => {
                float n = noise.SampleUnbounded(u * 6 + cam * 3.1f, v * 4, 4);
                float g = Hash.HashUnit((int)(u * 128), (int)(v * 80) + cam * 999, 5);
                var col = MathHelper.LerpVector(new Godot.Vector3(0.08f, 0.02f, 0.20f), new Godot.Vector3(0.25f, 0.10f, 0.35f), n) + Godot.Vector3.One * ((g - 0.5f) * 0.08f);
                return (col, 1f);
            });
        }
    }

    public override void _Draw()
    {
        var sz = Size;
        DrawRect(new Rect2(Godot.Vector2.Zero, sz), new Color(0.05f, 0.02f, 0.12f), true);
        DrawTextureRect(Frames[FrameIndex % Frames.Length], new Rect2(Godot.Vector2.Zero, sz), false);
        foreach (var t in Samples.Take(16))
        {
            var head = t.head;
            var feet = t.feet;
            float heat = t.heat;
            // Maps -1..1 to pixels with Y flipped, so a head at (0, 0.5) on the 512x320 control
            // lands at (256, 80).
            var c = new Godot.Vector2((head.X + 1) / 2 * sz.X, (1 - (head.Y + 1) / 2) * sz.Y);
            var f = new Godot.Vector2((feet.X + 1) / 2 * sz.X, (1 - (feet.Y + 1) / 2) * sz.Y);
            // Figure height in pixels, never below 4; the radius unit r is that height divided by
            // 2.9.
            float size = MathF.Max(4, c.Y - f.Y);
            float r = size / 2.9f;
            var at = new Godot.Vector2((c.X + f.X) / 2, c.Y - size * 0.05f);
            float a = 0.35f + heat * 0.65f;
            // Three stacked ellipses: a tall orange body, a smaller near-white core, and a round
            // head 1.45r above the anchor.
            Blob(at + new Godot.Vector2(0, -0.35f * r), 0.50f * r, 1.10f * r, new Color(1f, 0.35f + heat * 0.45f, 0.10f + heat * 0.20f, a));
            Blob(at + new Godot.Vector2(0, -0.45f * r), 0.30f * r, 0.80f * r, new Color(1f, 1f, 0.85f, a));
            Blob(at + new Godot.Vector2(0, -1.45f * r), 0.34f * r, 0.34f * r, new Color(1f, 1f, 0.90f, a));
        }
        var cen = sz / 2;
        DrawLine(cen - new Godot.Vector2(18, 0), cen + new Godot.Vector2(18, 0), new Color(1, 1, 1, 0.7f), 1.5f);
        DrawLine(cen - new Godot.Vector2(0, 18), cen + new Godot.Vector2(0, 18), new Color(1, 1, 1, 0.7f), 1.5f);
        DrawString(UiFonts.Mono, new Godot.Vector2(10, 22), "FLIR /// INDEPENDANT", default, -1, 15, new Color(1, 1, 1, 0.9f));
        // Counts every sample with heat above 0.6, including any beyond the 16 that are drawn.
        DrawString(UiFonts.Mono, new Godot.Vector2(10, sz.Y - 10), "CAMERA REC ● TRK:" + Samples.Count(t => t.heat > 0.6f), default, -1, 15, new Color(1, 1, 1, 0.9f));
    }

    /// <summary>
    /// Approximates an axis-aligned ellipse with a filled 24-point polygon, rx horizontal and ry
    /// vertical.
    /// </summary>
    private void Blob(Godot.Vector2 center, float rx, float ry, Color color)
    {
        var pts = new Godot.Vector2[24];
        for (int i = 0; i < 24; i++)
        {
            float a = i / 24f * MathF.Tau;
            pts[i] = center + new Godot.Vector2(MathF.Cos(a) * rx, MathF.Sin(a) * ry);
        }
        DrawColoredPolygon(pts, color);
    }
}
